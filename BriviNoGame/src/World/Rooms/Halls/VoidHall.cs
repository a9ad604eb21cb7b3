/*
 * Builds a glowing backdrop of three rings, eleven shards and two coloured lights around a hall,
 * and animates it every frame. Make creates every node once and records which ones should spin and
 * which should drift. _Process then reads those records, turning each spinning node by its speed
 * and moving each drifting node along a circle around the vertical axis. Shards appear in both
 * lists.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BriviNo.Game.World.Rooms.Halls;

public partial class VoidHall : Node3D
{
	public static void Build(Node3D root, float floor)
	{
		var v = new VoidHall { Name = "VoidHall" };
		// The node joins the tree before Make runs, so every child is added to a node that is
		// already in the scene.
		root.AddChild(v);
		v.Make(floor);
	}

	/// <summary>
	/// Speeds are in radians per second around a unit-length axis, because Rotate is given spd
	/// times delta.
	/// </summary>
	private readonly List<(Node3D n, Vector3 axis, float spd)> _spin = new();
	/// <summary>
	/// The origin is the starting point of the circular path, and it is never changed after setup.
	/// </summary>
	private readonly List<(Node3D n, Vector3 origin, float phase, float speed)> _drift = new();
	private float _t;

	private void Make(float F)
	{
		var ringShader = GD.Load<Shader>("res://Shaders/Rooms/void_ring.gdshader");
		var shardShader = GD.Load<Shader>("res://Shaders/Rooms/void_shard.gdshader");

		// atmosphere rings — three toruses, tumbling each on its own axis
		(float r, float th, Vector3 tilt, string col, float spd)[] rings =
		{
			(235f, 2.6f, new Vector3( 18f, 0f,  6f), "#8fb0ff",  0.035f),
			(275f, 3.2f, new Vector3(-32f, 40f, 0f), "#c49bff", -0.025f),
			(320f, 2.2f, new Vector3( 62f, -20f,10f), "#ffcf8a",  0.018f),
		};
		for (int i = 0; i < rings.Length; i++)
		{
			var g = rings[i];
			var mat = new ShaderMaterial { Shader = ringShader };
			mat.SetShaderParameter("glow_col", new Color(g.col));
			mat.SetShaderParameter("seed", i * 2.1f);
			mat.SetShaderParameter("speed", 0.18f + i * 0.07f);
			// The pivot holds the fixed tilt while the torus inside it spins around its local Up
			// axis, so each ring turns within its own tilted plane.
			var pivot = new Node3D { Position = new Vector3(0, F + 70f, 0), RotationDegrees = g.tilt };
			AddChild(pivot);
			var mi = new MeshInstance3D
			{
				Mesh = new TorusMesh { InnerRadius = g.r - g.th, OuterRadius = g.r + g.th, Rings = 256, RingSegments = 12 },
				MaterialOverride = mat,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				ExtraCullMargin = 50f,
			};
			pivot.AddChild(mi);
			_spin.Add((mi, Vector3.Up, g.spd));
		}

		// shards — small glowing submegalithic fragments tumbling slowly
		var rnd = new Random(11);
		// The fixed seed gives the same layout on every run, but changing the order of NextDouble
		// calls below changes every shard.
		const int N = 11;
		for (int i = 0; i < N; i++)
		{
			// Shards are spaced evenly around the circle, with up to 0.3 radians of random offset,
			// for example i = 1 gives about 0.571 to 0.871.
			float ang = i / (float)N * Mathf.Tau + (float)rnd.NextDouble() * 0.3f;
			float rr = 150f + (float)rnd.NextDouble() * 110f;
			var size = new Vector3(10 + (float)rnd.NextDouble() * 10, 60 + (float)rnd.NextDouble() * 70, 3 + (float)rnd.NextDouble() * 3);
			var mat = new ShaderMaterial { Shader = shardShader };
			mat.SetShaderParameter("half_size", size / 2f);
			mat.SetShaderParameter("seed", i * 1.37f);
			mat.SetShaderParameter("glow_col", new Color(i % 3 == 0 ? "#ffb870" : i % 3 == 1 ? "#9a7bff" : "#6fc8ff"));
			var mi = new MeshInstance3D
			{
				Mesh = new BoxMesh { Size = size },
				MaterialOverride = mat,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			};
			var origin = new Vector3(Mathf.Sin(ang) * rr, F + 45f + (float)rnd.NextDouble() * 90, Mathf.Cos(ang) * rr);
			mi.Position = origin;
			mi.Rotation = new Vector3((float)rnd.NextDouble() * 0.5f - 0.25f, (float)rnd.NextDouble() * Mathf.Tau, (float)rnd.NextDouble() * 0.5f - 0.25f);
			AddChild(mi);
			_drift.Add((mi, origin, (float)rnd.NextDouble() * Mathf.Tau, 0.004f + (float)rnd.NextDouble() * 0.006f));
			// Normalized is needed because Rotate expects a unit axis.
			_spin.Add((mi, new Vector3(0.1f, 1, 0.05f).Normalized(), 0.05f + (float)rnd.NextDouble() * 0.08f));
		}

		var ahead = new OmniLight3D { LightColor = new Color("#7a8cff"), LightEnergy = 1.2f, OmniRange = 400, OmniAttenuation = 0.6f, Position = new Vector3(-120, F + 160, -140), ShadowEnabled = false };
		AddChild(ahead);
		var behind = new OmniLight3D { LightColor = new Color("#c58aff"), LightEnergy = 0.9f, OmniRange = 400, OmniAttenuation = 0.6f, Position = new Vector3(150, F + 120, 60), ShadowEnabled = false };
		AddChild(behind);
	}

	public override void _Process(double delta)
	{
		float dt = (float)delta;
		_t += dt;
		foreach (var (n, axis, spd) in _spin) n.Rotate(axis, spd * dt);
		foreach (var (n, o, ph, sp) in _drift)
		{
			float a = _t * sp;
			// Position is set fresh from the origin each frame rather than added to, so drift does
			// not build up. With sp between 0.004 and 0.01, one full orbit takes about 628 to 1571
			// seconds, and each shard bobs ±8 units every ~25 seconds.
			n.Position = new Vector3(o.X * Mathf.Cos(a) - o.Z * Mathf.Sin(a), o.Y + Mathf.Sin(_t * 0.25f + ph) * 8f, o.X * Mathf.Sin(a) + o.Z * Mathf.Cos(a));
		}
	}
}
