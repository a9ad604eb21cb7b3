/*
 * Builds the merged copy fresh: the first copy's star map is copied before the second's higher
 * counts overwrite it, the daily entry is picked by ordinal string comparison, and extras are
 * merged by their own type.
 */
namespace BriviNo.Shared;

// One player's progress as a single small JSON document — the progress-sync payload.
// Order-independent: merging two copies is a per-key max — star counts only rise
// (any device's best wins), the daily streak keeps the later solved date, watched legends union.

public sealed record ProgressDto(Dictionary<string, int> LevelStars, string DailySolved, int DailyStreak, List<string> LegendsWatched, PlayerExtras? Extras = null)
{
    // Pure client-side merge — no server, no IO.
    // Per-key max for stars, later-date wins for daily (streak with the winner), union for events.
    public static ProgressDto Merge(ProgressDto? a, ProgressDto? b)
    {
        // A null first copy yields the second as is, or an empty progress when both are null.
        if (a is null) return b ?? new ProgressDto(new(), null, 0, new(), null);
        if (b is null) return a;

        var stars = new Dictionary<string, int>(a.LevelStars);
        foreach (var (level, count) in b.LevelStars)
            if (!stars.TryGetValue(level, out var best) || count > best) stars[level] = count;

        // A null date compares as empty; on equal dates the date is kept and the larger streak
        // wins, so streaks 3 and 5 give 5.
        var daily = string.CompareOrdinal(a.DailySolved ?? "", b.DailySolved ?? "");
        var (solved, streak) = daily > 0 ? (a.DailySolved, a.DailyStreak)
                             : daily < 0 ? (b.DailySolved, b.DailyStreak)
                             : (a.DailySolved, Math.Max(a.DailyStreak, b.DailyStreak));

        // Union keeps the first copy's order, then adds the second's new entries, dropping
        // duplicates.
        var events = a.LegendsWatched.Union(b.LegendsWatched).ToList();

        var extras = PlayerExtras.Merge(a.Extras, b.Extras);

        return new ProgressDto(stars, solved, streak, events, extras);
    }
}
