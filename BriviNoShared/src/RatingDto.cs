namespace BriviNo.Shared;

// A player's standing in one rating pool, as the profile page and the ladder see it.
public sealed record RatingDto(RatingPool Pool, int Rating, int GamesPlayed, int Peak, int KFactor, bool Provisional);
