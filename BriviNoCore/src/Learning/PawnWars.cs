/*
 * Runs a pawn race mini-game against the computer. Choose scores each root move with a negamax
 * alpha-beta Search over Moves, which keeps only queen promotions and lists promotions and
 * captures first. Search ends a line at once when the side to move has no move, which loses, or
 * can promote, which wins; otherwise it falls back to Eval at depth zero. Eval scores only pawns,
 * from the side to move's view, and rewards advancement and passed pawns that win the race
 * measured by FastestEnemy.
 */
using BriviNo.Core.Rules;

namespace BriviNo.Core.Learning
{
    /// <summary>
    /// Pawn Wars — a miniature game that teaches chess itself through races and
    /// outbreeding, and shows why strong pieces block pawns.
    /// </summary>
    public static class PawnWars
    {
        public const int Win = 100_000;

        public static PieceColor? Winner(Position after, Move last, PieceColor mover)
        {
            if (last.IsPromotion) return mover;
            // This uses the same rule as Search, where the side left without a move loses.
            if (!MoveGenerator.HasLegalMove(after)) return mover; // blocked or stalemated: whoever moved
            return null;
        }

        /// <summary>
        /// Shallow alpha-beta. Promotions are found before pieces are considered, so the
        /// computer literally stops playing chess and runs for the promotion square.
        /// </summary>
        public static Move Choose(Position p, int depth, Random? rng = null)
        {
            rng ??= Random.Shared;
            var moves = Moves(p);
            var best = int.MinValue;
            var choices = new List<Move>();
            foreach (var m in moves)
            {
                // A promotion scores Win outright; other moves take the negated opponent score,
                // searched with a window just wider than any returned score.
                var s = m.IsPromotion ? Win : -Search(p.Play(m), depth - 1, -Win - 1, Win + 1);
                // At depth 1 the noise is 0 to 39, and deeper it is 0 to 5, so shallow play varies
                // between near-equal moves much more.
                s += rng.Next(0, depth <= 1 ? 40 : 6); // more noise at shallow depth
                // A new maximum clears the tie list, and the next line then adds this move as its
                // first entry.
                if (s > best) { best = s; choices.Clear(); }
                if (s == best) choices.Add(m);
            }
            return choices[rng.Next(choices.Count)];
        }

        private static IEnumerable<Move> Moves(Position p) =>
            from m in MoveGenerator.Legal(p) where !m.IsPromotion || m.Promotion == PieceType.Queen
            orderby m.IsPromotion descending, m.IsCapture descending
            select m;

        private static int Search(Position p, int depth, int alpha, int beta)
        {
            var moves = Moves(p).ToList();
            // -Win + 1 and Win - 1 keep terminal scores inside the root's window of -Win - 1 to
            // Win + 1.
            if (moves.Count == 0) return -Win + 1;                   // blocked: the side to move loses
            if (moves.Any(m => m.IsPromotion)) return Win - 1;        // a queening pawn wins for the mover
            if (depth <= 0) return Eval(p);
            foreach (var m in moves)
            {
                var s = -Search(p.Play(m), depth - 1, -beta, -alpha);
                // Beta cutoff: the opponent will avoid this line, so the remaining moves are not
                // searched.
                if (s >= beta) return s;
                if (s > alpha) alpha = s;
            }
            return alpha;
        }

        private static int Eval(Position p)
        {
            int score = 0;
            for (int sq = 0; sq < 64; sq++)
            {
                var q = p[sq]; if (q.Type != PieceType.Pawn) continue; // ONLY pawns matter
                // The value counts steps from the start rank; for example, a white pawn on rank
                // index 4 gets 3, which makes v = 100 + 9 * 8 = 172.
                int rank = q.Color == PieceColor.White ? Square.Rank(sq) - 1 : 6 - Square.Rank(sq); // steps advanced
                int v = 100 + rank * rank * 8;
                if (Passed(p, sq, q.Color))
                {
                    int dist = 6 - rank;
                    var mine = p.SideToMove == q.Color;
                    // The pawn wins the race if it needs no more steps than the fastest enemy
                    // pawn, with one step fewer allowed when the enemy moves next; for example, 2
                    // steps against an enemy's 3 with the pawn's side to move adds 2000 - 100.
                    v += 150 + rank * 40;
                    // The race: will it queen before anything can stop it?
                    if (dist <= FastestEnemy(p, q.Color) - (mine ? 0 : 1)) v += 2000 - dist * 50;
                }
                score += q.Color == p.SideToMove ? v : -v;
            }
            return score;
        }

        private static bool Passed(Position p, int sq, PieceColor c)
        {
            int f = Square.File(sq), r = Square.Rank(sq), dir = c == PieceColor.White ? 1 : -1;
            // Every rank ahead on the same and both neighbouring files is scanned, and any enemy
            // pawn there makes the pawn not passed.
            for (int rr = r + dir; rr >= 0 && rr < 8; rr += dir)
                for (int ff = f - 1; ff <= f + 1; ff++)
                {
                    if (ff < 0 || ff > 7) continue;
                    var q = p[Square.Make(ff, rr)];
                    if (q.Type == PieceType.Pawn && q.Color != c) return false;
                }
            return true;
        }

        private static int FastestEnemy(Position p, PieceColor c)
        {
            int fastest = 99;
            for (int sq = 0; sq < 64; sq++)
            {
                var q = p[sq];
                if (q.Type != PieceType.Pawn || q.Color == c) continue;
                int rank = q.Color == PieceColor.White ? Square.Rank(sq) - 1 : 6 - Square.Rank(sq);
                // The steps needed are 6 - rank, one fewer for a pawn on its start rank, and never
                // below 1; the result stays 99 when the enemy has no pawns.
                fastest = Math.Min(fastest, Math.Max(1, 6 - rank - (rank == 0 ? 1 : 0))); // home pawn may advance twice
            }
            return fastest;
        }
    }
}
