/*
 * Picks moves for a computer player in four-player chess. It scores every legal move of the player
 * whose turn it is and keeps the highest, after adding random noise scaled by Level. Score adds
 * material taken, promotion and castling bonuses, knockouts and checks seen on a cloned game, the
 * risk on the landing square, and a penalty for distance from the centre. On Hard it also
 * subtracts WorstReply, the largest value at risk among the mover's own attacked pieces. The
 * Random is kept per instance, so a nonzero seed gives repeatable choices.
 */
using BriviNo.Core.Rules;

namespace BriviNo.Core.Four
{
    /// <summary>
    /// Four-player computer. It judges a move by what it captures, whom it knocks
    /// out or checks, and how safe the square it lands on is.
    /// </summary>
    public sealed partial class FourBot
    {
        private readonly System.Random _rnd;

        public FourBotLevel Level { get; set; }

        public FourBot(FourBotLevel level = FourBotLevel.Normal, int seed = 0)
        {
            Level = level;
            // A seed of 0 means an unseeded generator.
            _rnd = seed == 0 ? new System.Random() : new System.Random(seed);
        }

        public FourMove? Choose(FourGame g)
        {
            var me = g.Turn;
            var moves = g.LegalMoves(me);
            if (moves.Count == 0) return null;

            // Noise is drawn uniformly from 0 up to this bound, so on Easy moves up to 6 points
            // apart can swap places.
            double noise = Level switch
            {
                FourBotLevel.Easy => 6,
                FourBotLevel.Normal => 1.2,
                _ => 0.35,
            };

            // Only a strictly higher score replaces the best move, so among equal scores the
            // earliest in the list wins.
            FourMove best = moves[0];
            double bestScore = double.MinValue;
            foreach (var m in moves)
            {
                double s = Score(g, me, m) + _rnd.NextDouble() * noise;
                if (s > bestScore) { bestScore = s; best = m; }
            }
            return best;
        }

        private double Score(FourGame g, int me, FourMove m)
        {
            var moving = g.Board[m.From]!.Value;
            var captured = g.Board[m.To];
            // A live king scores 100, other live pieces score ten times their Value, and a dead
            // piece scores 0.6.
            double score = 0;

            // What you take.
            if (captured is { Dead: false } c)
                score += c.Type == PieceType.King ? 100 : FourGame.Value(c) * 10;
            else if (captured is { Dead: true }) score += 0.6;   // graveyard scrap

            if (m.Promotion) score += 70;
            if (m.IsCastle) score += 6;

            var after = g.Clone();
            // Playing on a clone leaves g unchanged for the before-and-after comparisons below.
            var rec = after.Play(m);
            // A game-ending move scores 10,000 if the mover or the mover's team wins; otherwise it
            // keeps only the material score so far.
            if (after.IsOver)
                return after.Winner == me || (g.Mode == FourMode.Teams && after.Winner == FourGame.Team(me))
                    ? 10_000 : score;

            // Knocking another player out of the game.
            for (int who = 0; who < 4; who++)
                if (g.Alive[who] && !after.Alive[who] && who != me) score += 200;

            // Where the piece lands.
            int value = moving.Type == PieceType.King ? 0 : FourGame.Value(moving with { Promoted = false });
            // The piece is valued with Promoted cleared, and a king counts as 0.
            bool hanging = after.Attacked(m.To, me);
            if (hanging)
            {
                // A defended piece only risks the exchange.
                bool guarded = Defended(after, m.To, me);
                // With example values of 3 for the moved piece and 1 for its cheapest attacker, a
                // defended piece risks 30 - 10 = 20, scored as -18; an undefended one risks the
                // full 30.
                double lossIfTaken = value * 10 - (guarded ? Math.Min(value * 10, MinAttacker(after, m.To, me) * 10) : 0);
                score -= Math.Max(0, lossIfTaken) * 0.9;
            }
            else if (g.Attacked(m.From, me) && moving.Type != PieceType.Pawn)
                score += value * 6; // fled an attacked square

            // Checking an enemy king is worth picking.
            for (int who = 0; who < 4; who++)
                if (after.Alive[who] && !(g.Friendly(me, who)) && after.InCheck(who))
                    score += 3;

            // A little space and central pressure.
            int x = FourGame.X(m.To), y = FourGame.Y(m.To);
            // This is the Manhattan distance from the point (6.5, 6.5); knights and bishops pay
            // the most per unit, then pawns, then other pieces.
            double center = Math.Abs(x - 6.5) + Math.Abs(y - 6.5);
            score -= center * (moving.Type is PieceType.Knight or PieceType.Bishop ? 0.35
                             : moving.Type == PieceType.Pawn ? 0.2 : 0.08);

            // Not for the sake of it.
            if (moving.Type == PieceType.King && !m.IsCastle) score -= 3;
            // Queen moves cost 1.5 while fewer than 16 moves have been played in the game.
            if (moving.Type == PieceType.Queen && g.Moves.Count < 16) score -= 1.5;

            // Hard reads one reply deep: do not walk into any piece.
            if (Level == FourBotLevel.Hard)
                score -= WorstReply(after, me) * 0.6;

            return score;
        }

        // Another live piece of my side covers the square.
        private static bool Defended(FourGame g, int sq, int me) =>
            g.CheapestAttacker(sq, q => g.Alive[q] && g.Friendly(me, q), stopAtFirst: true) != null;

        private static int MinAttacker(FourGame g, int sq, int me) =>
            g.CheapestAttacker(sq, q => g.IsEnemy(me, q)) ?? 0;

        // After my move: what is the nastiest thing any opponent can do in reply?
        private static double WorstReply(FourGame after, int me)
        {
            double worst = 0;
            for (int i = 0; i < after.Board.Length; i++)
            {
                // Dead pieces, other players' pieces and the mover's king are skipped.
                if (after.Board[i] is not { Dead: false } p || p.Player != me || p.Type == PieceType.King) continue;
                if (!after.Attacked(i, me)) continue;
                // An attacked piece that is defended counts at 35% of ten times its value, and
                // only the single worst piece is kept, not the sum.
                worst = Math.Max(worst, FourGame.Value(p) * 10 * (Defended(after, i, me) ? 0.35 : 1));
            }
            return worst;
        }
    }
}
