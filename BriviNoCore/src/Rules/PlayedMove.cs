namespace BriviNo.Core.Rules;

/// <summary>One move already made: the move, its SAN, and the board afterwards.</summary>
public sealed record PlayedMove(Move Move, string San, string FenAfter, Piece Moved, Piece Captured,
    int CapturedSquare);
