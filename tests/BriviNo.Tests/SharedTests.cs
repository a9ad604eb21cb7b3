// Shared: chat filter, plan rules, progress merge, and the rating pool as it travels.
using System.Text.Json;
using BriviNo.Core.Rating;
using BriviNo.Shared;
using Xunit;

namespace BriviNo.Tests;

/// <summary>
/// Tests for the shared rules that run on both the game and the server.
/// </summary>
public class SharedTests
{
    /// <summary>
    /// Each row gives the raw chat line, the text expected back and how many words were starred;
    /// links, emails and phone numbers are replaced by labels without adding to that count, and a
    /// starred word keeps its length, as "fuuuck" becoming six stars.
    /// </summary>
    [Theory]
    [InlineData("good game!", "good game!", 0)]
    [InlineData("oh sh1t", "oh ****", 1)]
    [InlineData("fuuuck this f*ck", "****** this ****", 2)]
    [InlineData("Merde alors", "***** alors", 1)]
    [InlineData("see https://evil.example/x now", "see [link removed] now", 0)]
    [InlineData("mail me@host.org", "mail [email removed]", 0)]
    [InlineData("call +1 555 123 4567", "call [number removed]", 0)]
    [InlineData("Scunthorpe classic", "Scunthorpe classic", 0)]
    public void ChatFilterCleans(string text, string cleaned, int masked) =>
        Assert.Equal((cleaned, masked), ChatFilter.Clean(text));

    [Fact]
    public void PlanRulesLockWhatIsPaid()
    {
        // "Free" and "free" must both count as unpaid, so the tier check may not depend on case.
        Assert.False(PlanRules.IsPaid("Free"));
        Assert.False(PlanRules.IsPaid("free"));
        Assert.True(PlanRules.IsPaid("Premium"));
        Assert.True(PlanRules.RealmUnlocked("Free", "walnut"));
        Assert.False(PlanRules.RealmUnlocked("Free", "neon"));
        Assert.True(PlanRules.RealmUnlocked("Premium", "neon"));
        // Assert.Subset takes the larger set first: every free realm must also be listed among all
        // realms.
        Assert.Subset(PlanRules.AllRealms.ToHashSet(), PlanRules.FreeRealms.ToHashSet());
        Assert.True(PlanRules.CourseUnlocked("Free", "steps"));
        Assert.False(PlanRules.CourseUnlocked("Free", "mates"));
        // Legends are checked by index, so with FreeLegends at 3 the indexes 0 to 2 are free and 3
        // is locked.
        Assert.True(PlanRules.LegendUnlocked("Free", PlanRules.FreeLegends - 1));
        Assert.False(PlanRules.LegendUnlocked("Free", PlanRules.FreeLegends));
        Assert.True(PlanRules.EngineLevelUnlocked("Free", "Club"));
        Assert.False(PlanRules.EngineLevelUnlocked("Free", "Master"));
        Assert.False(PlanRules.ReviewIncluded("Free") || PlanRules.PrivateGames(""));
        // The free engine levels are real preset names.
        Assert.Subset(BriviNo.Engine.EngineDifficulty.All.Select(d => d.Name).ToHashSet(), PlanRules.FreeEngineLevels.ToHashSet());
    }

    [Fact]
    public void ProgressMergeKeepsTheBestOfBoth()
    {
        var a = new ProgressDto(new() { ["rook-1"] = 3, ["rook-2"] = 1 }, "2026-01-02", 4, new() { "immortal" },
            new PlayerExtras { CoinsEarned = 50, Owned = { "board-a" }, Faction = "red", Updated = 1 });
        var b = new ProgressDto(new() { ["rook-2"] = 2, ["bishop-1"] = 1 }, "2026-01-05", 1, new() { "opera", "immortal" },
            new PlayerExtras { CoinsEarned = 30, CoinsSpent = 10, Owned = { "board-b" }, Faction = "blue", Updated = 2 });
        // Merge combines two saved copies of the same player's progress.
        var m = ProgressDto.Merge(a, b);
        // Stars take the higher count per level and keep levels found in either copy, so rook-2
        // becomes max(1, 2) = 2.
        Assert.Equal(new Dictionary<string, int> { ["rook-1"] = 3, ["rook-2"] = 2, ["bishop-1"] = 1 }, m.LevelStars);
        // The later solved day wins together with its own streak, even though the other copy's
        // streak of 4 is higher.
        Assert.Equal(("2026-01-05", 1), (m.DailySolved, m.DailyStreak));
        Assert.Equal(new[] { "immortal", "opera" }, m.LegendsWatched);
        // Coins is earned minus spent across the copies: 50 earned from a minus 10 spent from b
        // gives 40; the faction comes from b, whose Updated is newer.
        Assert.Equal((50, 40, "blue"), (m.Extras!.CoinsEarned, m.Extras.Coins, m.Extras.Faction));
        Assert.Equal(new[] { "board-a", "board-b" }, m.Extras.Owned);
        // Order-independent, and nulls give the other copy.
        Assert.Equal(m.LevelStars, ProgressDto.Merge(b, a).LevelStars);
        // On the same day the higher streak wins, 7 over 4.
        var same = ProgressDto.Merge(a, a with { DailyStreak = 7 });
        Assert.Equal(("2026-01-02", 7), (same.DailySolved, same.DailyStreak));
        Assert.Same(a, ProgressDto.Merge(a, null));
        Assert.Empty(ProgressDto.Merge(null, null).LevelStars);
    }

    [Fact]
    public void RatingPoolIsCoresCategoryAndTravelsAsNumber()
    {
        var dto = new RatingDto(RatingCategory.Rapid, 1600, 12, 1650, 40, true);
        var json = JsonSerializer.Serialize(dto);
        // The pool is written as the enum's number, not its name, so Rapid travels as 2.
        Assert.Contains("\"Pool\":2", json);
        Assert.Equal(dto, JsonSerializer.Deserialize<RatingDto>(json));
        // These names are pinned in order because their positions are the numbers sent as JSON.
        Assert.Equal(new[] { "Bullet", "Blitz", "Rapid", "Classical" }, Enum.GetNames<RatingCategory>());
    }
}
