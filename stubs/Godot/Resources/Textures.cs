// Stand-in for the Godot engine: Texture, Texture2D, Gradient and the gradient textures.
// No GPU: a texture reports its size, and gradient textures draw their gradient into an Image.
namespace Godot;

public partial class Texture : Resource { }

/// <summary>Size and pixels come from the subclass (ImageTexture, ViewportTexture, gradient textures).</summary>
public partial class Texture2D : Texture
{
    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;
    public virtual Image? GetImage() => null;
}

/// <summary>Starts with two points, black at 0 and white at 1, as in Godot.</summary>
public partial class Gradient : Resource
{
    private readonly List<(float Offset, Color Color)> _points = new() { (0f, new Color(0, 0, 0, 1)), (1f, new Color(1, 1, 1, 1)) };

    public float[] Offsets
    {
        get => _points.Select(p => p.Offset).ToArray();
        set
        {
            for (int i = 0; i < value.Length; i++)
                if (i < _points.Count) _points[i] = (value[i], _points[i].Color); else _points.Add((value[i], new Color(0, 0, 0, 1)));
            if (_points.Count > value.Length) _points.RemoveRange(value.Length, _points.Count - value.Length);
        }
    }

    public Color[] Colors
    {
        get => _points.Select(p => p.Color).ToArray();
        set
        {
            for (int i = 0; i < value.Length; i++)
                if (i < _points.Count) _points[i] = (_points[i].Offset, value[i]); else _points.Add((1f, value[i]));
            if (_points.Count > value.Length) _points.RemoveRange(value.Length, _points.Count - value.Length);
        }
    }

    public void AddPoint(float offset, Color color) => _points.Add((offset, color));
    public int GetPointCount() => _points.Count;
    public void SetColor(int point, Color color) { if (point >= 0 && point < _points.Count) _points[point] = (_points[point].Offset, color); }

    internal Color Sample(float offset)
    {
        if (_points.Count == 0) return new Color(0, 0, 0, 1);
        var pts = _points.OrderBy(p => p.Offset).ToList();
        if (offset <= pts[0].Offset) return pts[0].Color;
        for (int i = 1; i < pts.Count; i++)
            if (offset <= pts[i].Offset)
            {
                float span = pts[i].Offset - pts[i - 1].Offset;
                return pts[i - 1].Color.Lerp(pts[i].Color, span <= 0 ? 1 : (offset - pts[i - 1].Offset) / span);
            }
        return pts[^1].Color;
    }
}

public partial class GradientTexture1D : Texture2D
{
    public Gradient? Gradient { get; set; }
    public int Width { get; set; } = 256;
    public override int GetWidth() => Width;
    public override int GetHeight() => 1;
    public override Image? GetImage()
    {
        var img = Image.CreateEmpty(Width, 1, false, Image.Format.Rgba8);
        for (int x = 0; x < Width; x++) img.SetPixel(x, 0, Gradient?.Sample(Width <= 1 ? 0 : x / (float)(Width - 1)) ?? new Color(0, 0, 0, 1));
        return img;
    }
}

public partial class GradientTexture2D : Texture2D
{
    public enum FillEnum : long { Linear = 0, Radial = 1, Square = 2 }
    public Gradient? Gradient { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new Vector2(1, 0);
    public override int GetWidth() => Width;
    public override int GetHeight() => Height;
    public override Image? GetImage()
    {
        var img = Image.CreateEmpty(Width, Height, false, Image.Format.Rgba8);
        var d = FillTo - FillFrom;
        float len2 = Math.Max(d.LengthSquared(), 1e-12f);
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                // Each pixel is sampled at its centre, (x + 0.5) / Width, so the first and last
                // pixels never sit exactly on 0 or 1. Godot's GradientTexture2D maps pixels with x
                // / (Width - 1) and y / (Height - 1), so its edge pixels reach FillFrom and FillTo
                // exactly.
                var p = new Vector2((x + 0.5f) / Width, (y + 0.5f) / Height) - FillFrom;
                float t = Fill switch
                {
                    FillEnum.Radial => p.Length() / MathF.Sqrt(len2),
                    FillEnum.Square => Math.Max(Math.Abs(p.X), Math.Abs(p.Y)) / Math.Max(Math.Abs(d.X), Math.Abs(d.Y)),
                    _ => (p.X * d.X + p.Y * d.Y) / len2,
                };
                img.SetPixel(x, y, Gradient?.Sample(Math.Clamp(t, 0, 1)) ?? new Color(0, 0, 0, 1));
            }
        return img;
    }
}
