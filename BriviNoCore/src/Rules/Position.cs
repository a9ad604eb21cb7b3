/*
 * Holds a 64-square board plus side to move, castling rights, en-passant target and move counters,
 * and reads and writes them as FEN text. FromFen records a rook file for each castling right and a
 * king file for each color, so castling works for shuffled back ranks; CastlingFen and
 * RightsTouched read the same arrays back. Play never changes the receiver: it copies everything
 * into a new instance and applies the move there. IsAttacked looks outward from a target square,
 * and InCheck builds on it.
 */
using System.Text;

namespace BriviNo.Core.Rules;

/// <summary>
/// An immutable-by-convention chess position: 64 squares + rules state. Supports FEN in/out.
/// Internal representation: a1..h8 => 0..63 with file = sq &amp; 7, rank = sq &gt;&gt; 3.
/// </summary>
public sealed class Position
{
    /// <summary>
    /// Start() parses this, so the standard setup goes through the same castling detection as any
    /// other FEN and ends with IsChess960 false.
    /// </summary>
    public const string StartFen = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";

    private readonly Piece[] _board = new Piece[64];
    /// <summary>
    /// Rook origin file per castling right, indexed through RightIndex; FromFen overwrites an entry
    /// only for rights it grants, so rights not held keep these corner defaults, which
    /// RightsTouched still compares against.
    /// </summary>
    private readonly int[] _rookFile = new[] { 7, 0, 7, 0 };   // WK, WQ, BK, BQ
    /// <summary>
    /// King file per color, slot 0 for white; set by FromFen whenever a castling letter for that
    /// color resolves to a rook.
    /// </summary>
    private readonly int[] _kingFile = { 4, 4 };               // white, black

    public Piece this[int sq] => _board[sq];
    public PieceColor SideToMove { get; private set; }
    public CastlingRights Castling { get; private set; }
    /// <summary>
    /// Square behind a pawn that just double-pushed, or -1; it is kept even when no capture is
    /// possible, and only RepetitionKey filters it.
    /// </summary>
    public int EnPassant { get; private set; } = -1;
    public int HalfmoveClock { get; private set; }
    public int FullmoveNumber { get; private set; } = 1;
    public bool IsChess960 { get; private set; }
    public int KingFile(PieceColor c) => _kingFile[(byte)c == 0 ? 0 : 1];
    public int RookFile(CastlingRights right) => _rookFile[RightIndex(right)];

    /// <summary>
    /// Maps one flag to its slot in _rookFile; every value other than the first three lands on 3,
    /// so callers pass exactly one flag.
    /// </summary>
    private static int RightIndex(CastlingRights r) => r switch
    {
        CastlingRights.WhiteKing => 0, CastlingRights.WhiteQueen => 1,
        CastlingRights.BlackKing => 2, _ => 3,
    };

    private Position() { }

    public static Position Start() => FromFen(StartFen);

    public static Position FromFen(string fen)
    {
        string[] f = fen.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 4) throw new FormatException("FEN must have at least 4 fields.");

        var pos = new Position();

        var ranks = f[0].Split('/');
        if (ranks.Length != 8) throw new FormatException("FEN board must have 8 ranks.");
        for (int r = 0; r < 8; r++)
        {
            // FEN lists rank 8 first, so the r-th group maps to rank 7 - r.
            int rank = 7 - r;
            int file = 0;
            foreach (char c in ranks[r])
            {
                // A digit skips that many empty squares; an overlong run is caught by the file !=
                // 8 check after the rank.
                if (char.IsDigit(c)) { file += c - '0'; continue; }
                // Throws before writing, so a piece letter past the h-file cannot spill into the
                // next rank's indices.
                if (file > 7) throw new FormatException("FEN rank overflow.");
                pos._board[Square.Make(file, rank)] = Piece.FromFenChar(c);
                file++;
            }
            if (file != 8) throw new FormatException("FEN rank must have 8 files.");
        }

        // Anything other than "b" is read as white to move.
        pos.SideToMove = f[1] == "b" ? PieceColor.Black : PieceColor.White;

        pos.Castling = CastlingRights.None;
        // Each letter resolves to a concrete rook file: K and Q take the outermost rook on that
        // side of the king, and a letter A-H names the rook's file directly.
        if (f[2] != "-")
        {
            foreach (char c in f[2])
            {
                bool white = char.IsUpper(c);
                int backRank = white ? 0 : 7;
                var king = new Piece(PieceType.King, white ? PieceColor.White : PieceColor.Black);
                var rook = new Piece(PieceType.Rook, king.Color);

                int kf = -1;
                // With no king of that color on its back rank the letter grants nothing.
                for (int file = 0; file < 8; file++) if (pos._board[Square.Make(file, backRank)] == king) kf = file;
                if (kf < 0) continue;

                char u = char.ToUpperInvariant(c);
                int rf = -1;
                if (u == 'K')
                {
                    // Scans from the h-file toward the king, so with rooks on f1 and h1 the h1
                    // rook is chosen.
                    for (int file = 7; file > kf; file--) if (pos._board[Square.Make(file, backRank)] == rook) { rf = file; break; }
                }
                else if (u == 'Q')
                {
                    for (int file = 0; file < kf; file++) if (pos._board[Square.Make(file, backRank)] == rook) { rf = file; break; }
                }
                else if (u is >= 'A' and <= 'H')
                {
                    rf = u - 'A';
                    pos.IsChess960 = true;
                    // The named square must hold a rook of this color and not be the king's file;
                    // otherwise the right is dropped.
                    if (pos._board[Square.Make(rf, backRank)] != rook || rf == kf) rf = -1;
                }
                if (rf < 0) continue;

                // The side comes from where the rook stands relative to the king, not from the
                // letter.
                bool kingSide = rf > kf;
                CastlingRights right = white
                    ? (kingSide ? CastlingRights.WhiteKing : CastlingRights.WhiteQueen)
                    : (kingSide ? CastlingRights.BlackKing : CastlingRights.BlackQueen);
                pos.Castling |= right;
                pos._rookFile[RightIndex(right)] = rf;
                pos._kingFile[white ? 0 : 1] = kf;
                // A king off the e-file or a rook off its corner turns on Chess960 mode, which
                // makes CastlingFen write file letters; e.g. king b1 with rook f1 under K.
                if (kf != 4 || rf != (kingSide ? 7 : 0)) pos.IsChess960 = true;
            }
        }

        // Square.Parse throws on a malformed target; a missing or unparsable clock or move number
        // falls back to 0 and 1 rather than throwing.
        pos.EnPassant = f[3] == "-" ? -1 : Square.Parse(f[3]);
        pos.HalfmoveClock = f.Length > 4 && int.TryParse(f[4], out int hm) ? hm : 0;
        pos.FullmoveNumber = f.Length > 5 && int.TryParse(f[5], out int fm) ? Math.Max(1, fm) : 1;

        return pos;
    }

    public string ToFen() =>
        $"{PlacementFen()} {((byte)SideToMove == 0 ? 'w' : 'b')} {CastlingFen()} {(EnPassant < 0 ? "-" : Square.Name(EnPassant))} {HalfmoveClock} {FullmoveNumber}";

    /// <summary>
    /// Key for repetition detection: the 4 significant FEN fields (board, side, castling,
    /// en-passant only if it's actually capturable). Halfmove clock and fullmove number are excluded.
    /// </summary>
    public string RepetitionKey() =>
        $"{PlacementFen()} {((byte)SideToMove == 0 ? 'w' : 'b')} {CastlingFen()} {(EffectiveEnPassant() < 0 ? "-" : Square.Name(EnPassant))}";

    /// <summary>
    /// Walks rank 8 down to rank 1 and run-length encodes empty squares, e.g. a rank holding only a
    /// white pawn on e becomes "4P3".
    /// </summary>
    private string PlacementFen()
    {
        var sb = new StringBuilder(80);
        for (int rank = 7; rank >= 0; rank--)
        {
            int empty = 0;
            for (int file = 0; file < 8; file++)
            {
                Piece p = _board[Square.Make(file, rank)];
                if (p.IsEmpty) { empty++; continue; }
                if (empty > 0) { sb.Append(empty); empty = 0; }
                sb.Append(p.ToFenChar());
            }
            if (empty > 0) sb.Append(empty);
            if (rank > 0) sb.Append('/');
        }
        return sb.ToString();
    }

    private string CastlingFen()
    {
        if (Castling == CastlingRights.None) return "-";
        var sb = new StringBuilder(4);
        // Each right is written as its rook's file letter, uppercase for white, in the order WK,
        // WQ, BK, BQ; a white king-side rook on the h-file gives 'H'.
        if (IsChess960)
        {
            foreach ((CastlingRights r, bool white) in new[]
            {
                (CastlingRights.WhiteKing, true), (CastlingRights.WhiteQueen, true),
                (CastlingRights.BlackKing, false), (CastlingRights.BlackQueen, false),
            })
                if (Castling.HasFlag(r)) sb.Append((char)((white ? 'A' : 'a') + _rookFile[RightIndex(r)]));
        }
        else
        {
            if (Castling.HasFlag(CastlingRights.WhiteKing)) sb.Append('K');
            if (Castling.HasFlag(CastlingRights.WhiteQueen)) sb.Append('Q');
            if (Castling.HasFlag(CastlingRights.BlackKing)) sb.Append('k');
            if (Castling.HasFlag(CastlingRights.BlackQueen)) sb.Append('q');
        }
        return sb.ToString();
    }

    private int EffectiveEnPassant()
    {
        if (EnPassant < 0) return -1;
        // Keeps the target only when MoveGenerator.Legal yields a move flagged en passant, so
        // positions differing only by an uncapturable target share a repetition key.
        foreach (Move m in MoveGenerator.Legal(this)) if (m.IsEnPassant) return EnPassant;
        return -1;
    }

    /// <summary>
    /// Scans from a1 and returns the lowest-index king of that color, or -1 when there is none.
    /// </summary>
    public int KingSquare(PieceColor color)
    {
        for (int i = 0; i < 64; i++)
        {
            Piece p = _board[i];
            if (p.Type == PieceType.King && p.Color == color) return i;
        }
        return -1;
    }

    public bool InCheck(PieceColor color)
    {
        int ksq = KingSquare(color);
        // A side with no king is never reported in check.
        return ksq >= 0 && IsAttacked(ksq, color.Opponent());
    }

    public bool InCheck() => InCheck(SideToMove);

    /// <summary>
    /// File and rank offsets rather than index offsets, so every target passes Square.OnBoard and
    /// cannot wrap across board edges.
    /// </summary>
    private static readonly (int df, int dr)[] KnightD = { (1, 2), (2, 1), (2, -1), (1, -2), (-1, -2), (-2, -1), (-2, 1), (-1, 2) };
    private static readonly (int df, int dr)[] KingD = { (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1) };
    internal static (int df, int dr)[] KnightDeltas => KnightD;
    internal static (int df, int dr)[] KingDeltas => KingD;
    internal static readonly (int df, int dr)[] RookD = { (1, 0), (-1, 0), (0, 1), (0, -1) };
    internal static readonly (int df, int dr)[] BishopD = { (1, 1), (1, -1), (-1, 1), (-1, -1) };

    /// <summary>
    /// Searches outward from sq for each piece kind; it ignores pins and whose turn it is.
    /// </summary>
    public bool IsAttacked(int sq, PieceColor by)
    {
        int f = Square.File(sq), r = Square.Rank(sq);

        // An attacking pawn sits one rank behind sq from its own side; for white, sq e5 means
        // checking d4 and f4.
        int pr = by == PieceColor.White ? r - 1 : r + 1;
        foreach (int df in new[] { -1, 1 })
        {
            int pf = f + df;
            if (!Square.OnBoard(pf, pr)) continue;
            Piece p = _board[Square.Make(pf, pr)];
            if (p.Type == PieceType.Pawn && p.Color == by) return true;
        }

        foreach ((int df, int dr) in KnightD)
        {
            int nf = f + df, nr = r + dr;
            if (!Square.OnBoard(nf, nr)) continue;
            Piece p = _board[Square.Make(nf, nr)];
            if (p.Type == PieceType.Knight && p.Color == by) return true;
        }

        foreach ((int df, int dr) in KingD)
        {
            int nf = f + df, nr = r + dr;
            if (!Square.OnBoard(nf, nr)) continue;
            Piece p = _board[Square.Make(nf, nr)];
            if (p.Type == PieceType.King && p.Color == by) return true;
        }

        if (SlidingAttack(f, r, by, RookD, PieceType.Rook)) return true;
        if (SlidingAttack(f, r, by, BishopD, PieceType.Bishop)) return true;

        return false;
    }

    private bool SlidingAttack(int f, int r, PieceColor by, (int df, int dr)[] dirs, PieceType slider)
    {
        foreach ((int df, int dr) in dirs)
        {
            int nf = f + df, nr = r + dr;
            while (Square.OnBoard(nf, nr))
            {
                Piece p = _board[Square.Make(nf, nr)];
                if (!p.IsEmpty)
                {
                    // The first occupied square ends the ray: a matching slider or a queen there
                    // attacks, any other piece blocks.
                    if (p.Color == by && (p.Type == slider || p.Type == PieceType.Queen)) return true;
                    break;
                }
                nf += df; nr += dr;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns a new position with the (assumed pseudo-legal) move made. Handles en passant
    /// captures, castling rook relocation, halfmove clock, and en-passant target.
    /// </summary>
    public Position Play(Move m)
    {
        // The fullmove number advances only after Black's move, and the en-passant target is
        // cleared unless a double push sets it again below.
        var next = new Position
        {
            SideToMove = SideToMove.Opponent(),
            Castling = Castling,
            EnPassant = -1,
            HalfmoveClock = HalfmoveClock + 1,
            FullmoveNumber = SideToMove == PieceColor.Black ? FullmoveNumber + 1 : FullmoveNumber,
            IsChess960 = IsChess960,
        };
        // Board and both file arrays are copied, so edits to next never reach this position.
        Array.Copy(_board, next._board, 64);
        Array.Copy(_rookFile, next._rookFile, 4);
        Array.Copy(_kingFile, next._kingFile, 2);

        Piece moving = next._board[m.From];

        if (m.IsCastle)
        {
            (int kingTo, int rookFrom, int rookTo) = m.CastleSquares();
            Piece rook = next._board[rookFrom];
            next._board[m.From] = Piece.Empty;
            // Both origins are cleared before either piece is written because the king can also
            // land on the rook's origin: Chess960 king b1, rook f1 castling king-side puts the
            // king on g1 and the rook back on f1.
            next._board[rookFrom] = Piece.Empty;   // before write: Chess960 rook may land on kingFrom
            next._board[kingTo] = moving;
            next._board[rookTo] = rook;
        }
        else
        {
            Piece captured = next._board[m.To];
            next._board[m.To] = moving;
            next._board[m.From] = Piece.Empty;

            // Pawn moves and captures reset the fifty-move count; castling takes the other branch
            // and leaves it incremented.
            if (moving.Type == PieceType.Pawn || !captured.IsEmpty || m.IsEnPassant) next.HalfmoveClock = 0;

            if (m.IsEnPassant)
            {
                // The captured pawn stands one rank back from the destination toward the mover;
                // white e5xd6 (43) removes the pawn on d5 (35).
                int capSq = moving.Color == PieceColor.White ? m.To - 8 : m.To + 8;
                next._board[capSq] = Piece.Empty;
            }
            if (m.IsPromotion) next._board[m.To] = new Piece(m.Promotion, moving.Color);
            // The target is the square jumped over: e2 (12) to e4 (28) gives e3 (20).
            if ((m.Flags & MoveFlags.DoublePush) != 0)
                next.EnPassant = moving.Color == PieceColor.White ? m.From + 8 : m.From - 8;
        }

        // Any move from or to a king's home square or a recorded rook origin drops those rights,
        // so capturing a corner rook also ends that castling; clearing a flag not held changes
        // nothing.
        next.Castling &= ~RightsTouched(m.From);
        next.Castling &= ~RightsTouched(m.To);

        return next;
    }

    /// <summary>
    /// Uses this position's files, which Play copied unchanged, so it sees the origins from before
    /// the move.
    /// </summary>
    private CastlingRights RightsTouched(int sq)
    {
        var r = CastlingRights.None;
        if (sq == Square.Make(_kingFile[0], 0)) r |= CastlingRights.WhiteKing | CastlingRights.WhiteQueen;
        if (sq == Square.Make(_kingFile[1], 7)) r |= CastlingRights.BlackKing | CastlingRights.BlackQueen;
        if (sq == Square.Make(_rookFile[0], 0)) r |= CastlingRights.WhiteKing;
        if (sq == Square.Make(_rookFile[1], 0)) r |= CastlingRights.WhiteQueen;
        if (sq == Square.Make(_rookFile[2], 7)) r |= CastlingRights.BlackKing;
        if (sq == Square.Make(_rookFile[3], 7)) r |= CastlingRights.BlackQueen;
        return r;
    }

    public override string ToString() => ToFen();
}
