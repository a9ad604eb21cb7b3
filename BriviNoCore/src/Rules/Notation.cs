/*
 * Converts between Move values and text. UCI input is matched against the legal move list, and
 * castling accepts either the king's destination or the rook's square. SAN is built from the
 * position, with file/rank disambiguation computed from other legal moves and a check or mate
 * suffix found by playing the move. ParseSan works in reverse: it renders every legal move to SAN
 * and compares, first exactly, then loosely.
 */
namespace BriviNo.Core.Rules;
using System.Text;

/// <summary>
/// UCI (e2e4) and SAN (Nf3) move notation.
/// SAN letters are English throughout.
/// </summary>
public static class Notation {
    public static Move ParseUci(Position pos, string uci) {
        if (string.IsNullOrWhiteSpace(uci) || uci.Length < 4)
            throw new FormatException($"Invalid UCI move '{uci}'.");
        int from = Square.Parse(uci[..2]), to = Square.Parse(uci[2..4]);
        // An unknown promotion letter becomes None, so it will match no promotion move.
        PieceType promo = uci.Length > 4 ? char.ToLowerInvariant(uci[4]) switch {
            'q' => PieceType.Queen, 'r' => PieceType.Rook, 'b' => PieceType.Bishop, 'n' => PieceType.Knight, _ => PieceType.None,
        } : PieceType.None;

        var legal = MoveGenerator.Legal(pos);
        foreach (var m in legal)
            if (m.From == from && m.To == to && m.Promotion == promo) return m;
        // Castling may arrive as the king's destination or as king-takes-rook; normalize.
        foreach (var m in legal)
            if (m.IsCastle && m.From == from && (m.CastleSquares().KingTo == to || m.CastleSquares().RookFrom == to)) return m;
        throw new InvalidOperationException($"Illegal move '{uci}' in position {pos.ToFen()}.");
    }

    public static bool TryParseUci(Position pos, string uci, out Move move) {
        // Any exception from ParseUci, whether a format error or an illegal move, gives false with
        // a default move.
        try { move = ParseUci(pos, uci); return true; } catch { move = default; return false; }
    }

    public static string ToSan(Position pos, Move m) {
        var piece = pos[m.From];
        var sb = new StringBuilder(8);

        if (m.IsCastle) {
            sb.Append(m.IsKingsideCastle ? "O-O" : "O-O-O");
        } else {
            if (piece.Type == PieceType.Pawn) {
                if (m.IsCapture) sb.Append((char)('a' + Square.File(m.From))).Append('x');
                sb.Append(Square.Name(m.To));
                if (m.IsPromotion) sb.Append('=').Append(Letter(m.Promotion));
            } else {
                sb.Append(Letter(piece.Type));
                // Disambiguate against other legal moves by the same piece type to the same square.
                bool needFile = false, needRank = false, sameTypeOtherMove = false;
                foreach (var other in MoveGenerator.Legal(pos)) {
                    if (other.To != m.To || other.From == m.From) continue;
                    var op = pos[other.From];
                    if (op.Type != piece.Type) continue;
                    sameTypeOtherMove = true;
                    // Another piece of the same type reaching the same square on the same file
                    // forces the rank. On a different file it forces the file. For example,
                    // knights on b1 and f1 reaching d2 give "Nbd2", and rooks on a1 and a5
                    // reaching a3 give "R1a3".
                    if (Square.File(other.From) == Square.File(m.From)) needRank = true;
                    else needFile = true;
                }
                if (sameTypeOtherMove && !needFile && !needRank) needFile = true;
                if (needFile) sb.Append((char)('a' + Square.File(m.From)));
                if (needRank) sb.Append((char)('1' + Square.Rank(m.From)));
                if (m.IsCapture) sb.Append('x');
                sb.Append(Square.Name(m.To));
            }
        }

        var next = pos.Play(m);
        // Plays the move to decide the suffix: '#' when the checked side has no legal reply, '+'
        // otherwise.
        if (next.InCheck()) sb.Append(MoveGenerator.HasLegalMove(next) ? '+' : '#');
        return sb.ToString();
    }

    /// <summary>Parse a SAN move (from PGN or a player) against the current position.</summary>
    public static Move ParseSan(Position pos, string san) {
        // Strip check/mate suffixes and annotation glyphs, and normalize zero-digit castling (PGN uses O-O, some use 0-0).
        string clean = san.Trim().TrimEnd('+', '#', '!', '?')
            .Replace("0-0-0", "O-O-O").Replace("0-0", "O-O");

        // Generate each candidate's canonical SAN and compare — exact first, then tolerate
        // the optional '=' and 'x' decorations PGN/players may include or omit.
        foreach (var m in MoveGenerator.Legal(pos)) {
            var candidate = ToSan(pos, m).TrimEnd('+', '#');
            if (candidate == clean) return m;
        }
        // Loose drops '=' and 'x' from both sides, so "e8Q" matches "e8=Q" and "Nf3" matches
        // "Nxf3".
        string loose = Loose(clean);
        var looseMatches = MoveGenerator.Legal(pos)
            .Where(m => Loose(ToSan(pos, m).TrimEnd('+', '#')) == loose)
            .ToList();
        // Handles over-specified input such as "Ng1f3". The destination is taken as the last two
        // characters, and every hint between the letter and the destination must equal the moving
        // piece's start file or rank.
        if (looseMatches.Count == 0 && clean.Length >= 4 && "NBRQK".Contains(clean[0])) {
            // Tolerate extra disambiguation: accept the move if exactly one legal move
            // matches piece + destination + the given file/rank hints.
            string dest = clean[^2..];
            char lead = clean[0];
            string justInserted = clean; // scoped var for closure
            looseMatches = MoveGenerator.Legal(pos).Where(m =>
                pos[m.From].Type == FromLetter(lead) && Square.Name(m.To) == dest &&
                justInserted[1..^2].Replace("x", "") is var dis &&
                (dis.Length == 0 || dis.All(c => c == (char)('a' + Square.File(m.From)) || c == (char)('1' + Square.Rank(m.From))))
            ).ToList();
        }
        // Zero or several matches both throw, so ambiguous input is never guessed.
        if (looseMatches.Count == 1) return looseMatches[0];
        throw new InvalidOperationException($"Illegal or unknown SAN '{san}' in position {pos.ToFen()}.");
    }

    private static string Loose(string san) => san.Replace("=", "").Replace("x", "");

    private static PieceType FromLetter(char c) => c switch {
        'N' => PieceType.Knight, 'B' => PieceType.Bishop, 'R' => PieceType.Rook, 'Q' => PieceType.Queen, 'K' => PieceType.King, _ => PieceType.None,
    };

    private static char Letter(PieceType t) => t switch {
        PieceType.Knight => 'N', PieceType.Bishop => 'B', PieceType.Rook => 'R', PieceType.Queen => 'Q', PieceType.King => 'K', _ => '?',
    };
}
