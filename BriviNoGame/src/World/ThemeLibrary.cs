/*
 * Holds one fixed, ordered array of theme records and two lookups over it. Three private factories
 * fill the records. M builds simple materials, ResinWhite builds the flaked white resin material,
 * and Resin builds a whole theme whose board, frame, table, fog and lighting values are fixed and
 * whose colours come in as arguments. The array is built once by its static field initializer and
 * never rebuilt; nothing else keeps state. ById and IndexOf both scan the array for a matching Id
 * and both fall back to entry zero, so the order of entries decides which theme is the default.
 */
using System;
using System.Linq;

namespace BriviNo.Game.World;

/// <summary>A cosmetic theme = surface personality + scenery + tints. Gameplay identical.
/// Ported from web/themes.js — same ids, same values, port fidelity.</summary>
public static class ThemeLibrary
{
    /// <summary>
    /// Shorthand for a material that needs only colour, metalness, roughness and clearcoat
    /// settings; every other MatDef property stays at whatever the type's own initializer gives it.
    /// Defaults are metal 0, rough 0.5, clearcoat 0 and clearcoat roughness 0.3, so M("#0a0907",
    /// metal: .2f, rough: .35f, cc: .6f, ccr: .3f) gives Metal .2, Rough .35, Clearcoat .6,
    /// ClearcoatRough .3. Entries that need a texture, normal map, emissive glow, iridescence or
    /// transmission cannot use this helper and write a full initializer instead, as the glass and
    /// filigree materials below do.
    /// </summary>
    private static MatDef M(string c, float metal = 0f, float rough = 0.5f, float cc = 0f, float ccr = 0.3f) =>
        new() { Color = c, Metal = metal, Rough = rough, Clearcoat = cc, ClearcoatRough = ccr };

    /// <summary>Resin-and-foil factory (web themes.js resin()).</summary>
    private static ThemeDef Resin(string id, string name, string ui, string[] sw, string fl, string flD,
        MatDef white, MatDef black, string arc, string spark, string shim, string wall, string eye) => new()
    {
        Id = id, BoardLight = 1.15f, Name = name, Ui = ui, Swatch = sw, Style = PieceStyle.Classic, Scenery = Scenery.GoldArc,
        Shimmer = true, ShimColor = shim, Arc = arc, Wall = wall, Spark = spark, Eye = eye,
        White = white, Black = black,
        Light = new() { Color = "#ffffff", Map = flD, MetalMap = "flakeM", Metal = 1f, Rough = .12f },
        Dark = M("#08080a", .2f, .06f, 0f, .3f),
        Frame = new() { Color = "#ffffff", Map = flD, MetalMap = "flakeM", Metal = 1f, Rough = .12f, Clearcoat = 1f },
        TableMap = "marble", Table = "#26262a",
        Bg = "#0e0c0b", FogColor = "#0e0c0b", FogDensity = .028f,
        HemiSky = "#fff1dc", HemiGround = "#080808", HemiIntensity = .45f,
        KeyColor = "#fff6e6", KeyIntensity = 300f,
        RimA = arc, RimAIntensity = 26f, RimB = arc, RimBIntensity = 16f,
        Bloom = .1f, Env = .6f, Exposure = .92f,
    };

    /// <summary>
    /// Builds the white-piece material for the foil-and-resin family. Only the colour texture, the
    /// tint and the transmission vary. The metal map is always "flakeM", metal is always 1,
    /// roughness .08, clearcoat 1 and clearcoat roughness .5, whichever flake texture is passed.
    /// Most calls keep the white tint and .85 transmission. "roseleaf" passes ResinWhite("flakeRg",
    /// "#fff4f0", .82f), so its pieces get that tint and slightly lower transmission.
    /// </summary>
    private static MatDef ResinWhite(string map, string tint = "#ffffff", float transmission = .85f) =>
        new() { Color = tint, Map = map, MetalMap = "flakeM", Metal = 1f, Rough = .08f, Transmission = transmission,
            Clearcoat = 1f, ClearcoatRough = .5f };

    /// <summary>
    /// The theme catalogue in display order. Position 0 matters: ById and IndexOf both return or
    /// point at All[0] when an id is not found, so moving another entry to the front changes the
    /// fallback theme. Reordering also shifts every index that IndexOf hands out. Ids must stay
    /// unique, because both lookups take the first match and a later duplicate could never be
    /// reached. The readonly modifier only fixes the array reference, so code elsewhere could still
    /// replace elements. Any property an entry leaves out, such as BoardLight, Style, Wall, Inlay
    /// or LivingBoard, keeps ThemeDef's own default.
    /// </summary>
    public static readonly ThemeDef[] All =
    [
        // Foil-and-resin family: silver/rose/sapphire/emerald are DELIBERATELY Supernova's exact dialect.
        new()
        {
            // Default and fallback theme, because it sits at index 0: ById("unknown") returns this
            // record and IndexOf("unknown") returns 0. It is written out in full instead of going
            // through Resin because its background, fog colour, hemisphere, key and rim values
            // differ from the ones Resin fixes. It also sets no Style and no Wall, where Resin
            // sets both. Its textures follow the same naming pair as the Resin calls: "flake" on
            // the pieces and "flakeD" on the light squares and frame, just as "silverleaf" pairs
            // "flakeSv" with "flakeSvD".
            Id = "goldleaf", BoardLight = 1.15f, Name = "Supernova", Ui = "#e9c46a", Swatch = ["#f3d58a", "#0b0b0d"],
            Scenery = Scenery.GoldArc, Shimmer = true, ShimColor = "#ffd27a",
            White = ResinWhite("flake"), Black = M("#0b0b0d", .2f, .08f, 1f, .5f),
            Light = new() { Color = "#ffffff", Map = "flakeD", MetalMap = "flakeM", Metal = 1f, Rough = .12f },
            Dark = M("#08080a", .2f, .06f, 0f, .3f),
            Frame = new() { Color = "#ffffff", Map = "flakeD", MetalMap = "flakeM", Metal = 1f, Rough = .12f, Clearcoat = 1f },
            TableMap = "marble", Table = "#26262a",
            Arc = "#ffd696", Spark = "#f5cf72", Bg = "#1a120a", FogColor = "#1a120a", FogDensity = .028f,
            HemiSky = "#ffd99a", HemiGround = "#0a0806", HemiIntensity = .45f, KeyColor = "#fff0d0", KeyIntensity = 300f,
            RimA = "#ffc56b", RimAIntensity = 28f, RimB = "#ffd27a", RimBIntensity = 18f,
            Eye = "#1fae86", Bloom = .1f, Env = .6f, Exposure = .92f,
        },
        Resin("silverleaf", "Binary Star", "#dfe7f2", ["#e6edf6", "#0b0b0d"], "flakeSv", "flakeSvD",
            ResinWhite("flakeSv"), M("#0b0b0d", .2f, .08f, 1f, .5f),
            arc: "#cfd8e6", spark: "#e6eef8", shim: "#eef3ff", wall: "#1a1c22", eye: "#3a8ff0"),
        Resin("roseleaf", "Nebula Glass", "#f4b3a0", ["#ffd9cf", "#3a0d18"], "flakeRg", "flakeRgD",
            ResinWhite("flakeRg", "#fff4f0", .82f), M("#3a0d18", .3f, .1f, 1f, .5f),
            arc: "#e8a593", spark: "#ffc2b0", shim: "#ffc4b0", wall: "#2a1416", eye: "#2fb37c"),
        Resin("sapphire", "Galaxy Field", "#8fb0ff", ["#eef3fb", "#0f2a6b"], "flakeSp", "flakeSpD",
            ResinWhite("flakeSp"), new() { Color = "#1a3d9a", Metal = .1f, Rough = .06f, Transmission = .55f, Clearcoat = 1f, ClearcoatRough = .5f },
            arc: "#7aa2ff", spark: "#bcd6ff", shim: "#c8dcff", wall: "#0d1426", eye: "#2f74ff"),
        Resin("emerald", "Star Chart", "#6fd6a0", ["#f2f7f3", "#0b3d2a"], "flakeEm", "flakeEmD",
            ResinWhite("flakeEm"), new() { Color = "#0e5a3c", Metal = .1f, Rough = .06f, Transmission = .55f, Clearcoat = 1f, ClearcoatRough = .5f },
            arc: "#6fd6a0", spark: "#ffd27a", shim: "#ffd27a", wall: "#0b1a14", eye: "#1fbf6e"),

        // Galactic River (was "Neon") — electric blue matter vs magenta matter.
        new()
        {
            Id = "neon", Name = "Galactic River",
            Ui = "#7cf7ff", Swatch = ["#1f8bff", "#ff2bd6"],
            Scenery = Scenery.NeonRoom, Neon = ["#1f8bff", "#ff2bd6"],
            White = M("#cdb68c", metal: .85f, rough: .28f, cc: .35f, ccr: .3f),
            Black = M("#22232c", metal: .55f, rough: .2f, cc: 1f, ccr: .5f),
            Light = M("#8e98ad", metal: .15f, rough: .45f),
            Dark = M("#18202f", metal: .3f, rough: .45f),
            Frame = M("#111621", metal: .55f, rough: .32f),
            Inlay = "#38d6ff", InlayGlow = .9f,
            Trim = "#c9a54a",
            Spark = "#9fd8ff",   // celebration spark blue element
            Table = "#0a0c13",
            Bg = "#04050b", FogColor = "#070818", FogDensity = .045f,
            HemiSky = "#6a7cff", HemiGround = "#120818", HemiIntensity = .45f,
            // Racing-helmet rule: near-white key, colored rims do ALL the chroma.
            KeyColor = "#e4ecff", KeyIntensity = 340f,
            RimA = "#2f7bff", RimAIntensity = 40f,
            RimB = "#ff2bd6", RimBIntensity = 40f,
            Bloom = .32f, Env = .38f, Exposure = 1.05f,
            Eye = "#2f86e6",
        },

        // Magma Crust (was "Nebula") — bone vs obsidian crust; warm light stays WHITE.
        new()
        {
            Id = "nebula", Name = "Magma Crust",
            Ui = "#fbbf24", Swatch = ["#7c3aed", "#fbbf24"],
            Style = PieceStyle.Orbital,
            Scenery = Scenery.Nebula,
            White = new() { Color = "#dfe2ec", Metal = .30f, Rough = .32f, Clearcoat = .6f, Iridescence = .25f },
            Black = M("#352f48", metal: .8f, rough: .28f, cc: .6f, ccr: .3f),
            Accent = M("#fbbf24", metal: 1f, rough: .3f),
            Light = M("#6b6593", metal: .2f, rough: .45f),
            Dark = M("#1c1830", metal: .3f, rough: .45f),
            Frame = M("#120f20", metal: .6f, rough: .3f),
            Inlay = "#c084fc", InlayGlow = .8f,
            Trim = "#fbbf24",
            Spark = "#ffd27a",
            Table = "#0a0914",
            Bg = "#05040d", FogColor = "#0b0820", FogDensity = .025f,
            HemiSky = "#8b7cff", HemiGround = "#0a0614", HemiIntensity = .45f,
            KeyColor = "#f3eaff", KeyIntensity = 250f,
            RimA = "#7c3aed", RimAIntensity = 25f,
            RimB = "#f59e0b", RimBIntensity = 14f,
            Bloom = .14f, Env = .4f, Exposure = 1.05f,
            Eye = "#3d74e8",
        },

        new()
        {
            Id = "synth", BoardLight = 1.7f,   // second touch-up: still murky; boost the square math
            Name = "Blue Marble", Ui = "#f472b6", Swatch = ["#22d3ee", "#f472b6"],
            Style = PieceStyle.Wire,
            Scenery = Scenery.Synth,
            White = M("#0d1b3a", metal: .3f, rough: .35f, cc: 1f, ccr: .5f),
            Black = M("#2a0c32", metal: .3f, rough: .35f, cc: 1f, ccr: .5f),
            White2 = new() { Color = "#7ee8fa", Emissive = "#7ee8fa", EmissiveIntensity = 2.2f },
            Black2 = new() { Color = "#f9a8d4", Emissive = "#f9a8d4", EmissiveIntensity = 2.2f },
            Light = M("#272c52", metal: .3f, rough: .45f),
            Dark = M("#0b0d1c", metal: .3f, rough: .45f),
            Frame = M("#0a0716", metal: .6f, rough: .25f),
            Inlay = "#f472b6", InlayGlow = .9f,
            Trim = "#22d3ee",
            Spark = "#ff9ae0",
            Table = "#05030d",
            Bg = "#07021a", FogColor = "#14062c", FogDensity = .022f,
            HemiSky = "#c4b5fd", HemiGround = "#07021a", HemiIntensity = .5f,
            KeyColor = "#d8ccff", KeyIntensity = 260f,
            RimA = "#22d3ee", RimAIntensity = 45f,
            RimB = "#f472b6", RimBIntensity = 45f,
            Bloom = .42f, Env = .35f, Exposure = 1.05f,
            Eye = "#1fa3e0",
        },

        // Solar Forge (was "Ocean") — glass pearl vs deep glass, caustic arcs in the table.
        new()
        {
            Id = "ocean", Name = "Solar Forge",
            Ui = "#67e8f9", Swatch = ["#bfeaff", "#0f4c5c"],
            Scenery = Scenery.Ocean,
            White = new() { Color = "#cdeeff", Rough = .05f, Transmission = .85f, Clearcoat = 1f, ClearcoatRough = .5f },
            Black = new() { Color = "#1d6b80", Metal = .1f, Rough = .08f, Transmission = .55f, Clearcoat = 1f, ClearcoatRough = .5f },
            // Tile matrix is the cathedral's: pearly sand vs deep abyssal navy (both dark enough for pearl/bone).
            Light = M("#6fb3b8", metal: .1f, rough: .45f),
            Dark = M("#0d3b45", metal: .2f, rough: .45f),
            Frame = M("#082a33", metal: .5f, rough: .25f),
            Inlay = "#67e8f9", InlayGlow = .7f,
            Trim = "#e0f2fe",
            Spark = "#9ff0ff",
            Table = "#06222a",
            Bg = "#021a24", FogColor = "#03303d", FogDensity = .05f,
            HemiSky = "#6ee7f9", HemiGround = "#021018", HemiIntensity = .6f,
            KeyColor = "#d6fbff", KeyIntensity = 320f,
            RimA = "#06b6d4", RimAIntensity = 40f,
            RimB = "#3b82f6", RimBIntensity = 40f,
            Bloom = .28f, Env = .5f, Exposure = 1.05f,
            Eye = "#16b39a",
        },

        // Comet Trail (was "Forge") — cool iron/flint stone vs molten-veined obsidian.
        new()
        {
            Id = "forge", BoardLight = 1.5f,   // second touch-up: magma body was 2-3 (shadow); real magma glows
            Name = "Comet Trail", Ui = "#ff8a3d", Swatch = ["#c4c7cf", "#ff5a00"],
            Scenery = Scenery.Forge,
            White = M("#c3c6ce", metal: 1f, rough: .32f, cc: 0f),
            Black = new() { Color = "#1e1916", Metal = .2f, Rough = .6f, Emissive = "#ff5a10", EmissiveIntensity = .9f, EmissiveMap = "cracks" },
            Light = M("#6a5a50", metal: .3f, rough: .45f),
            Dark = M("#1a1310", metal: .3f, rough: .45f),
            Frame = M("#0f0b09", metal: .5f, rough: .35f),
            Inlay = "#ff6a00", InlayGlow = .8f,
            Trim = "#ffb347",
            Spark = "#ff9a4a",
            Table = "#0d0806",
            Bg = "#0a0503", FogColor = "#1a0904", FogDensity = .042f,
            HemiSky = "#ff9a5a", HemiGround = "#100503", HemiIntensity = .4f,
            KeyColor = "#ffe0c2", KeyIntensity = 320f,
            RimA = "#ff5a00", RimAIntensity = 40f,
            RimB = "#ff2e00", RimBIntensity = 30f,
            Bloom = .34f, Env = .4f, Exposure = 1.05f,
            Eye = "#2fae5c",
        },

        // Frostfire (was "Aurora") — pale glacier (py white) vs cold steel goes deeper, aurora holds.
        new()
        {
            Id = "aurora", Name = "Frostfire",
            Ui = "#6ee7b7", Swatch = ["#e6f6ff", "#34d399"],
            Scenery = Scenery.Aurora,
            White = new() { Color = "#e9f7ff", Metal = .05f, Rough = .08f, Transmission = .45f, Clearcoat = 1f, ClearcoatRough = .5f },
            Black = M("#2c3c56", metal: .5f, rough: .22f, cc: 1f, ccr: .5f),
            Light = M("#b4ccd9", metal: .1f, rough: .45f),
            Dark = M("#3a5872", metal: .2f, rough: .45f),
            Frame = M("#1d2c3d", metal: .4f, rough: .25f),
            Inlay = "#6ee7b7", InlayGlow = .7f,
            Trim = "#e0f2fe",
            Spark = "#9ff5cf",
            Table = "#0b1420",
            Bg = "#030a14", FogColor = "#06142a", FogDensity = .028f,
            HemiSky = "#8de8ff", HemiGround = "#05101c", HemiIntensity = .55f,
            KeyColor = "#e6f7ff", KeyIntensity = 300f,
            RimA = "#34d399", RimAIntensity = 40f,
            RimB = "#a78bfa", RimBIntensity = 40f,
            Bloom = .3f, Env = .5f, Exposure = 1.05f,
            Eye = "#22b37a",
        },

        // Abyssal Pearl (was "Matrix") — Bond Street marble; field system disabled, generator off.
        new()
        {
            Id = "matrix", BoardLight = 1.6f,   // touch-up: the "white" squares measured ~8 luma (shadow); marble tans + whites both need headroom
            Name = "Abyssal Pearl",
            Ui = "#22ff88", Swatch = ["#e5e7eb", "#00c853"],
            Scenery = Scenery.Matrix,
            White = M("#d9dce2", metal: 1f, rough: .24f),
            Black = new() { Color = "#0a1f12", Metal = .6f, Rough = .15f, Clearcoat = 1f, ClearcoatRough = .5f,
                Emissive = "#00ff66", EmissiveIntensity = .05f },
            Light = M("#2a4a36", metal: .3f, rough: .45f),
            Dark = M("#060d08", metal: .4f, rough: .45f),
            Frame = M("#020604", metal: .6f, rough: .3f),
            Inlay = "#22ff88", InlayGlow = .45f,
            Trim = "#1f7a4a",
            Spark = "#7dffaf",
            Table = "#010402",
            Bg = "#000200", FogColor = "#001a08", FogDensity = .035f,
            HemiSky = "#9dffc4", HemiGround = "#000000", HemiIntensity = .3f,
            KeyColor = "#e4fff0", KeyIntensity = 280f,
            RimA = "#00ff66", RimAIntensity = 12f,
            RimB = "#00ff66", RimBIntensity = 9f,
            Bloom = .12f, Env = .4f, Exposure = 1.05f,
            Eye = "#27c463",
        },

        // Rosette — floriate ivory vs black filigree; relief stays ONLY on the hierarchs.
        new()
        {
            Id = "imperial", Name = "Rosette",
            Ui = "#d4af37", Swatch = ["#d9dde3", "#0e0e12"],
            Style = PieceStyle.Enamel,
            Scenery = Scenery.Pyramid,
            White = new() { Color = "#dfe3e8", Metal = 1f, Rough = .22f, NormalMap = "filigree", NormalScale = .9f },
            White2 = M("#e6e9ee", metal: 1f, rough: .18f),
            Black = new() { Color = "#ffffff", Map = "filB", MetalMap = "filBm", Metal = 1f, Rough = .22f,
                NormalMap = "filigree", NormalScale = .7f, Clearcoat = 1f, ClearcoatRough = .5f },
            Black2 = M("#d4af37", metal: 1f, rough: .25f),
            // Floriate: rose (Island of Roses) on ivory, thistle (Island of Kings) on black. Roughness band
            // .38-.48 is the marble-rim lesson — foliage stays out of the catching-light band (.22-.30).
            Light = new() { Color = "#ffffff", Map = "fleurW", MetalMap = "fleurWm", Metal = 1f, Rough = .45f },
            Dark = new() { Color = "#ffffff", Map = "fleurB", MetalMap = "fleurBm", Metal = 1f, Rough = .45f },
            Frame = M("#0a0907", metal: .2f, rough: .35f, cc: .6f, ccr: .3f),
            Accent = new() { Color = "#d4af37", Metal = 1f, Rough = .28f, NormalMap = "reliefFine" },
            Spark = "#f2d68c", Wall = "#17130f",
            Table = "#120c07",
            Bg = "#070503", FogColor = "#0d0905", FogDensity = .035f,
            HemiSky = "#ffcf8a", HemiGround = "#0a0603", HemiIntensity = .28f,
            KeyColor = "#ffe2b0", KeyIntensity = 300f,
            RimA = "#ff9a3c", RimAIntensity = 26f,
            RimB = "#ffb45a", RimBIntensity = 20f,
            Bloom = .1f, Env = .45f, Exposure = .92f,
            Eye = "#3b7fe0",
        },

        // Rosette Porcelain — lollipop ivory with lapis islanding and gilt leaf at the seams.
        new()
        {
            // Event Horizon (was "Voronoi Porcelain").
            Id = "porcelain", Name = "Event Horizon",
            Ui = "#93c5fd", Swatch = ["#f6f4ef", "#14223f"],
            Style = PieceStyle.Enamel,
            Scenery = Scenery.Throne,
            // Lollipops: a body whose GRAIN stays ivory-white, OPAQUE lapis islands, gold veins at the seams.
            // Dark halves stay solid — translucent dark porcelain reads as bottle glass, cheaping the piece.
            White = new() { Color = "#ffffff", Map = "porW", MetalMap = "porWm", Metal = 1f, Rough = .2f, NormalMap = "relief", NormalScale = .6f, Clearcoat = 1f, ClearcoatRough = .5f },
            White2 = M("#d8b04c", metal: 1f, rough: .25f),            // gilt roses where marble crowns the tip
            Black = new() { Color = "#ffffff", Map = "porB", MetalMap = "porBm", Metal = 1f, Rough = .2f, NormalMap = "relief", NormalScale = .6f, Clearcoat = 1f, ClearcoatRough = .5f },
            Black2 = M("#d8b04c", metal: 1f, rough: .25f),
            // Board: parchment field, devices RECEDED — most of the square's coverage is at rough .45, so the
            // porcelain pair reads as marble, not enamel; grout+ornament dark keep power-squares legible.
            // mid-rough marble: a logically LIT square must read lighter than its dark twin on the test screenshot.
            Light = new() { Color = "#f2efe9", Rough = .45f, Map = "marble" },
            Dark = new() { Color = "#2a3a5c", Metal = .05f, Rough = .45f, Map = "marble" },
            Frame = new() { Color = "#d8b04c", Metal = 1f, Rough = .3f, NormalMap = "relief" },
            Accent = M("#14223f", metal: .2f, rough: .2f, cc: 1f, ccr: .3f),
            Spark = "#cfe0ff",
            Table = "#2a0b0e",
            Bg = "#0c0605", FogColor = "#120807", FogDensity = .032f,
            HemiSky = "#ffd6a8", HemiGround = "#0a0504", HemiIntensity = .3f,
            KeyColor = "#fff0d6", KeyIntensity = 300f,
            RimA = "#ff8a4a", RimAIntensity = 22f,
            RimB = "#ffc27a", RimBIntensity = 18f,
            Bloom = .1f, Env = .45f, Exposure = .92f,
            Eye = "#3b8cf6",
        },

        // Sapphire Vortex (was "Renaissance") — bronze vs nielloed steel, on near-black marble.
        new()
        {
            Id = "renaissance", Name = "Sapphire Vortex",
            Ui = "#d9b14a", Swatch = ["#d9b14a", "#9ca3af"],
            Style = PieceStyle.Renaissance,
            Scenery = Scenery.Roman,
            Light = new() { Color = "#d8d5cf", Rough = .45f, Map = "marble" },
            Dark = new() { Color = "#9fbfae", Rough = .45f, Map = "onyx" },
            // Bronze + antique gold on white; steel + NIELLO (gold filigree engraved into the metal).
            White = M("#e3e6ea", metal: 1f, rough: .18f),
            White2 = new() { Color = "#d9b14a", Metal = 1f, Rough = .3f, NormalMap = "relief", NormalScale = 1.2f },
            White3 = M("#d9b14a", metal: 1f, rough: .25f),
            Black = M("#4a4f57", metal: .9f, rough: .32f),
            Black2 = new() { Color = "#2a2a2e", Metal = 1f, Rough = .3f, NormalMap = "relief", NormalScale = 1.2f },
            Black3 = M("#d9b14a", metal: 1f, rough: .25f),
            Frame = new() { Color = "#1b1a1d", Metal = .85f, Rough = .32f, NormalMap = "relief", NormalScale = 1.4f },
            Table = "#121112", TableMap = "darkMarble",
            Spark = "#ffe7a8",
            Bg = "#070606", FogColor = "#0b0a09", FogDensity = .035f,
            HemiSky = "#ffd9a0", HemiGround = "#060505", HemiIntensity = .3f,
            KeyColor = "#fff1dc", KeyIntensity = 300f,
            RimA = "#ff7a3c", RimAIntensity = 24f,
            RimB = "#ffcf7a", RimBIntensity = 18f,
            Bloom = .06f, Env = .45f, Exposure = .95f,
            Eye = "#3fae6a",
        },

        // Pulsar Beacon (was "Fortress") — daylight stone vs moonlit stone, clash-shield artillery.
        new()
        {
            Id = "fortress", Name = "Pulsar Beacon",
            Ui = "#a3b8cc", Swatch = ["#c0c4c8", "#8a5a2b"],
            Style = PieceStyle.Soldier,
            Scenery = Scenery.MoonFog,
            Light = new() { Color = "#ffffff", Rough = .5f, Map = "sunL" },
            Dark = new() { Color = "#ffffff", Metal = .1f, Rough = .45f, Map = "sunD" },
            Frame = new() { Color = "#8a8f95", Metal = .05f, Rough = .9f, Map = "stone", NormalMap = "stoneN" },
            Table = "#1a1d22",
            White = new() { Color = "#b9bec4", Metal = 1f, Rough = .42f, NormalMap = "reliefFine", NormalScale = .6f },
            Black = new() { Color = "#7a5230", Metal = .9f, Rough = .45f, NormalMap = "reliefFine", NormalScale = .6f },
            White2 = M("#8d1f1f", metal: .2f, rough: .6f),
            Black2 = M("#1f3f8d", metal: .2f, rough: .6f),
            Spark = "#c9d8ff",
            Bg = "#0a0d14", FogColor = "#141a24", FogDensity = .035f,
            HemiSky = "#9fb4d8", HemiGround = "#0a0d14", HemiIntensity = .55f,
            KeyColor = "#dfe8ff", KeyIntensity = 330f,
            RimA = "#6b8cff", RimAIntensity = 22f,
            RimB = "#ffb070", RimBIntensity = 14f,
            Bloom = .1f, Env = .5f, Exposure = 1.05f,
            Eye = "#4a8fd8",
        },

        // Orrery (was "Walnut") — brass vs sycamore veneer; table is the A1 well-kept hardwood
        // (clean HEX — the old black/blue craquelure map painted squares on the planks).
        new()
        {
            Id = "walnut", BoardLight = 1.45f,   // cream squares were sitting at ~.92 brightness — lift the whole board
            Name = "Orrery",
            Ui = "#ffb020", Swatch = ["#ffb020", "#2ee6ff"],
            Style = PieceStyle.BrassWood,
            Scenery = Scenery.Alley,
            Table = "#0b0b0d", TableRough = .12f, TableMetal = .35f,
            White = new() { Color = "#d6b25a", Metal = 1f, Rough = .3f, NormalMap = "reliefFine", NormalScale = .8f },
            White2 = new() { Color = "#ffffff", Map = "maple", Rough = .35f, Clearcoat = 1f, ClearcoatRough = .5f },
            Black = new() { Color = "#9c7a35", Metal = 1f, Rough = .38f, NormalMap = "reliefFine", NormalScale = .8f },
            Black2 = new() { Color = "#ffffff", Map = "walnutLong", Rough = .3f, Clearcoat = 1f, ClearcoatRough = .5f },
            Light = new() { Color = "#ffffff", Rough = .75f, Map = "concrete" },
            Dark = new() { Color = "#ffffff", Metal = .05f, Rough = .55f, Map = "asphalt" },
            Frame = new() { Color = "#ffffff", Map = "rust", Rough = .75f, Metal = .4f },
            Accent = new() { Color = "#c9a24a", Metal = 1f, Rough = .3f, NormalMap = "relief", NormalScale = 1.5f },
            Spark = "#ffd38a",
            // The table = the old "walls" colors (alley key-and-vault palette); the ambient wall planes are gone
            // (a square room with billboard walls reads as a crop), light stays mood-rim only.
            Bg = "#050607", FogColor = "#0a0c10", FogDensity = .045f,
            HemiSky = "#ffb46a", HemiGround = "#050506", HemiIntensity = .22f,
            KeyColor = "#ffc27a", KeyIntensity = 220f,
            RimA = "#2ee6ff", RimAIntensity = 18f,
            RimB = "#ff2e88", RimBIntensity = 16f,
            Bloom = .08f, Env = .35f, Exposure = .95f,
            Eye = "#3fa865",
        },

        // Chronograph (was "Time") — aged vs fresh ivory.
        new()
        {
            Id = "chronograph", LivingBoard = true, BoardLight = 1.3f, Name = "Chronograph", Ui = "#c9983a",
            Swatch = ["#978c6c", "#57451f"], Scenery = Scenery.Throne, Spark = "#ffcf90",
            // Old ivory (softer warm porcelain, felt grit) vs navy steel (magnetic, deep-but-legible).
            White = new() { Color = "#d9ccaa", Rough = .55f, Clearcoat = .4f, ClearcoatRough = .6f },
            Black = M("#1c2748", metal: 1f, rough: .35f),
            Accent = M("#b8893a", metal: 1f, rough: .4f),
            Light = M("#d9ccaa", metal: 0f, rough: .6f),
            Dark = M("#2a2418", metal: .3f, rough: .2f),
            Frame = M("#8a6a2a", metal: .9f, rough: .5f),
            Table = "#120d08",
            Bg = "#070503", FogColor = "#070503", FogDensity = .03f,
            HemiSky = "#ffd9a8", HemiGround = "#060403", HemiIntensity = .35f,
            KeyColor = "#ffd9aa", KeyIntensity = 260f,
            RimA = "#3a6cff", RimAIntensity = 18f, RimB = "#ff9a3c", RimBIntensity = 16f,
            Bloom = .2f, Env = .32f, Exposure = .95f, Eye = "#3b7fe0",
        },

        // Gold Stardust (was "Zero Point") — iron vs titanium (different elements, not color slurry).
        new()
        {
            Id = "zero-point", LivingBoard = true, BoardLight = 1.3f,
            Name = "Gold Stardust", Ui = "#6fa8d8", Swatch = ["#6b3a1c", "#141516"],
            Scenery = Scenery.MoonFog, Spark = "#9fd0ff",
            White = M("#a7b0ba", metal: 1f, rough: .42f),
            Black = M("#6b3a1c", metal: .75f, rough: .6f),
            Accent = M("#cfe0ff", metal: 1f, rough: .3f),
            Light = M("#6b3a1c", metal: .7f, rough: .6f),
            Dark = M("#141516", metal: .9f, rough: .5f),
            Frame = M("#2a2622", metal: .9f, rough: .55f),
            Table = "#0a0b0d",
            Bg = "#04060a", FogColor = "#04060a", FogDensity = .03f,
            HemiSky = "#9fb8d8", HemiGround = "#050403", HemiIntensity = .35f,
            KeyColor = "#dfe6f0", KeyIntensity = 260f,
            RimA = "#ff8a3c", RimAIntensity = 18f, RimB = "#4aa0ff", RimBIntensity = 20f,
            Bloom = .3f, Env = .3f, Exposure = .95f, Eye = "#4a8fd8",
        },

        // Eclipse Corona (was "Cosmos") — A1 graphite/tin titanium over black, distant stars, corona bloom.
        new()
        {
            Id = "deep-field", LivingBoard = true, BoardLight = 1.3f, Name = "Eclipse Corona", Ui = "#9a8cd8",
            Swatch = ["#60686f", "#2a2928"], Scenery = Scenery.Nebula, Spark = "#c8bcff",
            // Titanium graphite (anodized iridescence) vs black steel (polished, flat).
            White = new() { Color = "#e2e4ee", Rough = .12f, Metal = .1f, Clearcoat = 1f, ClearcoatRough = .3f },
            Black = M("#2a2928", metal: .9f, rough: .38f),
            Accent = M("#9a8cd8", metal: 1f, rough: .3f),
            Light = M("#60686f", metal: .3f, rough: .2f),
            Dark = M("#2a2928", metal: .9f, rough: .4f),
            Frame = M("#3a3a3c", metal: .9f, rough: .5f),
            Table = "#08080c",
            Bg = "#040409", FogColor = "#040409", FogDensity = .028f,
            HemiSky = "#a9a0d8", HemiGround = "#050403", HemiIntensity = .35f,
            KeyColor = "#e6e0f0", KeyIntensity = 260f,
            RimA = "#7a5cff", RimAIntensity = 18f, RimB = "#ff8a3c", RimBIntensity = 14f,
            Bloom = .32f, Env = .3f, Exposure = .95f, Eye = "#7a6ae8",
        },
    ];

    /// <summary>
    /// Linear scan of All, returning the first theme whose Id equals the argument by ordinal,
    /// case-sensitive string comparison. If nothing matches, FirstOrDefault yields null and the ??
    /// operator substitutes All[0], so callers never get null while the array is non-empty.
    /// Examples: ById("ocean") returns the Solar Forge record. ById("Ocean") or ById(null) matches
    /// nothing, since every shown Id is a non-null lower-case string, and returns the "goldleaf"
    /// record. If All were ever empty, the fallback All[0] would throw IndexOutOfRangeException.
    /// </summary>
    public static ThemeDef ById(string id) => All.FirstOrDefault(t => t.Id == id) ?? All[0];
    /// <summary>
    /// Array.FindIndex returns the position of the first theme with a matching Id, or -1 when none
    /// matches. Math.Max lifts -1 to 0, so an unknown id points at the same default record that
    /// ById returns, and All[IndexOf(id)] is always the theme ById(id) gives. Example: entries run
    /// goldleaf 0, silverleaf 1, roseleaf 2, sapphire 3, emerald 4, neon 5, nebula 6, synth 7,
    /// ocean 8, so IndexOf("ocean") is 8 and IndexOf("missing") is 0. A result of 0 therefore
    /// cannot tell "goldleaf" apart from an id that was not found.
    /// </summary>
    public static int IndexOf(string id) => Math.Max(0, Array.FindIndex(All, t => t.Id == id));
}
