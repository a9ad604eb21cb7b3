/*
 * Holds the full state of a four-player game on a 196-square array and runs its rules. LegalMoves
 * gathers candidate moves per piece through Pseudo and Castles. It keeps only those after which
 * InCheck is false, testing each on a temporary board. Play checks a move against that list,
 * applies it, scores any capture, logs a record and calls Advance, which passes the turn to the
 * next living player and eliminates anyone left without moves. Eliminated players' pieces stay on
 * the board flagged Dead, and CheckEnd decides after each step whether the game is over and who
 * won.
 */
using BriviNo.Core.Rules;

namespace BriviNo.Core.Four;

/// <summary>The 4-player board: 14×14 with the four 3×3 corners removed.</summary>
public sealed partial class FourGame
{
    public const int BoardSize = 14;
    /// <summary>
    /// Indexed by player number, which is also the turn order Advance follows.
    /// </summary>
    public static readonly string[] Names = { "Red", "Blue", "Yellow", "Green" };

    /// <summary>
    /// Squares are numbered row by row, y*14+x, so 196 slots exist, of which the 36 corner squares
    /// are never valid.
    /// </summary>
    public static int Sq(int x, int y) => y * BoardSize + x;
    public static int X(int sq) => sq % BoardSize;
    public static int Y(int sq) => sq / BoardSize;

    /// <summary>Off-board corners are 3×3: a square is on the board when x or y lies in 3..10.</summary>
    public static bool Valid(int x, int y) =>
        x >= 0 && y >= 0 && x < BoardSize && y < BoardSize && (x >= 3 && x <= 10 || (y >= 3 && y <= 10));

    /// <summary>
    /// Files a..n follow x and ranks count up from the bottom row, so Sq(3, 13) names "d1" and
    /// Sq(3, 0) names "d14".
    /// </summary>
    public static string Name(int sq) => $"{"abcdefghijklmn"[X(sq)]}{BoardSize - Y(sq)}";

    public static int Team(int p) => p % 2; // Red 0 & Yellow 2 share a team; Blue 1 & Green 3

    /// <summary>
    /// A promoted piece is worth 1 whatever it became, so a queen made from a pawn scores like a
    /// pawn when captured; the king is worth 0 because taking it is scored through elimination
    /// instead.
    /// </summary>
    public static int Value(FourPiece p) => p.Promoted ? 1 : p.Type switch
    {
        PieceType.Pawn => 1,
        PieceType.Knight => 3,
        PieceType.Bishop => 3,
        PieceType.Rook => 5,
        PieceType.Queen => 9,
        _ => 0,
    };

    public FourMode Mode { get; }
    /// <summary>
    /// Null is an empty square; pieces of eliminated players stay here with Dead set and keep
    /// occupying their squares.
    /// </summary>
    public FourPiece?[] Board { get; private set; } = new FourPiece?[BoardSize * BoardSize];
    /// <summary>
    /// Player to move, starting at 0 (Red); only Advance changes it.
    /// </summary>
    public int Turn { get; private set; }
    public bool[] Alive { get; private set; } = { true, true, true, true };
    /// <summary>
    /// Indexed by player; only changed in FreeForAll mode.
    /// </summary>
    public int[] Points { get; private set; } = new int[4];
    public bool IsOver { get; private set; }
    public int? Winner { get; private set; }
    public List<FourRecord> Moves { get; private set; } = new();
    public FourMove? LastMove => Moves.Count > 0 ? Moves[^1].Move : null;
    /// <summary>
    /// Each entry pairs a player with a message; -1 marks a game-wide reason for ending.
    /// </summary>
    public List<(int Player, string Desc)> Events { get; private set; } = new();
    /// <summary>
    /// Plies by all players since the last capture or pawn move.
    /// </summary>
    private int _quiet;

    public FourGame(FourMode mode = FourMode.FreeForAll)
    {
        Mode = mode;
        var back = new[]
        {
            PieceType.Rook, PieceType.Knight, PieceType.Bishop, PieceType.Queen,
            PieceType.King, PieceType.Bishop, PieceType.Knight, PieceType.Rook,
        };
        var backAlt = new[]
        {
            PieceType.Rook, PieceType.Knight, PieceType.Bishop, PieceType.King,
            PieceType.Queen, PieceType.Bishop, PieceType.Knight, PieceType.Rook,
        };
        for (int c = 0; c < 8; c++)
        {
            Board[Sq(3 + c, 13)] = new FourPiece(back[c], 0);
            Board[Sq(3 + c, 12)] = new FourPiece(PieceType.Pawn, 0);
            Board[Sq(0, 3 + c)] = new FourPiece(back[c], 1);
            Board[Sq(1, 3 + c)] = new FourPiece(PieceType.Pawn, 1);
            // Yellow and Green use backAlt, so kings start at Red (7,13), Blue (0,7), Yellow (6,0)
            // and Green (13,6).
            Board[Sq(3 + c, 0)] = new FourPiece(backAlt[c], 2);
            Board[Sq(3 + c, 1)] = new FourPiece(PieceType.Pawn, 2);
            Board[Sq(13, 3 + c)] = new FourPiece(backAlt[c], 3);
            Board[Sq(12, 3 + c)] = new FourPiece(PieceType.Pawn, 3);
        }
    }

    /// <summary>
    /// The constructor lays out the opening position, then the initializer replaces every field
    /// with new arrays and lists copied from this game, so writes to the clone's collections don't
    /// reach this one.
    /// </summary>
    public FourGame Clone() => new(Mode)
    {
        Board = (FourPiece?[])Board.Clone(), Turn = Turn,
        Alive = (bool[])Alive.Clone(), Points = (int[])Points.Clone(),
        IsOver = IsOver, Winner = Winner,
        Moves = new List<FourRecord>(Moves), Events = new List<(int, string)>(Events),
        _quiet = _quiet,
    };

    // Fwd[p] = player p's pawn direction (Red up, Blue right, Yellow down, Green left in screen xy).
    private static readonly (int, int)[] Fwd = { (0, -1), (1, 0), (0, 1), (-1, 0) };
    /// <summary>
    /// Red promotes on y=6, Blue on x=7, Yellow on y=7 and Green on x=6, the first line past the
    /// middle of the board in each pawn's direction; only Add checks this, and only for pawns.
    /// </summary>
    private static bool Promotes(int p, int x, int y) => p switch
    {
        0 => y == 6,
        1 => x == 7,
        2 => y == 7,
        _ => x == 6,
    };
    /// <summary>
    /// These match the lines the constructor fills with pawns; only from there may a pawn advance
    /// two squares.
    /// </summary>
    private static bool PawnHome(int p, int x, int y) => p switch
    {
        0 => y == 12,
        1 => x == 1,
        2 => y == 1,
        _ => x == 12,
    };
    private static readonly (int, int)[] Rook = { (1, 0), (-1, 0), (0, 1), (0, -1) };
    private static readonly (int, int)[] Bish = { (1, 1), (1, -1), (-1, 1), (-1, -1) };
    private static readonly (int, int)[] Kn =
        { (1, 2), (2, 1), (-1, 2), (-2, 1), (1, -2), (2, -1), (-1, -2), (-2, -1) };

    /// <summary>
    /// Eliminated players are never enemies, and in Teams mode teammates aren't either.
    /// </summary>
    public bool IsEnemy(int p, int q) => q != p && Alive[q] && !Friendly(p, q);
    public bool Friendly(int a, int b) => a == b || (Mode == FourMode.Teams && Team(a) == Team(b));

    /// <summary>Cheapest piece (of an attacking player) that attacks <paramref name="sq"/>;
    /// King counts as 50 so safety comparisons can still use it. Null if unattacked.</summary>
    public int? CheapestAttacker(int sq, Func<int, bool> attacker, bool stopAtFirst = false)
    {
        int x = X(sq), y = Y(sq);
        // Holds the lowest value found so far; kings score 50 so any real piece beats them.
        int? best = null;

        bool Small(FourPiece? p, out FourPiece q)
        {
            // Accepts only live pieces of a player the predicate picks; Player -1 is excluded
            // before the predicate runs.
            q = p.GetValueOrDefault();
            return p is { } s && s.Dead == false && s.Player != -1 && attacker(s.Player);
        }
        bool Set(FourPiece q)
        {
            // Promoted is cleared before pricing, so here a queen made from a pawn counts 9, not
            // the 1 that Value gives it.
            var price = q.Type == PieceType.King ? 50 : Value(q with { Promoted = false });
            if (best == null || price < best) best = price;
            // True makes the caller return at once: always under stopAtFirst, otherwise only for a
            // pawn, since nothing costs less than 1. Under stopAtFirst the result is the first
            // attacker found in the order pawns, knights, orthogonal rays, diagonal rays, not
            // necessarily the cheapest.
            return stopAtFirst || price == 1;
        }

        for (int p = 0; p < 4; p++)
        {
            if (!attacker(p)) continue;
            var (dx, dy) = Fwd[p];
            foreach (int side in new[] { -1, 1 })
            {
                // A pawn captures one step forward and one sideways, so its origin is one step
                // back along Fwd[p] and one to either side; for Red, forward (0,-1), that gives
                // (x+1, y+1) and (x-1, y+1).
                int ax = x - dx - (dx == 0 ? side : 0), ay = y - dy - (dy == 0 ? side : 0);
                if (Valid(ax, ay) && Board[Sq(ax, ay)] is { Type: PieceType.Pawn } bp
                    && !bp.Dead && bp.Player == p && Set(bp))
                    return best;
            }
        }
        foreach (var (kx, ky) in Kn)
        {
            int ax = x + kx, ay = y + ky;
            if (Valid(ax, ay) && Small(Board[Sq(ax, ay)], out var kp)
                && kp.Type == PieceType.Knight && Set(kp)) return best;
        }
        // Orthogonal rays look for rooks and diagonal rays for bishops; queens count on both, and
        // a king only when adjacent (d == 1).
        foreach (var (dirs, types) in new[] { (Rook, PieceType.Rook), (Bish, PieceType.Bishop) })
        {
            foreach (var (dx, dy) in dirs)
            {
                int ax = x + dx, ay = y + dy, d = 1;
                while (Valid(ax, ay))
                {
                    if (Board[Sq(ax, ay)] is { } sp)
                    {
                        if (Small(sp, out var cp) && (cp.Type == types
                            || cp.Type == PieceType.Queen || (d == 1 && cp.Type == PieceType.King))
                            && Set(cp)) return best;
                        // The first occupied square ends the ray whether it attacks or not, so
                        // Dead pieces still block lines.
                        break;
                    }
                    ax += dx; ay += dy; d++;
                }
            }
        }
        return best;
    }

    /// <summary>A live piece of a living enemy of <paramref name="p"/> attacks <paramref name="sq"/>.</summary>
    public bool Attacked(int sq, int p) => CheapestAttacker(sq, q => IsEnemy(p, q), stopAtFirst: true) != null;

    public int? KingSquare(int p)
    {
        // Returns the first live king of p in board order, or null once that king was captured or
        // flagged Dead.
        for (int i = 0; i < Board.Length; i++)
            if (Board[i] is { Type: PieceType.King, Dead: false } k && k.Player == p) return i;
        return null;
    }

    public bool InCheck(int p)
    {
        // A player without a live king is never in check.
        return KingSquare(p) is { } k && Attacked(k, p);
    }

    // --- move generation ---
    private void Pseudo(int from, List<FourMove> moves)
    {
        // Generates moves by movement pattern only; LegalMoves later drops those that leave the
        // mover in check.
        if (Board[from] is not { } pc || pc.Dead) return;
        int x = X(from), y = Y(from), me = pc.Player;

        // False off the board or on a live piece of the mover's side; true on an empty square or a
        // capture. capture reports any occupied square so a slide stops there, and a Dead piece
        // may be taken like an enemy.
        bool TryAdd(int tx, int ty, out bool capture)
        {
            capture = false;
            if (!Valid(tx, ty)) return false;
            var t = Board[Sq(tx, ty)];
            if (t is null) return true;
            capture = true;
            return t.Value.Dead || !Friendly(me, t.Value.Player);
        }
        void Add(int tx, int ty) => moves.Add(new FourMove(from, Sq(tx, ty),
            pc.Type == PieceType.Pawn && Promotes(me, tx, ty)));
        void Slide((int, int)[] dirs, bool once)
        {
            foreach (var (dx, dy) in dirs)
            {
                int tx = x + dx, ty = y + dy;
                while (TryAdd(tx, ty, out bool cap))
                {
                    Add(tx, ty);
                    // once limits knights and the king to the first step of each offset.
                    if (cap || once) break;
                    tx += dx; ty += dy;
                }
            }
        }

        switch (pc.Type)
        {
            case PieceType.Rook: Slide(Rook, false); break;
            case PieceType.Bishop: Slide(Bish, false); break;
            case PieceType.Queen: Slide(Rook, false); Slide(Bish, false); break;
            case PieceType.Knight: Slide(Kn, true); break;
            case PieceType.King:
                Slide(Rook, true); Slide(Bish, true);
                Castles(from, pc, moves);
                break;
            case PieceType.Pawn:
                var (fx, fy) = Fwd[me];
                // The single step needs an empty square, Dead pieces included, and the double step
                // from the home line needs both squares empty; en passant isn't generated.
                if (Valid(x + fx, y + fy) && Board[Sq(x + fx, y + fy)] == null)
                {
                    Add(x + fx, y + fy);
                    if (PawnHome(me, x, y) && Valid(x + 2 * fx, y + 2 * fy)
                        && Board[Sq(x + 2 * fx, y + 2 * fy)] == null)
                        Add(x + 2 * fx, y + 2 * fy);
                }
                foreach (int side in new[] { -1, 1 })
                {
                    // Diagonal captures go forward plus one sideways and need an occupant that is
                    // Dead or not on the mover's side.
                    int tx = x + fx + (fx == 0 ? side : 0), ty = y + fy + (fy == 0 ? side : 0);
                    if (Valid(tx, ty) && Board[Sq(tx, ty)] is { } t
                        && (t.Dead || !Friendly(me, t.Player))) Add(tx, ty);
                }
                break;
        }
    }

    /// <summary>Castling: the unmoved king moves two squares along its own wall toward an
    /// unmoved own rook when at least two empty squares lie between them and neither the
    /// king's square nor the two squares it crosses are attacked.</summary>
    private void Castles(int from, FourPiece king, List<FourMove> moves)
    {
        // Only the Moved flags of king and rook stand for castling rights; a king that is
        // currently attacked can't castle.
        if (king.Moved || Attacked(from, king.Player)) return;
        int kx = X(from), ky = Y(from);
        bool horiz = king.Player is 0 or 2; // Red/Yellow walls run horizontally
        foreach (int dir in new[] { -1, 1 })
        {
            // One square along the king's wall: ±1 for Red and Yellow, ±14 (a row) for Blue and
            // Green.
            int fdx = horiz ? dir : dir * BoardSize;
            int land = from + fdx;
            int gap = 0;
            for (int step = 0; step++ < 7; )
            {
                int tx = X(land), ty = Y(land);
                // The row or column test stops a ±1 step that wrapped onto the next row; an index
                // outside 0..195 fails Valid before Board is read.
                if (!Valid(tx, ty) || (horiz ? ty != ky : tx != kx)) break;
                if (Board[land] is { } p)
                {
                    // Example for Red's king at (7,13) toward +x: once (8,13) and (9,13) are
                    // empty, the rook at (10,13) is met with gap 2, and the king goes to (9,13)
                    // with the rook to (8,13). Toward -x, with gap 3, the king still moves only
                    // two, to (5,13), and the rook lands on (6,13).
                    if (p.Type == PieceType.Rook && p.Player == king.Player && !p.Moved && !p.Dead
                        && gap >= 2 && !Attacked(from + fdx, king.Player)
                        && !Attacked(from + 2 * fdx, king.Player))
                        moves.Add(new FourMove(from, from + 2 * fdx, false, land, from + fdx));
                    // The first piece met ends this direction whether or not a castle was added.
                    break;
                }
                gap++;
                land += fdx;
            }
        }
    }

    /// <summary>
    /// Builds the position after m on a copy and leaves Board untouched. The moved piece and a
    /// castling rook get Moved set, and a promotion always becomes a Queen marked Promoted.
    /// Whatever stood on To, Dead or not, is returned as captured.
    /// </summary>
    private (FourPiece?[] board, FourPiece? captured) Apply(FourMove m)
    {
        var b = (FourPiece?[])Board.Clone();
        var pc = b[m.From]!.Value with { Moved = true };
        var captured = b[m.To];
        b[m.From] = null;
        if (m.Promotion) pc = pc with { Type = PieceType.Queen, Promoted = true };
        b[m.To] = pc;
        if (m.IsCastle)
        {
            var r = b[m.RookFrom]!.Value with { Moved = true };
            b[m.RookFrom] = null;
            b[m.RookTo] = r;
        }
        return (b, captured);
    }

    public List<FourMove> LegalMoves(int p)
    {
        var result = new List<FourMove>();
        if (IsOver || !Alive[p]) return result;
        var pseudo = new List<FourMove>(64);
        for (int sq = 0; sq < Board.Length; sq++)
            if (Board[sq] is { Dead: false } pc && pc.Player == p) Pseudo(sq, pseudo);
        // Each candidate is tried by swapping its position into Board, because InCheck reads
        // Board; the saved array is put back before the next try.
        var keep = Board;
        foreach (var m in pseudo)
        {
            Board = Apply(m).board;
            if (!InCheck(p)) result.Add(m);
            Board = keep;
        }
        return result;
    }

    /// <summary>
    /// Only the player on turn gets moves; other squares yield an empty list.
    /// </summary>
    public List<FourMove> LegalMovesFrom(int sq) =>
        Board[sq] is { Player: var p } pc && p == Turn && !pc.Dead
            ? LegalMoves(Turn).Where(m => m.From == sq).ToList()
            : new List<FourMove>();

    public FourRecord Play(FourMove m)
    {
        if (IsOver) throw new InvalidOperationException("The game is over.");
        // Legality is a search of the full LegalMoves list, so m must equal a generated move,
        // including its promotion and castling fields.
        if (!LegalMoves(Turn).Contains(m)) throw new InvalidOperationException("Illegal move.");
        int mover = Turn;
        var pc = Board[m.From]!.Value;
        var (b, captured) = Apply(m);
        // Board must hold the new position before Eliminate runs, since Eliminate flags the
        // loser's pieces Dead on Board.
        Board = b;

        int gain = 0;
        // Only a live capture scores. Taking a king eliminates its owner and credits the mover
        // through Eliminate, so gain stays 0; a Dead piece scores nothing.
        if (captured is { Dead: false } c)
        {
            if (c.Type == PieceType.King) { Eliminate(c.Player, mover, "king"); gain = 0; }
            else gain = Value(c);
        }
        if (Mode == FourMode.FreeForAll) Points[mover] += gain;

        // Example: Red's knight from (4,13) to (5,11) reads "♞ e1–f3", with " ×" plus a glyph
        // after a capture and " =♛" after a promotion.
        string desc = $"{Glyph(pc.Type)} {Name(m.From)}–{Name(m.To)}"
            + (captured is { } e ? $" ×{Glyph(e.Type)}" : "")
            + (m.Promotion ? " =♛" : "") + (m.IsCastle ? " (castles)" : "");
        var rec = new FourRecord(mover, m, pc, captured, gain, desc);
        Moves.Add(rec);
        // Resets on any capture, even of a Dead piece, or any pawn move; otherwise counts one more
        // ply.
        _quiet = captured != null || pc.Type == PieceType.Pawn ? 0 : _quiet + 1;
        Advance(mover);
        return rec;
    }

    public void Resign(int p)
    {
        if (IsOver || !Alive[p]) return;
        Eliminate(p, null, "resign");
        // If the resigner was on turn, the turn moves on; otherwise only the end test runs and
        // Turn stays.
        if (Turn == p && !IsOver) Advance(p); else CheckEnd();
    }

    private void Advance(int last, bool skipCurrent = true)
    {
        if (CheckEnd()) return;
        int t = Turn;
        // At most four steps, so the search can come back round to the player who just moved. A
        // living player with no legal moves is eliminated on the spot, as mated if in check and
        // otherwise stalemated, and the search goes on.
        for (int step = 0; step < 4; step++)
        {
            t = (t + 1) % 4;
            if (!Alive[t]) continue;
            if (LegalMoves(t).Count == 0)
            {
                bool checkmated = InCheck(t);
                Eliminate(t, checkmated ? Checker(t, last) : null,
                    checkmated ? "mate" : "stalemate");
                if (CheckEnd()) return;
            }
            else { Turn = t; return; }
        }
        CheckEnd();
    }

    /// <summary>The player who last moved a piece that currently attacks the victim's king.</summary>
    private int? Checker(int victim, int last)
    {
        // With no live king to test, last is credited.
        if (KingSquare(victim) is not { } k) return last;
        // Looks back over at most the last four records, newest first; with 10 records that means
        // indices 9 down to 6.
        for (int i = Moves.Count - 1; i >= Moves.Count - 4 && i >= 0; i--)
        {
            int q = Moves[i].Player;
            if (!IsEnemy(victim, q)) continue;
            var keep = Alive;
            // For the Attacked call, Alive is narrowed on a copy to q and the victim, so they are
            // the only living players. The original array is restored straight after.
            Alive = (bool[])keep.Clone();
            for (int o = 0; o < 4; o++) if (o != q && o != victim) Alive[o] = false;
            bool attacks = Attacked(k, victim);
            Alive = keep;
            if (attacks) return q;
        }
        // A player is never credited with their own mate.
        return last == victim ? null : last;
    }

    private void Eliminate(int p, int? by, string why)
    {
        // Already-eliminated players are ignored, so repeated calls don't score twice.
        if (!Alive[p]) return;
        Alive[p] = false;
        for (int i = 0; i < Board.Length; i++)
            if (Board[i] is { Player: var q } pc && q == p) Board[i] = pc with { Dead = true };
        if (Mode == FourMode.FreeForAll)
        {
            // In FreeForAll a stalemated player gains 20. Any other elimination gives 20 to by
            // unless that is p itself, and a resignation has no by, so nobody scores.
            if (why == "stalemate") Points[p] += 20;
            else if (by is { } k && k != p) Points[k] += 20;
        }
        Events.Add((p, why switch
        {
            "mate" => by is { } k2 ? $"{Names[p]} is checkmated by {Names[k2]}" : $"{Names[p]} is checkmated",
            "king" => by is { } k3 ? $"{Names[k3]} captures {Names[p]}'s king" : $"{Names[p]}'s king falls",
            "stalemate" => $"{Names[p]} is stalemated (+20)",
            _ => $"{Names[p]} resigns",
        }));
    }

    private bool CheckEnd()
    {
        // Returns true once the game is over; IsOver, Winner and the closing event are set only
        // the first time.
        if (IsOver) return true;
        if (Mode == FourMode.Teams)
        {
            // A team game ends as soon as either pair loses a member. Winner is then a team
            // number: 0 for Red and Yellow, 1 for Blue and Green. If both pairs lost someone, the
            // side with any survivor wins, otherwise team 1.
            bool r = Alive[0] && Alive[2], b = Alive[1] && Alive[3];
            if (r && b) return false;
            IsOver = true;
            Winner = r ? 0 : b ? 1 : Alive[0] || Alive[2] ? 0 : 1;
            Events.Add((Winner.Value, Winner.Value == 0 ? "Red & Yellow win" : "Blue & Green win"));
            return true;
        }
        int count = Alive.Count(a => a);
        string? reason = null;
        if (count == 2)
        {
            var order = Enumerable.Range(0, 4).Where(p => Alive[p]).OrderByDescending(p => Points[p]).ToArray();
            // With two players left, a lead of more than 20 ends the game: 45 against 24 ends it,
            // 44 against 24 doesn't.
            if (Points[order[0]] - Points[order[1]] > 20) reason = $"{Names[order[1]]} can't catch up";
        }
        // The quiet limit scales with the players left: 200 plies with four, 150 with three, 100
        // with two.
        if (count > 1 && reason == null && _quiet >= 50 * count) reason = "50 moves each without a capture or pawn move";
        // With one player left, or none, the game ends without a reason event.
        if (count > 1 && reason == null) return false;
        if (reason != null) Events.Add((-1, reason));
        IsOver = true;
        // The winner is the top score among all four, eliminated players included. Ties favour a
        // living player, then the lower index, since OrderByDescending keeps the original order
        // for equal keys.
        int winner = Enumerable.Range(0, 4).OrderByDescending(p => Points[p]).ThenByDescending(p => Alive[p]).First();
        Winner = winner;
        Events.Add((winner, $"{Names[winner]} wins with {Points[winner]} points"));
        return true;
    }

    public static string Glyph(PieceType t) => t switch
    {
        PieceType.King => "♚", PieceType.Queen => "♛", PieceType.Rook => "♜",
        PieceType.Bishop => "♝", PieceType.Knight => "♞", _ => "♟",
    };
}

/// <summary>
/// In Teams, players with equal Team parity are Friendly, and no points are scored.
/// </summary>
public enum FourMode { FreeForAll, Teams }
