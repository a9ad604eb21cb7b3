/*
 * Stores a move as squares plus flags and derives castling squares and UCI text from them;
 * Position.Play reads both the flags and CastleSquares.
 */
namespace BriviNo.Core.Rules;

/// <summary>
/// A move is (from, to, flags) plus a promotion piece when relevant.
/// </summary>
public readonly record struct Move(
    int From,
    int To,
    PieceType Promotion = PieceType.None,
    MoveFlags Flags = MoveFlags.None)
{
    public bool IsCapture => (Flags & MoveFlags.Capture) != 0;
    public bool IsEnPassant => (Flags & MoveFlags.EnPassant) != 0;
    public bool IsCastle => (Flags & MoveFlags.Castle) != 0;
    public bool IsPromotion => Promotion != PieceType.None;

    /// <summary>
    /// Compares only the files of From and To, the same side test CastleSquares uses.
    /// </summary>
    public bool IsKingsideCastle => IsCastle && Square.File(To) > Square.File(From);

    /// <summary>King destination, rook origin and rook destination for castle moves.</summary>
    public (int KingTo, int RookFrom, int RookTo) CastleSquares()
    {
        // King and rook targets depend only on the side: king to g or c, rook to f or d.
        // Chess960-flagged moves carry the rook's square in To, so it doubles as the rook origin;
        // e1g1 otherwise gives (6, 7, 5).
        int rank = Square.Rank(From);
        bool kingside = Square.File(To) > Square.File(From);
        return (
            Square.Make(kingside ? 6 : 2, rank),
            (Flags & MoveFlags.Chess960) != 0 ? To : Square.Make(kingside ? 7 : 0, rank),
            Square.Make(kingside ? 5 : 3, rank));
    }

    /// <summary>UCI long algebraic, e.g. "e2e4", "e7e8q".</summary>
    public string ToUci()
    {
        // For Chess960-flagged castles the destination named here is the rook's square.
        string uci = Square.Name(From) + Square.Name(To);
        if (IsPromotion)
        {
            // Promotion letters are lowercase; any other promotion type adds nothing.
            uci += Promotion switch
            {
                PieceType.Queen => "q",
                PieceType.Rook => "r",
                PieceType.Bishop => "b",
                PieceType.Knight => "n",
                _ => ""
            };
        }
        return uci;
    }

    public override string ToString() => ToUci();
}
