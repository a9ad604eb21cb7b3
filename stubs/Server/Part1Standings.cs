// Stand-in for the game's server: leaderboard, rating history, My games, replays, Realm Wars and
// the weekly Arena, all computed from the games this server finished (Store.Finished).
using System.Globalization;
using BriviNo.Shared;
using BriviNo.Shared.Storage;

namespace BriviNo.Server;

public sealed partial class RealmsHub
{
    public List<LeaderboardEntryDto> GetLeaderboard(RatingPool pool, int take = 50)
    {
        lock (Store.Gate)
            return Store.Players.Values.Where(p => p.Ratings[pool].GamesPlayed > 0).OrderByDescending(p => p.Ratings[pool].Rating).Take(take)
                .Select((p, i) => new LeaderboardEntryDto(i + 1, p.PlayerId, p.DisplayName, p.Title == "" ? null! : p.Title,
                                                          (int)Math.Round(p.Ratings[pool].Rating), p.Ratings[pool].GamesPlayed)).ToList();
    }

    /// <summary>Oldest first: the rating before the first rated game, then the rating after each one.</summary>
    public List<RatingPointDto> GetRatingHistory(RatingPool pool, int take = 200)
    {
        lock (Store.Gate)
        {
            var changes = Store.Finished.Where(g => g.Rated && g.Pool == pool && Store.ScoreOf(g, Me) is not null)
                .Select(g => (g, c: g.WhiteId == Me ? g.White : g.Black)).ToList();
            return changes.Take(1).Select(x => new RatingPointDto(x.g.StartedAt, (int)Math.Round(x.c.Before)))
                .Concat(changes.Select(x => new RatingPointDto(x.g.EndedAt, (int)Math.Round(x.c.After)))).TakeLast(take).ToList();
        }
    }

    public List<GameSummaryDto> GetMyGames(int skip, int take)
    {
        lock (Store.Gate)
            return Store.Finished.Where(g => g.WhiteId == Me || g.BlackId == Me).OrderByDescending(g => g.EndedAt)
                .Skip(skip).Take(take).Select(Summary).ToList();
    }

    public GameRecordDto? GetGame(Guid id)
    {
        lock (Store.Gate)
            return Store.Finished.FirstOrDefault(g => g.GameId == id) is { } g
                ? new GameRecordDto(Summary(g), g.Pgn, g.Moves.Select(m => m.San).ToList()) : null;
    }

    private GameSummaryDto Summary(FinishedGame g)
    {
        var mine = g.WhiteId == Me ? g.White : g.Black;
        int? before = g.Rated ? (int)Math.Round(mine.Before) : null, after = g.Rated ? (int)Math.Round(mine.After) : null;
        return new GameSummaryDto(g.GameId, g.EndedAt, Store.Name(g.WhiteId), Store.Name(g.BlackId), g.Result, g.Termination,
            g.TimeControl, g.Pool, g.Rated, before, after, g.WhiteId == Me, g.Moves.Count);
    }

    /// <summary>Season standings: a rated win gives the player's realm 3 points, a draw 1.</summary>
    public RealmWarsDto GetRealmWars()
    {
        lock (Store.Gate)
        {
            var now = DateTimeOffset.UtcNow;
            var ends = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1);
            var points = new Dictionary<string, int>();
            foreach (var g in Store.Finished.Where(g => g.Rated))
                foreach (var id in new[] { g.WhiteId, g.BlackId })
                    if (RealmOf(id) is not null)
                        points[id] = points.GetValueOrDefault(id) + (Store.ScoreOf(g, id) switch { 1 => 3, 0.5 => 1, _ => 0 });
            var realms = PlanRules.AllRealms.Select(r => new RealmScoreDto(r,
                    points.Where(p => RealmOf(p.Key) == r).Sum(p => p.Value), Store.Players.Keys.Count(id => RealmOf(id) == r)))
                .OrderByDescending(r => r.Points).ThenByDescending(r => r.Members).ToList();
            return new RealmWarsDto("5", ends, realms, [], RealmOf(Me)!, points.GetValueOrDefault(Me));
        }
    }

    public RealmWarsDto JoinRealm(string realmId)
    {
        if (!PlanRules.AllRealms.Contains(realmId)) throw Fail("Unknown realm.");
        lock (Store.Gate) Store.Realms[Me] = realmId;
        return GetRealmWars();
    }

    private string? RealmOf(string id) => Store.Realms.GetValueOrDefault(id) ?? Store.Progress.GetValueOrDefault(id)?.Extras?.Faction;

    /// <summary>This week's standings from rated games: a win 2, a draw 1, a win on a streak of 2+ doubles.</summary>
    public ArenaDto GetArena()
    {
        var now = DateTimeOffset.UtcNow;
        var monday = new DateTimeOffset(ISOWeek.ToDateTime(ISOWeek.GetYear(now.UtcDateTime), ISOWeek.GetWeekOfYear(now.UtcDateTime), DayOfWeek.Monday), TimeSpan.Zero);
        lock (Store.Gate)
        {
            var top = Arena(monday, monday.AddDays(7));
            return new ArenaDto($"{ISOWeek.GetWeekOfYear(now.UtcDateTime)}", monday.AddDays(7), top,
                top.FirstOrDefault(r => r.PlayerId == Me)!, Arena(monday.AddDays(-7), monday).Take(3).ToList());
        }
    }

    private List<ArenaRowDto> Arena(DateTimeOffset from, DateTimeOffset to)
    {
        var rows = new Dictionary<string, (int Points, int Wins, int Streak)>();
        foreach (var g in Store.Finished.Where(g => g.Rated && g.EndedAt >= from && g.EndedAt < to))
            foreach (var id in new[] { g.WhiteId, g.BlackId })
            {
                var (pts, wins, streak) = rows.GetValueOrDefault(id);
                rows[id] = Store.ScoreOf(g, id) switch
                {
                    1 => (pts + (streak >= 2 ? 4 : 2), wins + 1, streak + 1),
                    0.5 => (pts + 1, wins, 0),
                    _ => (pts, wins, 0),
                };
            }
        return rows.OrderByDescending(r => r.Value.Points).ThenByDescending(r => r.Value.Wins)
            .Select((r, i) => new ArenaRowDto(i + 1, r.Key, Store.Name(r.Key), r.Value.Points, r.Value.Wins, r.Value.Streak)).ToList();
    }
}
