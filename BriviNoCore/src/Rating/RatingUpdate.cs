/*
 * Holds one player's pre- and post-game ratings, expected and actual score, and K-factor.
 */
namespace BriviNo.Core.Rating;

/// <summary>One player's rating change after a game.</summary>
public sealed record RatingUpdate(double OldRating, double NewRating, double Expected, double Score, int K)
{
    public double Change => NewRating - OldRating;
}
