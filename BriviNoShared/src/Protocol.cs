/*
 * Holds the records exchanged for challenges, reports, connection notices, emotes and realm
 * scores, plus per-player extras. PlayerExtras.Merge builds a new object from two copies: counters
 * keep the larger value, collections are unioned, and single-choice fields come from the copy with
 * the higher Updated stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriviNo.Shared;

public sealed record ChallengeDto(string Code, string FromId, string FromName, int FromRating, string ToName,
                                  string TimeControl, bool Rated, string RealmId, string Color, DateTimeOffset ExpiresAt);
public sealed record ReportDto(string PlayerName, string Reason, string? Details, Guid? GameId, Guid? MessageId = null);
public sealed record ConnectionNoticeDto(Guid GameId, string PlayerId, bool Connected, int SecondsToReturn);

public sealed class PlayerExtras
{
    public int CoinsEarned { get; set; }
    public int CoinsSpent { get; set; }
    /// <summary>
    /// Clamped so overspending never shows a negative balance; earned 30 and spent 45 gives 0.
    /// </summary>
    public int Coins => Math.Max(0, CoinsEarned - CoinsSpent);
    public List<string> Owned { get; set; } = new();
    public Dictionary<string, string> Equipped { get; set; } = new();
    public Dictionary<string, int> Quests { get; set; } = new();
    public List<string> QuestsClaimed { get; set; } = new();
    public int WinStreak { get; set; }
    public int BestStreak { get; set; }
    public List<int> Campaign { get; set; } = new();
    public int RushBest { get; set; }
    public string Faction { get; set; }
    public long Updated { get; set; }

    public static PlayerExtras Merge(PlayerExtras a, PlayerExtras b)
    {
        // If one side is null the other is returned unchanged, so two nulls give null.
        if (a == null) return b; if (b == null) return a;
        // Equipment, current streak and faction come from this copy; on equal Updated the first
        // argument wins.
        var m = a.Updated >= b.Updated ? a : b;
        var quests = new Dictionary<string, int>(a.Quests);
        // Each quest key keeps the higher progress of the two copies.
        foreach (var (k, v) in b.Quests) if (!quests.TryGetValue(k, out var c) || v > c) quests[k] = v;
        var cutoff = DateTime.UtcNow.AddDays(-15).ToString("yyyy-MM-dd");
        // Keys longer than 12 that start with 'd' have characters 2 to 11 read as yyyy-MM-dd,
        // which sorts by date under ordinal comparison, so entries older than 15 days are removed.
        foreach (var k in quests.Keys.ToList())
            if (k.Length > 12 && k[0] == 'd' && string.CompareOrdinal(k.Substring(2, 10), cutoff) < 0) quests.Remove(k);
        // QuestsClaimed keeps the union's order, a first, and only its last 200 entries.
        return new PlayerExtras
        {
            CoinsEarned = Math.Max(a.CoinsEarned, b.CoinsEarned),
            CoinsSpent = Math.Max(a.CoinsSpent, b.CoinsSpent),
            Owned = a.Owned.Union(b.Owned).ToList(),
            Equipped = new Dictionary<string, string>(m.Equipped),
            Quests = quests,
            QuestsClaimed = a.QuestsClaimed.Union(b.QuestsClaimed).TakeLast(200).ToList(),
            WinStreak = m.WinStreak,
            BestStreak = Math.Max(a.BestStreak, b.BestStreak),
            Campaign = a.Campaign.Union(b.Campaign).OrderBy(x => x).ToList(),
            RushBest = Math.Max(a.RushBest, b.RushBest),
            Faction = m.Faction ?? a.Faction ?? b.Faction,
            Updated = Math.Max(a.Updated, b.Updated)
        };
    }
}
public static class Emotes { public static readonly string[] All = { "👏", "😱", "🤝", "😂", "🔥", "🤔", "😢", "👋" }; }
public sealed record EmoteDto(Guid GameId, string PlayerId, string Emote);
public sealed record RealmScoreDto(string RealmId, int Points, int Members);
