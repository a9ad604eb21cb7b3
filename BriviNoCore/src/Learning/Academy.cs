/*
 * Holds the fixed catalogue of training courses and levels, and the logic that judges play on
 * them. Each Level has a FEN start position, a kind, and for star levels a space-separated list of
 * target squares. The mate course is built from Puzzles.Patterns rather than written out. StarPar
 * runs a breadth-first search for the fewest safe moves that reach every star, handing the turn
 * back to White after each move through PlayerToMove. Captures, BanquetCleared and MatchesSpecial
 * check progress during play, and Rate turns the result into one to three gems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriviNo.Core.Rules;

namespace BriviNo.Core.Learning;

/// <summary>
/// Stars is empty for every kind except Stars. For Mate levels N carries the pattern's MateIn
/// value, and later pawn-war levels set it to 3 or 5.
/// </summary>
public sealed record Level(string Id, string Title, string Text, string Fen, LevelKind Kind,
    string Stars = "", SpecialGoal Special = SpecialGoal.None, int N = 1)
{
    /// <summary>
    /// The string is parsed again on every access, and an empty Stars gives an empty list. Order
    /// follows the string: the star at index i becomes bit i of the mask in StarPar.
    /// </summary>
    public IReadOnlyList<int> StarSquares => Stars.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(Square.Parse).ToList();
}

public sealed record Course(string Id, string Title, string Icon, string Audience, string Blurb, Level[] Levels);

public static class Academy
{
    /// <summary>
    /// Courses and their levels appear in the order written. The mate course projects each
    /// pattern's Id, Title, Hint, Fen and MateIn into a Mate level with no stars.
    /// </summary>
    public static readonly Course[] Courses =
    {
        new("steps", "First Steps", "♟", "Ages 5+",
            "Meet each piece by sending it on a treasure hunt. Collect every star!",
            new[]
            {
                new Level("rook-1", "The Rook Rolls", "The rook moves in straight lines — up, down, left and right — as far as it likes. Collect the stars!",
                    "8/8/8/8/8/8/8/R7 w - - 0 1", LevelKind.Stars, "a6 f6 f2"),
                new Level("rook-2", "Rook Around the Castle", "Plan your path: a rook can turn a corner in two moves.",
                    "8/8/8/8/3R4/8/8/8 w - - 0 1", LevelKind.Stars, "d8 h8 h1 a1"),
                new Level("bishop-1", "The Bishop Slides", "The bishop moves diagonally and always stays on squares of one colour.",
                    "8/8/8/8/8/8/8/2B5 w - - 0 1", LevelKind.Stars, "e3 g5 d8"),
                new Level("bishop-2", "Zig-Zag Bishop", "Diagonals only. Some stars need a little detour.",
                    "8/8/8/8/8/8/8/5B2 w - - 0 1", LevelKind.Stars, "h3 c8 a6 d3"),
                new Level("queen-1", "The Mighty Queen", "The queen moves like a rook and a bishop together. She's the strongest piece!",
                    "8/8/8/8/8/8/8/3Q4 w - - 0 1", LevelKind.Stars, "d5 h5 e8 a4"),
                new Level("king-1", "The King's Stroll", "The king moves one square in any direction. Slow but important!",
                    "8/8/8/8/8/8/8/4K3 w - - 0 1", LevelKind.Stars, "e3 g3 g5 c5"),
                new Level("knight-1", "The Knight Jumps", "The knight jumps in an L: two squares one way, then one to the side. It can leap over anything!",
                    "8/8/8/8/8/8/8/1N6 w - - 0 1", LevelKind.Stars, "c3 e4 f6"),
                new Level("knight-2", "Knight's Quest", "Knights need practice. Find the shortest route through every star.",
                    "8/8/8/8/8/8/8/6N1 w - - 0 1", LevelKind.Stars, "h3 f4 d5 b6 a8"),
                new Level("pawn-1", "The Brave Pawn", "Pawns march forward one square — or two on their very first move. Reach the far side to become a queen!",
                    "8/8/8/8/8/8/4P3/8 w - - 0 1", LevelKind.Stars, "e4 e6 e8"),
            }),
        new Course("safety", "Safe Squares", "♖", "Ages 6+",
            "Collect the stars without landing where a black piece could capture you.",
            new[]
            {
                new Level("safe-1", "Watch the Rook", "Black's rook guards its whole row and column. Don't land there!",
                    "8/8/8/8/8/8/1r6/7R w - - 0 1", LevelKind.Stars, "h8 c8 c5"),
                new Level("safe-2", "Bishop's Shadow", "The black bishop guards its diagonals. Find a safe path.",
                    "8/8/8/3b4/8/8/8/R7 w - - 0 1", LevelKind.Stars, "a8 h8 h1"),
                new Level("safe-3", "Knight Patrol", "A black knight is on guard. Count its jumps before you land.",
                    "8/8/8/4n3/8/8/8/Q7 w - - 0 1", LevelKind.Stars, "a8 h8 h1 d4"),
                new Level("safe-4", "Through the Guards", "Two guards now. Plan carefully — or capture a guard if it's safe!",
                    "8/8/2r5/8/8/5b2/8/N7 w - - 0 1", LevelKind.Stars, "b3 d4 e6 g7"),
                new Level("safe-5", "The Queen's Gauntlet", "Even the queen must respect guards.",
                    "8/1n6/8/8/4r3/8/8/Q7 w - - 0 1", LevelKind.Stars, "a8 h7 h1 f3"),
            }),
        new Course("banquet", "The Royal Banquet", "♕", "Ages 7+",
            "Every move must be a capture. Eat your way across the board until nothing is left!",
            new[]
            {
                new Level("feast-1", "Rook's Dinner", "Capture with every move. Choose the order wisely!",
                    "8/8/8/1p3p2/8/8/8/1R3p2 w - - 0 1", LevelKind.Banquet),
                new Level("feast-2", "Bishop's Buffet", "Diagonals only — and every move must eat something.",
                    "8/6p1/8/4p3/8/2p5/8/B7 w - - 0 1", LevelKind.Banquet),
                new Level("feast-3", "Knight's Feast", "The hungry knight leaps from snack to snack.",
                    "8/8/3p4/8/2p1p3/8/3p4/1N6 w - - 0 1", LevelKind.Banquet),
                new Level("feast-4", "The Queen's Banquet", "The queen can eat in eight directions. Leave none behind!",
                    "1p4p1/8/8/1p6/8/4p3/8/1Q4p1 w - - 0 1", LevelKind.Banquet),
                new Level("feast-5", "Dinner for Two", "Two pieces share the table. Every move must still be a capture.",
                    "8/8/2p2p2/4p3/8/2p2p2/8/2R1N3 w - - 0 1", LevelKind.Banquet),
            }),
        new Course("special", "Secret Moves", "♘", "Ages 8+",
            "The rules that surprise everyone: castling, en passant, promotion and escaping check.",
            new[]
            {
                new Level("castle-k", "Castle Kingside", "Castling: the king jumps two squares towards a rook, and the rook hops over it. Click the king, then the square two steps right.",
                    "4k3/8/8/8/8/8/PPPPPPPP/R3K2R w KQ - 0 1", LevelKind.Special, Special: SpecialGoal.CastleShort),
                new Level("castle-q", "Castle Queenside", "Castling works on the other side too — the king still moves only two squares, this time to the left.",
                    "4k3/8/8/8/8/8/PPPPPPPP/R3K2R w KQ - 0 1", LevelKind.Special, Special: SpecialGoal.CastleLong),
                new Level("enpassant", "En Passant!", "Black's pawn just jumped two squares and landed beside yours. Your pawn may capture it as if it had moved only one: move diagonally behind it.",
                    "4k3/8/8/3pP3/8/8/8/4K3 w - d6 0 2", LevelKind.Special, Special: SpecialGoal.EnPassant),
                new Level("promote", "Crown a Pawn", "Push the pawn to the last row and choose a new piece. Most players pick a queen!",
                    "4k3/1P6/8/8/8/8/8/4K3 w - - 0 1", LevelKind.Special, Special: SpecialGoal.Promote),
                new Level("escape-run", "Escape: Run!", "Your king is in check. One way out is to step out of the line of fire.",
                    "4r1k1/8/8/8/8/8/8/4K3 w - - 0 1", LevelKind.Special, Special: SpecialGoal.Escape),
                new Level("escape-block", "Escape: Block!", "The king has nowhere to run. Put a piece between your king and the attacker.",
                    "4k3/8/8/8/8/8/5BPP/r6K w - - 0 1", LevelKind.Special, Special: SpecialGoal.Escape),
                new Level("escape-capture", "Escape: Capture!", "No running, no blocking — take the attacker!",
                    "6k1/8/8/8/8/8/6PP/2R2q1K w - - 0 1", LevelKind.Special, Special: SpecialGoal.Escape),
            }),
        new Course("mates", "Checkmate Academy", "♛", "Ages 9+",
            "Checkmate wins the game. Learn the famous patterns every champion knows.",
            Puzzles.Patterns.Select(p => new Level(p.Id, p.Title, p.Hint, p.Fen, LevelKind.Mate, "", SpecialGoal.None, p.MateIn)).ToArray()),
        new Course("pawnwars", "Pawn Wars", "⚔", "Everyone",
            "Only pawns, against the computer. The first pawn to reach the other side wins — and if you can't move, you lose!",
            new[]
            {
                new Level("pw-1", "Skirmish", "Three pawns each. Push, capture, and break through!",
                    "8/ppp5/8/8/8/8/PPP5/8 w - - 0 1", LevelKind.PawnWars),
                new Level("pw-2", "Battle Line", "Five pawns each. Look for a pawn that nobody can stop.",
                    "8/1ppppp2/8/8/8/8/1PPPPP2/8 w - - 0 1", LevelKind.PawnWars, N: 3),
                new Level("pw-3", "The Great War", "All eight pawns. The computer is thinking harder now!",
                    "8/pppppppp/8/8/8/8/PPPPPPPP/8 w - - 0 1", LevelKind.PawnWars, N: 5),
            }),
    };

    /// <summary>
    /// Returns null when no course has the id. The comparison is ordinal and case-sensitive,
    /// because it uses string equality.
    /// </summary>
    public static Course? FindCourse(string id) => Courses.FirstOrDefault(c => c.Id == id);

    /// <summary>Hands the move to the given player (White by default) and clears the en passant square.</summary>
    public static Position PlayerToMove(Position p, PieceColor player = PieceColor.White)
    {
        // When the player already has the move, the same position comes back unchanged, including
        // any en passant square.
        if (p.SideToMove == player) return p;
        // In the FEN fields, index 1 is the side to move and index 3 is the en passant target.
        // Castling rights and the move clocks pass through untouched.
        var f = p.ToFen().Split(' ');
        f[1] = player == PieceColor.White ? "w" : "b";
        // An en passant square only makes sense right after the opponent's double step, so it is
        // cleared whenever the turn is forced over.
        f[3] = "-";
        return Position.FromFen(string.Join(' ', f));
    }

    /// <summary>True when a black piece attacks the square.</summary>
    public static bool Caught(Position p, int sq) => p.IsAttacked(sq, PieceColor.Black);

    /// <summary>Fewest moves to collect everything; the shape for every level is fixed and tiny, so
    /// an honest breadth-first search (safe squares only) is the par. Returns 0 when unreachable.</summary>
    public static int StarPar(Level lv)
    {
        // The list is read once, because StarSquares parses the string again on each access.
        IReadOnlyList<int> stars = lv.StarSquares;
        // The mask has one bit per star, so three stars give 0b111 = 7. With no stars the mask is
        // 0, so the first safe move already reaches it and the par is 1.
        int all = (1 << stars.Count) - 1;
        var start = Position.FromFen(lv.Fen);
        // A state key is the piece-placement field plus the collected mask. Side to move is left
        // out because every queued position has White to move. The same board with different stars
        // collected is a different state.
        var seen = new HashSet<string> { start.ToFen().Split(' ')[0] + ":" + 0 };
        var queue = new Queue<(Position pos, int got, int d)>();
        queue.Enqueue((start, 0, 0));
        while (queue.Count > 0)
        {
            var (pos, got, d) = queue.Dequeue();
            // Entries leave the queue in nondecreasing depth. Once one is deeper than 40, all
            // remaining entries are too, so the search stops and falls through to 0.
            if (d > 40) break;
            foreach (var m in MoveGenerator.Legal(pos))
            {
                Position next = pos.Play(m);
                // A move is dropped when a black piece attacks the landing square afterwards. The
                // test runs on the new position, so capturing a guard removes that guard's
                // attacks.
                if (Caught(next, m.To)) continue;
                int g = got;
                // Every star is checked, so a square listed twice sets both of its bits in a
                // single move.
                for (int i = 0; i < stars.Count; i++) if (stars[i] == m.To) g |= 1 << i;
                // The goal is tested when a move is generated, not when it is dequeued. In
                // breadth-first order that first hit is the minimum. For example, a rook on a1
                // with stars a6 f6 f2 goes a1-a6, a6-f6, f6-f2, giving a par of 3.
                if (g == all) return d + 1;
                // Black never moves in this search. Handing the turn back to White means the next
                // expansion generates White's moves again.
                Position turned = PlayerToMove(next);
                if (seen.Add(turned.ToFen().Split(' ')[0] + ":" + g))
                    queue.Enqueue((turned, g, d + 1));
            }
        }
        // Reached when the queue empties or the depth cap stops the search.
        return 0;
    }

    /// <summary>
    /// Legal moves filtered to captures only. In a banquet level an empty list means the player
    /// cannot continue.
    /// </summary>
    public static List<Move> Captures(Position p) =>
        MoveGenerator.Legal(p).Where(m => m.IsCapture).ToList();

    /// <summary>
    /// Banquet hint: the first capture of a capture-only sequence that clears every black piece,
    /// the turn handed back to the player after each capture as in play; null when none exists.
    /// </summary>
    public static Move? BanquetSolution(Position p)
    {
        foreach (var m in Captures(p))
        {
            var next = PlayerToMove(p.Play(m), p.SideToMove);
            if (BanquetCleared(next) || BanquetSolution(next) != null) return m;
        }
        return null;
    }

    public static bool BanquetCleared(Position p)
    {
        // Any black piece on any of the 64 squares means the banquet is not finished. White pieces
        // do not count.
        for (int s = 0; s < 64; s++) if (!p[s].IsEmpty && p[s].Color == PieceColor.Black) return false;
        return true;
    }

    /// <summary>
    /// Files are numbered from 0 at the a-file, so kingside castling lands the king on file 6 (g)
    /// and queenside on file 2 (c). For Escape the move itself is not inspected: only the position
    /// before it must be in check.
    /// </summary>
    public static bool MatchesSpecial(SpecialGoal goal, Move m, Position before) => goal switch
    {
        SpecialGoal.CastleShort => m.IsCastle && Square.File(m.To) == 6,
        SpecialGoal.CastleLong => m.IsCastle && Square.File(m.To) == 2,
        SpecialGoal.EnPassant => m.IsEnPassant,
        SpecialGoal.Promote => m.IsPromotion,
        SpecialGoal.Escape => before.InCheck(),
        _ => false,
    };

    /// <summary>Star levels: three gems at par, two within par plus two moves, else one.
    /// Other levels: three gems without mistakes, two with one mistake, else one.</summary>
    public static int Rate(Level lv, int movesUsed, int par, int mistakes)
    {
        // Star example with par 5: five moves earn 3 gems, seven earn 2, eight earn 1. With a par
        // of 0 from an unreachable search, any positive move count earns at most 2.
        switch (lv.Kind)
        {
            case LevelKind.Stars:
                return movesUsed <= par ? 3 : movesUsed <= par + 2 ? 2 : 1;
            default:
                // Zero mistakes earn 3 gems, one earns 2, and two or more earn 1. Moves used and
                // par play no part here.
                return mistakes == 0 ? 3 : mistakes == 1 ? 2 : 1;
        }
    }
}
