/*
 * Holds one hall's complete look as a mutable record of hex colour strings, strengths, counts,
 * direction vectors and enums, each with a default. ApplySky turns the sky and skyline fields into
 * named shader parameters, parsing every hex string into a Color and normalising every direction
 * on the way. ApplyFloor runs that same sky pass on its own material and then adds the floor kind,
 * floor colours and reflection strength, so one call leaves a floor material holding every sky
 * value too. The centrepiece, structure, rock, bone, orb, portal and light fields are not sent to
 * either shader by this code.
 */
using Godot;

namespace BriviNo.Game.World.Rooms.Halls;

// ===========================================================================
//  WorldDef — a COMPLETE generational style preset for a Hall. The generic
//  renderer (RoomWorldMesh) reads this record and builds the whole world:
//  sky, floor, rings, fragments, lights. A new generation = ONE record here.
//  Hex strings (not Color literals) keep it a const-free readable record, and
//  all the colour / shape wiring lives next to the one shader it feeds.
// ===========================================================================
public sealed record WorldDef : System.IEquatable<WorldDef>
{
    // ---- sky ----
    public string SkyTop = "#030308", SkyLow = "#0a0614", Horizon = "#33264d";
    public float HorizonAmt = 0.6f;
    public float Nebula = 1.0f;                 // 0 = off
    public string NebA = "#6b1abf", NebB = "#0d8cbf", NebC = "#ff8c40";
    public float NebLow = 0.15f;
    public float Stars = 1.0f;
    public float Galaxy = 0f;                    // 0 = off
    public Vector3 GalaxyDir = new(0.55f, 0.38f, -0.74f);  // tilted band through the view
    public float Planet = 0f;                    // 0 = off
    /// <summary>
    /// Only the direction counts here, because ApplySky normalises it. For example, (-0.5, 0.25,
    /// -0.8) has a length of about 0.976, so the shader receives about (-0.512, 0.256, -0.820).
    /// </summary>
    public Vector3 PlanetDir = new(-0.5f, 0.25f, -0.8f);
    public float PlanetSize = 0.22f;             // 0.14 small · 0.22 medium · 0.32 giant
    public string PlanetCol = "#7f8ca6", PlanetRim = "#99ccff";
    public float PlanetRing = 0f;               // 0 = bare, 0.85+ = ringed (Saturn-like)
    public float Moon = 0f;                      // 0.55 = telescope-grey moon beside the planet
    public Vector3 MoonDir = new(0.6f, 0.45f, -0.6f);
    public float Vortex = 0f;                    // 0 = off — a POINT-SOURCE spiral nebula
    public Vector3 VortexDir = new(0f, 0.30f, -1f);       // centred in the sky dome
    public string VortexCol = "#ff4d1a";
    public float VortexSize = 0.35f;
    public float Aurora = 0f;                    // 0 = off — drifting colour ribbons
    public string AurA = "#1ae69a", AurB = "#9933e6";
    public float Clouds = 0f;                    // 0 = off — the lit-face storm deck
    public string CloudCol = "#4d4d59", CloudLit = "#e6b380";
    public float Shafts = 0f;                    // 0 = off — warm crepuscular rays at the sun
    public string ShaftCol = "#ffd999";
    public float Underwater = 0f;                // 0 = off — stress-blue sink to the horizon
    public string WaterCol = "#05333a";
    public float Arc = 0f;                       // 0 = off — Briarworld's slow auroral arcs in the glare
    public string ArcCol = "#ccd9ff";

    // A FULL-CIRCLE skyline silhouette on the horizon — the binding of the
    // 180°/360° view. None = flat sky (the Lounge); everything else stands a
    // ring of the towers/spires/terminus/terrain/forest in the player's VIEW.
    public Skyline Skyline = Skyline.None;
    public float SkylineH = 0.16f;               // how tall the ring band stands (0 = off)
    public string SilCol = "#050508", SilRim = "#8066e6", SilGlow = "#ff9940";
    public float SilGlowAmt = 0f;                // emissive only at night
    public float Bright = 1.0f;                  // backdrop brightness (night is dim)

    // ---- floor ----
    public WorldFloor Floor = WorldFloor.Void;
    public string FloorA = "#030305", FloorB = "#4d4d59", FloorGlow = "#6699ff";
    public float Reflect = 0.85f;

    // ---- centrepiece ----
    // (ringR, thick, Vector3 attractOfCentreN, colorHex, ringRotSpeed)
    public (float R, float Th, Vector3 Attract, string Col, float Speed)[] Rings =
        System.Array.Empty<(float, float, Vector3, string, float)>();

    public int Shards = 0;                      // 0 = none — a FIELD of glowing shards over it
    /// <summary>
    /// Arrays in a record compare by reference. Two presets whose ShardCols, Rings or Lights hold
    /// equal items in separate arrays are therefore unequal. A copy made with a with-expression
    /// shares the same arrays, so changing an element through one preset changes it in the other.
    /// </summary>
    public string[] ShardCols = new[] { "#9a7bff" };
    public bool Cubes = false;                  // rotated chess-cube core instead of a ball

    // ---- flanking structures + krystal columns ----
    public int Monoliths = 0;                    // 0 = none
    public string MonolithGlow = "#7fb2ff";
    public int Crystals = 0;
    public string CrystalCol = "#b066ff";

    // ---- scattered rocks ----
    public int Rocks = 0;
    public string RockGlow = "#ff7a1a", RockStone = "#0d0b0d";

    // ---- bone fragments ----
    // (pairs) — ribs in two sweeping arcs flanking the enter arch
    public int RibPairs = 0;
    public string BoneCol = "#bfae8c";

    // ---- krystal orbs (floer-generation ambient) ----
    public int Orbs = 0;
    public string OrbCol = "#ff9a3d";

    // ---- the framed way out ----
    public float Portal = 0f;                    // 0 = none — a tilted spinning glow ring beyond the core
    public string PortalCol = "#c084ff";

    // ---- point lights: (hexColour, energy) ----
    public (string Col, float E)[] Lights =
    {
        ("#7a8cff", 1.2f), ("#c58aff", 0.9f),
    };

    /// <summary>
    /// Parses a hex string into Godot's 0–1 float channels and keeps only red, green and blue,
    /// dropping alpha. For example, "#ff0000" gives (1, 0, 0).
    /// </summary>
    private static Vector3 V(string hex)
    {
        var c = new Color(hex);
        return new Vector3(c.R, c.G, c.B);
    }

    // ---- shader wiring ----
    public void ApplySky(ShaderMaterial m)
    {
        // Both local helpers capture the material m, so each parameter takes a single call. C
        // parses its hex string on every call, which means a malformed colour surfaces only when
        // it is applied, not when the record is built.
        void C(string n, string hex) => m.SetShaderParameter(n, new Color(hex));
        void F(string n, float v) => m.SetShaderParameter(n, v);

        C("sky_top", SkyTop);
        C("sky_low", SkyLow);
        C("hz_col", Horizon);
        F("hz_amt", HorizonAmt);
        F("neb_amt", Nebula);
        C("neb_a", NebA);
        C("neb_b", NebB);
        C("neb_c", NebC);
        F("neb_low", NebLow);
        F("star_amt", Stars);
        F("gal_amt", Galaxy);
        // Every direction vector is normalised before upload so the shader gets unit vectors
        // whatever length the preset wrote. GalaxyDir's default (0.55, 0.38, -0.74) is already
        // about 0.997 long, so it barely changes.
        m.SetShaderParameter("gal_dir", GalaxyDir.Normalized());
        F("planet_amt", Planet);
        m.SetShaderParameter("planet_dir", PlanetDir.Normalized());
        F("planet_size", PlanetSize);
        C("planet_col", PlanetCol);
        C("planet_rim", PlanetRim);
        F("planet_ring", PlanetRing);
        F("moon_amt", Moon);
        m.SetShaderParameter("moon_dir", MoonDir.Normalized());
        F("vortex_amt", Vortex);
        m.SetShaderParameter("vortex_dir", VortexDir.Normalized());
        C("vortex_col", VortexCol);
        F("vortex_size", VortexSize);
        F("aur_amt", Aurora);
        C("aur_a", AurA);
        C("aur_b", AurB);
        F("cloud_amt", Clouds);
        C("cloud_col", CloudCol);
        C("cloud_lit", CloudLit);
        F("shaft_amt", Shafts);
        C("shaft_col", ShaftCol);
        F("underwater", Underwater);
        C("water_col", WaterCol);
        F("arc_amt", Arc);
        C("arc_col", ArcCol);
        // The enum is sent as its underlying integer, so the Skyline member order must match the
        // integer cases the sky shader tests. Reordering or inserting members would switch which
        // silhouette draws.
        m.SetShaderParameter("sil_kind", (int)Skyline);
        F("sil_h", SkylineH);
        C("sil_col", SilCol);
        C("sil_rim", SilRim);
        C("sil_glow", SilGlow);
        F("sil_glow_amt", SilGlowAmt);
        // Brightness is the last sky value written. Any parameter name the floor pass also writes
        // would be overwritten by ApplyFloor, because that pass runs after this one.
        F("sky_bright", Bright);
    }

    public void ApplyFloor(ShaderMaterial m)
    {
        // The sky pass comes first so the floor material carries the same sky colours, bodies and
        // skyline as the sky material. The floor-only parameters follow and win over any name both
        // passes set.
        ApplySky(m);
        // Like Skyline, WorldFloor is cast to its integer, so its member order must stay in step
        // with the floor shader's kind values.
        m.SetShaderParameter("floor_kind", (int)Floor);
        m.SetShaderParameter("floor_a", new Color(FloorA));
        m.SetShaderParameter("floor_b", new Color(FloorB));
        m.SetShaderParameter("glow_col", new Color(FloorGlow));
        // Reflect is sent unchanged, with no clamping, so whatever range the shader expects must
        // be kept by the preset itself.
        m.SetShaderParameter("refl_amt", Reflect);
    }
}
