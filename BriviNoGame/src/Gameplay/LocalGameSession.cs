/*
 * Runs a local chess game, either pass-and-play or against Stockfish, falling back to a built-in
 * searcher when the engine cannot start. The constructor fixes sides, names and ratings, and
 * Attach starts the clock and, in engine modes, launches the engine in the background. Engine
 * searches and hints run on worker tasks using a snapshot of the start FEN and move list. Their
 * results are posted back to the main thread through App.Post before they touch the game.
 * MaybeEngineMove is called again after every applied move, so the engine replies whenever it is
 * its side to move.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BriviNo.Core.Rules;
using BriviNo.Core.Time;
using BriviNo.Engine;
using BriviNo.Game.Core;
using BriviNo.Game.World;
using Godot;
using Godot.Bridge;

namespace BriviNo.Game.Gameplay;

/// <summary>Pass-and-play, or versus the local Stockfish engine (with a built-in fallback when it isn't installed).</summary>
public partial class LocalGameSession : GameSession
{
    private readonly LocalMode _mode;
    private readonly EngineDifficulty _difficulty;
    private readonly ChessClock _clock;
    private UciEngine? _engine;
    private bool _engineThinking;

    public LocalMode Mode => _mode;

    public override bool CanTakeBack => true;

    public LocalGameSession(LocalMode mode, PieceColor playerSide, EngineDifficulty difficulty, TimeControl tc, string playerName, string? startFen = null, ChessVariant variant = ChessVariant.Standard)
    {
        _startFen = startFen;
        // Game is only replaced for a custom FEN or a non-standard variant; otherwise the base
        // class's game stays in use.
        if (startFen != null || variant != ChessVariant.Standard) Game = new ChessGame(startFen, variant);
        _playerSide = playerSide;
        _playerName = playerName;
        _mode = mode;
        _difficulty = difficulty;
        TimeControl = tc;
        _clock = new ChessClock(tc);
        // A null LocalSide means both colours are played locally, which Resign and EngineToMove
        // rely on.
        LocalSide = mode == LocalMode.PassAndPlay ? null : playerSide;
        var engineName = $"Stockfish · {difficulty.Name}" + (difficulty.Elo is { } elo ? $" ({elo})" : "");
        WhiteName = mode == LocalMode.PassAndPlay ? "White" : (playerSide == PieceColor.White ? playerName : engineName);
        BlackName = mode == LocalMode.PassAndPlay ? "Black" : (playerSide == PieceColor.Black ? playerName : engineName);
        if (mode != LocalMode.PassAndPlay)
        {
            if (playerSide == PieceColor.White) BlackRating = difficulty.Elo;
            else WhiteRating = difficulty.Elo;
        }
    }

    /// <summary>Updates the engine label with the resolved version once Stockfish has started.</summary>
    public void NameEngine(string name)
    {
        if (_mode == LocalMode.PassAndPlay) return;
        if (_playerSide == PieceColor.White) BlackName = name; else WhiteName = name;
    }
    public EngineDifficulty Difficulty => _difficulty;
    public string EngineName { get; private set; } = "Stockfish";
    private readonly PieceColor _playerSide;

    private readonly string _playerName;

    /// <summary>Starting FEN this session began from (for rematches).</summary>
    private readonly string? _startFen;

    /// <summary>A fresh session like this one, the sides swapped where it's allowed.</summary>
    public LocalGameSession Rematch() => new(_mode, _mode == LocalMode.PassAndPlay ? _playerSide : _playerSide.Opponent(), _difficulty, TimeControl, _playerName, _startFen, Game.Variant);

    public static string EnginePath()
    {
        var candidates = new[]
        {
            ProjectSettings.GlobalizePath("res://Assets/Engines/stockfish.exe"),
            ProjectSettings.GlobalizePath("res://Assets/Engines/stockfish"),
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "Engines", "stockfish.exe"),
            System.IO.Path.Combine(System.IO.Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "stockfish.exe")
        };
        // When no candidate exists, the first path is returned anyway, so StartAsync fails and the
        // built-in engine takes over.
        return candidates.FirstOrDefault(System.IO.File.Exists) ?? candidates[0];
    }
    /// <summary>
    /// Static, so the latest start-up failure message is shared by all sessions; this class never
    /// clears it.
    /// </summary>
    private static string? _engineError;
    public static string? EngineError => _engineError;

    public override void Attach(RealmsWorld world)
    {
        base.Attach(world);
        _clock.Start(Game.Position.SideToMove);
        if (_mode != LocalMode.PassAndPlay) _ = StartEngineAsync();
    }

    private async Task StartEngineAsync()
    {
        try
        {
            _engine = await UciEngine.StartAsync(EnginePath());
            // Training always configures maximum strength whatever difficulty was chosen, and uses
            // half the processor count with a minimum of one thread.
            await _engine.ConfigureAsync(_mode == LocalMode.Training ? EngineDifficulty.Maximum : _difficulty, Math.Max(1, System.Environment.ProcessorCount / 2), 128);
            await _engine.NewGameAsync();
            _engine.Info += info => App.Post(() =>
            {
                // The score is turned into White's point of view, so with Black to move a reported
                // +1.5 becomes Eval −1.5, then it is clamped to ±10 pawns.
                var pawns = info.Score.Pawns * (Game.Position.SideToMove == PieceColor.White ? 1 : -1);
                Eval = Math.Clamp(pawns, -10d, 10d);
            });
            App.Post(() => EngineName = _engine.Name);
        }
        catch (Exception ex)
        {
            _engineError = ex.Message;
            GD.PushWarning("Stockfish not available, using the built-in engine: " + ex.Message);
            _engine = null;
        }
        // Runs after both success and failure, so an engine that must move first still starts,
        // using the fallback if needed.
        App.Post(MaybeEngineMove);
    }

    private bool EngineToMove => _mode is LocalMode.VsComputer or LocalMode.Training && Game.Position.SideToMove != LocalSide;

    private void MaybeEngineMove()
    {
        // Any early return here relies on a later call, such as ApplyMove's continuation, to try
        // again.
        if (Game.IsOver || !EngineToMove || _engineThinking || World!.Animating) return;
        _engineThinking = true;
        // The FEN, moves and position are captured on the main thread so the worker task never
        // reads the live Game.
        var fen = Game.StartFen; var moves = Game.Moves.Select(m => m.Move.ToUci()).ToList();
        var pos = Game.Position;
        // The fallback search depth follows the Elo: no Elo or above 2000 gives 4, 1601–2000 gives
        // 3, and anything else gives 2 (e.g. 1200 → 2).
        var depthFallback = _difficulty.Elo is null or > 2000 ? 4 : _difficulty.Elo is > 1600 ? 3 : 2;
        _ = Task.Run(async () =>
        {
            string uci;
            if (_engine != null)
            {
                // The standard initial position is sent as the UCI keyword "startpos"; any other
                // start is sent as a FEN.
                var result = await _engine.SearchAsync(fen == Position.StartFen ? "startpos" : fen, moves, moveTimeMs: _difficulty.MoveTimeMs);
                uci = result.BestMove;
            }
            else
            {
                await Task.Delay(500); // a moment of "thought"
                uci = FallbackEngine.BestMove(pos, depthFallback).ToUci();
            }
            App.Post(() =>
            {
                _engineThinking = false;
                // The flag is cleared first so a game that ended or an unparsable move doesn't
                // leave the engine locked out.
                if (Game.IsOver || !Notation.TryParseUci(Game.Position, uci, out var move)) return;
                _clock.Press(Game.Position.SideToMove);
                ApplyMove(move, MaybeEngineMove);
                if (Game.IsOver) _clock.Stop();
            });
        });
    }

    protected override void SubmitLocalMove(Move move)
    {
        _clock.Press(Game.Position.SideToMove);
        // The mover's clock is pressed before the check, so a flag at this point loses on time and
        // the move is discarded.
        if (_clock.Flagged) { Game.Timeout(Game.Position.SideToMove); Finish(DescribeResult()!); return; }
        ApplyMove(move, MaybeEngineMove);
        if (Game.IsOver) _clock.Stop();
    }

    public override TimeSpan Remaining(PieceColor side) => _clock.Remaining(side);

    public override void _Process(double delta)
    {
        if (ResultText != null) return;
        // ResultText being set means the game has already been finished, so the clock stops being
        // polled.
        if (_clock.CheckFlag() is { } side) { Game.Timeout(side); Finish(DescribeResult()!); }
    }

    public override void Resign()
    {
        if (Game.IsOver) return;
        Game.Resign(LocalSide ?? Game.Position.SideToMove);
        _clock.Stop();
        Finish(DescribeResult()!);
    }

    public override void OfferDraw()
    {
        if (Game.IsOver) return;
        // the engine declines offers unless the position is roughly level
        if (_mode != LocalMode.PassAndPlay && Math.Abs(Eval ?? Material()) >= 0.6) return;
        Game.AgreeDraw();
        _clock.Stop();
        Finish(DescribeResult()!);
    }

    public override void Hint()
    {
        if (!MyTurn) return;
        var pos = Game.Position; var fen = Game.StartFen; var moves = Game.Moves.Select(m => m.Move.ToUci()).ToList();
        _ = Task.Run(async () =>
        {
            // A hint is a 900 ms Stockfish search, or a depth-3 fallback search, from the same
            // snapshot used for engine moves.
            string uci = _engine != null ? (await _engine.SearchAsync(fen == Position.StartFen ? "startpos" : fen, moves, moveTimeMs: 900)).BestMove : FallbackEngine.BestMove(pos, 3).ToUci();
            App.Post(() =>
            {
                // The suggestion is shown only if it still parses as a move in the current
                // position.
                if (Notation.TryParseUci(Game.Position, uci, out var m)) World!.Highlight(m.From, (m.To, m.IsCapture));
            });
        });
    }

    public override void TakeBack()
    {
        if (World!.Animating || _engineThinking || Game.Moves.Count == 0) return;
        // against the engine: undo the engine's reply and your own move
        var back = _mode != LocalMode.PassAndPlay && Game.Position.SideToMove == LocalSide ? 2 : 1;
        // Math.Max covers the engine having made only the first move, leaving zero moves to keep.
        var keep = Game.Moves.Select(m => m.Move).Take(Math.Max(0, Game.Moves.Count - back)).ToList();
        // The game is rebuilt by replaying the kept moves from the start rather than undoing them
        // in place.
        var g = new ChessGame(Game.StartFen, Game.Variant);
        foreach (var m in keep) g.Play(m);
        Game = g;
        ResultText = null;
        World.Interactive = true;
        World.ShowPosition(Game.Position, Game.Moves.Where(m => !m.Captured.IsEmpty && m.Moved.Color == PieceColor.White).Select(m => m.Captured),
            Game.Moves.Where(m => !m.Captured.IsEmpty && m.Moved.Color == PieceColor.Black).Select(m => m.Captured));
        // Stats holds one entry per move, so entries past the kept moves are dropped.
        if (Stats.Count > keep.Count) Stats.RemoveRange(keep.Count, Stats.Count - keep.Count);
        RaiseChanged();
        MaybeEngineMove();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Disposal is started without waiting for it to finish.
        _engine?.DisposeAsync().AsTask();
    }
}
