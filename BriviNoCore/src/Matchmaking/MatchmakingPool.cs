/*
 * Keeps waiting tickets and pairs players whose ratings lie within both players' waiting-time
 * windows. Enqueue replaces any earlier ticket for the same player. TakePairs scans a snapshot
 * sorted by arrival time. Each unpaired ticket greedily takes its nearest eligible partner in the
 * same time control and rated mode. Only after the scan are paired tickets removed from the queue.
 */
using BriviNo.Core.Time;

namespace BriviNo.Core.Matchmaking;

/// <summary>
/// EnqueuedAt sets both the arrival order and how wide the ticket's window has grown.
/// </summary>
public sealed record MatchTicket(
    string PlayerId, double Rating, TimeControl TimeControl, bool Rated, DateTimeOffset EnqueuedAt);

public sealed record MatchPair(MatchTicket First, MatchTicket Second);

/// <summary>
/// The match queue. Identical tiers (TimeControl, Rated) only. The search
/// window grows by 50 points every 3 seconds from 50 up to 400;
/// among candidates inside BOTH queue windows the nearest is chosen, ties — earlier arrival.
/// </summary>
public sealed class MatchmakingPool
{
    public const int StartWindow = 50;
    public const int Step = 50;
    public const int StepSeconds = 3;
    public const int MaxWindow = 400;

    private readonly List<MatchTicket> _tickets = new();

    public int Count => _tickets.Count;
    public IReadOnlyList<MatchTicket> Tickets => _tickets;

    /// <summary>Allowed difference for a player who has waited the given time.</summary>
    public static int WindowFor(TimeSpan waited) =>
        Math.Min(MaxWindow, StartWindow + Step * (int)(waited.TotalSeconds / StepSeconds));

    public void Enqueue(MatchTicket t)
    {
        Remove(t.PlayerId); // one player can be in the queue only once
        _tickets.Add(t);
    }

    /// <summary>
    /// Returns true only when at least one ticket for that player was removed.
    /// </summary>
    public bool Remove(string playerId) => _tickets.RemoveAll(t => t.PlayerId == playerId) > 0;

    /// <summary>
    /// Matches everything that can be matched, walking the queue in arrival order;
    /// paired tickets are removed from the queue.
    /// </summary>
    public List<MatchPair> TakePairs(DateTimeOffset now)
    {
        var pairs = new List<MatchPair>();
        // The snapshot lets the queue be modified after iteration. OrderBy is stable, so equal
        // times keep insertion order.
        var ordered = _tickets.OrderBy(t => t.EnqueuedAt).ToList();
        // Tracks players by id; Enqueue keeps ids unique in the queue.
        var used = new HashSet<string>();

        foreach (var a in ordered)
        {
            // A ticket already chosen as an earlier ticket's partner is skipped.
            if (used.Contains(a.PlayerId)) continue;
            // After 7 seconds, 7/3 truncates to 2, giving 50+100=150. From 21 seconds on, the
            // window stays at 400.
            var windowA = WindowFor(now - a.EnqueuedAt);
            MatchTicket best = null;
            var bestDiff = double.MaxValue;

            foreach (var b in ordered)
            {
                if (b.PlayerId == a.PlayerId || used.Contains(b.PlayerId)) continue;
                if (b.TimeControl != a.TimeControl || b.Rated != a.Rated) continue; // different queues
                var diff = Math.Abs(a.Rating - b.Rating);
                var windowB = WindowFor(now - b.EnqueuedAt);
                // Both windows must cover the gap. Because the comparison is strict, among equal
                // gaps the earliest-arrived candidate stays best.
                if (diff <= windowA && diff <= windowB && diff < bestDiff)
                {
                    best = b;
                    bestDiff = diff;
                }
            }

            // An unmatched ticket stays queued, and its window grows on later calls.
            if (best is null) continue;
            used.Add(a.PlayerId);
            used.Add(best.PlayerId);
            pairs.Add(new MatchPair(a, best));
        }

        _tickets.RemoveAll(t => used.Contains(t.PlayerId));
        return pairs;
    }
}
