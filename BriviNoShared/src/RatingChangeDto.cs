namespace BriviNo.Shared;

// One player's rating delta for a single game. Returned inside the game-end payload so a client
// can render the same before→after change live and on replay.

public sealed record RatingChangeDto(string PlayerId, int Before, int After, int K);
