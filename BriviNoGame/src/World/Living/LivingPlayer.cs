/*
 * Drives baked scene animation from a LivingData set on a wall clock rather than frame deltas. The
 * owner builds a player with data and a time offset, calls Register for each node index it
 * created, then calls Init once. Init pairs every registered node with its tracks, turns on
 * per-frame processing only when something animates, and applies the current time at once. Each
 * frame, Apply asks the data for the two keyframes around now and a blend weight, then writes
 * transforms, visibility, multimesh buffers or vertex positions for each track, reusing scratch
 * arrays from frame to frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace BriviNo.Game.World.Living;

/// <summary>
/// Plays one baked set's LivingData every frame: materials, node transforms and
/// visibility, multimesh instance buffers and vertex positions. The timeline is
/// shifted by a per-instance offset, so players built with the same offset stay
/// in step. Nodes are handed in by index through Register before Init.
/// </summary>
public partial class LivingPlayer : Node
{
	/// <summary>
	/// Captured once, when the class is first used, so every player measures time from the same
	/// origin and equal offsets give equal timeline positions.
	/// </summary>
	private static readonly double Start = Godot.Time.GetTicksMsec() / 1000.0;
	private float Now() =>
		(float)((Godot.Time.GetTicksMsec() / 1000.0) - Start) + _offset;

	private readonly float _offset;
	private readonly LivingData _d;
	private float[] _blend, _tmp, _tmp4, _inst, _instC, _noCol; // per-frame scratch: no GC at 60Hz.
	private byte[] _bytes;
	private readonly List<(Node3D, LivingData.Track, bool)> _tracks = new();
	private readonly Dictionary<int, Node3D> _nodes = new();
	private readonly Dictionary<int, bool> _pieceRoot = new();

	public LivingPlayer() { _d = null; }

	internal LivingPlayer(LivingData d, float offset)
	{
		_d = d;
		_offset = offset;
		Name = "Living";
	}

	internal void Register(int i, Node3D n, bool pieceRoot) { _nodes[i] = n; _pieceRoot[i] = pieceRoot; }
	internal void Init()
	{
		foreach (var (i, n) in _nodes)
			foreach (var t in _d.TracksByNode[i])
				_tracks.Add((n, t, _pieceRoot[i]));
		// With neither node nor material tracks nothing changes over time, so _Process stays off;
		// the call below still sets the initial state.
		SetProcess(_tracks.Count > 0 || _d.MatTracks.Count > 0);
		Apply(Now());
	}

	public override void _Process(double delta) => Apply(Now());

	public float MeanInstanceY(MultiMeshInstance3D mmi, int k)
	{
		// Average of instance k's Y translation over every frame of its "inst"
		// track; without one, the multimesh's own transform is used.
		foreach (var (n, t, _) in _tracks)
			if (n == mmi && t.K == "inst")
			{
				// Each frame holds 16 floats per instance, so for N=3 and 480 floats there are 10
				// frames, and instance k's value sits at f*48 + k*16 + 13; Max keeps an empty
				// track from dividing by zero.
				int st = t.N * 16; double s = 0; int frames = t.D.Length / st;
				for (int f = 0; f < frames; f++) s += t.D[f * st + k * 16 + 13];
				return (float)(s / Math.Max(1, frames));
			}
		return mmi.Multimesh.GetInstanceTransform(k).Origin.Y;
	}

	private void Apply(float t)
	{
		// A player made by the parameterless constructor has no data and never changes anything.
		if (_d == null) return;
		_d.UpdateMaterials(t);
		if (_tracks.Count == 0) return;
		_d.Sample(t, out int a, out int b, out float w);
		foreach (var (n, tr, pieceRoot) in _tracks)
		{
			var d = tr.D;
			switch (tr.K)
			{
				case "trs":
					// Each trs frame is 10 floats: position at 0-2, rotation x,y,z,w at 3-6 and
					// scale at 7-9.
					int pa = a * 10, pb = b * 10;
					// Piece roots move relative to their first frame's position.
					if (pieceRoot)
						n.Position = new(Tn(d,pa,pb,0,w) - d[0], Tn(d,pa,pb,1,w) - d[1], Tn(d,pa,pb,2,w) - d[2]);
					else
						n.Position = new(Tn(d,pa,pb,0,w), Tn(d,pa,pb,1,w), Tn(d,pa,pb,2,w));
					var qa = new Quaternion((float)d[pa+3],(float)d[pa+4],(float)d[pa+5],(float)d[pa+6]);
					var qb = new Quaternion((float)d[pb+3],(float)d[pb+4],(float)d[pb+5],(float)d[pb+6]);
					float la = qa.Length(), lb = qb.Length();
					// Both keys are normalized before the slerp; if either is near zero length,
					// the node keeps its previous rotation.
					if (la > 1e-6f && lb > 1e-6f) n.Quaternion = (qa / la).Slerp(qb / lb, w);
					var sc = new Vector3(Tn(d,pa,pb,7,w), Tn(d,pa,pb,8,w), Tn(d,pa,pb,9,w));
					// Components smaller than 1e-5 in magnitude become +1e-5, so a keyed zero
					// scale never collapses the node's transform.
					n.Scale = new(Math.Abs(sc.X) < 1e-5f ? 1e-5f : sc.X, Math.Abs(sc.Y) < 1e-5f ? 1e-5f : sc.Y, Math.Abs(sc.Z) < 1e-5f ? 1e-5f : sc.Z);
					break;
				case "vis":
					// Visibility is not blended: it follows keyframe a alone.
					n.Visible = d[a] > 0.5f; break;
				case "inst":
					if (n is not MultiMeshInstance3D mmi || mmi.Multimesh is not {} mm) break;
					// Here q instances of 16 floats each make up one frame of o floats.
					int q = tr.N, o = q * 16;
					var im = Scratch(ref _blend, o);
					for (int k = 0; k < o; k++) im[k] = (float)(d[a*o+k] * (1 - w) + d[b*o+k] * w);
					// Without colors, the blended data is packed into a buffer of 12 floats per
					// instance.
					mm.Buffer = mm.UseColors ? WithColors(im, q, mm) : LivingData.InstBuffer(im, 0, q, null, Scratch(ref _inst, q * 12));
					break;
				case "pts":
					if (n is not MeshInstance3D mi || mi.Mesh is not ArrayMesh am || am.GetSurfaceCount() == 0) break;
					int nv = tr.N, n3 = nv * 3;
					var pm = Scratch(ref _tmp, n3);
					for (int k = 0; k < n3; k++) pm[k] = (float)(d[a*n3+k] * (1 - w) + d[b*n3+k] * w);
					// A surface holding four vertices per position gets each position written four times.
					if (am.SurfaceGetArrayLen(0) == nv * 4)
					{
						var tmp4 = Scratch(ref _tmp4, n3 * 4);
						for (int v = 0; v < nv; v++) for (int r = 0; r < 4; r++)
						{
							int o4 = (v * 4 + r) * 3;
							tmp4[o4] = pm[v * 3]; tmp4[o4 + 1] = pm[v * 3 + 1]; tmp4[o4 + 2] = pm[v * 3 + 2];
						}
						// Four copies of three 4-byte floats make 16 bytes per position, written
						// from the start of the surface.
						var b4 = Scratch(ref _bytes, n3 * 16);
						Buffer.BlockCopy(tmp4, 0, b4, 0, b4.Length);
						RenderingServer.MeshSurfaceUpdateVertexRegion(am.GetRid(), 0, 0, b4);
					}
					else
					{
						var bytes = Scratch(ref _bytes, n3 * 4);
						Buffer.BlockCopy(pm, 0, bytes, 0, bytes.Length);
						RenderingServer.MeshSurfaceUpdateVertexRegion(am.GetRid(), 0, 0, bytes);
					}
					break;
			}
		}
	}

	/// <summary>
	/// Reuses the array while the requested length stays the same, and allocates a new one
	/// otherwise.
	/// </summary>
	private static T[] Scratch<T>(ref T[] a, int n) => a == null || a.Length != n ? (a = new T[n]) : a;

	// Each multimesh's authored per-instance colors, snapshot on first use and
	// written back over every blended buffer.
	private readonly Dictionary<MultiMesh, float[]> _colors = new();
	private float[] WithColors(float[] im, int n, MultiMesh mm)
	{
		if (!_colors.TryGetValue(mm, out var a))
		{
			// Floats 12-15 of each 16-float instance are copied; the loop stops early if the
			// current buffer is shorter.
			var buf = mm.Buffer; a = new float[n * 4];
			for (int k = 0; k < n && k * 16 + 15 < buf.Length; k++)
				for (int c = 0; c < 4; c++) a[k * 4 + c] = buf[k * 16 + 12 + c];
			_colors[mm] = a;
		}
		var zero = Scratch(ref _noCol, n * 3);
		var mixed = LivingData.InstBuffer(im, 0, n, zero, Scratch(ref _instC, n * 16));
		// The snapshot overwrites whatever color InstBuffer wrote, so blending never changes
		// instance colors.
		for (int k = 0; k < n; k++) for (int c = 0; c < 4; c++) mixed[k * 16 + 12 + c] = a[k * 4 + c];
		return mixed;
	}
	// Linear blend of component k between keyframe rows pa and pb.
	private static float Tn(float[] d, int pa, int pb, int k, float w) =>
		(float)(d[pa+k]*(1-w) + d[pb+k]*w);
}
