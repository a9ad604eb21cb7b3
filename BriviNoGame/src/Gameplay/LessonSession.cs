/*
 * Runs one lesson from a start position parsed from the level's FEN, with the local player as the
 * side to move in that position. A board click goes through OnSquare, which either selects a piece
 * or submits a move. Submit checks the move against the lesson's rule, or against a background
 * mate solver, and then hands it to Play. Play animates the move and afterwards runs a follow-up
 * that collects stars, checks for the end of the lesson, or lets the computer reply. Busy and Done
 * block input while work is pending or after Complete or Fail, and Attach must run before any
 * method that touches the world.
 */
using Godot;
using BriviNo.Core.Learning;
using BriviNo.Core.Rules;
using BriviNo.Game.Core;
using BriviNo.Game.World;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Goal = BriviNo.Core.Learning.SpecialGoal;

namespace BriviNo.Game.Gameplay;

/// <summary>
/// One running lesson on the game board: Star-walk, Banquet, Rules-lab, Checkmate
/// and Pawn-War plays. Owns the position, the move feedback and turn flow.
/// </summary>
public partial class LessonSession : Node, IBoardDirector
{
    /// <summary>
    /// Set only by Attach; the null-forgiving uses elsewhere depend on Attach having run first.
    /// </summary>
    private RealmsWorld? _world;
    /// <summary>
    /// Star squares still uncollected; removed as they are reached and refilled from the level by
    /// Restart.
    /// </summary>
    private readonly List<int> _stars;
    private int? _selected;
    /// <summary>
    /// Player moves still allowed to force mate, starting at Level.N; AfterMateMove lowers it by
    /// one after each non-mating player move.
    /// </summary>
    private int _mateLeft;
    /// <summary>
    /// Kept unchanged so that Restart can return to it.
    /// </summary>
    private readonly Position _start;
    private int _epoch;

    public Level Level { get; }
    public Course? Course { get; }
    public bool IsDaily { get; }
    /// <summary>Speed-run practice: saves no progress, stars or rewards.</summary>
    public bool Rush { get; init; }

    public Position Pos { get; private set; }
    public int MovesUsed { get; private set; }
    public int Mistakes { get; private set; }
    /// <summary>
    /// Only Star-walk lessons get a par from Academy; every other kind passes 0 to the rating.
    /// </summary>
    public int Par { get; }
    public int StarsLeft => _stars.Count;
    public int StarsTotal { get; }
    public bool Done { get; private set; }
    public bool Busy { get; private set; }
    public bool DangerShown { get; private set; }
    public PieceColor Player { get; }

    public event Action? Changed;
    public event Action<string, bool>? Say;
    public event Action<int>? Completed; // stars earned
    public event Action<string>? Failed; // why

    public LessonSession(Level level, Course? course = null, bool daily = false)
    {
        Level = level;
        Course = course;
        IsDaily = daily;
        _start = Position.FromFen(level.Fen);
        Pos = _start;
        Player = _start.SideToMove;
        _stars = level.StarSquares.ToList();
        StarsTotal = _stars.Count;
        _mateLeft = level.N;
        // Par is computed once here, because the star list is not yet touched by play.
        Par = level.Kind == LevelKind.Stars ? Academy.StarPar(level) : 0;
    }

    public void Attach(RealmsWorld world)
    {
        _world = world;
        _world.SquareClicked += OnSquare;
        _world.LocalSide = Player;
        _world.Interactive = true;
        _world.Camera.Mode = CameraMode.Game;
        _world.Camera.FlipForBlack = Player == PieceColor.Black;
        // Pawn-War lessons name the computer side; otherwise the label is the daily puzzle, then
        // the course title, then a fixed fallback.
        _world.SetOpponent(Level.Kind == LevelKind.PawnWars
            ? "Pawn General"
            : IsDaily ? "Daily Puzzle" : Course?.Title ?? "Chess University");
        // Quiet restart, so only the game-start sound plays and not the page sound as well.
        Restart(true);
        App.I.Sound.Play(Sfx.GameStart);
    }

    public override void _ExitTree()
    {
        // A session that was never attached has no handler to remove.
        if (_world == null) return;
        _world.SquareClicked -= OnSquare;
        _world.Interactive = false;
        _world.ClearMarkers();
        _world.Highlight(null);
    }

    public void Redraw()
    {
        _world!.ShowPosition(Pos, _eatenByWhite, _eatenByBlack);
        _world.ShowStars(_stars);
        _world.ShowDanger(DangerShown ? RealmsWorld.GuardedSquares(Pos) : null);
    }

    /// <summary>
    /// Mistakes and DangerShown are not reset, so mistakes from earlier tries still count toward
    /// the star rating.
    /// </summary>
    public void Restart(bool quiet = false)
    {
        Pos = _start;
        MovesUsed = 0;
        _epoch++;
        Done = false;
        Busy = false;
        _selected = null;
        _mateLeft = Level.N;
        _stars.Clear();
        _stars.AddRange(Level.StarSquares);
        _eatenByWhite.Clear();
        _eatenByBlack.Clear();
        _world!.Interactive = true;
        Redraw();
        if (!quiet) App.I.Sound.Play(Sfx.Page);
        Changed?.Invoke();
    }

    public void ToggleDanger()
    {
        DangerShown = !DangerShown;
        _world!.ShowDanger(DangerShown ? RealmsWorld.GuardedSquares(Pos) : null);
        Changed?.Invoke();
    }

    // ---------- input ----------

    private readonly List<Piece> _eatenByWhite = new();
    private readonly List<Piece> _eatenByBlack = new();

    private void OnSquare(int sq)
    {
        // Clicks are ignored while a solver or animation is pending, after the lesson has ended,
        // or when it is not the player's turn.
        if (Done || Busy || _world!.Animating) return;
        if (Pos.SideToMove != Player) return;
        List<Move> legal = MoveGenerator.Legal(Pos);

        // If a destination of the selected piece was clicked, play it.
        if (_selected is { } from && legal.Where(m => m.From == from && m.To == sq).ToList() is { Count: > 0 } moves)
        {
            _selected = null;
            _world.Highlight(null);
            // A promotion produces several moves with the same from and to squares; the queen
            // promotion is chosen when present, otherwise the first match.
            Move chosen = moves.FirstOrDefault(m => m.Promotion == PieceType.Queen, moves[0]);
            Submit(chosen);
            return;
        }
        Piece p = Pos[sq];
        if (!p.IsEmpty && p.Color == Player)
        {
            _selected = sq;
            App.I.Sound.Play(Sfx.Select);
            IEnumerable<Move> own = legal.Where(m => m.From == sq);
            // In a Banquet only captures are marked, although Submit is what rejects a
            // non-capture.
            if (Level.Kind == LevelKind.Banquet) own = own.Where(m => m.IsCapture);
            // Distinct merges the four promotion moves onto one marker.
            _world.Highlight(sq, own.Select(m => (m.To, m.IsCapture)).Distinct());
            return;
        }
        // A click that is neither a legal destination nor the player's own piece clears the
        // selection, with a knight-shape tip in Star-walk.
        if (_selected != null)
        {
            App.I.Sound.Play(Sfx.Illegal);
            if (Level.Kind == LevelKind.Stars && Pos[_selected.Value].Type == PieceType.Knight)
                Say?.Invoke("Knights jump in an L shape: two squares, then one to the side.", false);
        }
        _selected = null;
        _world.Highlight(null);
    }

    private void Submit(Move m)
    {
        Position before = Pos;
        switch (Level.Kind)
        {
            case LevelKind.Banquet:
                // A non-capture counts as a mistake and is never played, so the position stays
                // unchanged.
                if (!m.IsCapture)
                {
                    Mistakes++;
                    App.I.Sound.Play(Sfx.Wrong);
                    Say?.Invoke("At the Royal Banquet every move must capture something!", false);
                    return;
                }
                break;
            case LevelKind.Special:
                // The check runs on the position before the move, which is needed to recognise
                // castling, en passant or promotion.
                if (!Academy.MatchesSpecial(Level.Special, m, before))
                {
                    Mistakes++;
                    App.I.Sound.Play(Sfx.Wrong);
                    Say?.Invoke(SpecialNudge(), false);
                    return;
                }
                break;
            case LevelKind.Mate:
            {
                // Input stays blocked while the solver decides whether this move still forces mate
                // within the remaining count.
                Busy = true;
                int left = _mateLeft;
                int epoch = _epoch;
                // `left` is a snapshot, so the worker thread never reads _mateLeft; App.Post
                // brings the result back onto the main thread before any state changes.
                _ = Task.Run(() => MateSolver.Forces(before, m, left)).ContinueWith(t =>
                    App.Post(() =>
                    {
                        if (epoch != _epoch) return;
                        Busy = false;
                        // A result that arrives after the lesson has ended or restarted is dropped.
                        if (Done) return;
                        if (!t.Result)
                        {
                            Mistakes++;
                            App.I.Sound.Play(Sfx.Wrong);
                            Say?.Invoke(left == 1
                                ? "Not checkmate — the king can still escape. Look again!"
                                : "Close, but the defender gets away. Try another idea!", false);
                            return;
                        }
                        Play(m, AfterMateMove);
                    }));
                return;
            }
        }
        // Star-walk and Pawn-War moves, and Banquet or Rules-lab moves that passed their checks,
        // play straight away.
        Play(m, () => AfterMove(m, before));
    }

    private string SpecialNudge() => Level.Special switch
    {
        Goal.CastleShort => "Try castling: click the king, then the square two steps to the right.",
        Goal.CastleLong => "Try castling to the left: click the king, then the square two steps to the left.",
        Goal.EnPassant => "Capture the black pawn en passant: move diagonally to the square right behind it.",
        Goal.Promote => "March the pawn all the way to the last row!",
        _ => "Not this time — read the tip and try again."
    };

    /// <summary>Animates a played move, updates state, then runs the follow-up.</summary>
    private void Play(Move m, Action after)
    {
        Piece mover = Pos[m.From];
        // The pawn taken en passant sits one rank behind the destination: a white capture landing
        // on square 44 removes the pawn on 36, and a black capture landing on 20 removes the pawn
        // on 28.
        int capturedAt = m.IsEnPassant ? (mover.Color == PieceColor.White ? m.To - 8 : m.To + 8) : m.To;
        Piece captured = m.IsCapture ? Pos[capturedAt] : Piece.Empty;
        // SAN is built from the position before the move, so it must come before Pos is replaced.
        string san = Notation.ToSan(Pos, m);
        if (!captured.IsEmpty)
            (mover.Color == PieceColor.White ? _eatenByWhite : _eatenByBlack).Add(captured);
        Pos = Pos.Play(m);
        var played = new PlayedMove(m, san, Pos.ToFen(), mover, captured, capturedAt);
        // Only the player's own moves count toward MovesUsed, which the rating compares with par.
        if (mover.Color == Player) MovesUsed++;
        Busy = true;
        // Busy stays true until the animation callback, so the follow-up action always runs
        // against the new Pos.
        _world!.AnimateMove(played, Pos, () =>
        {
            Busy = false;
            after();
            Changed?.Invoke();
        });
        Changed?.Invoke();
    }

    private void AfterMove(Move m, Position before)
    {
        switch (Level.Kind)
        {
            case LevelKind.Stars:
                // Landing on a guarded square fails at once, even when it holds the last star.
                if (Academy.Caught(Pos, m.To))
                {
                    App.I.Sound.Play(Sfx.Caught);
                    Fail($"Caught! A black piece guards {Square.Name(m.To)}. Try a safer path.");
                    return;
                }
                if (_stars.Remove(m.To))
                {
                    _world!.CollectStar(m.To);
                    App.I.Sound.Play(Sfx.Star);
                }
                if (_stars.Count == 0) { Complete(); return; }
                // Star-walk has no opponent turn; the turn is handed straight back to the player.
                Pos = Academy.PlayerToMove(Pos, Player);
                if (DangerShown) _world!.ShowDanger(RealmsWorld.GuardedSquares(Pos));
                // With no legal move left, the message depends on whether the piece just moved is
                // a pawn.
                if (Pos[m.To].Type != PieceType.Pawn && MoveGenerator.Legal(Pos).Count == 0)
                { Fail("No moves left!"); return; }
                if (Pos[m.To].Type == PieceType.Pawn && MoveGenerator.Legal(Pos).Count == 0)
                { Fail("The pawn is stuck — pawns only move forward."); return; }
                break;
            case LevelKind.Banquet:
                Pos = Academy.PlayerToMove(Pos, Player);
                // The cleared check comes before the capture check, so taking the last piece
                // completes rather than fails.
                if (Academy.BanquetCleared(Pos)) { Complete(); return; }
                if (Academy.Captures(Pos).Count == 0)
                { App.I.Sound.Play(Sfx.Caught); Fail("Nothing left to capture from here — the order matters. Try again!"); return; }
                break;
            case LevelKind.Special:
                // A Rules-lab move reaches here only after MatchesSpecial accepted it, so one move
                // finishes the lesson.
                Complete();
                break;
            case LevelKind.Mate:
                // Checkmate moves are followed by AfterMateMove instead, so this case has no work
                // to do.
                break;
            case LevelKind.PawnWars:
                PieceColor? winner = PawnWars.Winner(Pos, m, Player);
                if (winner is { } w) { EndWar(w); return; }
                ComputerPawnMove();
                break;
        }
    }

    private void AfterMateMove()
    {
        // For example, with N = 2 a first move that is not mate lowers the count to 1, the defence
        // is played, and the next player move must then be mate.
        if (MateSolver.IsMate(Pos)) { Complete(); return; }
        _mateLeft--;
        Busy = true;
        var p = Pos;
        int left = _mateLeft;
        int epoch = _epoch;
        _ = Task.Run(() => MateSolver.BestDefence(p, left)).ContinueWith(t =>
            App.Post(() =>
            {
                if (epoch != _epoch) return;
                Busy = false;
                // When the solver returns no defence, no reply is played and only Busy is cleared.
                if (t.Result is { } d)
                {
                    Say?.Invoke("Good move! Now finish it.", true);
                    Play(d, () => { });
                }
            }));
    }

    private void ComputerPawnMove()
    {
        Busy = true;
        var p = Pos;
        int epoch = _epoch;
        // The search depth is at least 1, even when the level's N is 0.
        int depth = Math.Max(1, Level.N);
        _ = Task.Run(() =>
        {
            // The pause runs on the worker thread, so the board keeps animating meanwhile.
            System.Threading.Thread.Sleep(350); // let the player's move sink in
            return PawnWars.Choose(p, depth);
        }).ContinueWith(t =>
            App.Post(() =>
            {
                if (epoch != _epoch) return;
                Busy = false;
                if (Done) return;
                Move m = t.Result;
                Play(m, () =>
                {
                    // After the computer moves, the win check treats the opponent as the side that
                    // just moved.
                    if (PawnWars.Winner(Pos, m, Player.Opponent()) is { } w) EndWar(w);
                });
            }));
    }

    private void EndWar(PieceColor winner)
    {
        if (winner == Player) Complete();
        else
        {
            App.I.Sound.Play(Sfx.Lose);
            // A loss message separates a pawn breakthrough from the player being left without a
            // legal move.
            Fail(MoveGenerator.HasLegalMove(Pos) ? "The computer's pawn broke through! Try again." : "You have no moves left — blocked! Try again.");
        }
    }

    private void Complete()
    {
        Done = true;
        _world!.Interactive = false;
        int stars = Academy.Rate(Level, MovesUsed, Par, Mistakes);
        var settings = App.I.Settings;
        if (!Rush)
        {
            // Daily results use a separate key, so a daily solve never overwrites the best score
            // of the same level played normally.
            string key = IsDaily ? "daily:" + Level.Id : Level.Id;
            // Only a better result replaces the stored best.
            if (!settings.LevelStars.TryGetValue(key, out int best) || stars > best) settings.LevelStars[key] = stars;
            if (IsDaily)
            {
                RecordDaily();
                Rewards.Count("puzzle");
            }
            App.I.SaveSettings();
            App.I.Client.PushProgress();
        }
        App.I.Sound.Play(Sfx.Solved);
        Completed?.Invoke(stars);
        Changed?.Invoke();
    }

    private static void RecordDaily()
    {
        var s = App.I.Settings;
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        // Days are compared as local-date strings; a second solve on the same day changes nothing.
        if (s.DailySolved == today.ToString("yyyy-MM-dd")) return;
        bool yesterday = s.DailySolved == today.AddDays(-1).ToString("yyyy-MM-dd");
        // The streak grows only when the last solve was the previous calendar day; any longer gap
        // starts it again at 1.
        s.DailyStreak = yesterday ? s.DailyStreak + 1 : 1;
        s.DailySolved = today.ToString("yyyy-MM-dd");
    }

    private void Fail(string why)
    {
        Done = true;
        _world!.Interactive = false;
        // Failing also counts as a mistake, which lowers the rating of later successful tries.
        Mistakes++;
        Failed?.Invoke(why);
        Changed?.Invoke();
    }

    public void Hint()
    {
        if (Done || Busy || _world!.Animating) return;
        // Asking for a hint counts as a mistake.
        Mistakes++;
        var p = Pos;
        var lv = Level;
        // The state is copied so that the worker thread never reads fields the main thread may
        // change.
        var stars = _stars.ToList();
        int left = _mateLeft;
        int epoch = _epoch;
        Busy = true;
        _ = Task.Run<Move?>(() => lv.Kind switch
        {
            LevelKind.Stars => StarHint(p, stars),
            LevelKind.Banquet => Academy.BanquetSolution(p),
            LevelKind.Special => MoveGenerator.Legal(p).Cast<Move?>().FirstOrDefault(m => Academy.MatchesSpecial(lv.Special, m!.Value, p)),
            LevelKind.Mate => MateSolver.FirstForcingMove(p, left),
            _ => PawnWars.Choose(p, 4),
        }).ContinueWith(t => App.Post(() =>
        {
            if (epoch != _epoch) return;
            Busy = false;
            if (t.Result is not { } m) { Say?.Invoke("Hmm, no hint from here — try Restart.", false); return; }
            _world!.Pulse(m.From);
            _world.Highlight(m.From, new[] { (m.To, m.IsCapture) });
            // The hint preselects the piece, so one click on the marked square plays the hinted
            // move.
            _selected = m.From;
            Say?.Invoke("Hint: the glowing piece goes to the marked square.", true);
            Changed?.Invoke();
        }));
    }

    /// <summary>Breadth-first search over the star puzzle (positions never repeat).</summary>
    private static Move? StarHint(Position start, List<int> stars)
    {
        // Each star has one bit, so with 3 stars full is 7 and the search succeeds once all three
        // bits are set.
        int full = (1 << stars.Count) - 1;
        var seen = new HashSet<string>();
        var q = new Queue<(Position, int bits, Move? first)>();
        q.Enqueue((start, 0, null));
        while (q.Count > 0)
        {
            var (pos, bits, first) = q.Dequeue();
            foreach (Move m in MoveGenerator.Legal(pos))
            {
                Position np = pos.Play(m);
                // Moves onto a guarded square are pruned, just as AfterMove would fail them.
                if (Academy.Caught(np, m.To)) continue;
                int b = bits;
                for (int i = 0; i < stars.Count; i++) if (stars[i] == m.To) b |= 1 << i;
                // Each branch carries its first move; because the search is breadth-first, the
                // first complete branch found has the fewest moves.
                Move f = first ?? m;
                if (b == full) return f;
                Position same = Academy.PlayerToMove(np);
                // States are keyed by the FEN piece-placement field plus the collected-star mask;
                // after 20000 distinct states nothing new is queued, and the queue drains to null
                // if no solution was found.
                if (seen.Add(same.ToFen().Split(' ')[0] + ":" + b) && seen.Count < 20000) q.Enqueue((same, b, f));
            }
        }
        return null;
    }
}
