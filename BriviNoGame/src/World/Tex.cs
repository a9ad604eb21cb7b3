/*
 * Builds square RGBA images pixel by pixel from tileable noise, cellular, brick and pattern
 * functions, turns them into mipmapped Godot textures, and keeps them in a name-keyed cache
 * guarded by one lock. Get and Prewarm both call Generate, which maps a material name or a
 * "marble:"/"flake" prefix to a pixel function. Paint evaluates that function over every pixel in
 * parallel, while NormalFrom first samples a height function into a grid and then paints its
 * slopes as a normal map. Glow shares the same cache under a reserved key, and Release disposes
 * everything so the next request rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace BriviNo.Game.World;

/// <summary>
/// Procedural texture library — albedo maps plus normal maps so faces read as crafted
/// materials under real lighting instead of flat smoothed paint. Everything is generated
/// once and cached as a Godot texture.
///
/// Generation runs in parallel, and a whole texture list can be prewarmed concurrently
/// before any world build needs it.
/// </summary>
public static class Tex
{
    /// <summary>
    /// Width and height of every generated map; at 4 bytes per pixel one map is 512 × 512 × 4 =
    /// 1,048,576 bytes before mipmaps.
    /// </summary>
    const int N = 512;

    /// <summary>
    /// Keyed by the exact name string, including full "marble:…" strings, so two spellings of the
    /// same colours are cached separately. Only successful generations are stored; unknown names
    /// never are.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Cache = new();
    /// <summary>
    /// Every read and write of Cache takes this lock; image generation itself runs outside it.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>Drop every cached texture. Textures are cheap to regenerate next time.</summary>
    public static void Release()
    {
        lock (Gate)
        {
            // This also disposes the Glow texture, since it lives under its own key in the same
            // dictionary.
            foreach (var t in Cache.Values) t.Dispose();
            Cache.Clear();
        }
    }

    /// <summary>
    /// Named material texture, null when unknown (callers fall back to flat colour).
    ///   "wood" | "marble" | "darkMarble" | "relief" | "stone" | "stoneN"
    ///   "porW" | "porB" | "porBm" | "filB" | "filBm" | "filigree"
    ///   "sunL" | "sunD" | "concrete" | "asphalt" | "rust" | "cracks" | "brick" | "brickN" | "graffiti"
    /// </summary>
    public static Texture2D? Get(string? name)
    {
        // Null or empty names return before touching the cache or the generator.
        if (string.IsNullOrEmpty(name)) return null;
        // The lookup holds the lock, but on a miss the lock is released before generating, so
        // other threads can read the cache during the slow build.
        lock (Gate)
            if (Cache.TryGetValue(name, out var hit)) return hit;
        var img = Generate(name);
        // Unknown names return null without being cached, so each later request for them runs
        // Generate again and gets null again.
        if (img == null) return null;
        // Mipmaps are built on the Image before conversion so the texture is created with its full
        // mip chain.
        img.GenerateMipmaps();
        var tex = ImageTexture.CreateFromImage(img);
        // Indexer assignment means an entry written by another caller in the meantime is replaced
        // rather than throwing.
        lock (Gate) Cache[name] = tex;
        return tex;
    }

    /// <summary>Build a whole set concurrently, then register in one short critical section —
    /// so the first world build doesn't serialise every material behind the loading screen.</summary>
    public static void Prewarm(IEnumerable<string?> names)
    {
        // Drops null and empty names and duplicates, so each material is generated once per call;
        // names Generate doesn't know still cost a quick null result.
        var list = names.Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
        var imgs = new Image?[list.Count];
        // Each parallel task writes only its own slot of imgs, so the array needs no locking;
        // Paint inside Generate also parallelises over rows.
        Parallel.For(0, list.Count, i => imgs[i] = Generate(list[i]!));
        // Texture creation and cache registration run one after another on the calling thread once
        // all images exist; null results are skipped, and entries already cached are overwritten.
        for (var i = 0; i < list.Count; i++)
            if (imgs[i] is { } img)
            {
                img.GenerateMipmaps();
                lock (Gate) Cache[list[i]!] = ImageTexture.CreateFromImage(img);
            }
    }

    /// <summary>Soft radial point light, used as a mote sprite for drift / firefly particles.</summary>
    public static Texture2D Glow()
    {
        // Same cache-then-build pattern as Get under the "__glow" key, so Get("__glow") also
        // returns this texture once it exists.
        lock (Gate)
            if (Cache.TryGetValue("__glow", out var hit)) return hit;
        var grad = new Gradient();
        // SetColor addresses the gradient's two existing points by index; the point added at
        // offset 0.35 keeps alpha at 0.45, so the falloff is steep near the centre and long
        // towards the rim.
        grad.SetColor(0, new Color(1f, 1f, 1f, 1f));
        grad.SetColor(1, new Color(1f, 1f, 1f, 0f));
        grad.AddPoint(0.35f, new Color(1f, 1f, 1f, 0.45f));
        // Radial fill from the centre to the right-edge midpoint makes the gradient radius half
        // the 128-pixel width, so full transparency is reached 64 pixels from the centre and the
        // corners stay transparent.
        var tex = new GradientTexture2D
        {
            Gradient = grad,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f),
            Width = 128,
            Height = 128,
        };
        lock (Gate) Cache["__glow"] = tex;
        return tex;
    }

    // ---------------------------------------------------------------------------------
    // Noise primitives
    // ---------------------------------------------------------------------------------

    /// <summary>Integer hash of a lattice point to [0, 1].</summary>
    static float Hash(int x, int y, int seed)
    {
        // Mixes lattice coordinates and seed with integer multiplies that wrap under C#'s default
        // unchecked arithmetic, then applies two xor-shift rounds; >>> is an unsigned shift, so
        // the sign bit is not smeared in.
        var h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
        h = (h ^ h >>> 13) * 1274126177;
        // Keeps the low 24 bits (0 to 16,777,215) and divides by that maximum, so the result lies
        // in [0, 1] inclusive.
        return ((h ^ h >>> 16) & 0xFFFFFF) / 16777215f;
    }

    /// <summary>Tileable value noise with smoothstep interpolation; wraps every <paramref name="period"/> cells.</summary>
    static float Value(float x, float y, int seed, int period)
    {
        // Splits the sample into lattice cell and fractional offset; Floor rather than a cast
        // keeps negative coordinates in the correct cell.
        var ix = (int)MathF.Floor(x); var iy = (int)MathF.Floor(y);
        var fx = x - ix; var fy = y - iy;
        // Smoothstep weights 3t² − 2t³ make the blend's slope zero at cell edges, hiding the grid:
        // t = 0.5 stays 0.5, while t = 0.25 becomes 0.15625.
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        // Corner indices wrap through Mod, so cell index period hashes the same as cell 0 and the
        // noise repeats every period cells.
        var x0 = Mod(ix, period); var x1 = Mod(ix + 1, period);
        var y0 = Mod(iy, period); var y1 = Mod(iy + 1, period);
        var a = Hash(x0, y0, seed); var b = Hash(x1, y0, seed);
        var c = Hash(x0, y1, seed); var d = Hash(x1, y1, seed);
        // Expanded bilinear interpolation of the four corner hashes; as a convex blend of values
        // in [0, 1], the result stays in [0, 1].
        return a + (b - a) * fx + (c - a) * fy + (a - b - c + d) * fx * fy;
    }

    /// <summary>
    /// C#'s % keeps the dividend's sign, so the extra + m and second % fold negatives into [0, m):
    /// Mod(-1, 512) = (−1 + 512) % 512 = 511.
    /// </summary>
    static int Mod(int a, int m) => (a % m + m) % m;

    /// <summary>Tileable fractal noise, normalised to [0, 1].</summary>
    static float Fbm(float u, float v, int seed, int baseFreq = 4, int octaves = 5)
    {
        // Amplitude halves and frequency doubles each octave, and norm accumulates the amplitudes
        // actually used so the sum divides back into [0, 1].
        var sum = 0f; var amp = 0.5f; var norm = 0f;
        var freq = baseFreq;
        for (var o = 0; o < octaves; o++)
        {
            // The period passed to Value equals the current frequency, so with u and v in [0, 1]
            // each octave spans whole periods and the sum tiles at 1; the 17-per-octave seed
            // offset gives each octave its own hash pattern.
            sum += amp * Value(u * freq, v * freq, seed + o * 17, freq);
            norm += amp;
            amp *= 0.5f;
            freq *= 2;
        }
        // With five octaves norm is 0.5 + 0.25 + 0.125 + 0.0625 + 0.03125 = 0.96875; zero octaves
        // would divide 0 by 0.
        return sum / norm;
    }

    /// <summary>Tileable cellular noise: returns the nearest-point distance, and the gap to
    /// the second-nearest as <paramref name="edge"/> (small along cell borders).</summary>
    static float Voronoi(float u, float v, int cells, int seed, out float edge)
    {
        // Places one feature point per cell, jittered inside it by two hashes, and searches only
        // the 3 × 3 block of cells around the sample.
        var su = u * cells; var sv = v * cells;
        var cx0 = (int)MathF.Floor(su); var cy0 = (int)MathF.Floor(sv);
        // Both distances start at 9, above any distance reachable within the 3 × 3 block, so the
        // first candidates always replace them.
        var d1 = 9f; var d2 = 9f;
        for (var cy = -1; cy <= 1; cy++)
            for (var cx = -1; cx <= 1; cx++)
            {
                var gx = cx0 + cx; var gy = cy0 + cy;
                // Hashes use wrapped cell indices while positions keep the unwrapped ones, so a
                // neighbour across the tile edge gets the same jitter as its wrapped twin and the
                // pattern tiles every cells cells.
                var px = gx + Hash(Mod(gx, cells), Mod(gy, cells), seed);
                var py = gy + Hash(Mod(gx, cells), Mod(gy, cells), seed + 7);
                var d = MathF.Sqrt((px - su) * (px - su) + (py - sv) * (py - sv));
                if (d < d1) { d2 = d1; d1 = d; }
                else if (d < d2) d2 = d;
            }
        // Zero where two points are equidistant, which is on a cell border, growing towards cell
        // centres.
        edge = d2 - d1;
        return d1;
    }

    /// <summary>
    /// Clamped smoothstep between e0 and e1. Passing e0 &gt; e1 gives a falling edge, e.g. S(0.42,
    /// 0.18, r) is 1 for r ≤ 0.18 and 0 for r ≥ 0.42.
    /// </summary>
    static float S(float e0, float e1, float x)
    {
        var t = Math.Clamp((x - e0) / (e1 - e0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    // ---------------------------------------------------------------------------------

    delegate Color Pixel(float u, float v);

    /// <summary>Paint an 8-bit albedo (or colourised normal / AO / roughness) map in parallel.</summary>
    static Image Paint(Pixel f, bool keepAlpha = false)
    {
        // Rows are spread across threads, and each writes only its own row's bytes, so the shared
        // buffer needs no lock.
        var data = new byte[N * N * 4];
        Parallel.For(0, N, y =>
        {
            for (var x = 0; x < N; x++)
            {
                // Samples at pixel centres: x = 0 gives u = 0.5 / 512 ≈ 0.00098 and x = 511 gives
                // ≈ 0.99902, so u and v never reach 0 or 1.
                var c = f((x + 0.5f) / N, (y + 0.5f) / N);
                var i = (y * N + x) * 4;
                // Channels are clamped before scaling, so over-bright or negative colours saturate
                // instead of wrapping; the cast truncates, so 1.0 maps to 255 and 0.999 to 254.
                data[i + 0] = (byte)(Math.Clamp(c.R, 0f, 1f) * 255f);
                data[i + 1] = (byte)(Math.Clamp(c.G, 0f, 1f) * 255f);
                data[i + 2] = (byte)(Math.Clamp(c.B, 0f, 1f) * 255f);
                // Unless keepAlpha is set, alpha is forced opaque, so callers may freely scale
                // whole Colors, alpha included.
                data[i + 3] = keepAlpha ? (byte)(Math.Clamp(c.A, 0f, 1f) * 255f) : (byte)255;
            }
        });
        // The false argument means no mipmaps yet; Get and Prewarm add them afterwards.
        return Image.CreateFromData(N, N, false, Image.Format.Rgba8, data);
    }

    /// <summary>Tangent-space normal map from a height function via finite differences.
    /// This is what gives a surface "depth" — without it everything reads as airbrushed.</summary>
    static Image NormalFrom(Func<float, float, float> height, float strength)
    {
        // Heights are sampled once into a grid at the same pixel centres Paint uses, so neighbours
        // are read back instead of evaluating the height function four times per pixel.
        var h = new float[N * N];
        Parallel.For(0, N, y =>
        {
            for (var x = 0; x < N; x++) h[y * N + x] = height((x + 0.5f) / N, (y + 0.5f) / N);
        });
        return Paint((u, v) =>
        {
            // Paint's u = (x + 0.5) / N maps back to the same integer x here, so the grid and the
            // output align pixel for pixel.
            var x = (int)(u * N); var y = (int)(v * N);
            // Neighbour reads wrap through Mod, so edge pixels use the opposite edge and the
            // normal map tiles like the height field.
            var l = h[y * N + Mod(x - 1, N)]; var r = h[y * N + Mod(x + 1, N)];
            var d = h[Mod(y - 1, N) * N + x]; var t = h[Mod(y + 1, N) * N + x];
            // Central differences scaled by strength form the slope with z = 1 before normalising,
            // so a larger strength tilts normals further; a left-right height gap of 0.1 at
            // strength 5 gives x = 0.5 before normalisation.
            var n = new Vector3((l - r) * strength, (t - d) * strength, 1f).Normalized();
            // Maps each component from [−1, 1] to [0, 1], so a flat area encodes as (0.5, 0.5, 1).
            return new Color(n.X * 0.5f + 0.5f, n.Y * 0.5f + 0.5f, n.Z * 0.5f + 0.5f, 1f);
        });
    }

    /// <summary>
    /// Returns flake coverage in [0, 1]: the brightest arm covering the point across three cell
    /// scales, dimmed where the gate is low.
    /// </summary>
    static float Flakes(float u, float v, int seed)
    {
        // Lacy branching geometry: a coarse fBm gates which cells are active, and each
        // active cell draws a rotated elongated arm at a random angle.
        var gate = S(0.42f, 0.6f, Fbm(u, v, seed + 3, 4, 4));
        var best = 0f;
        // Each tuple holds cell count, activation density and arm radius; finer scales get fewer,
        // smaller arms.
        foreach (var (freq, density, radius) in new[] { (18, 0.55f, 0.42f), (40, 0.45f, 0.38f), (90, 0.35f, 0.3f) })
        {
            var su = u * freq; var sv = v * freq;
            var cx0 = (int)MathF.Floor(su); var cy0 = (int)MathF.Floor(sv);
            for (var cy = -1; cy <= 1; cy++)
                for (var cx = -1; cx <= 1; cx++)
                {
                    var gx = Mod(cx0 + cx, freq); var gy = Mod(cy0 + cy, freq);
                    // A cell is active when its hash is at most density × (0.4 + gate); for the
                    // 18-cell scale that threshold runs from 0.22 at gate 0 to 0.77 at gate 1.
                    if (Hash(gx, gy, seed + freq) > density * (0.4f + gate)) continue;
                    // The arm centre is the unwrapped cell position plus a hashed offset, while
                    // hashes use wrapped indices, so flakes tile across the edge.
                    var fx = cx0 + cx + Hash(gx, gy, seed + 1);
                    var fy = cy0 + cy + Hash(gx, gy, seed + 2);
                    // elongated, rotated arm
                    var ang = Hash(gx, gy, seed + 5) * MathF.PI;
                    var du = su - fx; var dv = sv - fy;
                    var ru = du * MathF.Cos(ang) - dv * MathF.Sin(ang);
                    var rv = du * MathF.Sin(ang) + dv * MathF.Cos(ang);
                    // Length varies per cell from 0.4 to 1.2 times radius.
                    var len = radius * (0.4f + Hash(gx, gy, seed + 9) * 0.8f);
                    // Diamond-shaped distance stretched 1.3 × along the rotated u axis and 0.7 ×
                    // across it, plus noise of ±0.175 that roughens the outline.
                    var d = MathF.Abs(ru) / (len * 1.3f) + MathF.Abs(rv) / (len * 0.7f)
                        + (Value(ru * 9f + gx, rv * 9f + gy, seed, 64) - 0.5f) * 0.35f;
                    // Fully covered for d ≤ 0.85, fading to zero at d = 1.
                    var s = 1f - S(0.85f, 1f, d);
                    if (s > best) best = s;
                }
        }
        // Even gated-off areas keep 35% of any flake coverage.
        return best * (0.35f + gate * 0.65f);
    }

    /// <summary>Fleur-de-lis, organic four-lobed flower: a petal whose radius wavers with
    /// angle (so the edge is serrated, not a perfect TV-test-pattern star), plus a narrow
    /// waist capsule for the body and a slim band for the little splitting strap.</summary>
    static float Fleur(float u, float v)
    {
        // u * 2 % 1 repeats the motif in a 2 × 2 grid per tile, and subtracting 0.5 centres each
        // copy on the origin.
        var x = (u * 2f % 1f) - 0.5f;
        var y = (v * 2f % 1f) - 0.5f;
        var r = MathF.Sqrt(x * x + y * y);
        // Radius follows |cos 2θ|, giving 0.38 along the axes and 0.06 on the diagonals, which
        // makes four lobes.
        var radius = MathF.Abs(MathF.Cos(MathF.Atan2(y, x) * 2f)) * 0.32f + 0.06f;
        var petal = 1f - S(radius - 0.015f, radius + 0.015f, r);
        // Thin ring centred at r = 0.44.
        var band = 1f - S(0.01f, 0.025f, MathF.Abs(r - 0.44f));
        // Lights the area within about 0.02 of a sub-tile edge, where min(0.5 − |x|, 0.5 − |y|)
        // approaches zero.
        var strap = 1f - S(0f, 0.02f, MathF.Min(0.5f - MathF.Abs(x), 0.5f - MathF.Abs(y)) - 0.02f);
        // This is 1 only near r = 0.6 × radius, so multiplying the petal by it keeps just a
        // contour line inside each lobe.
        var notch = 1f - S(0f, 0.03f, MathF.Abs(r - radius * 0.6f) - 0.02f);
        // Overlapping parts add, and the clamp caps them at full coverage.
        return Math.Clamp(petal * notch + band + strap, 0f, 1f);
    }

    /// <summary>Ornate full-face ironwork for sets with no fleur — interlocking serpentine
    /// bands that wrap the whole of an enamel piece, like a curb ring. Domain-warped noise
    /// gives a hand-chased look (these pieces are stamped out, but they shouldn't look it).</summary>
    static float Swirl(float u, float v, int seed)
    {
        // Warp shifts the band phase by up to 1.6, bending the stripes.
        var warp = Fbm(u, v, seed, 3, 4);
        // Phase runs 12π per unit of u and 6π per unit of v, whole multiples of π, so |sin|
        // repeats at the tile edge; without warp there are 12 stripes across u.
        var band = (u + v * 0.5f + warp * 1.6f) * MathF.PI * 2f * 6f;
        // Near 1 on the zero crossings of sin, fading to 0 once |sin| reaches 0.18.
        var line = 1f - S(0f, 0.18f, MathF.Abs(MathF.Sin(band)));
        // A second fBm hides the stripes where it falls below 0.35 and shows them fully above
        // 0.55.
        var mask = S(0.35f, 0.55f, Fbm(u, v, seed + 9, 4, 3));
        return line * mask;
    }

    /// <summary>Sharp diagonal marble veins, warped by fBm; <paramref name="freq"/> sets their density.</summary>
    static float Marble(float u, float v, int seed, float freq = 3f)
    {
        var n = Fbm(u, v, seed, 3, 6);
        // Raising 1 − |sin| to the ninth power sharpens it into thin veins: |sin| = 0.5 gives 0.5⁹
        // ≈ 0.002, so only near-zero crossings show.
        return MathF.Pow(1f - MathF.Abs(MathF.Sin((u + v) * MathF.PI * freq + n * 9f)), 9f);
    }

    /// <summary>
    /// Returns brick-face coverage and, through id, a per-brick hash in [0, 1] that callers use to
    /// vary each brick's tone.
    /// </summary>
    static float Bricks(float u, float v, out float id)
    {
        const int rows = 10, cols = 5;
        var fu = u * cols; var fv = v * rows;
        var row = (int)fv;
        // Odd rows are shifted half a brick for a running bond.
        var fu2 = fu + (row % 2) * 0.5f;
        var col = (int)fu2;
        id = Hash(Mod(col, cols), row, 3);
        // lu and lv give the position inside the brick; the mortar ramps span 4% of its width and
        // 8% of its height.
        var lu = fu2 - col; var lv = fv - row;
        // 1 on the brick face, falling to 0 in the mortar joints
        return S(0f, 0.04f, lu) * S(0f, 0.04f, 1f - lu) * S(0f, 0.08f, lv) * S(0f, 0.08f, 1f - lv);
    }

    /// <summary>
    /// Core, mid and rim tones of the flake metal, picked by the colour tag in the
    /// material name.
    /// </summary>
    static (Color core, Color mid, Color rim) FlakePalette(string name)
    {
        // The first match wins, so a name carrying several tags gets the palette of the earliest
        // check.
        if (name.Contains("Sv"))
            return (Hex("#8a929e"), Hex("#c9d1dc"), Hex("#f4f7fb"));        // forged white gold
        if (name.Contains("Rg"))
            return (Hex("#a35a48"), Hex("#e8a593"), Hex("#ffd9cc"));        // rose gold
        if (name.Contains("Sp"))
            return (Hex("#9a7a2c"), Hex("#d8b45a"), Hex("#fff0b8"));        // yellow gold
        if (name.Contains("Em"))
            return (Hex("#9a7a2c"), Hex("#d8b45a"), Hex("#fff0b8"));        // same yellow gold as "Sp"
        return (Hex("#8a6414"), Hex("#d9a83a"), Hex("#fff0b0"));            // royal — antique gold keeps its mass
    }

    static Color Hex(string h) => new(h);
    /// <summary>
    /// Clamps t so callers can pass unbounded sums, e.g. marble's vein + vein2 up to 1.5, without
    /// overshooting the second colour.
    /// </summary>
    static Color Mix(Color a, Color b, float t) => a.Lerp(b, Math.Clamp(t, 0f, 1f));

    // ------------------------------------------------------------------
    // Generators
    // ------------------------------------------------------------------

    static Image? Generate(string name)
    {
        // Exact names are matched first; only unlisted names fall through to the prefix formats
        // below, and anything still unmatched returns null.
        switch (name)
        {
            case "wood" or "maple":
                return Paint((u, v) =>
                {
                    var n = Fbm(u, v, 5, 4, 5);
                    var grain = MathF.Sin(u * 26f + n * 4f) * 0.5f + 0.5f;        // ring count, no new noise draw
                    return Mix(Hex("#e9c99a"), Hex("#c89a62"), grain * 0.6f + n * 0.4f);
                });

            case "walnut" or "walnutLong":
                {
                    // Deep, chocolate-dark and streaked — the gloss comes from the lacquer,
                    // not from lifting this towards amber (those read as "pine" or "oak").
                    var stretch = name == "walnutLong" ? 3f : 1f;
                    return Paint((u, v) =>
                    {
                        // Multiplying v by 3 and wrapping with % 1 squeezes the grain three times
                        // vertically for "walnutLong" while keeping it tileable.
                        var n = Fbm(u, v * stretch % 1f, 7, 4, 5);
                        // Cubing the raised sine narrows its bright peaks into streaks.
                        var streak = MathF.Pow(MathF.Sin(u * 40f + n * 7f) * 0.5f + 0.5f, 3f);
                        return Mix(Hex("#5a3420"), Hex("#2a160c"), streak * 0.7f + (1f - n) * 0.3f);
                    });
                }

            case "marble":
                return Paint((u, v) =>
                {
                    var vein = Marble(u, v, 13, 3f);
                    // Swapping u and v at a higher frequency gives a second vein set crossing the
                    // first at half strength.
                    var vein2 = Marble(v, u, 41, 5f) * 0.5f;
                    // porcelain white with grey veining
                    return Mix(Hex("#f4f1ea"), Hex("#8a8478"), vein + vein2);
                });

            case "darkMarble":
                return Paint((u, v) =>
                {
                    var vein = Marble(u, v, 17, 3f);
                    return Mix(Hex("#141316"), Hex("#c9b27a"), vein * 0.8f);
                });

            case "onyx":
                return Paint((u, v) =>
                {
                    // translucent green banding
                    var n = Fbm(u, v, 23, 3, 6);
                    var band = MathF.Sin(n * 40f) * 0.5f + 0.5f;
                    return Mix(Hex("#2e4a3c"), Hex("#a9cbb9"), band * 0.7f + n * 0.3f);
                });

            case "fleurW":
                return Paint((u, v) => Mix(Hex("#dfe3e8"), Hex("#d4af37"), Fleur(u, v)));

            case "fleurB":
                return Paint((u, v) => Mix(Hex("#0b0b0e"), Hex("#d4af37"), Fleur(u, v)));

            case "fleurWm":
                return Paint((u, v) => Colors.White);

            case "fleurBm":
                // grey mask of the fleur pattern
                return Paint((u, v) =>
                {
                    var g = Fleur(u, v);
                    return new Color(g, g, g, 1f);
                });

            case "filB":
                return Paint((u, v) => Mix(Hex("#0c0c10"), Hex("#d4af37"), Swirl(u, v, 3)));

            case "filBm":
                return Paint((u, v) => { var g = Swirl(u, v, 3); return new Color(g, g, g, 1f); });

            case "filigree":
                return NormalFrom((u, v) => Swirl(u, v, 3), 6f);

            case "porW":
                // milky white, navy veining (Russian-porcelain white set)
                return Paint((u, v) =>
                {
                    var sw = Swirl(u, v, 5);
                    // The band term depends only on v mod 0.25, so it repeats four times down the
                    // tile; porB and the mask case compute it identically.
                    var band = 1f - S(0f, 0.02f, MathF.Abs((v % 0.25f) - 0.125f) - 0.11f);
                    return Mix(Mix(Hex("#f7f5f0"), Hex("#1d3a7a"), sw), Hex("#d8b04c"), band);
                });

            case "porB":
                return Paint((u, v) =>
                {
                    var sw = Swirl(u, v, 8);
                    var band = 1f - S(0f, 0.02f, MathF.Abs((v % 0.25f) - 0.125f) - 0.11f);
                    return Mix(Mix(Hex("#14223f"), Hex("#e9eef8"), sw * 0.8f), Hex("#d8b04c"), band);
                });

            // "porWm" and "porBm" share one grey mask made of the band term alone.
            case "porWm" or "porBm":
                return Paint((u, v) =>
                {
                    var band = 1f - S(0f, 0.02f, MathF.Abs((v % 0.25f) - 0.125f) - 0.11f);
                    return new Color(band, band, band, 1f);
                });

            case "relief":
                // heavy stamped-concrete relief
                return NormalFrom((u, v) => Fbm(u, v, 51, 6, 5), 5f);

            // A higher base frequency and weaker strength than "relief" give a finer, shallower
            // surface.
            case "reliefFine":
                return NormalFrom((u, v) => Fbm(u, v, 53, 16, 4), 3f);

            case "stone":
                // grey stone blocks
                return Paint((u, v) =>
                {
                    // The brick layout doubles as stone blocks: id picks each block's grey between
                    // two tones, and fBm varies brightness by ±20%.
                    var m = Bricks(u, v, out var id);
                    var n = Fbm(u, v, 61, 8, 5);
                    return Mix(Hex("#2a2c30"), Mix(Hex("#6f747b"), Hex("#9aa0a7"), id), m)
                        * (0.8f + n * 0.4f);
                });

            case "stoneN":
                return NormalFrom((u, v) =>
                {
                    var m = Bricks(u, v, out _);
                    // Heights are mostly the brick mask, so normals slope steeply at the joints;
                    // the fBm reuses stone's seed and frequencies, so its bumps line up with the
                    // albedo's shading.
                    return m * 0.8f + Fbm(u, v, 61, 8, 5) * 0.2f;
                }, 7f);

            case "sunL" or "sunD":
                return Paint((u, v) =>
                {
                    // One lambda serves both names, and l picks the light or dark palette.
                    var l = name == "sunL";
                    var cx = u - 0.5f; var cy = v - 0.5f;
                    var r = MathF.Sqrt(cx * cx + cy * cy);
                    var ang = MathF.Atan2(cy, cx);
                    // cos 12θ gives twelve rays, faded out between radius 0.18 and 0.42 and
                    // suppressed inside 0.08, where the rim disc takes over.
                    var rays = S(0.6f, 0.9f, MathF.Cos(ang * 12f)) * S(0.42f, 0.18f, r) * S(0.08f, 0.12f, r);
                    // Solid disc up to radius 0.08, fading out by 0.1.
                    var rim = 1f - S(0.08f, 0.1f, r);
                    var n = Fbm(u, v, 71, 6, 4);
                    var baseC = l ? Hex("#b9b3a6") : Hex("#3a3633");
                    var hi = l ? Hex("#8a6a2a") : Hex("#b58a3a");
                    // Rays and disc combine by maximum, not sum, and cover at most 80%.
                    return Mix(baseC * (0.85f + n * 0.3f), hi, Math.Max(rays, rim) * 0.8f);
                });

            case "concrete":
                return Paint((u, v) =>
                {
                    var n = Fbm(u, v, 81, 8, 6);
                    // Pits appear only where a second fBm exceeds about 0.62, a thin top slice of
                    // its range.
                    var pits = S(0.62f, 0.7f, Fbm(u, v, 83, 4, 4));
                    return Mix(Hex("#5e5f60"), Hex("#2a2b2c"), n * 0.6f + pits * 0.4f);
                });

            case "asphalt":
                return Paint((u, v) =>
                {
                    var n = Fbm(u, v, 85, 32, 3);
                    var worn = S(0.55f, 0.65f, Fbm(u, v, 87, 3, 4));
                    // Worn patches darken by up to 30%.
                    return Mix(Hex("#1a1b1d"), Hex("#0b0b0c"), n) * (1f - worn * 0.3f);
                });

            case "rust":
                return Paint((u, v) =>
                {
                    var n = Fbm(u, v, 91, 6, 6);
                    // Brighter rust patches blend in where a finer fBm rises past 0.6.
                    return Mix(Mix(Hex("#3a2a20"), Hex("#8a4a20"), n), Hex("#c06a2a"),
                        S(0.6f, 0.75f, Fbm(u, v, 93, 12, 3)));
                });

            case "cracks":
                return Paint((u, v) =>
                {
                    // Only the border gap is used, so 1 − S(0, 0.06, edge) is bright along cell
                    // borders.
                    Voronoi(u, v, 7, 101, out var edge);
                    var v01 = (1f - S(0f, 0.06f, edge)) * (0.6f + 0.4f * Fbm(u, v, 103, 8, 3));
                    // Red, green and blue are scaled 1 : 0.45 : 0.1 of the same value.
                    return new Color(v01, v01 * 0.45f, v01 * 0.1f, 1f);
                });

            case "brick":
                return Paint((u, v) =>
                {
                    var m = Bricks(u, v, out var id);
                    var n = Fbm(u, v, 111, 8, 5);
                    return Mix(Hex("#141010"), Mix(Hex("#3a1c14"), Hex("#5a2a1c"), id), m)
                        * (0.6f + n * 0.5f);
                });

            case "brickN":
                return NormalFrom((u, v) => Bricks(u, v, out _) * 0.7f + Fbm(u, v, 111, 8, 5) * 0.3f, 8f);

            case "graffiti":
                return Paint((u, v) =>
                {
                    // a and b are two wavy strokes, each 1 close to a noise-warped sine curve
                    // centred on v = 0.5 and v = 0.35 respectively.
                    var a = 1f - S(0f, 0.03f, MathF.Abs(MathF.Sin(u * 9f + Fbm(u, v, 121, 3, 3) * 6f) * 0.2f - (v - 0.5f)));
                    var b = 1f - S(0f, 0.025f, MathF.Abs(MathF.Cos(u * 14f + Fbm(u, v, 123, 3, 3) * 5f) * 0.15f - (v - 0.35f)));
                    var drip = Fbm(u, v, 125, 6, 5);
                    // Starts transparent so the lerps take RGB from the stroke colours; alpha is
                    // then set separately.
                    var c = Colors.Transparent;
                    if (a > 0) c = Mix(c, Hex("#ff2e88"), a * 0.85f);
                    if (b > 0) c = Mix(c, Hex("#2ee6ff"), b * 0.8f);
                    // Alpha follows the stronger stroke, modulated to 40–100% by fBm, and
                    // keepAlpha makes Paint store it.
                    c.A = Math.Max(a, b) * (0.4f + drip * 0.6f);
                    return c;
                }, keepAlpha: true);
        }

        // "marble:base:vein[:vein2]" — custom twin-layer laminate, hue-derived for any art set colour.
        if (name.StartsWith("marble:", StringComparison.Ordinal))
        {
            // At least base and vein fields must follow the prefix, or p[2] throws; the third
            // colour is optional and defaults to vein.
            var p = name.Split(':');
            var baseC = Hex(p[1]);
            var vein = Hex(p[2]);
            var vein2 = p.Length > 3 ? Hex(p[3]) : vein;
            return Paint((u, v) =>
            {
                var n = Fbm(u, v, 141, 3, 6);
                var v1 = Marble(u, v, 143, 2.2f);
                var v2 = Marble(v, u, 147, 4.5f) * 0.6f;
                var crack = Marble(u * 1f, v, 149, 9f) * 0.25f;
                // fBm varies the base between darker and lighter shades of itself, then the weaker
                // vein2 layer and fine crack lines go on, and the main vein is applied last so it
                // sits on top.
                return Mix(Mix(Mix(baseC.Darkened(0.25f), baseC.Lightened(0.12f), n),
                    vein2, v2 * 0.55f + crack * 0.3f), vein, v1 * 0.85f);
            });
        }

        // Flake patterns (the piece decor); "flakeM" is the plain grey mask.
        if (name == "flakeM")
            return Paint((u, v) =>
            {
                var f = Flakes(u, v, 11);
                return new Color(f, f, f, 1f);
            });

        // This comes after the "flakeM" check because that name also starts with "flake" and would
        // otherwise get a coloured palette.
        if (name.StartsWith("flake", StringComparison.Ordinal))
        {
            // A trailing D selects the dark field; its tint checks run in their own order of
            // Contains tests, separate from FlakePalette's.
            var dark = name.EndsWith('D');
            var (coreC, midC, rimC) = FlakePalette(name);
            // Dark field is a near-black with only a faint tint, not a chromatic plate —
            // otherwise each piece reads as a coloured set rather than metal on black lacquer.
            var baseC = dark
                ? Hex(name.Contains("Sp") ? "#0a1430" : name.Contains("Em") ? "#06281b" : name.Contains("Rg") ? "#1a0a0c" : "#0a0908")
                : Hex("#f4efe6");
            return Paint((u, v) =>
            {
                var f = Flakes(u, v, 11);
                // fBm picks the metal tone along the core → mid → rim gradient
                var dy = Fbm(u, v, 21, 8, 3);
                // fBm below 0.45 spans core to mid, and above it mid to rim; dy = 0.7 gives (0.7 −
                // 0.45) / 0.55 ≈ 0.45 of the way from mid to rim.
                var em = dy < 0.45f ? Mix(coreC, midC, dy / 0.45f) : Mix(midC, rimC, (dy - 0.45f) / 0.55f);
                // Flake coverage f blends the metal tone over a lightly mottled base, so f = 0
                // leaves bare lacquer.
                var paint = Mix(Mix(baseC, baseC.Lightened(0.08f), Fbm(u, v, 31, 2, 4)), em, f);
                return paint;
            });
        }

        return null;
    }
}
