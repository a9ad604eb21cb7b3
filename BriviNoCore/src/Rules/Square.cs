/*
 * Converts between square indices, file and rank pairs, and algebraic names; Position and Move do
 * all board arithmetic through these.
 */
namespace BriviNo.Core.Rules;

/// <summary>Helpers for the internal square representation: sq = rank*8 + file, a1=0 .. h8=63.</summary>
public static class Square
{
    /// <summary>
    /// Meant for 0..63: the low three bits give the file and the rest the rank, so 28 is file 4,
    /// rank 3, which is e4.
    /// </summary>
    public static int File(int sq) => sq & 7;
    public static int Rank(int sq) => sq >> 3;
    public static int Make(int file, int rank) => rank * 8 + file;
    public static bool OnBoard(int file, int rank) => file is >= 0 and < 8 && rank is >= 0 and < 8;

    /// <summary>Algebraic name, e.g. "e4".</summary>
    public static string Name(int sq) => $"{(char)('a' + File(sq))}{(char)('1' + Rank(sq))}";

    /// <summary>Square index from algebraic name; throws <see cref="FormatException"/> on anything else.</summary>
    public static int Parse(string name)
    {
        if (name == null || name.Length != 2) throw new FormatException($"Invalid square '{name}'.");
        int file = name[0] - 'a';
        int rank = name[1] - '1';
        // Case-sensitive: "E4" gives file -28 and throws here.
        if (!OnBoard(file, rank)) throw new FormatException($"Invalid square '{name}'.");
        return Make(file, rank);
    }

    /// <summary>Light-square color of a square (a1 is dark, h1 is light).</summary>
    public static bool IsLight(int sq) => (File(sq) + Rank(sq)) % 2 == 1;
}
