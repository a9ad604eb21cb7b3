/*
 * Searches for forced checkmates. FirstForcingMove tries the side to move's legal moves with
 * checks first and asks Forces whether every reply still leaves a mate within the remaining move
 * budget. Forces recurses through CanForceMateFast, which handles the final attacking move itself
 * and hands longer lines to CanForceMate. BestDefence and MateLength reuse CanForceMate to measure
 * how long a defender survives and how short the quickest mate is.
 */
using BriviNo.Core.Rules;

namespace BriviNo.Core.Learning
{
    /// <summary>
    /// The brain of the puzzle trainer: a small alpha-beta-style search that
    /// knows only one objective — force checkmate.
    /// </summary>
    public static partial class MateSolver
    {
        /// <summary>
        /// Stalemate, meaning no legal move while not in check, does not count as mate.
        /// </summary>
        public static bool IsMate(Position p) => p.InCheck() && !MoveGenerator.HasLegalMove(p);

        /// <summary>First move of a forced mate in at most <paramref name="n"/> moves for the side to move, or null.</summary>
        public static Move? FirstForcingMove(Position p, int n)
        {
            foreach (var m in Ordered(p))
                if (Forces(p, m, n)) return m;
            return null;
        }

        /// <summary>This exact move begins (and completes) a forced mate in at most n moves.</summary>
        public static bool Forces(Position p, Move m, int n)
        {
            var after = p.Play(m);
            if (IsMate(after)) return true;
            // n counts the attacker's moves, so with n = 1 only an immediate mate qualifies.
            if (n <= 1) return false;
            var replies = MoveGenerator.Legal(after);
            // A defender with no legal reply who is not mated is stalemated, which is not a forced
            // mate.
            if (replies.Count == 0) return false; // stalemate
            // One reply that escapes mate within n - 1 further attacker moves is enough to reject
            // the move.
            foreach (var r in replies)
                if (!CanForceMateFast(after.Play(r), n - 1)) return false;
            return true;
        }

        // The side to move can force mate within n of its own moves.
        private static bool CanForceMate(Position p, int n) => n >= 1 && FirstForcingMove(p, n) != null;

        // One ply shortcut: only mates themselves count.
        private static bool CanForceMateFast(Position p, int n)
        {
            // On the last attacking move this scans directly for any move that leaves the opponent
            // in check with no legal move.
            if (n == 1)
            {
                foreach (var m in MoveGenerator.Legal(p))
                {
                    var a = p.Play(m);
                    if (a.InCheck() && !MoveGenerator.HasLegalMove(a)) return true;
                }
                return false;
            }
            return CanForceMate(p, n);
        }

        /// <summary>The most resistant legal move: prefer captures, then whatever survives longest.</summary>
        public static Move? BestDefence(Position p, int attackerMovesLeft)
        {
            Move? best = null;
            var bestResistance = -1;
            // Captures are tried first, and since only a strictly greater resistance replaces the
            // best move, a capture wins ties against a quiet move.
            foreach (var m in MoveGenerator.Legal(p).OrderByDescending(x => x.IsCapture))
            {
                var after = p.Play(m);
                // r climbs until the attacker can force mate in r, capped at attackerMovesLeft;
                // for example, with a budget of 3 and a mate in 2 after this move, r ends at 2.
                var r = 1;
                while (r < attackerMovesLeft && !CanForceMate(after, r)) r++;
                if (r > bestResistance)
                {
                    bestResistance = r;
                    best = m;
                }
            }
            return best;
        }

        public static int MateLength(Position p, int max)
        {
            // Lengths are tried from 1 upward, so the shortest mate is returned, and 0 means none
            // within max.
            for (var n = 1; n <= max; n++) if (CanForceMate(p, n)) return n;
            return 0;
        }

        // Checks first, then captures.
        private static IEnumerable<Move> Ordered(Position p) =>
            from m in MoveGenerator.Legal(p)
            let gives = p.Play(m).InCheck()
            orderby gives descending, m.IsCapture descending
            select m;
    }
}
