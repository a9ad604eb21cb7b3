/*
 * moves one board piece each frame: the body follows the ground height Ride gives, and the top
 * bobs and turns around a height saved at startup.
 */
using System;
using BriviNo.Core.Rules;
using Godot;

namespace BriviNo.Game.World;

// a node holding one live piece. idle it turns and bobs a little, so the board does not sit still, and it
// carries which kind of piece it is and which side it stands for.
public partial class PieceNode : Node3D
{
	public PieceType Type { get; set; }
	public PieceColor Side { get; set; }

	// where Top rests, taken from its position when the node enters the tree.
	float _baseTopY;
	/// <summary>
	/// a random start between 0 and 6, so pieces do not bob in step.
	/// </summary>
	float _phase = GD.Randf() * 6f;

	// Top bobs and turns; Body is lifted to the ground height under the piece.
	public Node3D Top { get; set; }
	public Node3D Body { get; set; }

	// asks what the ground height is under a point.
	public static Func<Vector3, float> Ride { get; set; }

	/// <summary>
	/// Top must be set before the node enters the tree, or the resting height stays 0.
	/// </summary>
	public override void _Ready()
	{
		if(Top != null)
			_baseTopY = Top.Position.Y;
	}

	public override void _Process(double delta)
	{
		// the ground under the piece is read each frame, so a step up or down carries the body with it.
		if(Body != null)
			Body.Position = new Vector3(0, Ride is {} ride && IsInsideTree() ? ride(GlobalPosition) : 0f, 0);

		if(Top == null)
			return;

		_phase += (float)delta;

		// a small bob around the resting height and a slow turn.
		Top.Position = new Vector3(0f, _baseTopY + Mathf.Sin(_phase * 1.3f) * 0.025f, 0f);
		// 0.6 radians a second, a full turn in about 10.5 seconds.
		Top.RotateY((float)delta * 0.6f);
	}
}
