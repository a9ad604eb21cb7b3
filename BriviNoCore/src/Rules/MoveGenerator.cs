/*
 * Generates moves by scanning the board for pieces of the side to move, producing pseudo-legal
 * moves per piece type, and then filtering out moves that leave the mover's king attacked. Legal
 * builds the full list, and HasLegalMove stops at the first survivor for mate and stalemate tests.
 * Castling handles both standard and Chess960 layouts. Perft counts leaf nodes recursively through
 * Legal.
 */
namespace BriviNo.Core.Rules;

public static class MoveGenerator {
    /// <summary>
    /// Queen comes first, so each promotion square yields four moves in the order Q, R, B, N.
    /// </summary>
    private static readonly PieceType[] Promotions = { PieceType.Queen, PieceType.Rook, PieceType.Bishop, PieceType.Knight };

    /// <summary>Strictly legal moves: pseudo-moves that don't leave our own king in check.</summary>
    public static List<Move> Legal(Position pos) {
        // Each pseudo-move is played into a following position and kept only if the mover's king
        // is not in check there. This one test covers pins, moving into check, and en passant
        // discoveries.
        var pseudo = new List<Move>(64);
        Pseudo(pos, pseudo);
        var legal = new List<Move>(pseudo.Count);
        var us = pos.SideToMove;
        foreach (var m in pseudo) {
            var next = pos.Play(m);
            if (!next.InCheck(us)) legal.Add(m);
        }
        return legal;
    }

    /// <summary>
    /// Uses the same test as Legal but returns on the first legal move, which is cheaper for mate
    /// and stalemate detection.
    /// </summary>
    public static bool HasLegalMove(Position pos) {
        var pseudo = new List<Move>(64); Pseudo(pos, pseudo);
        var us = pos.SideToMove;
        foreach (var m in pseudo)
            if (!pos.Play(m).InCheck(us)) return true;
        return false;
    }

    private static void Pseudo(Position pos, List<Move> list) {
        var us = pos.SideToMove;
        for (int s = 0; s < 64; s++) {
            var p = pos[s];
            if (p.IsEmpty || p.Color != us) continue;
            switch (p.Type) {
                case PieceType.Pawn: PawnMoves(pos, s, us, list); break;
                case PieceType.Knight: StepMoves(pos, s, us, Position.KnightDeltas, list); break;
                case PieceType.King: StepMoves(pos, s, us, Position.KingDeltas, list); CastleMoves(pos, s, us, list); break;
                case PieceType.Bishop: SlideMoves(pos, s, us, Position.BishopD, list); break;
                case PieceType.Rook: SlideMoves(pos, s, us, Position.RookD, list); break;
                case PieceType.Queen: SlideMoves(pos, s, us, Position.BishopD, list); SlideMoves(pos, s, us, Position.RookD, list); break;
            }
        }
    }

    private static void PawnMoves(Position pos, int sq, PieceColor us, List<Move> list) {
        int f = Square.File(sq), r = Square.Rank(sq);
        int dir = us == PieceColor.White ? 1 : -1;
        // Ranks are zero-based, so 1 and 6 are the second and seventh ranks.
        int startRank = us == PieceColor.White ? 1 : 6;
        int promoRank = us == PieceColor.White ? 7 : 0;

        int r1 = r + dir;
        if (!Square.OnBoard(f, r1)) return;
        int fwd = Square.Make(f, r1);
        if (pos[fwd].IsEmpty) {
            AddPawn(sq, fwd, r1 == promoRank, MoveFlags.None, list);
            if (r == startRank) {
                // The double push sits inside the single-push branch, so it needs both squares
                // empty.
                int fwd2 = Square.Make(f, r + 2 * dir);
                if (pos[fwd2].IsEmpty) list.Add(new Move(sq, fwd2, PieceType.None, MoveFlags.DoublePush));
            }
        }
        foreach (int df in new[] { -1, 1 }) {
            int cf = f + df;
            if (!Square.OnBoard(cf, r1)) continue;
            int to = Square.Make(cf, r1);
            var target = pos[to];
            // The en passant target square is empty, so it is matched against pos.EnPassant only
            // when no enemy piece stands there.
            if (!target.IsEmpty && target.Color != us)
                AddPawn(sq, to, r1 == promoRank, MoveFlags.Capture, list);
            else if (to == pos.EnPassant)
                list.Add(new Move(sq, to, PieceType.None, MoveFlags.Capture | MoveFlags.EnPassant));
        }
    }

    private static void AddPawn(int from, int to, bool promo, MoveFlags flags, List<Move> list) {
        if (!promo) { list.Add(new Move(from, to, PieceType.None, flags)); return; }
        foreach (var pt in Promotions)
            list.Add(new Move(from, to, pt, flags | MoveFlags.Promotion));
    }

    private static void StepMoves(Position pos, int sq, PieceColor us, (int df, int dr)[] deltas, List<Move> list) {
        int f = Square.File(sq), r = Square.Rank(sq);
        foreach (var (df, dr) in deltas) {
            int nf = f + df, nr = r + dr;
            if (!Square.OnBoard(nf, nr)) continue;
            int to = Square.Make(nf, nr);
            var target = pos[to];
            if (target.IsEmpty) list.Add(new Move(sq, to, PieceType.None, MoveFlags.None));
            else if (target.Color != us) list.Add(new Move(sq, to, PieceType.None, MoveFlags.Capture));
        }
    }

    /// <summary>
    /// Each ray continues through empty squares and stops at the first occupied one, which is
    /// included as a capture only when it holds an enemy piece.
    /// </summary>
    private static void SlideMoves(Position pos, int sq, PieceColor us, (int df, int dr)[] dirs, List<Move> list) {
        int f = Square.File(sq), r = Square.Rank(sq);
        foreach (var (df, dr) in dirs) {
            int nf = f + df, nr = r + dr;
            while (Square.OnBoard(nf, nr)) {
                int to = Square.Make(nf, nr);
                var target = pos[to];
                if (target.IsEmpty) { list.Add(new Move(sq, to, PieceType.None, MoveFlags.None)); nf += df; nr += dr; continue; }
                if (target.Color != us) list.Add(new Move(sq, to, PieceType.None, MoveFlags.Capture));
                break;
            }
        }
    }

    private static void CastleMoves(Position pos, int sq, PieceColor us, List<Move> list) {
        int backRank = us == PieceColor.White ? 0 : 7;
        // KingFile gives the king's start file, so castling is only tried from that home square.
        if (sq != Square.Make(pos.KingFile(us), backRank)) return; // traditional or Chess960 king home square
        var them = us.Opponent();
        if (pos.IsAttacked(sq, them)) return; // can't castle out of check
        var ownRook = new Piece(PieceType.Rook, us);
        foreach (bool kingSide in new[] { true, false }) {
            var rights = us == PieceColor.White ? (kingSide ? CastlingRights.WhiteKing : CastlingRights.WhiteQueen)
                                                : (kingSide ? CastlingRights.BlackKing : CastlingRights.BlackQueen);
            if (!pos.Castling.HasFlag(rights)) continue;
            int rookSquare = Square.Make(pos.RookFile(rights), backRank);
            // Rights alone are not enough, because the rook must still stand on its start file.
            if (pos[rookSquare] != ownRook) continue;
            int kingTo = Square.Make(kingSide ? 6 : 2, backRank);
            int rookTo = Square.Make(kingSide ? 5 : 3, backRank);
            // path must be empty, except own king/rook themselves (Chess960: rook may be the one squeezing past)
            int lo = Math.Min(Math.Min(sq, rookSquare), Math.Min(kingTo, rookTo));
            int hi = Math.Max(Math.Max(sq, rookSquare), Math.Max(kingTo, rookTo));
            bool clear = true;
            for (int s2 = lo; s2 <= hi && clear; s2++)
                if (s2 != sq && s2 != rookSquare && !pos[s2].IsEmpty) clear = false;
            // every square the king crosses must be safe
            int step = kingTo > sq ? 1 : -1;
            // The king's path is checked from the square after its start up to and including
            // kingTo, for example f1 and g1 for e1 to g1. When the king is already on kingTo, no
            // squares are checked.
            for (int s2 = sq + step; clear && s2 != kingTo + step && sq != kingTo; s2 += step)
                if (pos.IsAttacked(s2, them)) clear = false;
            if (!clear) continue;
            // encode as king-takes-own-rook if Chess960 (so it's unambiguous), else king's 2-square move
            list.Add(pos.IsChess960
                ? new Move(sq, rookSquare, PieceType.None, MoveFlags.Castle | MoveFlags.Chess960)
                : new Move(sq, kingTo, PieceType.None, MoveFlags.Castle));
        }
    }

    /// <summary>Perft: count leaf nodes to a depth — the standard move-generator correctness check.</summary>
    public static long Perft(Position pos, int depth) {
        if (depth == 0) return 1;
        var moves = Legal(pos);
        // At depth 1 the list size is the count, which avoids playing each final move.
        if (depth == 1) return moves.Count;
        long count = 0;
        foreach (var m in moves) count += Perft(pos.Play(m), depth - 1);
        return count;
    }
}
