/*
 * Holds the player's preferences and saved progress as plain settable properties whose
 * initializers supply the defaults when nothing was stored. Progress and SetProgress convert the
 * progress part to and from ProgressDto for the server. They copy the collections each way, so the
 * settings and the DTO never share a dictionary or list, and Extras is carried along in both
 * directions.
 */
using BriviNo.Shared;

namespace BriviNo.Game.Core;

/// <summary>What the player prefers — the board they play on, their time control, their
/// sound, and their account on the service. Kept on this machine, except what the server
/// holds too: the account, the rating, the unlocks.</summary>
public sealed class Settings {
    /// <summary>Where the service lives — `http://host:port` for an instance of your
    /// own, or empty for the default one.</summary>
    public string? DevServerUrl { get; set; }

    /// <summary>
    /// Default theme and hands setting used when nothing was saved.
    /// </summary>
    public string ThemeId { get; set; } = "goldleaf";
    public bool Hands { get; set; } = true;

    /// <summary>Last-used time control / engine strength.</summary>
    public string TimeControl { get; set; } = "10+5";
    /// <summary>
    /// Stored as free strings, and no value is checked against a list here.
    /// </summary>
    public string EngineDifficulty { get; set; } = "Club";

    /// <summary>Sign back in automatically on the next launch.</summary>
    public bool RememberMe { get; set; } = true;

    /// <summary>Last-chosen display quality (Low / Balanced / High).</summary>
    public string Quality { get; set; } = "Balanced";
    /// <summary>Piece animation speed (Instant / Fast / Normal).</summary>
    public string AnimationSpeed { get; set; } = "Fast";
    /// <summary>Sound / music / ambience volumes (0..1) and whether the music is muted.</summary>
    public float SoundVolume { get; set; } = 0.7f;
    /// <summary>
    /// Same 0..1 range as SoundVolume above, with these starting defaults.
    /// </summary>
    public float MusicVolume { get; set; } = 0.35f;
    public float AmbienceVolume { get; set; } = 0.5f;
    public bool ShowLegalMoves { get; set; } = true;
    public string? RoomId { get; set; }

    /// <summary>The set of opening scenes this person chose, walked one after another. Empty
    /// means the real game's chapter one.</summary>
    public string? SetId { get; set; }

    /// <summary>The address last used to sign in or make an account — brought up again on the
    /// sign-in screen, the first thing asked of someone coming back.</summary>
    public string? LastEmail { get; set; }

    /// <summary>The online account last signed in or made — the service's name for it, not
    /// the address (that can change). A remembered sign-in travels under this name, and the
    /// password with it, so someone left signed in is on with notifications as well as games.</summary>
    public string? DevUser { get; set; }

    /// <summary>Credentials held for one-click sign-in — the password, or the sign-in token
    /// issued when the account was created.</summary>
    public string? SavedToken { get; set; }

    /// <summary>Play many game sounds in order continuously.</summary>
    public bool JukeboxRepeat { get; set; }

    /// <summary>
    /// A separate flag from MusicVolume; neither is derived from the other here.
    /// </summary>
    public bool MusicMuted { get; set; }
    public bool Fullscreen { get; set; }

    // ----- saved progress (level stars, the day's puzzle, legends) -----
    // Since 1.1.0 the NUMBERS live on the server, keyed to the account — a machine this
    // account never signed in on has nothing to lose. The values below stay to trace an
    // anonymous or offline session on this machine; on sign-in the server's numbers
    // overwrite them and signing out clears them.

    /// <summary>Stars earned per opening scene — 1, 2, 3, or 0 for not yet finished.</summary>
    public Dictionary<string, int> LevelStars { get; set; } = [];

    /// <summary>The day the daily puzzle was last solved, and the run of days in a row.</summary>
    public string? DailySolved { get; set; }
    /// <summary>
    /// Replaced along with DailySolved and the other progress values whenever SetProgress runs.
    /// </summary>
    public int DailyStreak { get; set; }

    /// <summary>Which account the numbers above belong to — read off the sign-in token's
    /// claims, so it needs no network at launch. Changing it clears them: what one
    /// person built must not be shown, or grow, under another's name.</summary>
    public string? ProgressOwner { get; set; }

    /// <summary>
    /// Plain flags that default to false when nothing was saved.
    /// </summary>
    public bool TourDone { get; set; }
    public bool FairPlayAccepted { get; set; }

    /// <summary>The interface language — a code from Core.Lang.Codes (empty = English).</summary>
    public string? Language { get; set; }

    /// <summary>(Which legends this player has already watched play the game before.)</summary>
    public List<string> LegendsWatched { get; set; } = [];

    /// <summary>Stars, the day's puzzle and the legends watched — the progress a signed-in
    /// player keeps on the server, since 1.1.0.</summary>
    public ProgressDto Progress() => new(new(LevelStars), DailySolved, DailyStreak,
        new(LegendsWatched),
        // Pre-1.2.6 clients don't know these — carried back untouched, so an account
        // updated on a newer client is never stripped by an older one hearing about it.
        Extras);

    /// <summary>
    /// Replaces rather than merges: every progress value is overwritten from the DTO, and the stars
    /// and legends are fresh copies, so later local edits do not change the DTO.
    /// </summary>
    public void SetProgress(ProgressDto p)
    {
        LevelStars = new(p.LevelStars);
        DailySolved = p.DailySolved;
        DailyStreak = p.DailyStreak;
        LegendsWatched = new(p.LegendsWatched);
        // A null Extras becomes an empty one, so the next Progress call always sends a non-null
        // value.
        Extras = p.Extras ?? new();
    }

    /// <summary>Cosmetics the server keeps for an account — also carried by clients that
    /// don't know them, so an update never strips what a newer client gave (`GivePiece`).
    /// Since 1.2.6.</summary>
    public BriviNo.Shared.PlayerExtras Extras { get; set; } = new();
}
