// Stand-in for the game's server: profile, progress, friends, blocks and reports.
using BriviNo.Core.Rating;
using BriviNo.Shared;

namespace BriviNo.Server;

public sealed partial class RealmsHub
{
    /// <summary>The stored tier, which the server always creates as "Free".</summary>
    public PlayerProfileDto GetProfile()
    {
        lock (Store.Gate)
        {
            var p = Store.Players[Me];
            var ratings = p.Ratings.Values.OrderBy(r => r.Pool).Select(r => new RatingDto(r.Pool, (int)Math.Round(r.Rating), r.GamesPlayed,
                (int)Math.Round(r.Peak), FideElo.KFactor(Store.Rating(Me, r.Pool), DateTime.UtcNow.Year), r.GamesPlayed < 30)).ToList();
            var scores = Store.Finished.Select(g => Store.ScoreOf(g, Me)).ToList();
            return new PlayerProfileDto(Me, p.DisplayName, p.Title == "" ? null : p.Title, PlanRules.IsPaid(p.SubscriptionTier),
                p.SubscriptionTier, p.Gender, ratings, scores.Count(s => s == 1), scores.Count(s => s == 0.5), scores.Count(s => s == 0), 0.0);
        }
    }

    /// <summary>Merges the pushed progress into the stored copy and returns the merged copy.</summary>
    public ProgressDto SaveProgress(ProgressDto progress)
    {
        lock (Store.Gate) return Store.Progress[Me] = ProgressDto.Merge(Store.Progress.GetValueOrDefault(Me), progress);
    }

    public List<FriendDto> GetFriends() => Listed(Store.Friends);
    public List<FriendDto> GetBlocked() => Listed(Store.Blocked);

    public FriendDto? AddFriend(string name)
    {
        lock (Store.Gate)
        {
            var other = Other(name);
            var set = Set(Store.Friends);
            if (set.Count >= 300) throw Fail("Your friends list is full (300).");
            set.Add(other);
            return Friend(other);
        }
    }

    public void RemoveFriend(string playerId) { lock (Store.Gate) Set(Store.Friends).Remove(playerId); }
    public void BlockPlayer(string name) { lock (Store.Gate) Set(Store.Blocked).Add(Other(name)); }
    public void UnblockPlayer(string playerId) { lock (Store.Gate) Set(Store.Blocked).Remove(playerId); }

    public void ReportPlayer(ReportDto report)
    {
        lock (Store.Gate) Store.Reports.Add((Me, report, DateTimeOffset.UtcNow));
        Console.WriteLine($"Report from {MyName} about {report.PlayerName}: {report.Reason} {report.Details}");
    }

    private string Other(string name)
    {
        var p = Store.ByName(name ?? "") ?? throw Fail("Player not found.");
        return p.PlayerId == Me ? throw Fail("That's you!") : p.PlayerId;
    }

    private HashSet<string> Set(Dictionary<string, HashSet<string>> lists) =>
        lists.TryGetValue(Me, out var s) ? s : lists[Me] = new();

    private List<FriendDto> Listed(Dictionary<string, HashSet<string>> lists)
    {
        lock (Store.Gate) return Set(lists).Select(Friend).ToList();
    }

    private FriendDto Friend(string id) => new(id, Store.Name(id), Store.RatingInt(id, RatingPool.Blitz),
        Store.Online.ContainsKey(id), Store.Playing.Contains(id));
}
