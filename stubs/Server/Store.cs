// Stand-in for the game's server: its in-memory state (players as Shared's StoredPlayer with a
// StoredRating per RatingPool, finished games as FinishedGame, rooms, friends, progress), one lock.
global using RatingPool = BriviNo.Core.Rating.RatingCategory;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BriviNo.Core.Rating;
using BriviNo.Shared;
using BriviNo.Shared.Storage;
using Microsoft.AspNetCore.Identity;

namespace BriviNo.Server;

/// <summary>The server's whole state, a singleton. Hold <see cref="Gate"/> for every read and write.
/// Part 2 records a game with <see cref="Finish"/>: ratings, W/D/L, history, My games, the
/// leaderboard, Realm Wars and the Arena all follow from <see cref="Finished"/> and <see cref="Players"/>.</summary>
public sealed partial class Store
{
    public readonly object Gate = new();
    public readonly Dictionary<string, StoredPlayer> Players = new();          // by PlayerId
    public readonly List<FinishedGame> Finished = new();                       // oldest first
    public readonly HashSet<string> Playing = new();                           // players in an unfinished game (part 2)
    public readonly Dictionary<string, int> Online = new();                    // live connections per player
    public readonly Dictionary<string, HashSet<string>> Members = new();       // hub group → player ids
    public readonly Dictionary<string, ProgressDto> Progress = new();
    public readonly Dictionary<string, HashSet<string>> Friends = new(), Blocked = new();
    public readonly Dictionary<string, string> Realms = new();                 // Realm Wars side per player
    public readonly List<(string From, ReportDto Report, DateTimeOffset At)> Reports = new();
    private readonly Dictionary<string, StoredLogin> _logins;                  // by e-mail

    public Store()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "accounts.json");
        _logins = new(JsonSerializer.Deserialize<Dictionary<string, StoredLogin>>(File.ReadAllText(path))!,
                      StringComparer.OrdinalIgnoreCase);
        foreach (var l in _logins.Values) Add(l.PlayerId, l.DisplayName);
        SeedRooms();
    }

    /// <summary>The PlayerId of the account, or null for a wrong e-mail, password or a banned account.</summary>
    public string? SignIn(string? email, string? password)
    {
        if (email is null || password is null || !_logins.TryGetValue(email.Trim(), out var l) || l.IsBanned) return null;
        return new PasswordHasher<StoredLogin>().VerifyHashedPassword(l, l.PasswordHash, password)
               == PasswordVerificationResult.Failed ? null : l.PlayerId;
    }

    public string? Known(string id) { lock (Gate) return Players.ContainsKey(id) ? id : null; }

    /// <summary>A debug sign-in name: the player of that name, else a new one whose id is derived from it.</summary>
    public string DevPlayer(string name)
    {
        lock (Gate)
        {
            var p = ByName(name);
            return p?.PlayerId ?? Add(new Guid(MD5.HashData(Encoding.UTF8.GetBytes("dev:" + name.ToLowerInvariant()))).ToString(), name).PlayerId;
        }
    }

    public StoredPlayer? ByName(string name) =>
        Players.Values.FirstOrDefault(p => p.DisplayName.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    public string Name(string id) { lock (Gate) return Players.TryGetValue(id, out var p) ? p.DisplayName : "?"; }

    /// <summary>Every player starts on the free plan at 1500 in each pool.</summary>
    private StoredPlayer Add(string id, string name) => Players[id] = new StoredPlayer(id, name, "", "", null, "Free",
        Enum.GetValues<RatingPool>().ToDictionary(p => p, p => new StoredRating(p, PlayerRating.DefaultStart, 0, PlayerRating.DefaultStart, false)));

    /// <summary>The player's rating in a pool, as Core's FideElo takes it.</summary>
    public PlayerRating Rating(string id, RatingPool pool)
    {
        lock (Gate)
        {
            var p = Players[id];
            var r = p.Ratings[pool];
            return new PlayerRating(r.Rating, r.GamesPlayed, r.HasReached2400, p.BirthYear);
        }
    }

    public int RatingInt(string id, RatingPool pool) => (int)Math.Round(Rating(id, pool).Rating);

    /// <summary>Records a finished game; a rated one moves both players to their StoredRatingChange.After.</summary>
    public void Finish(FinishedGame g)
    {
        lock (Gate)
        {
            Finished.Add(g);
            Playing.Remove(g.WhiteId);
            Playing.Remove(g.BlackId);
            if (!g.Rated) return;
            foreach (var c in new[] { g.White, g.Black })
            {
                var p = Players[c.PlayerId];
                var old = p.Ratings[c.Pool];
                var ratings = new Dictionary<RatingPool, StoredRating>(p.Ratings)
                {
                    [c.Pool] = new(c.Pool, c.After, old.GamesPlayed + 1, Math.Max(old.Peak, c.After), old.HasReached2400 || c.Reached2400),
                };
                Players[c.PlayerId] = p with { Ratings = ratings };
            }
        }
    }

    /// <summary>The player's score in a finished game: 1, ½ or 0; null when aborted ("*") or not theirs.</summary>
    public static double? ScoreOf(FinishedGame g, string id)
    {
        var white = g.Result switch { "1-0" => 1.0, "0-1" => 0.0, "1/2-1/2" => 0.5, _ => (double?)null };
        return g.WhiteId == id ? white : g.BlackId == id ? 1 - white : null;
    }
}
