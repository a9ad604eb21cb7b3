/*
 * Defines the colored piece stored on each square and its FEN letter conversions, plus a helper
 * that flips a color.
 */
namespace BriviNo.Core.Rules;

/// <summary>None is 0, so a default Piece is Empty; arrays are indexed by the other values.</summary>
public enum PieceType : byte { None, Pawn, Knight, Bishop, Rook, Queen, King }

/// <summary>White is 0: clocks and check counters index by it.</summary>
public enum PieceColor : byte { White, Black }

public static class PieceColorExtensions
{
    public static PieceColor Opponent(this PieceColor c) => c == PieceColor.White ? PieceColor.Black : PieceColor.White;
}

/// <summary>A colored piece, or <see cref="Empty"/> for an unoccupied square. FEN letters throughout.</summary>
public readonly record struct Piece(PieceType Type, PieceColor Color)
{
    /// <summary>
    /// Record equality compares both fields, so a None piece with Black would not equal Empty;
    /// IsEmpty checks only the type.
    /// </summary>
    public static readonly Piece Empty = new(PieceType.None, PieceColor.White);

    public bool IsEmpty => Type == PieceType.None;

    public char ToFenChar()
    {
        char c = Type switch
        {
            PieceType.Pawn => 'p',
            PieceType.Knight => 'n',
            PieceType.Bishop => 'b',
            PieceType.Rook => 'r',
            PieceType.Queen => 'q',
            PieceType.King => 'k',
            _ => '.'
        };
        // Letters start lowercase and are raised for White; the '.' for an unknown type is
        // unchanged.
        return Color == PieceColor.White ? char.ToUpperInvariant(c) : c;
    }

    public static Piece FromFenChar(char c)
    {
        var color = char.IsUpper(c) ? PieceColor.White : PieceColor.Black;
        // Case picks the color and the lowered letter the type; digits throw, so FEN readers
        // handle them first.
        PieceType type = char.ToLowerInvariant(c) switch
        {
            'p' => PieceType.Pawn,
            'n' => PieceType.Knight,
            'b' => PieceType.Bishop,
            'r' => PieceType.Rook,
            'q' => PieceType.Queen,
            'k' => PieceType.King,
            _ => throw new FormatException($"Invalid piece letter '{c}'."),
        };
        return new Piece(type, color);
    }

    public override string ToString() => IsEmpty ? "." : ToFenChar().ToString();
}
