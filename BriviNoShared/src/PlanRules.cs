/*
 * Decides what a subscription tier may use. Each check first asks IsPaid, so any tier other than
 * Free, in any letter case, unlocks everything. A Free, null or empty tier falls back to the fixed
 * lists of free ids or to the legend count. Ids are matched against those lists exactly and
 * case-sensitively.
 */
namespace BriviNo.Shared;

/// <summary>
/// What each subscription tier gets. The lists name the parts of the catalog that stay free;
/// everything else needs a paid tier.
/// </summary>
public static class PlanRules
{
    /// <summary>Rated games a Free user gets a day.</summary>
    public const int FreeRatedGamesPerDay = 10;

    /// <summary>How many legends Free users can play before the rest are locked.</summary>
    public const int FreeLegends = 5;

    /// <summary>
    /// Each id here also appears in AllRealms.
    /// </summary>
    public static readonly string[] FreeRealms = { "goldleaf", "walnut", "emerald" };

    /// <summary>
    /// RealmUnlocked never reads this list, so a paid tier unlocks any realm id, even one not
    /// listed here.
    /// </summary>
    public static readonly string[] AllRealms =
    {
        "goldleaf", "silverleaf", "roseleaf", "sapphire", "emerald", "neon", "nebula",
        "synth", "ocean", "forge", "aurora", "matrix", "imperial", "porcelain",
        "renaissance", "fortress", "walnut",
    };

    public static readonly string[] FreeCourses = { "steps" };

    /// <summary>The engine levels that stay free; the rest need a paid tier.</summary>
    public static readonly string[] FreeEngineLevels = { "Beginner", "Casual", "Club" };

    /// <summary>Anything but Free counts as a paid tier; unknown strings count as paid, never free.</summary>
    public static bool IsPaid(string tier) => !string.IsNullOrEmpty(tier) && !tier.Equals("Free", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: tier "free" with realm "neon" gives false, while the same tier with "walnut" gives
    /// true.
    /// </summary>
    public static bool RealmUnlocked(string tier, string realmId) => IsPaid(tier) || FreeRealms.Contains(realmId);

    public static bool CourseUnlocked(string tier, string courseId) => IsPaid(tier) || FreeCourses.Contains(courseId);

    /// <summary>Zero-based index of the legend.</summary>
    public static bool LegendUnlocked(string tier, int index) => IsPaid(tier) || index < FreeLegends;

    /// <summary>
    /// For a Free tier, "club" stays locked because the match is case-sensitive; only "Club"
    /// passes.
    /// </summary>
    public static bool EngineLevelUnlocked(string tier, string level) => IsPaid(tier) || FreeEngineLevels.Contains(level);

    /// <summary>Game review is included with every paid tier.</summary>
    public static bool ReviewIncluded(string tier) => IsPaid(tier);

    /// <summary>Private games need a paid tier.</summary>
    public static bool PrivateGames(string tier) => IsPaid(tier);
}
