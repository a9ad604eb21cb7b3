/*
 * Builds procedural 3D chess pieces in several visual styles and caches each finished mesh for
 * reuse. Outline points such as Profile and KnightPoly, together with small Godot primitives, feed
 * a Builder. The Builder collects hand-made triangles and transformed parts, then merges them into
 * one ArrayMesh. Cached keys every mesh by a string in the static MeshCache, so each style
 * function builds its geometry only once. MaterialsFor turns a theme into a set of body, accent,
 * detail and glow materials. Create then picks meshes by style and side and wraps every visual
 * under a "Body" child, or it instantiates an animated set when SetId names one that loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriviNo.Core.Rules;
using GD = Godot.GD;
using Godot;
using LD = BriviNo.Game.World.Living.LivingData;

namespace BriviNo.Game.World;

/// <summary>
/// Programmatic chess-piece meshes: lathe profiles, extrusions and small
/// primitives, cached per style and piece type.
/// </summary>
public static class PieceFactory
{
    // --- profile helpers (lathe along +Y, r(y)) ---------------------------
    private static Vector2 V(float x, float y) => new(x, y);

    /// <summary>
    /// Yields n+1 points on a circle centred at (0, cy) with radius rad, sweeping from a0 to a1 in
    /// degrees. Example: the pawn's Arc(0.64, 0.14, -38, 90) starts at x = cos(-38°)·0.14 ≈ 0.110,
    /// y = 0.64 − 0.616·0.14 ≈ 0.554. It ends at 90°, where x ≈ 0 is clamped to 0.0001 and y =
    /// 0.78, the pawn's HeightOf value.
    /// </summary>
    private static IEnumerable<Vector2> Arc(float cy, float rad, float a0, float a1, int n = 12)
    {
        for (int i = 0; i <= n; i++)                       // clamp onto the axis
        {                                                   // so the apex stays
            // Linear steps in degrees, converted to radians for MathF.
            float a = (a0 + (a1 - a0) * i / n) * MathF.PI / 180;
            yield return V(MathF.Max(0.0001f, MathF.Cos(a) * rad), cy + MathF.Sin(a) * rad);
        }
    }

    /// <summary>
    /// Shared foot outline that every Profile entry begins with. It starts on the axis at y = 0,
    /// runs out to radius r, then steps inward to r − 0.09 at y = 0.16. This puts the base radius r
    /// at index 1, which GoldTrim and the Wire base ring read as Profile[t][1].X.
    /// </summary>
    private static Vector2[] Base(float r) =>
    [
        V(0.0001f, 0), V(r, 0), V(r, 0.05f), V(r - 0.02f, 0.08f),
        V(r - 0.05f, 0.1f), V(r - 0.04f, 0.13f), V(r - 0.09f, 0.16f),
    ];

    /// <summary>Silhouette radius of piece type t at height y (for mould-piece extraction).</summary>
    public static float SilhouetteRadius(PieceType t, float y)
    {
        // The knight's lathe stops at a flat cap at 0.26 and the extruded head takes over above
        // it. From that height up, a fixed 0.24 is returned instead of reading the profile.
        if (t == PieceType.Knight)
        {
            if (y >= 0.26f) return 0.24f;
            return RadiusAt(Profile[t], y);
        }
        // Above the last profile point the lathe has no outline, so a fixed radius per type is
        // returned. Every type except queen and rook gets 0.06.
        var p = Profile[t]; float top = p[p.Length - 1].Y;
        if (y > top) return t switch { PieceType.King => 0.06f, PieceType.Queen => 0.24f, PieceType.Rook => 0.27f, PieceType.Pawn => 0.06f, _ => 0.06f };
        // Floors the result at 0.08 so narrow necks and the near-zero axis points never give less.
        // Example: pawn at y = 0.4 lies between (0.12, 0.36) and (0.11, 0.44), giving 0.12 −
        // 0.01·0.5 = 0.115, which is kept.
        return Math.Max(0.08f, RadiusAt(p, y));
    }

    /// <summary>Nominal body height for snap offset; length-grid placement uses ride height.</summary>
    public static float HeightOf(PieceType t) => t switch
    {
        PieceType.Pawn => 0.78f,
        PieceType.Rook => 0.86f,
        PieceType.Knight => 1.04f,
        PieceType.Bishop => 1.11f,
        PieceType.Queen => 1.2f,
        _ => 1.44f,
    };

    /// <summary>Profile radius at height y, interpolated between the enclosing points.</summary>
    private static float RadiusAt(Vector2[] prof, float y)
    {
        // Walks consecutive point pairs and returns on the first pair whose height range holds y,
        // in either direction. A flat pair returns its larger radius. Because the first match
        // wins, a profile that doubles back resolves to its lower segment. Example: queen y = 1.03
        // matches (0.22, 0.98)–(0.25, 1.04) first, giving 0.22 + 0.03·(0.05/0.06) = 0.245,
        // although a later dip also spans 1.03.
        for (int i = 0; i < prof.Length - 1; i++)
        {
            var a = prof[i]; var b = prof[i + 1];
            if ((a.Y <= y && b.Y >= y) || (a.Y >= y && b.Y <= y))
                return Math.Abs(b.Y - a.Y) < 1e-5f ? Math.Max(a.X, b.X) : a.X + (b.X - a.X) * (y - a.Y) / (b.Y - a.Y);
        }
        // Reached only when y lies outside every segment.
        return 0.1f;
    }

    /// <summary>
    /// Lathe outlines as (radius, height) points listed bottom to top. Each starts on the axis via
    /// Base and ends on the axis or at an arc apex, so the swept surface closes at both ends. The
    /// knight's entry is only a short plinth capped at 0.26. Meshes built from these arrays are
    /// cached, so later edits to the dictionary do not reach meshes already in MeshCache.
    /// </summary>
    public static readonly Dictionary<PieceType, Vector2[]> Profile = new()
    {
        [PieceType.Pawn] = [
            ..Base(0.3f), V(0.17f, 0.2f), V(0.12f, 0.36f),
            V(0.11f, 0.44f), V(0.19f, 0.47f), V(0.19f, 0.5f), V(0.11f, 0.52f),
            ..Arc(0.64f, 0.14f, -38, 90)],
        [PieceType.Rook] = [
            ..Base(0.34f), V(0.24f, 0.2f),
            V(0.2f, 0.3f), V(0.19f, 0.62f), V(0.25f, 0.66f),
            V(0.25f, 0.72f), V(0.27f, 0.74f), V(0.27f, 0.86f), V(0.0001f, 0.86f)],
        [PieceType.Bishop] = [
            ..Base(0.32f), V(0.18f, 0.2f), V(0.13f, 0.36f),
            V(0.12f, 0.5f), V(0.2f, 0.53f), V(0.2f, 0.56f), V(0.12f, 0.58f),
            V(0.15f, 0.62f), V(0.19f, 0.7f), V(0.2f, 0.78f), V(0.17f, 0.88f),
            V(0.11f, 0.96f), V(0.05f, 1f), V(0.04f, 1.02f),
            ..Arc(1.06f, 0.05f, -50, 90, 8)],
        [PieceType.Queen] = [
            ..Base(0.35f), V(0.2f, 0.2f), V(0.14f, 0.38f),
            V(0.12f, 0.62f), V(0.22f, 0.66f), V(0.22f, 0.69f), V(0.13f, 0.71f),
            V(0.15f, 0.78f), V(0.22f, 0.98f), V(0.25f, 1.04f), V(0.2f, 1.05f),
            V(0.14f, 1.02f), V(0.08f, 1.07f), V(0.0001f, 1.1f)],
        [PieceType.King] = [
            ..Base(0.36f), V(0.21f, 0.2f),
            V(0.15f, 0.4f), V(0.13f, 0.68f), V(0.23f, 0.72f), V(0.23f, 0.75f),
            V(0.14f, 0.77f), V(0.16f, 0.84f), V(0.22f, 1.04f), V(0.2f, 1.1f),
            V(0.12f, 1.14f), V(0.0001f, 1.16f)],
        [PieceType.Knight] = [
            ..Base(0.33f), V(0.24f, 0.2f), V(0.24f, 0.26f),
            V(0.0001f, 0.26f)],
    };

    // y positions of the gold trim rings (Classic)
    private static readonly Dictionary<PieceType, float[]> Rings = new()
    {
        [PieceType.Pawn] = [0.47f, 0.5f],
        [PieceType.Rook] = [0.66f, 0.74f],
        [PieceType.Knight] = [0.26f],
        [PieceType.Bishop] = [0.53f, 0.58f, 0.88f],
        [PieceType.Queen] = [0.66f, 0.69f, 1.03f],
        [PieceType.King] = [0.72f, 0.75f, 1.07f],
    };

    // Head geometry (base radius, head height) per piece type
    public static readonly Dictionary<PieceType, (float baseR, float headY)> Head = new()
    {
        [PieceType.Pawn] = (0.30f, 0.15f),
        [PieceType.Bishop] = (0.34f, 0.22f),
        [PieceType.Knight] = (0.38f, 0.24f),  // knight uses its own mesh shape
        [PieceType.Rook] = (0.50f, 0.14f),
        [PieceType.Queen] = (0.46f, 0.22f),
        [PieceType.King] = (0.42f, 0.30f),
    };
    // height where the lathe splits into base (body) and head (accent)
    private static readonly Dictionary<PieceType, float> Split = new()
    {
        [PieceType.Pawn] = 0.44f, [PieceType.Rook] = 0.62f, [PieceType.Bishop] = 0.50f,
        [PieceType.Queen] = 0.62f, [PieceType.King] = 0.68f, [PieceType.Knight] = 0.20f,
    };
    // Knight head as an extruded silhouette polygon, 26cm deep by default.
    private static readonly Vector2[] KnightPoly =
    [
        V(-0.20f, 0.25f), V(0.18f, 0.25f), V(0.16f, 0.40f), V(0.10f, 0.55f),
        V(0.14f, 0.66f), V(0.28f, 0.72f), V(0.33f, 0.80f), V(0.30f, 0.86f),
        V(0.18f, 0.90f), V(0.10f, 0.98f), V(0.04f, 1.04f), V(0.0f, 0.98f),
        V(-0.06f, 1.02f), V(-0.10f, 0.96f), V(-0.16f, 0.84f), V(-0.2f, 0.66f),
        V(-0.24f, 0.48f), V(-0.22f, 0.36f),
    ];

    // --- mesh cache -------------------------------------------------------
    private static readonly Dictionary<string, ArrayMesh> MeshCache = new();

    /// <summary>
    /// Combined with a "w_" or "b_" prefix to name the animated-set entry, e.g. "w_n" for the white
    /// knight.
    /// </summary>
    private static readonly Dictionary<PieceType, char> Letter = new()
    {
        [PieceType.King] = 'k', [PieceType.Queen] = 'q', [PieceType.Rook] = 'r',
        [PieceType.Bishop] = 'b', [PieceType.Knight] = 'n', [PieceType.Pawn] = 'p'
    };

    /// <summary>Frees every cached mesh and empties the cache.</summary>
    public static void ReleaseCaches()
    {
        // Clearing after disposal makes the next Cached call rebuild instead of handing out a
        // disposed mesh.
        foreach (var mesh in MeshCache.Values) mesh.Dispose();
        MeshCache.Clear();
    }

    /// <summary>
    /// Builds lathe/extrude/primitive geometry into one tangent-ready mesh.
    /// With <see cref="Flat"/> set, hand-built triangles are shaded faceted.
    /// </summary>
    private sealed class Builder
    {
        public bool Flat { get; init; }
        /// <summary>
        /// Collects Tri output; it is begun in the constructor so triangles can be added at once.
        /// </summary>
        private readonly SurfaceTool _manual = new();
        /// <summary>
        /// Primitive meshes with their placement, merged only in Commit.
        /// </summary>
        private readonly List<(Mesh mesh, Transform3D xf)> _parts = new();
        /// <summary>
        /// Lets Commit skip normal and tangent generation when no triangle was added.
        /// </summary>
        private bool _hasManual;
        public Builder() => _manual.Begin(Mesh.PrimitiveType.Triangles);

        /// <summary>
        /// Every triangle carries UVs, which GenerateTangents in Commit needs.
        /// </summary>
        public void Tri(Vector3 a, Vector3 b, Vector3 c, Vector2 ua, Vector2 ub, Vector2 uc)
        {
            _hasManual = true;
            // A smooth group of all ones gives each triangle its own normal instead of averaging
            // with neighbours.
            if (Flat) _manual.SetSmoothGroup(0xFFFFFFFFu);
            _manual.SetUV(ua); _manual.AddVertex(a);
            _manual.SetUV(uc); _manual.AddVertex(c);   // CCW as seen from normal side
            _manual.SetUV(ub); _manual.AddVertex(b);
        }
        /// <summary>
        /// Sweeps the outline around +Y: P maps a point (r, y) at angle phi to (sin phi·r, y, cos
        /// phi·r). Each sector and each pair of neighbouring points gives one quad made of two
        /// triangles. Example: the pawn profile has 7 + 6 + 13 = 26 points, so 56 segments make
        /// 25·56·2 = 2800 triangles.
        /// </summary>
        public void Lathe(IReadOnlyList<Vector2> prof, int seg)
        {
            Vector3 P(Vector2 q, float phi) => new(MathF.Sin(phi) * q.X, q.Y, MathF.Cos(phi) * q.X);
            for (int i = 0; i < seg; i++)
            {
                float a0 = MathF.PI * 2 * i / seg, a1 = MathF.PI * 2 * (i + 1) / seg;
                for (int j = 0; j < prof.Count - 1; j++)
                {
                    // v follows point index, not height, so texture stretch tracks point density;
                    // u runs 0→1 around the axis.
                    float v0 = j / (float)(prof.Count - 1), v1 = (j + 1) / (float)(prof.Count - 1);
                    float u0 = i / (float)seg, u1 = (i + 1) / (float)seg;
                    var p00 = P(prof[j], a0); var p01 = P(prof[j], a1);
                    var p11 = P(prof[j + 1], a1); var p10 = P(prof[j + 1], a0);
                    Tri(p00, p01, p11, V(u0, v0), V(u1, v0), V(u1, v1));
                    Tri(p00, p11, p10, V(u0, v0), V(u1, v1), V(u0, v1));
                }
            }
        }
        /// <summary>
        /// Makes two caps at z = ±depth/2 from a triangulated polygon, plus one wall quad per edge.
        /// The polygon's winding decides the vertex order, so caps and walls face outward either
        /// way. Cap UVs are the raw polygon coordinates; each wall gets a 0–1 square.
        /// </summary>
        public void Extrude(Vector2[] poly, float depth, Transform3D xf)
        {
            Vector3 F(Vector2 p, float z) => xf * new Vector3(p.X, p.Y, z);
            // Indices come in triples; an empty result leaves only the side walls.
            var idx = Geometry2D.TriangulatePolygon(poly);
            float z0 = -depth / 2, z1 = depth / 2;
            float area = 0;
            // Shoelace sum: twice the signed area, negative for a clockwise polygon.
            for (int i = 0; i < poly.Length; i++) { var a = poly[i]; var b = poly[(i+1)%poly.Length]; area += a.X * b.Y - b.X * a.Y; }
            bool cw = area < 0;
            for (int i = 0; i < idx.Length; i += 3)
            {
                var a = poly[idx[i]]; var b = poly[idx[i + 1]]; var c = poly[idx[i + 2]];
                if (cw) { Tri(F(a, z1), F(b, z1), F(c, z1), a, b, c); Tri(F(a, z0), F(c, z0), F(b, z0), a, c, b); }
                else    { Tri(F(a, z1), F(c, z1), F(b, z1), a, c, b); Tri(F(a, z0), F(b, z0), F(c, z0), a, b, c); }
            }
            // Edge i joins point i to point i+1, wrapping the last point back to the first.
            for (int i = 0; i < poly.Length; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % poly.Length];
                if (cw)
                {
                    Tri(F(a, z0), F(b, z0), F(b, z1), V(0, 0), V(1, 0), V(1, 1));
                    Tri(F(a, z0), F(b, z1), F(a, z1), V(0, 0), V(1, 1), V(0, 1));
                }
                else
                {
                    Tri(F(a, z0), F(b, z1), F(b, z0), V(0, 0), V(1, 1), V(1, 0));
                    Tri(F(a, z0), F(a, z1), F(b, z1), V(0, 0), V(0, 1), V(1, 1));
                }
            }
        }
        /// <summary>
        /// The Euler angles are in radians and are composed as Z·Y·X, so X rotation applies first.
        /// A default rot gives no rotation, and scale is applied only when given.
        /// </summary>
        public void Prim(PrimitiveMesh m, Vector3 pos, Vector3 rot = default, Vector3? scale = null)
        {
            var b = new Basis(Vector3.Back, rot.Z) * new Basis(Vector3.Up, rot.Y)
                  * new Basis(Vector3.Right, rot.X);
            if (scale is { } s) b = b.Scaled(s);
            var arrs = new ArrayMesh();
            // Copies the primitive's generated surface into its own ArrayMesh so Commit can append
            // it with a transform.
            arrs.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, m.GetMeshArrays());
            _parts.Add((arrs, new Transform3D(b, pos)));
        }
        /// <summary>
        /// Merges everything into one single-surface mesh. Only the hand-built triangles get
        /// generated normals and an index, since primitives bring their own normals. Tangents are
        /// then generated again over the merged whole.
        /// </summary>
        public ArrayMesh Commit()
        {
            var st = new SurfaceTool();
            st.Begin(Mesh.PrimitiveType.Triangles);
            if (_hasManual)
            {
                // Normals must exist before GenerateTangents can run.
                _manual.GenerateNormals();
                _manual.GenerateTangents();
                _manual.Index();
                st.AppendFrom(_manual.Commit(), 0, Transform3D.Identity);
            }
            foreach (var (mesh, xf) in _parts) st.AppendFrom(mesh, 0, xf);
            // An empty builder yields an empty mesh instead of committing an empty tool.
            if (!_hasManual && _parts.Count == 0) return new ArrayMesh();
            st.GenerateTangents();
            return st.Commit();
        }
    }

    /// <summary>
    /// The key alone decides reuse; flat and the delegate are not compared. Each distinct geometry
    /// therefore needs its own key, as RingMesh does by appending the tube size and the Orbital
    /// stem by appending its height.
    /// </summary>
    private static ArrayMesh Cached(string key, Action<Builder> build, bool flat = false)
    {
        if (MeshCache.TryGetValue(key, out var cached)) return cached;
        var b = new Builder { Flat = flat };
        build(b);
        var mesh = b.Commit();
        MeshCache[key] = mesh;
        return mesh;
    }

    /// <summary>
    /// Key is "classic" plus the type name; the knight adds its extruded head above the short
    /// plinth.
    /// </summary>
    public static ArrayMesh Classic(PieceType t) => Cached("classic" + t, b =>
    {
        b.Lathe(Profile[t], 56);
        Ornaments(b, t);
        if (t == PieceType.Knight) KnightHead(b);
    });

    /// <summary>
    /// Classic body without ornaments, for styles whose accent mesh carries them.
    /// </summary>
    private static ArrayMesh ClassicPlain(PieceType t) => Cached("classicPlain" + t, b =>
    {
        b.Lathe(Profile[t], 56);
        if (t == PieceType.Knight) KnightHead(b);
    });

    // A gold ring is a torus around the piece's own silhouette at each
    // trim height, so the trim hugs the lathe body.
    private static ArrayMesh RingMesh(PieceType t, float tube = 0.016f) =>
        Cached("rings" + t + tube, b =>
        {
            // Each ring is a torus centred on the silhouette radius at its height plus 0.01.
            // Example: queen ring 1.03 gives 0.245 + 0.01 = 0.255; with tube 0.016 the inner and
            // outer radii are 0.239 and 0.271.
            foreach (var ry in PieceFactory.Rings[t])
                b.Prim(PieceFactory.Torus(PieceFactory.RadiusAt(PieceFactory.Profile[t], ry) + 0.01f,
                    tube), new Vector3(0, ry, 0));
        });

    // --- new styles -------------------------------------------------------
    /// <summary>Enamel accent: a flat base disc plus gold trim rings and ornaments.</summary>
    private static ArrayMesh GoldTrim(PieceType t) => Cached("gold" + t, b => {
        // Base disc sized just past the body's base radius.
        var baseProf = Base(Profile[t][1].X + 0.012f).Append(V(0.0001f, 0.16f)).ToArray();
        // Base is widened by 0.012 and closed on the axis at 0.16, making a shell just outside the
        // body's foot. Example: pawn base radius 0.3 becomes 0.312.
        b.Lathe(baseProf, 56);
        foreach (var ry in Rings[t])
            b.Prim(Torus(RadiusAt(Profile[t], ry) + 0.01f, 0.016f),
                new Vector3(0, ry, 0));
        Ornaments(b, t);
    });
    /// <summary>
    /// Only rook, queen and king get extras; other types add nothing.
    /// </summary>
    private static void Ornaments(Builder b, PieceType t)
    {
        if (t == PieceType.Rook)
            for (int i = 0; i < 6; i++)
            {
                // Six boxes 60° apart on a 0.22 radius at y 0.92, each yawed by its own angle so
                // its local Z points outward. Example: i = 1 sits at x ≈ 0.19, z = 0.11.
                float a = i * MathF.PI / 3;
                b.Prim(Box(0.12f, 0.12f, 0.08f),
                    new Vector3(MathF.Sin(a) * 0.22f, 0.92f, MathF.Cos(a) * 0.22f),
                    new Vector3(0, a, 0));
            }
        else if (t == PieceType.Queen)
        {
            for (int i = 0; i < 8; i++)
            {
                float a = i * MathF.PI / 4;
                b.Prim(Sph(0.035f, 12),
                    new Vector3(MathF.Cos(a) * 0.235f, 1.07f, MathF.Sin(a) * 0.235f));
            }
            b.Prim(Sph(0.06f, 16), new Vector3(0, 1.16f, 0)); // gem above
        }
        else if (t == PieceType.King)
        {
            b.Prim(Box(0.065f, 0.26f, 0.065f), new Vector3(0, 1.28f, 0));
            b.Prim(Box(0.18f, 0.065f, 0.065f), new Vector3(0, 1.31f, 0));
        }
    }

    /// <summary>
    /// Built only from primitives, so the Flat flag never applies here. Primitives are centred on
    /// their position: base 0.08 high at 0.04 spans 0–0.08, and the lip 0.05 high at 0.105 spans
    /// 0.08–0.13, stacked without a gap.
    /// </summary>
    private static ArrayMesh Soldier(PieceType t) => Cached("soldier" + t, b =>
    {
        // Shared toy-soldier base + lip.
        b.Prim(Cyl(0.3f, 0.33f, 0.08f, 32), new Vector3(0, 0.04f, 0));   // broad base
        b.Prim(Cyl(0.25f, 0.3f, 0.05f, 32), new Vector3(0, 0.105f, 0));  // lip
        switch (t)
        {
            case PieceType.Pawn:
                // Spans 0.13–0.53, starting on top of the lip.
                b.Prim(Cyl(0.11f, 0.17f, 0.4f, 20), new Vector3(0, 0.33f, 0)); // slim tapered body
                b.Prim(Torus(0.115f, 0.02f, 24), new Vector3(0, 0.42f, 0));  // belt
                b.Prim(Sph(0.085f, 20), new Vector3(0, 0.6f, 0));        // helmet pot
                b.Prim(Sph(0.095f, 20, hemi: true), new Vector3(0, 0.62f, 0)); // brim
                b.Prim(Cyl(0.0f, 0.03f, 0.08f, 10), new Vector3(0, 0.74f, 0));
                // Rotated π/2 about X so the cylinder's axis points along Z, leaving a disc facing
                // +Z in front of the body.
                b.Prim(Cyl(0.13f, 0.13f, 0.03f, 24), new Vector3(0, 0.35f, 0.17f), new Vector3(MathF.PI / 2, 0, 0));
                b.Prim(Sph(0.03f, 10), new Vector3(0, 0.35f, 0.19f));
                // held pike
                b.Prim(Cyl(0.012f, 0.012f, 0.86f, 8), new Vector3(0.17f, 0.53f, 0.04f));
                b.Prim(Cyl(0.0f, 0.03f, 0.1f, 8), new Vector3(0.17f, 1.0f, 0.04f));
                break;
            case PieceType.Knight:
                // The knight head is scaled 0.95 in both x and y and extruded 0.34 deep instead of
                // the default 0.26.
                KnightHead(b, 0.95f, 0.95f, 0.34f);
                b.Prim(Cyl(0.0f, 0.035f, 0.22f, 10), new Vector3(-0.02f, 1.08f, 0), new Vector3(0, 0, -0.4f)); // plume
                b.Prim(Cyl(0.1f, 0.1f, 0.025f, 20), new Vector3(0, 0.5f, 0.15f), new Vector3(MathF.PI / 2, 0, 0)); // shield
                break;
            case PieceType.Rook:
                b.Prim(Cyl(0.2f, 0.25f, 0.62f, 16), new Vector3(0, 0.42f, 0));
                b.Prim(Cyl(0.26f, 0.24f, 0.1f, 16), new Vector3(0, 0.78f, 0));
                // Positions use cos for x and sin for z, so a yaw of −a turns each box's local X
                // axis toward its own spot on the ring.
                for (int i = 0; i < 8; i++)
                {
                    float a = i * MathF.PI / 4;
                    b.Prim(Box(0.09f, 0.1f, 0.06f), new Vector3(MathF.Cos(a) * 0.22f, 0.88f, MathF.Sin(a) * 0.22f), new Vector3(0, -a, 0));
                }
                // Angles 0, 2.1 and 4.2 rad are close to, not exactly, 120° apart. A yaw of π/2 −
                // a points each slot's thin Z side outward.
                for (int i = 0; i < 3; i++)
                {
                    float a = i * 2.1f;
                    b.Prim(Box(0.05f, 0.1f, 0.03f),
                        new Vector3(MathF.Cos(a) * 0.215f, 0.5f, MathF.Sin(a) * 0.215f),
                        new Vector3(0, -a + MathF.PI / 2, 0));
                }
                // Pole spans 0.85–1.15; the flag box is shifted 0.07 in x so it hangs to one side.
                b.Prim(Cyl(0.008f, 0.008f, 0.3f, 6), new Vector3(0, 1.0f, 0));
                b.Prim(Box(0.14f, 0.08f, 0.008f), new Vector3(0.07f, 1.1f, 0));
                break;
            case PieceType.Bishop:
                b.Prim(Cyl(0.08f, 0.2f, 0.62f, 20), new Vector3(0, 0.42f, 0));        // robe
                b.Prim(Sph(0.11f, 18, true), new Vector3(0, 0.75f, -0.01f));         // shoulders
                b.Prim(Sph(0.075f, 18), new Vector3(0, 0.8f, 0.02f));                // head
                b.Prim(Cyl(0, 0.075f, 0.2f, 14), new Vector3(0, 0.96f, 0));          // mitre cone
                b.Prim(Cyl(0.012f, 0.012f, 1f, 8), new Vector3(0.19f, 0.6f, 0.05f)); // staff
                // Rotating π/2 about X stands the torus upright in the XY plane.
                b.Prim(Torus(0.05f, 0.012f, 16), new Vector3(0.15f, 1.12f, 0.05f), new Vector3(MathF.PI / 2, 0, 0)); // crook
                break;
            case PieceType.Queen:
                b.Prim(Cyl(0.1f, 0.25f, 0.62f, 24), new Vector3(0, 0.42f, 0));
                b.Prim(Cyl(0.085f, 0.1f, 0.18f, 18), new Vector3(0, 0.82f, 0));
                b.Prim(Sph(0.08f, 18), new Vector3(0, 0.98f, 0));
                b.Prim(Cyl(0.085f, 0.07f, 0.07f, 18), new Vector3(0, 1.08f, 0));
                for (int i = 0; i < 6; i++)                                  // crown points
                {
                    float a = i * MathF.PI / 3;
                    b.Prim(Cyl(0, 0.018f, 0.07f, 6), new Vector3(MathF.Cos(a) * 0.08f, 1.14f, MathF.Sin(a) * 0.08f));
                }
                break;
            case PieceType.King:
                b.Prim(Cyl(0.12f, 0.26f, 0.68f, 24), new Vector3(0, 0.45f, 0));
                b.Prim(Sph(0.15f, 18, true), new Vector3(0, 0.78f, 0));
                b.Prim(Sph(0.085f, 18), new Vector3(0, 0.98f, 0));
                b.Prim(Cyl(0.095f, 0.08f, 0.1f, 18), new Vector3(0, 1.09f, 0));
                for (int i = 0; i < 5; i++)                                  // crown points
                {
                    // 0.4π is 72°, so five points close the full circle.
                    float a = i * MathF.PI * 0.4f;
                    b.Prim(Cyl(0, 0.02f, 0.08f, 6), new Vector3(MathF.Cos(a) * 0.09f, 1.17f, MathF.Sin(a) * 0.09f));
                }
                b.Prim(Box(0.03f, 0.14f, 0.03f), new Vector3(0, 1.3f, 0));       // cross
                b.Prim(Box(0.1f, 0.03f, 0.03f), new Vector3(0, 1.31f, 0));
                // Blade spans 0.21–0.83 in front of the body at z 0.27; crossguard and pommel sit
                // just above it.
                b.Prim(Box(0.035f, 0.62f, 0.012f), new Vector3(0, 0.52f, 0.27f)); // sword blade
                b.Prim(Box(0.2f, 0.025f, 0.03f), new Vector3(0, 0.84f, 0.26f));   // crossguard
                b.Prim(Sph(0.025f, 10), new Vector3(0, 0.9f, 0.26f));             // pommel
                break;
        };
    });

    // --- SoldierCloth: cloth overlays in the accent material --------------
    // Queen and King wear a cloak, Pawn a tabard; other pieces have none.
    private static ArrayMesh? SoldierCloth(PieceType t) => t switch
    {
        PieceType.Queen => Cached("cloakQ", b =>
        {
            // The cylinder is squashed to 0.55 in z and shifted 0.03 back. Its keys do not vary
            // with type, so each overlay exists once.
            b.Prim(Cyl(0.2f, 0.29f, 0.56f, 20), new Vector3(0, 0.46f, -0.03f), Vector3.Zero, new Vector3(1, 1, 0.55f));
        }),
        PieceType.King => Cached("cloakK", b =>
        {
            b.Prim(Cyl(0.19f, 0.27f, 0.5f, 20), new Vector3(0, 0.46f, -0.04f), Vector3.Zero, new Vector3(1, 1, 0.5f));
        }),
        PieceType.Pawn => Cached("tabard", b =>
        {
            // Thin panel on the front of the pawn body, 0.25–0.47 high.
            b.Prim(Box(0.16f, 0.22f, 0.02f), new Vector3(0, 0.36f, 0.135f));
        }),
        _ => null
    };

    /// <summary>
    /// Lower part of the split profile only, in the body material.
    /// </summary>
    private static ArrayMesh BrassLow(PieceType t) => Cached("bwLow" + t, b =>
        b.Lathe(SplitProfile(Profile[t], Split[t]).low, 56));

    /// <summary>
    /// The upper part carries the ornaments and the knight head, so those take the accent material.
    /// </summary>
    private static ArrayMesh BrassUp(PieceType t) => Cached("bwUp" + t, b =>
    {
        b.Lathe(SplitProfile(Profile[t], Split[t]).up, 56);
        Ornaments(b, t);
        if (t == PieceType.Knight) KnightHead(b);
    });

    /// <summary>
    /// Cached under one key and shared by all types.
    /// </summary>
    private static ArrayMesh Pedestal() => Cached("ped", b =>
    {  // chunky cream base: 4 short feet + cylindrical socket the body sits on
        b.Lathe([V(.0001f, 0), V(.3f, 0), V(.3f, .03f), V(.26f, .06f), V(.2f, .1f), V(.16f, .15f), V(.22f, .17f), V(.23f, .2f), V(.0001f, .2f)], 48);
        for (int i = 0; i < 4; i++)
        {
            // Feet at 45°, 135°, 225° and 315° on a 0.25 radius. Each torus is stood upright by
            // π/2 about X and yawed by −a.
            float a = MathF.PI / 4 + i * MathF.PI / 2;
            b.Prim(Torus(.065f, .024f, 20), new Vector3(Mathf.Cos(a) * .25f, .07f, Mathf.Sin(a) * .25f), new Vector3(MathF.PI / 2, -a, 0));
        }
    });

    private static ArrayMesh Tower() => Cached("tower", b =>
    {                                                  // Bold primitives: square tower
        // Stack of centred boxes: block 0.20–0.72, collar 0.715–0.765, slab 0.765–1.005, turrets
        // 1.005–1.085. Each level starts at or just under the one below.
        b.Prim(PieceFactory.Box(.3f, .52f, .3f), new Vector3(0, .46f, 0));  // square block
        b.Prim(PieceFactory.Box(.36f, .05f, .36f), new Vector3(0, .74f, 0)); // collar
        b.Prim(PieceFactory.Box(.38f, .24f, .38f), new Vector3(0, .885f, 0)); // square head slab
        // Four corners plus four edge midpoints at ±0.155.
        foreach (var (tx, tz) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1), (0, -1), (0, 1), (-1, 0), (1, 0) })
            b.Prim(PieceFactory.Box(.075f, .08f, .075f), new Vector3(tx * .155f, 1.045f, tz * .155f)); // 8 turret boxes
        b.Prim(PieceFactory.Cyl(.012f, .012f, .34f, 8), new Vector3(0, 1.2f, 0)); // flagpole
        b.Prim(PieceFactory.Sph(.032f, 16), new Vector3(0, 1.38f, 0));
    });

    private static ArrayMesh OrbBase() => Cached("orbBase", b =>
    {                                                  // shared chunky base for all 6 orbital pieces
        // Top closes on the axis at 0.2, where the Orbital stem begins.
        b.Lathe([V(.0001f, 0), V(.3f, 0), V(.3f, .06f), V(.26f, .12f), V(.12f, .16f), V(.07f, .2f), V(.0001f, .2f)], 48);
    });

    // --- instancing helper (Pedestal/Orbital/Wire) ------------------------
    private static void Add(Node3D parent, Mesh mesh, Material mat, Vector3? pos = null, Vector3? rot = null, float scale = 1)
    {
        // The material is set per instance, so one cached mesh serves both sides.
        var mi = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.On };
        if (pos.HasValue) mi.Position = pos.Value;
        if (rot.HasValue) mi.Rotation = rot.Value;
        // Only uniform scale is set here; the Orbital bishop applies its stretch after Add.
        if (scale != 1) mi.Scale = Vector3.One * scale;
        parent.AddChild(mi);
    }

    /// <summary>
    /// A top radius of 0 makes a cone; Rings = 1 gives a single band.
    /// </summary>
    private static Godot.CylinderMesh Cyl(float top, float bottom, float h, int seg = 24) =>
        new() { TopRadius = top, BottomRadius = bottom, Height = h, RadialSegments = seg, Rings = 1 };
    /// <summary>
    /// A hemisphere is r high instead of 2r.
    /// </summary>
    private static Godot.SphereMesh Sph(float r, int seg = 24, bool hemi = false) =>
        new() { Radius = r, Height = hemi ? r : r * 2, RadialSegments = seg, Rings = seg / 2, IsHemisphere = hemi };
    private static Godot.BoxMesh Box(float x, float y, float z) => new() { Size = new Vector3(x, y, z) };
    /// <summary>
    /// r is the tube's centre radius. Example: Torus(0.26, 0.014) spans 0.246 to 0.274.
    /// </summary>
    private static Godot.TorusMesh Torus(float r, float tube, int seg = 48) =>
        new() { InnerRadius = r - tube, OuterRadius = r + tube, Rings = seg, RingSegments = 10 };

    // --- material triple: body + accent + edge glow -----------------------
    public sealed class PieceMaterials
    {
        /// <summary>
        /// W/B are body, W2/B2 accent, W3/B3 detail, Acc is shared by both sides, EdgeW/EdgeB are
        /// glow. All must be set in the initializer.
        /// </summary>
        public required Material W, B, W2, B2, W3, B3, Acc, EdgeW, EdgeB;
    }

    /// <summary>
    /// Fallback chains: the accent uses White2/Black2, then Accent, then the body material. Detail
    /// falls back to body. Acc uses Accent, else a standard material from Trim or a fixed default
    /// colour string. The glow uses an authored emissive White2/Black2, else an emissive from
    /// Swatch[0] or Swatch[1], so Swatch needs at least two entries.
    /// </summary>
    public static PieceMaterials MaterialsFor(ThemeDef th)
    {
        var w = Materials.Piece(th.White, th);
        var b = Materials.Piece(th.Black, th);
        return new PieceMaterials
        {
            W = w,
            B = b,
            W2 = th.White2 is { } w2 ? Materials.Piece(w2, th) : (th.Accent is { } wa ? Materials.Piece(wa, th) : w),
            B2 = th.Black2 is { } b2 ? Materials.Piece(b2, th) : (th.Accent is { } ba ? Materials.Piece(ba, th) : b),
            W3 = th.White3 is { } w3 ? Materials.Piece(w3, th) : w,
            B3 = th.Black3 is { } b3 ? Materials.Piece(b3, th) : b,
            Acc = th.Accent is { } ac ? Materials.Piece(ac, th) : Materials.Standard(MatDef.Of(th.Trim ?? "#d4af37", 1f, 0.3f, 0)),
            // Toy Box / any piece with authored emissive keeps it; else derive a dim glow from the swatch
            EdgeW = th.White2 is { Emissive: not null } we ? Materials.Standard(we) : Materials.Emissive(new Color(th.Swatch[0]), energy: 2f, 1),
            EdgeB = th.Black2 is { Emissive: not null } be ? Materials.Standard(be) : Materials.Emissive(new Color(th.Swatch[1]), energy: 2f, 1),
        };
    }

    // --- MAIN ENTRY -------------------------------------------------------
    /// <summary>Active living-set id for Living-capable themes; null = procedural.</summary>
    public static string? SetId { get; set; }

    /// <summary>
    /// Rotation set by CreateInner stays on the returned root, while Body holds the visuals and can
    /// be moved on its own. Without a shadow no mesh of the piece casts one (a ghost piece).
    /// </summary>
    public static PieceNode Create(PieceType t, PieceColor side, ThemeDef th, PieceMaterials mats, bool living = true, bool hasShadow = true)
    {
        // All visuals are moved under a "Body" child node.
        var node = CreateInner(t, side, th, mats, living);
        var body = new Node3D { Name = "Body" };
        // ToList snapshots the children so removing them does not disturb the loop.
        foreach (var child in node.GetChildren(false).ToList())
        {
            node.RemoveChild(child);
            body.AddChild(child);
        }
        node.AddChild(body);
        node.Body = body;
        if (!hasShadow)
            foreach (var g in body.FindChildren("*", "", true, false).OfType<GeometryInstance3D>())
                g.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return node;
    }

    /// <summary>
    /// Returns early for the animated path; otherwise adds meshes by th.Style and yaws the root at
    /// the end.
    /// </summary>
    private static PieceNode CreateInner(PieceType t, PieceColor side, ThemeDef th, PieceMaterials mats, bool living)
    {
        bool white = side == PieceColor.White;
        // All three conditions must hold; if the set fails to load, the procedural path below
        // runs.
        if (living && SetId is { } sid && LD.Load("set", sid) is { } live)
        {
            var root = new PieceNode { Type = t, Side = side, Name = $"{side}{t}" };
            // The second argument is GD.Randf() scaled by live.Loop, so it falls between 0 and
            // live.Loop.
            root.AddChild(live.Instantiate($"{(white ? "w_" : "b_")}{Letter[t]}",
                GD.Randf() * live.Loop));
            // Knights turn ±90°, others 0° for white and 180° for black.
            root.RotationDegrees = new Vector3(0, t == PieceType.Knight ? (white ? 90 : -90) : (white ? 0 : 180), 0);
            return root;
        }

        // Side selects one material from each pair.
        var mA = white ? mats.W : mats.B;                 // body
        var mB = white ? mats.W2 : mats.B2;               // accent / clad
        var mC = white ? mats.W3 : mats.B3;               // detail
        var node = new PieceNode { Type = t, Side = side, Name = $"{side}{t}" };

        switch (th.Style)
        {
            case PieceStyle.Enamel:
                Add(node, ClassicPlain(t), mA);
                Add(node, GoldTrim(t), mB);
                break;
            case PieceStyle.BrassWood:
                Add(node, BrassLow(t), mA);
                Add(node, BrassUp(t), mB);
                break;
            case PieceStyle.Renaissance:
                Add(node, Pedestal(), mB);          // cream stepped base (accent colour)
                if (t == PieceType.Rook)
                {
                    // tower from box primitives, with its head slab and collar
                    // repeated slightly larger in the detail material
                    var tw = new Node3D();
                    node.AddChild(tw);
                    Add(tw, Tower(), mA);
                    // Repeats Tower's head slab and collar exactly; the 1.01 instance scale pushes
                    // them just outside the body boxes. Because scaling is about the origin, the
                    // slab also rises, from 0.885 to about 0.894.
                    Add(tw, Cached("towerAcc", b =>
                    {          // accent head slab + collar
                        b.Prim(Box(0.38f, 0.24f, 0.38f), new Vector3(0, 0.885f, 0)); // head slab
                        b.Prim(Box(0.36f, 0.05f, 0.36f), new Vector3(0, 0.74f, 0));  // collar
                    }), mC, scale: 1.01f);
                }
                else
                {
                    // body lifted onto the pedestal and scaled down
                    var body = new Node3D { Position = new Vector3(0, .19f, 0), Scale = Vector3.One * .84f };
                    // Lifted to 0.19 and scaled 0.84, so the foot sits 0.01 below the pedestal top
                    // at 0.2.
                    node.AddChild(body);
                    Add(body, Classic(t), mA);
                    Add(body, RingMesh(t), mC);
                }
                break;
            case PieceStyle.Soldier:
                Add(node, Soldier(t), mA);
                var cloth = SoldierCloth(t);
                if (cloth != null) Add(node, cloth, mB);
                break;
            case PieceStyle.Wire:
                Add(node, Classic(t), mA);  // base lathe body
                // glowing lines ride the silhouette (rings + a base ring)
                Add(node, RingMesh(t, .012f), white ? mats.EdgeW : mats.EdgeB);
                // The torus sits at y 0.05, the top of Base's vertical edge, 0.005 outside the
                // base radius.
                Add(node, Cached("wireBase" + t, b =>
                {
                    b.Prim(Torus(Profile[t][1].X + .005f, .01f, 48), new Vector3(0, .05f, 0));
                }), white ? mats.EdgeW : mats.EdgeB);
                break;
            case PieceStyle.Orbital:
            {   // chunky base + thin mast rising to an abstract part
                // Mast top height per type; the king's 0.62 comes from the default arm.
                float h = t switch { PieceType.Pawn => .4f, PieceType.Rook => .48f, PieceType.Bishop => .52f, PieceType.Knight => .5f, PieceType.Queen => .56f, _ => .62f };
                Add(node, OrbBase(), mA);
                void Stem(Builder b) => b.Prim(Cyl(.05f, .07f, h - .2f), Vector3.Zero);
                // The stem is built at the origin and placed by the instance. Example: pawn h =
                // 0.4 gives height 0.2 centred at 0.3, spanning 0.2–0.4.
                Add(node, Cached("stem" + h, Stem), mA, new Vector3(0, .2f + (h - .2f) / 2, 0)); // tapered round stem
                // Pawn top sits at 0.6, the king's at 0.86.
                var top = new Node3D { Position = new Vector3(0, h + .2f + (t == PieceType.King ? .04f : 0), 0) };
                node.AddChild(top); node.Top = top;
                switch (t)
                {
                    case PieceType.Pawn: Add(top, Sph(.15f, 32), mA); break;                        // orb
                    case PieceType.Rook: Add(top, Box(.28f, .28f, .28f), mA, null, new Vector3(.62f, .785f, 0)); break; // tilted cube
                    // GetChild(0) is the sphere just added, since top was created empty; the
                    // non-uniform stretch is set on it directly.
                    case PieceType.Bishop: Add(top, Sph(.12f, 32), mA); top.GetChild<Node3D>(0).Scale = new Vector3(1, 1.8f, 1); break; // stretched egg
                    case PieceType.Knight: Add(top, Torus(.17f, .065f, 48), mA, null, new Vector3(MathF.PI/2, MathF.PI/2, .9f)); break; // tilted ring
                    case PieceType.Queen: Add(top, Sph(.15f, 32), mA); Add(top, Torus(.27f, .014f, 64), mats.Acc, null, new Vector3(MathF.PI * 15f / 180f, 0, 0)); break; // gold ring
                    // One halo lies flat and one is turned upright by π/2 about X; the small orb
                    // sits 0.36 above.
                    case PieceType.King: Add(top, Sph(.15f, 32), mA); Add(top, Torus(.26f, .014f, 64), mats.Acc); Add(top, Torus(.26f, .014f, 64), mats.Acc, null, new Vector3(MathF.PI / 2, 0, 0)); Add(top, Sph(.05f, 16), mats.Acc, new Vector3(0, .36f, 0)); break; // gold crossed halos + top orb
                }
                break;
            }
            default:
                Add(node, Classic(t), mA);
                break;
        }
        // Per-style rotation baked into visual root.
        if (t == PieceType.Knight)  // extruded profile faces sideways
            node.RotationDegrees = new Vector3(0, white ? 90 : -90, 0);
        else if (th.Style == PieceStyle.Soldier)
            node.RotationDegrees = new Vector3(0, white ? 180 : 0, 0);
        return node;
    }

    // --- profile-splitting + KnightHead -----------------------------------
    /// <summary>Splits a piece's silhouette profile at height <paramref
    /// name="ys"/>: the lower part closes on the axis at the cut, the upper
    /// part starts from the axis at the cut.</summary>
    private static (Vector2[] low, Vector2[] up) SplitProfile(Vector2[] prof, float ys)
    {
        // Example: cutting the rook segment (0.2, 0.3)–(0.19, 0.62) at 0.46 gives a radius of 0.2
        // − 0.01·(0.16/0.32) = 0.195. Points exactly at ys go to the lower part. The method
        // assumes the profile crosses ys once, going upward.
        var low = new System.Collections.Generic.List<Vector2>();
        var up = new System.Collections.Generic.List<Vector2>();
        up.Add(V(0.0001f, ys));
        for (int i = 0; i < prof.Length; i++)
        {
            var p = prof[i];
            if (p.Y <= ys) low.Add(p);
            else
            {
                // A cut point is added only where the previous point was at or below ys and this
                // one is above.
                if (i > 0 && prof[i - 1].Y <= ys)
                {
                    var a = prof[i - 1];
                    // Since a.Y ≤ ys < p.Y, the divisor is never zero.
                    float t = a.X + (p.X - a.X) * (ys - a.Y) / (p.Y - a.Y);
                    low.Add(V(t, ys));
                    up.Add(V(t, ys));
                }
                up.Add(p);
            }
        }
        // Closes the lower lathe on the axis so its top is capped.
        low.Add(V(0.0001f, ys));
        return (low.ToArray(), up.ToArray());
    }

    /// <summary>Knight head: the <see cref="KnightPoly"/> silhouette extruded
    /// to <paramref name="depth"/>, scaled by <paramref name="sx"/> and
    /// <paramref name="sy"/>.</summary>
    private static void KnightHead(Builder b, float sx = 1f, float sy = 1f, float depth = 0.26f)
    {
        // KnightPoly spans y 0.25–1.04, so with the default scale its bottom sinks 0.01 into the
        // plinth cap and its top matches the knight's HeightOf. Depth is passed separately, not
        // through the scale.
        b.Extrude(KnightPoly, depth, new Transform3D(Basis.Identity.Scaled(new Vector3(sx, sy, 1)), Vector3.Zero));
    }
}
