namespace BriviNo.Shared;

// The score-and-record payload of a board's game-end response: the result and how the game ended,
// the PGN of the whole game, and each player's rating change.

public sealed record GameEndDto(Guid GameId, string Result, string Termination, string Pgn, RatingChangeDto White, RatingChangeDto Black);
