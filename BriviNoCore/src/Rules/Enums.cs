/*
 * Declares shared two-player rule enums: castling rights and move flags as bit sets, plus variant
 * and result values.
 */
namespace BriviNo.Core.Rules;

/// <summary>
/// Each right is its own bit, so rights combine with | and are cleared with &amp; ~; All equals 15.
/// </summary>
[Flags]
public enum CastlingRights : byte
{
    None = 0,
    WhiteKing = 1 << 0,
    WhiteQueen = 1 << 1,
    BlackKing = 1 << 2,
    BlackQueen = 1 << 3,
    All = WhiteKing | WhiteQueen | BlackKing | BlackQueen,
}

public enum ChessVariant { Standard, Chess960, KingOfTheHill, ThreeCheck }

public enum GameResult { Ongoing, WhiteWins, BlackWins, Draw }

/// <summary>How a game ended; the names travel as text (GameEndDto.Termination).</summary>
public enum Termination
{
    None, Checkmate, Stalemate, InsufficientMaterial, ThreefoldRepetition, FiftyMoveRule, Resignation, Agreement,
    Aborted, Abandoned, Timeout, TimeoutVsInsufficientMaterial, KingOfTheHill, ThreeChecks,
}

/// <summary>
/// Flags combine, so a capture that promotes is Capture | Promotion, value 17.
/// </summary>
[Flags]
public enum MoveFlags : byte
{
    None = 0,
    Capture = 1 << 0,
    EnPassant = 1 << 1,
    Castle = 1 << 2,
    DoublePush = 1 << 3,
    Promotion = 1 << 4,
    Chess960 = 1 << 5,
}
