/*
 * Builds a seeded decorative scene under one LivingWorld node and then animates part of it every
 * frame. Build creates the node, attaches it to the given root and calls Make with a System.Random
 * seeded from the given value, so the same seed and WorldDef give the same layout. Make reads
 * counts, colours and sizes from the WorldDef and places meshes and lights around the origin, at
 * heights measured from the floor value. It records the moving pieces in two lists. _Process reads
 * those lists each frame: one list turns nodes about an axis, and the other orbits nodes about the
 * vertical axis while they bob.
 */
using Godot;

namespace BriviNo.Game.World.Rooms.Halls;

/// <summary>
/// The living universe (Buri):
///  the turning tiers, as at Home, each with its world accent;
///  besides that, alien worlds: blue-green crystals
///  (Buri's formation), rose monoliths, grey rockfall fields,
///  the giant bones at the hall end (Buri as a giant's body),
///  drifting spheres and lights.
/// </summary>
public partial class LivingWorld : Node3D
{
    private static Shader S(string n) => GD.Load<Shader>("res://Shaders/Rooms/" + n + ".gdshader");

    public static void Build(Node3D root, float floor, WorldDef w, int seed)
    {
        var lw = new LivingWorld { Name = "LivingWorld" };
        // Make adds every piece as a child of this node, so freeing it removes the whole backdrop.
        root.AddChild(lw);
        // Every piece draws from this one Random in a fixed order. Inserting or reordering a call
        // to R or Next shifts every value drawn after it and changes the layout for every seed.
        lw.Make(floor, w, new System.Random(seed));
    }

    /// <summary>
    /// Returns a uniform float from a up to, but not including, b. With NextDouble at 0.5, R(r,
    /// 150, 260) gives 205.
    /// </summary>
    private static float R(System.Random r, float a, float b) => a + (float)r.NextDouble() * (b - a);

    private void Make(float F, WorldDef w, System.Random rnd)
    {
        // Turning tiers — like Home, each with a coloured world accent
        for (int k = 0; k < w.Rings.Length; k++)
        {
            // R_ is the ring radius and T is half its thickness, so R_ = 100 and T = 2 give a band
            // from 98 to 102. The fifth value becomes the spin rate, which _Process passes to
            // Rotate in radians per second.
            var (R_, T, tilt, col, deg) = w.Rings[k];
            var m = new ShaderMaterial { Shader = S("void_ring") };
            m.SetShaderParameter("glow_col", new Color(col));
            // Seed and speed step with the index, so ring 2 gets seed 4.2 and speed 0.32, and the
            // rings do not shimmer in step.
            m.SetShaderParameter("seed", k * 2.1f);
            m.SetShaderParameter("speed", 0.18f + k * 0.07f);
            // The tilt sits on the pivot while the torus spins about Up inside it, so each ring
            // turns within its own tilted plane.
            var pivot = new Node3D { Position = new Vector3(0, F + 70, 0), RotationDegrees = tilt };
            AddChild(pivot);
            var torus = new MeshInstance3D
            {
                Mesh = new TorusMesh { InnerRadius = R_ - T, OuterRadius = R_ + T, Rings = 256, RingSegments = 12 },
                MaterialOverride = m,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                ExtraCullMargin = 50
            };
            pivot.AddChild(torus);
            _spin.Add((torus, Vector3.Up, deg));
        }

        // Portal scales the whole gate, and a value of 0 or less skips it. At 1, the band runs
        // from radius 110 to 122, with its centre 100 above the floor and 280 back along -Z; the
        // 90° turn about X stands it upright.
        if (w.Portal > 0)
        {
            var pm = new ShaderMaterial { Shader = S("void_ring") };
            pm.SetShaderParameter("glow_col", new Color(w.PortalCol));
            pm.SetShaderParameter("speed", 0.3f);
            var pr = new MeshInstance3D
            {
                Mesh = new TorusMesh { InnerRadius = 110 * w.Portal, OuterRadius = 122 * w.Portal, Rings = 200, RingSegments = 16 },
                MaterialOverride = pm,
                Position = new Vector3(0, F + 100 * w.Portal, -280),
                RotationDegrees = new Vector3(90, 0, 0),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                ExtraCullMargin = 50
            };
            AddChild(pr);
            _spin.Add((pr, Vector3.Up, 0.03f));
            // The light sits 20 units in front of the ring centre, at the same height.
            var plt = new OmniLight3D { LightColor = new Color(w.PortalCol), LightEnergy = 2.5f, OmniRange = 300, OmniAttenuation = 0.8f, Position = new Vector3(0, F + 100 * w.Portal, -260), ShadowEnabled = false };
            AddChild(plt);
        }

        // Defunct drift-shards + light beams
        for (int i = 0; i < w.Shards; i++)
        {
            // Shards are spread evenly around the circle, then nudged by up to 0.3 rad; with 8
            // shards, shard 2 lands between 1.57 and 1.87 rad. The loop only runs when Shards is
            // positive, so the division never sees zero.
            float ang = i / (float)w.Shards * Mathf.Tau + R(rnd, 0f, 0.3f);
            float dist = R(rnd, 150f, 260f);
            // With Cubes set, each shard is a cube with sides of 12 to 26. Otherwise it is a thin
            // upright slab up to 130 tall.
            Vector3 size = w.Cubes ? Vector3.One * R(rnd, 12f, 26f) : new Vector3(R(rnd, 10f, 20f), R(rnd, 60f, 130f), R(rnd, 3f, 6f));
            var sm = new ShaderMaterial { Shader = S("void_shard") };
            sm.SetShaderParameter("half_size", size / 2f);
            sm.SetShaderParameter("seed", i * 1.37f);
            // ShardCols must hold at least one colour whenever Shards is positive. The modulo
            // cycles through it, so with three colours shard 4 takes colour 1.
            sm.SetShaderParameter("glow_col", new Color(w.ShardCols[i % w.ShardCols.Length]));
            // Sin feeds X and Cos feeds Z, so angle 0 points along +Z.
            var pos = new Vector3(Mathf.Sin(ang) * dist, F + R(rnd, 45f, 135f), Mathf.Cos(ang) * dist);
            var mi = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = size },
                MaterialOverride = sm,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = pos,
                Rotation = new Vector3(R(rnd, -0.3f, 0.3f), R(rnd, 0f, Mathf.Tau), R(rnd, -0.3f, 0.3f))
            };
            AddChild(mi);
            // pos becomes the drift base. _Process overwrites Position from it every frame, so the
            // Position set above only holds until the first frame.
            _drift.Add((mi, pos, R(rnd, 0f, Mathf.Tau), R(rnd, 0.004f, 0.01f), 8f));
            // Cubes tumble about a random tilted axis, while slabs turn about a near-vertical one.
            _spin.Add((mi, w.Cubes ? new Vector3(R(rnd, -1f, 1f), 1f, R(rnd, -1f, 1f)).Normalized()
                                   : new Vector3(0.1f, 1f, 0.05f).Normalized(), R(rnd, 0.05f, 0.13f)));
        }

        // Monoliths (cosmic lantern slabs)
        for (int i = 0; i < w.Monoliths; i++)
        {
            float ang = i / (float)w.Monoliths * Mathf.Tau + R(rnd, -0.1f, 0.1f);
            float dist = R(rnd, 170f, 240f);
            var s = new Vector3(R(rnd, 24f, 40f), R(rnd, 120f, 220f), R(rnd, 10f, 16f));
            var sm = new ShaderMaterial { Shader = S("void_shard") };
            sm.SetShaderParameter("half_size", s / 2f);
            sm.SetShaderParameter("seed", i * 2.3f);
            sm.SetShaderParameter("glow_col", new Color(w.MonolithGlow));
            // Monoliths join neither animation list, so they never move. Placing the centre at
            // half the height minus 6 sinks each base 6 units below the floor, and the yaw follows
            // the monolith's angle around the circle, plus jitter.
            AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = s },
                MaterialOverride = sm,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(Mathf.Sin(ang) * dist, F + s.Y / 2 - 6, Mathf.Cos(ang) * dist),
                Rotation = new Vector3(R(rnd, -0.06f, 0.06f), ang + R(rnd, -0.3f, 0.3f), R(rnd, -0.06f, 0.06f))
            });
        }

        // Crystal fields (Buri's own formation)
        for (int i = 0; i < w.Crystals; i++)
        {
            float ang = i / (float)w.Crystals * Mathf.Tau + R(rnd, -0.2f, 0.2f);
            float dist = R(rnd, 120f, 250f);
            var field = new Node3D { Position = new Vector3(Mathf.Sin(ang) * dist, F, Mathf.Cos(ang) * dist) };
            AddChild(field);
            // Next excludes its upper bound, so each field gets 4 to 7 crystals.
            int n = rnd.Next(4, 8);
            for (int c = 0; c < n; c++)
            {
                // The first crystal is 1.4 times taller. The radius stays at 10 to 16 % of the
                // height, so a 50-tall spike has a base radius of 5 to 8.
                float h = R(rnd, 18f, 70f) * (c == 0 ? 1.4f : 1f);
                float rad = h * R(rnd, 0.10f, 0.16f);
                var cm = new ShaderMaterial { Shader = S("world_crystal") };
                cm.SetShaderParameter("glow_col", new Color(w.CrystalCol));
                cm.SetShaderParameter("seed", i * 3.1f + c);
                // A zero top radius with six sides turns the cylinder into a hexagonal spike.
                var cone = new CylinderMesh { TopRadius = 0f, BottomRadius = rad, Height = h, RadialSegments = 6, Rings = 1 };
                // The mesh is centred on its origin, so lifting it by 0.42 of its height leaves
                // 0.08 of the height below ground, before the tilt is applied.
                var cry = new MeshInstance3D
                {
                    Mesh = cone, MaterialOverride = cm,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Position = new Vector3(R(rnd, -18f, 18f), h * 0.42f, R(rnd, -18f, 18f)),
                    Rotation = new Vector3(R(rnd, -0.45f, 0.45f), R(rnd, 0f, 6f), R(rnd, -0.45f, 0.45f))
                };
                field.AddChild(cry);
            }
            // Only even-numbered fields get a light, which halves the number of crystal lights.
            if (i % 2 == 0) field.AddChild(new OmniLight3D { LightColor = new Color(w.CrystalCol), LightEnergy = 1.6f, OmniRange = 120, OmniAttenuation = 1.2f, Position = new Vector3(0, 40, 0), ShadowEnabled = false });
        }

        // Rockfall — weathered stone blobs
        for (int i = 0; i < w.Rocks; i++)
        {
            // Unlike shards, rocks take a fully random angle, so they scatter unevenly and may
            // cluster.
            float ang = R(rnd, 0f, Mathf.Tau);
            float dist = R(rnd, 120f, 290f);
            float sz = R(rnd, 8f, 34f);
            var rm = new ShaderMaterial { Shader = S("world_rock") };
            rm.SetShaderParameter("glow_col", new Color(w.RockGlow));
            rm.SetShaderParameter("stone", new Color(w.RockStone));
            rm.SetShaderParameter("seed", i * 1.9f);
            var basePos = new Vector3(Mathf.Sin(ang) * dist, F + R(rnd, 40f, 190f), Mathf.Cos(ang) * dist);
            // A low-poly sphere of 7 by 5 segments, squashed unevenly by the random scale, forms a
            // rough stone.
            var rock = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = sz, Height = sz * 2, RadialSegments = 7, Rings = 5 },
                MaterialOverride = rm,
                Position = basePos,
                Scale = new Vector3(R(rnd, 0.7f, 1.4f), R(rnd, 0.5f, 1.0f), R(rnd, 0.7f, 1.3f)),
                Rotation = new Vector3(R(rnd, 0f, 3f), R(rnd, 0f, 3f), R(rnd, 0f, 3f)),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            AddChild(rock);
            // Rocks orbit the slowest of the drifting pieces, at 0.002 to 0.007 rad/s, and bob 10
            // units.
            _drift.Add((rock, basePos, R(rnd, 0f, Mathf.Tau), R(rnd, 0.002f, 0.007f), 10f));
            _spin.Add((rock, new Vector3(R(rnd, -1f, 1f), 1f, R(rnd, -1f, 1f)).Normalized(), R(rnd, 0.03f, 0.1f)));
        }

        // The giants' bones at the hall end (cosmic totem = bone ribs)
        if (w.RibPairs > 0)
        {
            // One material is shared by every rib and by the spine, so a change to it affects them
            // all. The spine is 520 long and lies along Z after its turn about X, so it runs from
            // z = -260 to 260, past the outermost ribs.
            var bone = new StandardMaterial3D
            {
                AlbedoColor = new Color(w.BoneCol),
                Roughness = 0.75f,
                NormalEnabled = true,
                NormalTexture = Tex.Get("relief"),
                NormalScale = 0.8f,
                Uv1Triplanar = true, Uv1Scale = Vector3.One * 0.03f,
                RimEnabled = true, Rim = 0.4f
            };
            for (int i = 0; i < w.RibPairs; i++)
            {
                // Ribs are spread evenly from z = -230 to 230; five pairs give -230, -115, 0, 115
                // and 230. Max keeps the divisor at least 1, so a single pair sits at -230 instead
                // of dividing by zero.
                float z = -230f + i * (460f / System.Math.Max(1, w.RibPairs - 1));
                // Ribs shrink toward both ends: span is 230 at z = 0, 189.75 at ±115 and 149.5 at
                // ±230.
                float span = 230f - Mathf.Abs(z) * 0.35f;
                // Each torus stands upright across the hall with its centre 20 below the floor, so
                // only an arch shows. The 0.75 scale on the mesh's local Z, which is vertical
                // after the turn about X, makes each arch lower than it is wide.
                var rib = new MeshInstance3D
                {
                    Mesh = new TorusMesh { InnerRadius = span - 7, OuterRadius = span + 7, Rings = 96, RingSegments = 10 },
                    MaterialOverride = bone,
                    Position = new Vector3(0, F - 20, z),
                    RotationDegrees = new Vector3(90, 0, 0),
                    Scale = new Vector3(1f, 1f, 0.75f),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                };
                AddChild(rib);
            }
            // Spine
            AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 9, BottomRadius = 9, Height = 520, RadialSegments = 12 },
                MaterialOverride = bone,
                Position = new Vector3(0, F + 180, 0),
                RotationDegrees = new Vector3(90, 0, 0),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            });
        }

        // Floating life-orbs
        for (int i = 0; i < w.Orbs; i++)
        {
            float ang = R(rnd, 0f, Mathf.Tau);
            float dist = R(rnd, 60f, 260f);
            float rad = R(rnd, 1.5f, 5f);
            // Each orb gets its own unshaded material, with its colour multiplied by 2.2.
            var em = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(w.OrbCol) * 2.2f };
            var pos = new Vector3(Mathf.Sin(ang) * dist, F + R(rnd, 20f, 160f), Mathf.Cos(ang) * dist);
            var orb = new MeshInstance3D { Mesh = new SphereMesh { Radius = rad, Height = rad * 2, RadialSegments = 12, Rings = 6 }, MaterialOverride = em, Position = pos, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            AddChild(orb);
            // Only orbs 0, 6, 12 and so on carry a light. The light is a child of the orb, so it
            // follows the orb as it drifts.
            if (i % 6 == 0) orb.AddChild(new OmniLight3D { LightColor = new Color(w.OrbCol), LightEnergy = 1.2f, OmniRange = 60, OmniAttenuation = 1.4f, ShadowEnabled = false });
            // Orbs orbit the fastest, at 0.01 to 0.03 rad/s, and bob the most, at 14 units.
            _drift.Add((orb, pos, R(rnd, 0f, Mathf.Tau), R(rnd, 0.01f, 0.03f), 14f));
        }

        // Lights
        for (int i = 0; i < w.Lights.Length; i++)
        {
            var (col, e) = w.Lights[i];
            // Light angles come from the index, not from rnd, so they use no draws from the seed.
            // Angles of 2.3, 4.9 and 7.5 rad place the first three lights apart on a 150-radius
            // circle, 140 above the floor.
            float ang = 2.3f + i * 2.6f;
            AddChild(new OmniLight3D
            {
                LightColor = new Color(col), LightEnergy = e,
                OmniRange = 400, OmniAttenuation = 0.6f, ShadowEnabled = false,
                Position = new Vector3(Mathf.Sin(ang) * 150, F + 140, Mathf.Cos(ang) * 150)
            });
        }
    }

    /// <summary>
    /// Field initialisers run when the node is constructed, before Build calls Make, so both lists
    /// exist when Make fills them.
    /// </summary>
    private readonly System.Collections.Generic.List<(Node3D node, Vector3 axis, float rate)> _spin = new();
    /// <summary>
    /// Each entry holds the rest position, the bob phase, the orbit speed in radians per second and
    /// the bob height.
    /// </summary>
    private readonly System.Collections.Generic.List<(Node3D node, Vector3 basePos, float ph, float freq, float amp)> _drift = new();
    /// <summary>
    /// Holds the seconds summed from process deltas, from which drift is computed directly.
    /// </summary>
    private float _t;

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        _t += dt;
        // Spin is added as an increment each frame, scaled by delta, so the turning speed does not
        // depend on frame rate.
        foreach (var (node, axis, rate) in _spin)
            node.Rotate(axis, rate * dt);
        foreach (var (node, b, ph, freq, amp) in _drift)
        {
            // Drift is absolute: the base is rotated by _t·freq about the vertical through this
            // node's origin, which keeps its distance from that axis, so freq 0.01 gives one orbit
            // in about 628 s. The bob, sin(_t·0.25 + ph)·amp, repeats every 25.1 s for every
            // piece, whatever its freq.
            float a = _t * freq;
            node.Position = new Vector3(
                b.X * Mathf.Cos(a) - b.Z * Mathf.Sin(a),
                b.Y + Mathf.Sin(_t * 0.25f + ph) * amp,
                b.X * Mathf.Sin(a) + b.Z * Mathf.Cos(a));
        }
    }
}
