/*
 * Keeps one player's rating, game count, a stored 2400 flag and optional birth year as an
 * immutable record, with provisional status computed from the game count on each read.
 */
namespace BriviNo.Core.Rating;

/// <summary>
/// Per-player rating snapshot. Use <c>with</c> expressions to produce updated snapshots.
/// </summary>
public sealed record PlayerRating
{
    public const double DefaultStart = 1500.0;

    /// <summary>
    /// No range checks: any rating or game count is stored as given.
    /// </summary>
    public PlayerRating(double Rating, int GamesPlayed, bool HasReached2400, int? BirthYear = null)
    {
        this.Rating = Rating;
        this.GamesPlayed = GamesPlayed;
        this.HasReached2400 = HasReached2400;
        this.BirthYear = BirthYear;
    }

    /// <summary>Current rating; 1500 for a brand-new <see cref="PlayerRating"/>.</summary>
    public double Rating { get; init; }

    /// <summary>Number of rated games played.</summary>
    public int GamesPlayed { get; init; }

    /// <summary>Whether <see cref="Rating"/> has reached 2400.</summary>
    public bool HasReached2400 { get; init; }

    /// <summary>Year of birth, if known.</summary>
    public int? BirthYear { get; init; }

    /// <summary>True when GamesPlayed &lt; 30.</summary>
    public bool IsProvisional => GamesPlayed < 30;

    /// <summary>
    /// Starts at 1500 with no games, so IsProvisional holds until 30 games; HasReached2400 is not
    /// derived from Rating, so raising Rating with a with expression leaves it unchanged.
    /// </summary>
    public static PlayerRating New(int? birthYear = null) => new(DefaultStart, 0, false, birthYear);
}
