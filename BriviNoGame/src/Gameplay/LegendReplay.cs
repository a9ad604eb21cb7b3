/*
 * Replays a legend's recorded SAN moves on a RealmsWorld board, acting as its board director.
 * Attach takes over the world and starts autoplay. Each frame, _Process counts _wait down and
 * calls Next, which parses and plays one move into Game, animates it, and in the animation
 * callback sets the next delay, raises MomentReached and detects the end. JumpTo and Prev rebuild
 * Game from the first move. Attach must run before Next, Redraw or JumpTo, which use _world
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriviNo.Core.Legends;
using BriviNo.Core.Rules;
using BriviNo.Game.Core;
using BriviNo.Game.World;
using Godot;

namespace BriviNo.Game.Gameplay;

/// <summary>
/// Steps through a legend one ply at a time on a live board. Anything the legend says
/// about a moment appears as a caption and slows the timer down.
/// </summary>
public partial class LegendReplay : Node, IBoardDirector
{
    public LegendGame Legend { get; }
    public IReadOnlyList<string> Sans { get; }
    public ChessGame Game { get; private set; } = new();
    /// <summary>
    /// Counts the moves already played, so it is also the index into Sans of the next move to play.
    /// </summary>
    public int Ply => Game.Moves.Count;
    public bool Playing { get; private set; }
    public bool AtEnd => Ply >= Sans.Count;
    public double Pause { get; set; } = 1.6;
    public string Caption { get; private set; }

    private RealmsWorld _world;
    /// <summary>
    /// Seconds left before autoplay takes the next step; _Process lowers it each frame.
    /// </summary>
    private double _wait;
    /// <summary>
    /// True from the start of Next until its animation callback runs, so a second step cannot start
    /// mid-animation.
    /// </summary>
    private bool _stepping;

    public event Action Changed;
    /// <summary>Fired at the end of a move when the legend has something to say about
    /// that exact moment.</summary>
    public event Action<string> MomentReached;
    public event Action Finished;

    public LegendReplay(LegendGame legend)
    {
        Legend = legend;
        Sans = legend.Sans();
    }

    public void Attach(RealmsWorld world)
    {
        _world = world;
        _world.Interactive = false;
        _world.LocalSide = null;
        _world.ClearMarkers();
        _world.Camera.Mode = CameraMode.Game;
        _world.Camera.FlipForBlack = false;
        _world.SetOpponent(Legend.Black ?? "");

        Redraw();
        // A longer first delay than the usual Pause, so the starting position stays visible before
        // the first move.
        _wait = 1.8;
        Playing = true;
        App.I.Sound.Play(Sfx.GameStart);
        Changed?.Invoke();
    }

    public void Redraw()
    {
        // Captured pieces are split by the color of the piece that took them, with White's
        // captures passed first and Black's second.
        _world.ShowPosition(Game.Position,
            Game.Moves.Where(m => !m.Captured.IsEmpty && m.Moved.Color == PieceColor.White).Select(m => m.Captured),
            Game.Moves.Where(m => !m.Captured.IsEmpty && m.Moved.Color == PieceColor.Black).Select(m => m.Captured));
        // ShowPosition drops a move still animating, and its callback with it, so the step ends here.
        _stepping = false;
    }

    public void TogglePlay()
    {
        // At the end, the replay restarts from the first move instead of only toggling.
        if (AtEnd) { JumpTo(0); Playing = true; _wait = 1.0; Changed?.Invoke(); return; }
        Playing = !Playing;
        _wait = 0.3; // resume promptly; the player has just decided to continue
        Changed?.Invoke();
    }

    public void Stop()
    {
        Playing = false;
        Changed?.Invoke();
    }

    public void Next()
    {
        if (AtEnd || _world.Animating || _stepping) return;
        _stepping = true;
        // Sans[Ply] is read before Play adds the move, so MomentAt on the next line sees the count
        // after it; after the first move it asks for MomentAt(1).
        var pm = Game.Play(Notation.ParseSan(Game.Position, Sans[Ply]));
        Caption = Legend.MomentAt(Ply);
        _world.AnimateMove(pm, Game.Position, () =>
        {
            _stepping = false;
            // Give the viewer time to read the move, and extra time when something is said.
            _wait = Pause + (pm.Captured.IsEmpty ? 0 : 0.4) + (Caption == null ? 0 : 1.6);
            if (Caption != null) MomentReached?.Invoke(Caption);
            if (AtEnd) OnFinished();
            Changed?.Invoke();
        });
        // Fires at once, so listeners see the new ply before the animation finishes.
        Changed?.Invoke();
    }

    public void Prev()
    {
        if (Ply > 0) JumpTo(Ply - 1);
    }

    /// <summary>
    /// Goes to any ply by replaying from the start, so the result is exact instead of
    /// relative to where the viewer happened to leave off.
    /// </summary>
    public void JumpTo(int ply)
    {
        // Out-of-range requests land on an edge; asking for 99 in a 40-ply game gives the final
        // position.
        ply = Math.Clamp(ply, 0, Sans.Count);
        var g = new ChessGame();
        for (int i = 0; i < ply; i++) g.Play(Notation.ParseSan(g.Position, Sans[i]));
        Game = g;
        // Resetting this lets Next run again after a jump, even if a step was mid-animation.
        _stepping = false;
        Caption = Legend.MomentAt(ply);
        Redraw();
        // Mark the move you have just arrived at, which is what you would have seen
        // had the game been played out here.
        if (ply > 0)
        {
            var last = g.Moves[g.Moves.Count - 1].Move;
            _world.Board.ShowLastMove(last.From, last.To);
        }
        App.I.Sound.Play(Sfx.Page);
        Changed?.Invoke();
    }

    private void OnFinished()
    {
        Playing = false;
        // Ids starting with "game:" are never recorded as watched, and the Contains check keeps
        // the list free of duplicates and skips repeat saves.
        if (!Legend.Id.StartsWith("game:") && !App.I.Settings.LegendsWatched.Contains(Legend.Id))
        {
            App.I.Settings.LegendsWatched.Add(Legend.Id);
            App.I.SaveSettings();
            App.I.Client.PushProgress();
        }
        App.I.Sound.Play(Sfx.Win);
        Finished?.Invoke();
    }

    public string EndingText()
    {
        // The winner stays empty for a draw or any other result string.
        var winner = Legend.Result == "1-0" ? Legend.White : Legend.Result == "0-1" ? Legend.Black : "";
        if (Legend.Result == "*") return Lang.T("Game aborted");
        // The suffix is checkmate when the replayed game ended that way, empty for draws and
        // "game:" ids, and resignation otherwise.
        var how = Game.Termination == Termination.Checkmate ? Lang.T("by checkmate")
                : Legend.Result == "1/2-1/2" ? ""
                : Legend.Id.StartsWith("game:") ? ""
                : Lang.T("— the opponent resigned");
        // TrimEnd drops the trailing space when the suffix is empty.
        return Legend.Result == "1/2-1/2" ? Lang.T("Draw") : $"{Legend.Result}  ·  {Lang.F("{0} wins", winner)} {how}".TrimEnd();
    }

    public override void _Process(double delta)
    {
        // No countdown while paused, unattached, or while a move is still animating.
        if (!Playing || _world == null || _world.Animating || _stepping) return;
        _wait -= delta;
        if (_wait <= 0) Next();
    }
}
