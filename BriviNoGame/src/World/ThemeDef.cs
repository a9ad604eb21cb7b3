/*
 * Holds one board theme as an immutable record. A caller builds it with an object initializer,
 * setting the required identity and material members and overriding only the defaults it needs.
 * Look values are hex colour strings plus float strengths, and nothing here converts them; the
 * static C helper turns any of them into a Godot Color when a consumer asks. Since every member is
 * init-only, a variant can be made with a with-expression and the original stays unchanged.
 */
using Godot;

namespace BriviNo.Game.World;

/// <summary>
/// A board theme. Colour is only half the job; the rest is what makes two themes
/// read as two different places rather than two paints of the same squares:
/// <list type="bullet">
///   <item><description><see cref="Style"/> — <b>what the pieces ARE</b>.</description></item>
///   <item><description><see cref="Scenery"/> — <b>what's AROUND the board</b>.</description></item>
/// </list>
/// </summary>
public sealed record ThemeDef
{
    /// <summary>
    /// Both are required, so constructing a ThemeDef without setting Id and Name fails to compile;
    /// neither has a default.
    /// </summary>
    public required string Id   { get; init; }
    public required string Name { get; init; }

    /// <summary>Color used by the map/theme select tiles.</summary>
    public string                 Ui     { get; init; } = "#e9c46a";

    /// <summary>
    /// The initializer runs for each instance, so every theme that omits Swatch gets its own
    /// two-entry array. Record equality compares this array by reference, not by its entries.
    /// </summary>
    public string[]               Swatch { get; init; } = ["#ffffff", "#000000"];

    /// <summary>WHICH figure appears on each square.</summary>
    public PieceStyle             Style   { get; init; }

    /// <summary>What's around the board.</summary>
    public Scenery                Scenery { get; init; }

    /// <summary>White piece faces.</summary>
    public required MatDef        White  { get; init; }

    /// <summary>Black piece faces.</summary>
    public required MatDef        Black  { get; init; }

    /// <summary>Second white finish. Empty → falls back to White.</summary>
    public MatDef                 White2 { get; init; }

    /// <summary>Second black finish. Empty → falls back to Black.</summary>
    public MatDef                 Black2 { get; init; }
    /// <summary>Third white finish. Empty → White.</summary>
    public MatDef                 White3 { get; init; }
    /// <summary>Third black finish. Empty → Black.</summary>
    public MatDef                 Black3 { get; init; }

    /// <summary>Checkerboard colour.</summary>
    public required MatDef        Light { get; init; }
    public required MatDef        Dark  { get; init; }

    /// <summary>Frame material around the board.</summary>
    public MatDef                 Frame  { get; init; }
    /// <summary>Accent trim, a lighter cut of <see cref="Frame"/>.
    /// Empty → falls back to Frame.</summary>
    public MatDef                 Accent { get; init; }

    public string                 Inlay     { get; init; }
    /// <summary>
    /// InlayGlow has no initializer, so it is 0 unless a theme sets it.
    /// </summary>
    public float                  InlayGlow { get; init; }

    public string                 Trim  { get; init; }

    /// <summary>What the board SITS ON.</summary>
    public string                 Table { get; init; } = "#101010";    // near-black

    public string                 TableMap { get; init; }

    /// <summary>
    /// A theme that sets only Table still gets 0.35 here and 0.1 for TableMetal.
    /// </summary>
    public float                  TableRough { get; init; } = 0.35f;

    public float                  TableMetal { get; init; } = 0.1f;

    /// <summary>Background colour of the viewport Environment.</summary>
    public string                 Bg        { get; init; } = "#050505";
    /// <summary>Colour the world fades into at <see cref="FogDensity"/>.</summary>
    public string                 FogColor  { get; init; } = "#050505";

    /// <summary>Exponential fog density.</summary>
    public float                  FogDensity { get; init; } = 0.03f;

    /// <summary>AMBIENT hemisphere.</summary>
    public string                 HemiSky       { get; init; } = "#ffffff";
    public string                 HemiGround    { get; init; } = "#000000";
    public float                  HemiIntensity { get; init; } = 0.5f;

    /// <summary>KEY light = the angled DirectionalLight3D.</summary>
    public string                 KeyColor     { get; init; } = "#ffffff";
    /// <summary>
    /// KeyIntensity defaults to 300 while the two fills default to 20 and 15. A theme that sets
    /// none of them keeps the key far above both fills.
    /// </summary>
    public float                  KeyIntensity { get; init; } = 300f;

    /// <summary>Light and dark <b>spot fills</b>.</summary>
    public string                 RimA          { get; init; } = "#ffffff";
    public float                  RimAIntensity { get; init; } = 20f;
    public string                 RimB          { get; init; } = "#ffffff";
    public float                  RimBIntensity { get; init; } = 15f;

    public float                  Bloom { get; init; } = 0.1f;
    public float                  Env   { get; init; } = 0.5f;
    /// <summary>Scene exposure.</summary>
    public float                  Exposure   { get; init; } = 1.0f;
    public float                  BoardLight { get; init; } = 1.0f;

    /// <summary>
    /// These colour accents are nullable but start with non-null defaults, so they are null only
    /// when a theme sets them to null explicitly. Neon has no default and stays null unless set.
    /// </summary>
    public string?                Spark          { get; init; } = "#ffd27a";
    public bool                   Shimmer        { get; init; }
    public string?                ShimColor      { get; init; } = "#ffd27a";
    public string?                Arc            { get; init; } = "#ffd696";
    public string?                Wall           { get; init; } = "#1a1208";
    /// <summary>Hero-theme accent separate from Trim.</summary>
    public string?                Eye            { get; init; } = "#2f86e6";
    /// <summary>Arcade signage colours.</summary>
    public string[]?              Neon           { get; init; }
    /// <summary>
    /// Furniture defaults to true and LivingBoard to false, so a theme must opt out of the first
    /// and opt in to the second.
    /// </summary>
    public bool                   Furniture      { get; init; } = true;
    public bool                   LivingBoard    { get; init; }

    /// <summary>
    /// C parses any of the hex strings above, such as Ui or KeyColor, through Godot's Color string
    /// constructor. It is static, so callers can convert a colour without a ThemeDef instance.
    /// </summary>
    public static Color C(string hex) => new(hex);
}
