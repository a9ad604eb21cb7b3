// Stand-in for the Godot engine: style boxes, fonts and Theme. Plain holders;
// a style box reports its minimum size from its margins and a theme returns what was put in it.
namespace Godot;

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1f;
    public float ContentMarginTop { get; set; } = -1f;
    public float ContentMarginRight { get; set; } = -1f;
    public float ContentMarginBottom { get; set; } = -1f;

    /// <summary>Margin used where a content margin is left at -1 (StyleBoxFlat: its border width).</summary>
    internal virtual float DefaultMargin(Side side) => 0f;
    private float Margin(float content, Side side) => content >= 0 ? content : DefaultMargin(side);

    public Vector2 GetMinimumSize() => new(Margin(ContentMarginLeft, Side.Left) + Margin(ContentMarginRight, Side.Right),
                                          Margin(ContentMarginTop, Side.Top) + Margin(ContentMarginBottom, Side.Bottom));

    internal enum Side { Left, Top, Right, Bottom }
}

public partial class StyleBoxEmpty : StyleBox { }

public partial class StyleBoxFlat : StyleBox
{
    private int _border;
    private int _corner;
    public Color BgColor { get; set; } = new Color(0.6f, 0.6f, 0.6f, 1);
    public Color BorderColor { get; set; } = new Color(0.8f, 0.8f, 0.8f, 1);
    public bool AntiAliasing { get; set; } = true;
    public float ExpandMarginLeft { get; set; }
    public float ExpandMarginTop { get; set; }
    public float ExpandMarginRight { get; set; }
    public float ExpandMarginBottom { get; set; }
    public Color ShadowColor { get; set; } = new Color(0, 0, 0, 0.6f);
    public int ShadowSize { get; set; }
    public Vector2 ShadowOffset { get; set; }
    public void SetBorderWidthAll(int width) => _border = width;
    public void SetCornerRadiusAll(int radius) => _corner = radius;
    internal override float DefaultMargin(Side side) => _border;
}

public partial class StyleBoxLine : StyleBox
{
    public Color Color { get; set; } = new Color(0, 0, 0, 1);
    public int Thickness { get; set; } = 1;
}

public partial class Font : Resource
{
    public Collections.Array<Font> Fallbacks { get; set; } = new();
}

public partial class FontFile : Font { }

public partial class SystemFont : Font
{
    public string[] FontNames { get; set; } = [];
    public int FontWeight { get; set; } = 400;
    public TextServer.FontAntialiasing Antialiasing { get; set; } = TextServer.FontAntialiasing.Gray;
}

public partial class Theme : Resource
{
    public Font? DefaultFont { get; set; }
    public int DefaultFontSize { get; set; } = -1;
    public void SetColor(StringName name, StringName themeType, Color color) { }
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) { }
}

// TextServer and its enums (AutowrapMode, OverrunBehavior, FontAntialiasing) are in UI/Text.cs.
