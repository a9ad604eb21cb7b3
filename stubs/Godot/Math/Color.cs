// Stand-in for the Godot engine: Color (float RGBA; html hex strings, blending, sRGB conversion, computed for real)
// and Colors (the named constants the game uses).
using System.Globalization;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1f) { R = c.R; G = c.G; B = c.B; A = a; }

    /// <summary>From an html code ("#rgb", "#rgba", "#rrggbb", "#rrggbbaa", '#' optional) or a color name.</summary>
    public Color(string code)
    {
        if (HtmlIsValid(code)) this = FromHtml(code);
        else this = Named(code);
    }

    public Color(string code, float alpha) : this(code) { A = alpha; }

    public int R8 { readonly get => To8(R); set => R = value / 255f; }
    public int G8 { readonly get => To8(G); set => G = value / 255f; }
    public int B8 { readonly get => To8(B); set => B = value / 255f; }
    public int A8 { readonly get => To8(A); set => A = value / 255f; }

    /// <summary>Relative luminance of the (linear) color: 0.2126 R + 0.7152 G + 0.0722 B.</summary>
    public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

    public readonly Color Lerp(Color to, float weight) => new(
        R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    public readonly Color Lightened(float amount) => new(R + (1 - R) * amount, G + (1 - G) * amount, B + (1 - B) * amount, A);
    public readonly Color Inverted() => new(1 - R, 1 - G, 1 - B, A);

    public readonly Color LinearToSrgb() => new(ToSrgb(R), ToSrgb(G), ToSrgb(B), A);
    public readonly Color SrgbToLinear() => new(ToLinear(R), ToLinear(G), ToLinear(B), A);

    static float ToSrgb(float c) => c < 0.0031308f ? 12.92f * c : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
    static float ToLinear(float c) => c < 0.04045f ? c * (1f / 12.92f) : MathF.Pow((c + 0.055f) * (1f / 1.055f), 2.4f);
    static int To8(float v) => Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

    /// <summary>Lower-case hex "rrggbb" or "rrggbbaa", without '#'.</summary>
    public readonly string ToHtml(bool includeAlpha = true)
    {
        var s = $"{To8(R):x2}{To8(G):x2}{To8(B):x2}";
        return includeAlpha ? s + $"{To8(A):x2}" : s;
    }

    public static bool HtmlIsValid(ReadOnlySpan<char> color)
    {
        var h = color.Length > 0 && color[0] == '#' ? color[1..] : color;
        if (h.Length is not (3 or 4 or 6 or 8)) return false;
        foreach (var ch in h) if (!Uri.IsHexDigit(ch)) return false;
        return true;
    }

    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        if (!HtmlIsValid(rgba)) throw new ArgumentOutOfRangeException(nameof(rgba), $"Invalid color code: {rgba}");
        var h = (rgba[0] == '#' ? rgba[1..] : rgba).ToString();
        bool shortForm = h.Length <= 4;
        int n = shortForm ? 1 : 2, count = h.Length / n;
        float Part(int i)
        {
            int v = int.Parse(h.Substring(i * n, n), NumberStyles.HexNumber);
            return shortForm ? v * 17 / 255f : v / 255f;
        }
        return new Color(Part(0), Part(1), Part(2), count == 4 ? Part(3) : 1f);
    }

    /// <summary>The few color names the stand-in knows; others throw, as an unknown name does in the engine.</summary>
    static Color Named(string name) => name.Trim().Replace(" ", "").Replace("_", "").ToLowerInvariant() switch
    {
        "white" => new Color(1, 1, 1),
        "black" => new Color(0, 0, 0),
        "transparent" => new Color(1, 1, 1, 0),
        "red" => new Color(1, 0, 0),
        "blue" => new Color(0, 0, 1),
        "yellow" => new Color(1, 1, 0),
        _ => throw new ArgumentOutOfRangeException(nameof(name), $"Invalid color name: {name}"),
    };

    public static Color operator *(Color c, float s) => new(c.R * s, c.G * s, c.B * s, c.A * s);
    public static Color operator *(float s, Color c) => c * s;
    public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
    public static Color operator /(Color c, float s) => new(c.R / s, c.G / s, c.B / s, c.A / s);
    public static Color operator +(Color a, Color b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
    public static Color operator -(Color a, Color b) => new(a.R - b.R, a.G - b.G, a.B - b.B, a.A - b.A);
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({Fmt.F(R)}, {Fmt.F(G)}, {Fmt.F(B)}, {Fmt.F(A)})";
}

/// <summary>
/// Godot's Colors carries the engine's whole named palette, and Godot's Color(string) accepts those
/// names as well. This stub has only these three properties, and its name lookup knows just six
/// names, so a name such as "green" throws here but gives a color in the engine.
/// </summary>
public static class Colors
{
    public static Color Black => new(0, 0, 0);
    public static Color White => new(1, 1, 1);
    public static Color Transparent => new(1, 1, 1, 0);
}
