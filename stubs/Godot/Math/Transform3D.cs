// Stand-in for the Godot engine: Transform3D (a Basis plus an origin) and Transform2D (computed for real).
namespace Godot;

public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    public Transform3D(Vector3 column0, Vector3 column1, Vector3 column2, Vector3 origin) { Basis = new Basis(column0, column1, column2); Origin = origin; }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    /// <summary>Inverse of any invertible transform (scale and skew included).</summary>
    public readonly Transform3D AffineInverse()
    {
        var inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }

    /// <summary>Inverse assuming the basis is a pure rotation.</summary>
    public readonly Transform3D Inverse()
    {
        var t = Basis.Transposed();
        return new Transform3D(t, t * -Origin);
    }

    public readonly Transform3D Orthonormalized() => new(Basis.Orthonormalized(), Origin);
    public readonly Transform3D Translated(Vector3 offset) => new(Basis, Origin + offset);
    public readonly Transform3D TranslatedLocal(Vector3 offset) => new(Basis, Origin + Basis * offset);
    public readonly Transform3D Scaled(Vector3 scale) => new(Basis.Scaled(scale), Origin * scale);
    public readonly Transform3D Rotated(Vector3 axis, float angle) { var r = new Basis(axis, angle); return new(r * Basis, r * Origin); }
    public readonly Transform3D RotatedLocal(Vector3 axis, float angle) => new(Basis * new Basis(axis, angle), Origin);

    /// <summary>Same origin, rotated so -Z faces <paramref name="target"/> (a point in the same space).</summary>
    public readonly Transform3D LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
        => new(Basis.LookingAt(target - Origin, up, useModelFront), Origin);

    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
    public static bool operator ==(Transform3D a, Transform3D b) => a.Equals(b);
    public static bool operator !=(Transform3D a, Transform3D b) => !a.Equals(b);

    public readonly bool Equals(Transform3D other) => Basis == other.Basis && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform3D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);
    public override readonly string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
}

public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }

    public Transform2D(float rotation, Vector2 origin) : this(rotation, Vector2.One, 0, origin) { }

    /// <summary>Rotation, then per-axis scale, with the Y axis skewed by <paramref name="skew"/> radians.</summary>
    public Transform2D(float rotation, Vector2 scale, float skew, Vector2 origin)
    {
        X = new Vector2(MathF.Cos(rotation), MathF.Sin(rotation)) * scale.X;
        Y = new Vector2(-MathF.Sin(rotation + skew), MathF.Cos(rotation + skew)) * scale.Y;
        Origin = origin;
    }

    public static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    public static Vector2 operator *(Transform2D t, Vector2 v) => t.X * v.X + t.Y * v.Y + t.Origin;
    public static bool operator ==(Transform2D a, Transform2D b) => a.Equals(b);
    public static bool operator !=(Transform2D a, Transform2D b) => !a.Equals(b);

    public readonly bool Equals(Transform2D other) => X == other.X && Y == other.Y && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform2D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}
