namespace BriviNo.Shared.Storage;

/// <summary>
/// One rating number for one player in one pool.
/// </summary>
public sealed record StoredRating(RatingPool Pool, double Rating, int GamesPlayed, double Peak, bool HasReached2400);
