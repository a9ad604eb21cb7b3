/*
 * Switches between the two-player table and a four-player board built under the theme root.
 * Showing it hides the board, pieces, hands and banner and clears the shared piece Ride; hiding it
 * frees that board and restores the board, the pieces and Ride.
 */
using Godot;
using BriviNo.Core.Rules;
using BriviNo.Game.Core;

namespace BriviNo.Game.World;

public partial class RealmsWorld : Node3D
{
    /// <summary>Swap the two-player table for the four-player board. The
    /// two-player pieces stop rendering rather than being freed, so swapping
    /// back costs nothing.</summary>
    public FourPlayerBoard ShowFourPlayer(bool realmClash)
    {
        _fourClash = realmClash;
        Four?.QueueFree();
        // Non-destructive: the two-player pieces still exist underneath and
        // come back for free.
        Board.Root.Visible = false;
        _pieces.Visible = false;
        SetHands(false);
        PieceNode.Ride = null;
        if (Banner != null && GodotObject.IsInstanceValid(Banner)) Banner.Visible = false;
        Four = new FourPlayerBoard { Name = "FourPlayer" };
        _themeRoot.AddChild(Four);
        Four.Build(Theme, realmClash);
        return Four;
    }

    public void HideFourPlayer()
    {
        Four?.QueueFree(); Four = null;
        Board.Root.Visible = true;
        _pieces.Visible = true;
        PieceNode.Ride = Board.Ride;
    }
}
