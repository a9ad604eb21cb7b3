/*
 * Computes rating changes from the gap between a player's actual score and the score their rating
 * predicts. The K-factor scales that gap. Apply updates one player from the pre-game state and
 * returns an immutable new state. ApplyGame calls Apply once per side, and Preview runs the same
 * formula for all three results without changing anything.
 */
namespace BriviNo.Core.Rating;

/// <summary>
/// FIDE rating calculation (FIDE Handbook, chapter B.02).
/// Ratings are kept as doubles, without FIDE's rounding.
/// </summary>
public static class FideElo
{
    /// <summary>Rating differences beyond ±400 are counted as 400.</summary>
    public const int MaxRatingDifference = 400;

    /// <summary>Expected score of a player with the given rating against the opponent's rating.</summary>
    public static double ExpectedScore(double rating, double opponent)
    {
        // The difference is taken as opponent minus player, so a stronger player gets a negative
        // diff. For 2000 against 2600, the diff of 600 is clamped to 400.
        var diff = Math.Clamp(opponent - rating, -MaxRatingDifference, MaxRatingDifference);
        // At diff 400 the result is 1/(1+10) ≈ 0.091. Equal ratings give 0.5.
        return 1.0 / (1.0 + Math.Pow(10.0, diff / 400.0));
    }

    /// <summary>
    /// K-factor by FIDE rules. Priority order: peak 2400 reached once (10)
    /// → fewer than 30 games (40) → 18 or younger with rating under 2300 (40)
    /// → otherwise 20.
    /// </summary>
    public static int KFactor(PlayerRating p, int currentYear)
    {
        // The checks run in order, so a player who once reached 2400 gets 10 even with fewer than
        // 30 games.
        if (p.HasReached2400) return 10;
        if (p.GamesPlayed < 30) return 40;
        // A null BirthYear skips this rule. Age is the year difference only, so someone born 18
        // years before currentYear still qualifies.
        if (p.BirthYear is { } year && currentYear - year <= 18 && p.Rating < 2300) return 40;
        return 20;
    }

    /// <summary>
    /// Rating change of one player after a game: K·(score − expected score).
    /// </summary>
    public static (RatingUpdate Update, PlayerRating NewState) Apply(
        PlayerRating player, double opponentRating, double score, int currentYear)
    {
        // K comes from the pre-game state, so crossing 2400 or reaching 30 games affects only
        // later games.
        var k = KFactor(player, currentYear);
        var expected = ExpectedScore(player.Rating, opponentRating);
        // With rating 1500, K 40 and expected 0.5, a win gives 1520.
        var newRating = player.Rating + k * (score - expected);
        var newState = player with
        {
            Rating = newRating,
            GamesPlayed = player.GamesPlayed + 1,
            HasReached2400 = player.HasReached2400 || newRating >= 2400.0,
        };
        return (new RatingUpdate(player.Rating, newRating, expected, score, k), newState);
    }

    /// <summary>
    /// Rating change of both sides of a game (whiteScore eg 0 / 0.5 / 1).
    /// Both expectations and K-factors are computed against the pre-game
    /// ratings; the updates and the new states of both players are returned.
    /// </summary>
    public static (RatingUpdate White, RatingUpdate Black, PlayerRating NewWhite, PlayerRating NewBlack)
        ApplyGame(PlayerRating white, PlayerRating black, double whiteScore, int currentYear)
    {
        var (whiteUpdate, whiteState) = Apply(white, black.Rating, whiteScore, currentYear);
        // Black is rated against white's pre-game rating, not whiteState, so the two calls don't
        // depend on each other's order.
        var (blackUpdate, blackState) = Apply(black, white.Rating, 1.0 - whiteScore, currentYear);
        return (whiteUpdate, blackUpdate, whiteState, blackState);
    }

    /// <summary>Projected rating change for a win, draw and loss before a game.</summary>
    public static (double Win, double Draw, double Loss) Preview(
        PlayerRating player, double opponentRating, int currentYear)
    {
        var k = KFactor(player, currentYear);
        var expected = ExpectedScore(player.Rating, opponentRating);
        // The win and loss values always differ by exactly K. With K 20 and expected 0.5, they are
        // +10, 0 and −10.
        return (k * (1.0 - expected), k * (0.5 - expected), k * (0.0 - expected));
    }
}
