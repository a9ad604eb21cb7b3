/*
 * Builds a Chess960 back rank from an index 0–959 by filling empty squares in a fixed order:
 * bishops, then queen, then knights, then rook, king and rook. It then wraps that rank into a
 * white-to-move FEN whose castling field names each rook's file.
 */
namespace BriviNo.Core.Rules;

/// <summary>Chess960 / FRC starting positions.</summary>
public static class Chess960
{
    public static string BackRank(int n)
    {
        // Any int, negative ones too, maps into 0–959. After dividing by 4, 4 and 6, n is left in
        // 0–9, which exactly indexes pairs.
        n = ((n % 960) + 960) % 960;
        var r = new char[8];
        // An odd index and then an even index put the two bishops on opposite colours.
        int k = n % 4; n /= 4; r[k * 2 + 1] = 'B';
        int k2 = n % 4; n /= 4; r[k2 * 2] = 'B';
        int q = n % 6; n /= 6; Place(r, q, 'Q');
        var pairs = new (int, int)[]
        {
            (0,1),(0,2),(0,3),(0,4),(1,2),(1,3),(1,4),(2,3),(2,4),(3,4)
        };
        var (i, j) = pairs[n];
        // place N at j-th empty, N at i-th empty (i < j)
        Place(r, j, 'N');
        Place(r, i, 'N');
        // then R K R into the three remaining squares in order
        int idx = 0;
        foreach (var c in "RKR")
        {
            while (r[idx] != 0) idx++;
            // Filling left to right always puts the king between the rooks.
            r[idx] = c;
        }
        return new string(r);
    }

    private static void Place(char[] r, int emptyIndex, char c)
    {
        for (int s = 0, e = 0; s < 8; s++)
        {
            if (r[s] != 0) continue;
            if (e == emptyIndex) { r[s] = c; return; }
            e++;
        }
    }

    public static string Fen(int n)
    {
        string bb = BackRank(n);
        int r1 = bb.IndexOf('R');
        int r2 = bb.LastIndexOf('R');
        // White letters come first, outer rook r2 before r1.
        string castle = $"{(char)('A' + r2)}{(char)('A' + r1)}{(char)('a' + r2)}{(char)('a' + r1)}";
        return $"{bb.ToLowerInvariant()}/pppppppp/8/8/8/8/PPPPPPPP/{bb} w {castle} - 0 1";
    }

    public static string RandomFen() => Fen(Random.Shared.Next(960));
}
