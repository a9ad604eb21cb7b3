/*
 * Holds the puzzle catalogue. Puzzle records carry a FEN position, a mate length and a hint, and
 * Puzzles.All lazily joins the hand-written patterns, puzzles built from legendary games and
 * GeneratedPuzzles.All into one array that is cached on first read. FromLegends replays each game
 * that ends in mate and records the FEN after every move. It then offers the position before the
 * final move as a mate in one, and the position two plies earlier as a mate in two when MateSolver
 * confirms exactly that length. Daily and Find pick from the cached array, so its order decides
 * which puzzle each day gets.
 */
using BriviNo.Core.Legends;
using BriviNo.Core.Rules;

namespace BriviNo.Core.Learning
{
    public sealed record Puzzle(string Id, string Title, string Fen, int MateIn, string Hint, string? Source = null)
    {
        /// <summary>
        /// The FEN is parsed again on every read.
        /// </summary>
        public PieceColor ToMove => Position.FromFen(Fen).SideToMove;
        public string Goal => $"{(ToMove == PieceColor.White ? "White" : "Black")} to move — mate in {MateIn}";
    }

    public static class Puzzles
    {
        private static Puzzle[]? _all;
        /// <summary>
        /// The order is patterns, then legend puzzles, then generated ones, and Daily's index
        /// depends on it.
        /// </summary>
        public static Puzzle[] All => _all ??= Patterns.Concat(FromLegends()).Concat(GeneratedPuzzles.All).ToArray();

        /// <summary>
        /// Finish every mating legend: show the position one move before history ended,
        /// and ask the child to be the player who was there.
        /// </summary>
        private static IEnumerable<Puzzle> FromLegends()
        {
            // Only games whose move text ends in '#' are used, so every replay finishes in
            // checkmate.
            foreach (var lg in LegendaryGames.All.Where(g => g.Moves.TrimEnd().EndsWith('#')))
            {
                var g = new ChessGame();
                var sans = lg.Sans();
                // After the loop, fens[i] holds the position after i moves, with fens[0] as the
                // start.
                var fens = new List<string> { g.Position.ToFen() };
                foreach (var s in sans) { g.Play(Notation.ParseSan(g.Position, s)); fens.Add(g.Position.ToFen()); }
                var n = sans.Count;
                // The player who made move n is White when n is odd; for example, with n = 5 moves
                // 1, 3 and 5 are White's.
                var who = n % 2 == 1 ? lg.White : lg.Black;
                // fens[n - 1] is the position just before the mating move, with the winner to
                // move.
                yield return new Puzzle("l1-" + lg.Id, "Finish like " + Short(who), fens[n - 1], 1,
                    $"From {lg.Title} ({lg.Year}). Find the move {Short(who)} played.", lg.Id);
                // fens[n - 3] has the same player to move one full move earlier, and requiring a
                // length of exactly 2 excludes positions that already hold a mate in one.
                if (n >= 3 && MateSolver.MateLength(Position.FromFen(fens[n - 3]), 2) == 2)
                    yield return new Puzzle("l2-" + lg.Id, lg.Title + ": the final blow", fens[n - 3], 2,
                        $"{Short(who)} found a forced mate in two here.", lg.Id);
            }
        }

        // "Bobby Fischer" -> "Fischer"; names joined with '&' stay whole.
        private static string Short(string name) => name.Contains('&') ? name : name.Split(' ').Last();

        /// <summary>
        /// The day number times a constant is cut to an unsigned 32-bit value and reduced modulo
        /// the count, so a given day always maps to the same puzzle until the catalogue changes
        /// size.
        /// </summary>
        public static Puzzle Daily(DateOnly day) => All[(int)((uint)(day.DayNumber * 2654435761L) % (uint)All.Length)];
        /// <summary>
        /// This returns null for an unknown id, and the first match wins if ids repeat.
        /// </summary>
        public static Puzzle? Find(string id) => All.FirstOrDefault(p => p.Id == id);

        /// <summary>
        /// Pattern ids start with "p-" and legend ids with "l1-" or "l2-", which keeps them apart
        /// for Find.
        /// </summary>
        public static readonly Puzzle[] Patterns =
        {
            new("p-backrank", "The Back-Rank Mate", "6k1/5ppp/8/8/8/8/5PPP/3R2K1 w - - 0 1", 1,
                "The king is trapped behind its own pawns. Look at the last row."),
            new("p-backrank-b", "Back Rank, Black Strikes", "3r2k1/5ppp/8/8/8/8/5PPP/6K1 b - - 0 1", 1,
                "Black's rook can reach White's last row too."),
            new("p-ladder", "The Rook Ladder", "k7/7R/8/8/8/8/8/6RK w - - 0 1", 1,
                "One rook guards a row; the other gives check on the next."),
            new("p-corridor", "The Corridor", "1k6/ppp5/8/8/8/8/8/K6R w - - 0 1", 1,
                "The king's own pawns build its prison."),
            new("p-queen-king", "Queen and King Together", "6k1/8/6K1/8/8/8/8/1Q6 w - - 0 1", 1,
                "Your king guards the escape squares. The queen does the rest."),
            new("p-queen-edge", "Edge of the World", "7k/8/6K1/8/8/8/8/Q7 w - - 0 1", 1,
                "Check along the top row."),
            new("p-smothered", "The Smothered Mate", "6rk/6pp/8/6N1/8/8/8/6K1 w - - 0 1", 1,
                "The king is surrounded by its own pieces. Only a knight can reach it."),
            new("p-arabian", "The Arabian Mate", "7k/R7/5N2/8/8/8/8/6K1 w - - 0 1", 1,
                "Rook and knight work as a team in the corner."),
            new("p-anastasia", "Anastasia's Mate", "8/4Nppk/8/8/8/R7/8/1K6 w - - 0 1", 1,
                "The knight blocks the escape; the rook checks on the edge."),
            new("p-epaulette", "The Epaulette Mate", "3rkr2/8/8/8/8/8/8/4Q1K1 w - - 0 1", 1,
                "The king's own rooks sit on its shoulders like epaulettes."),
            new("p-battery", "The Diagonal Battery", "5rk1/5ppp/8/8/8/8/1B6/6QK w - - 0 1", 1,
                "The bishop supports the queen from far away."),
            new("p-damiano", "Damiano's Mate", "5rk1/5p2/6P1/8/8/8/8/K6Q w - - 0 1", 1,
                "A pawn can protect the queen right next to the king."),
            new("p-promote", "Promote with Mate", "k7/2P5/1K6/8/8/8/8/8 w - - 0 1", 1,
                "A pawn that reaches the end can become a queen."),
            new("p-queen-b", "The Queen's Revenge", "5k2/8/8/8/8/5q2/7P/7K b - - 0 1", 1,
                "Black's queen can reach the first row."),
            new("p-two-rooks-2", "Two Rooks Walk", "2k5/8/8/8/8/8/R7/1R4K1 w - - 0 1", 2,
                "First take away a row, then check on the next."),
        };
    }
}
