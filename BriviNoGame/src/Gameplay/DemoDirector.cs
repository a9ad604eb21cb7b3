/*
 * Replays a fixed move list on the attached world, one move per animation, with a timed pause
 * between moves. It starts over from the initial position when the list runs out or the game ends.
 */
using BriviNo.Core.Rules;
using BriviNo.Game.World;
using Godot;

namespace BriviNo.Game.Gameplay;

public partial class DemoDirector : Node
{
    public double Pause { get; set; } = 1.6;
    private RealmsWorld? _world;
    private ChessGame _game = new ChessGame();
    private int _i;
    private double _wait = 1.5;
    private static readonly string[] Line =
    {
        "e4", "e5", "Nf3", "Nc6", "Bc4", "Bc5", "c3", "Nf6", "d4", "exd4", "cxd4", "Bb4+", "Nc3", "Nxe4",
        "O-O", "Nxc3", "bxc3", "Bxc3", "Qb3", "Bxa1", "Bxf7+", "Kf8", "Bg5", "Ne7", "Ne5", "Bxd4", "Bg6",
        "d5", "Qf3+", "Bf5", "Bxf5", "Bxe5", "Be6+", "Bf6", "Bxf6", "gxf6", "Qxf6+", "Ke8", "Qf7#",
    };

    public void Attach(RealmsWorld world)
    {
        _world = world;
        _world.Interactive = false;
        _world.LocalSide = null;
        _world.SetOpponent("Gioachino Greco", 2350);
        Restart();
    }

    private void Restart()
    {
        _game = new ChessGame();
        _i = 0;
        _wait = 2.0;
        _world!.ShowPosition(_game.Position);
    }

    public override void _Process(double delta)
    {
        // Nothing advances until Attach has run, and the countdown is frozen while a move
        // animates.
        if (_world is null || _world.Animating) return;
        _wait -= delta;
        if (_wait > 0) return;
        if (_i >= Line.Length || _game.IsOver)
        {
            Restart();
            // Overrides the 2-second wait that Restart sets, so the final position stays on screen
            // longer before the replay begins again.
            _wait = 4.0;
            return;
        }
        var pm = _game.Play(Line[_i++]);
        _world.AnimateMove(pm, _game.Position, () => _wait = Pause + (pm.Captured.IsEmpty ? 0 : 0.6));
        // Stops the countdown from running out until the animation callback sets the real pause:
        // Pause, plus 0.6 after a capture.
        _wait = 999;
    }
}
