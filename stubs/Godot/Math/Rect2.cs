// Stand-in for the Godot engine: Rect2, Rect2I and Aabb (axis-aligned boxes, computed for real).
namespace Godot;

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) { Position = new Vector2(x, y); Size = new Vector2(width, height); }

    public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }
    public readonly Vector2 GetCenter() => Position + Size * 0.5f;
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

    public static bool operator ==(Rect2 a, Rect2 b) => a.Equals(b);
    public static bool operator !=(Rect2 a, Rect2 b) => !a.Equals(b);
    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position;
    public Vector2I Size;

    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    public Rect2I(int x, int y, int width, int height) { Position = new Vector2I(x, y); Size = new Vector2I(width, height); }

    public Vector2I End { readonly get => Position + Size; set => Size = value - Position; }

    public static bool operator ==(Rect2I a, Rect2I b) => a.Equals(b);
    public static bool operator !=(Rect2I a, Rect2I b) => !a.Equals(b);
    public readonly bool Equals(Rect2I other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2I r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Aabb : IEquatable<Aabb>
{
    public Vector3 Position;
    public Vector3 Size;

    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }

    public Vector3 End { readonly get => Position + Size; set => Size = value - Position; }
    public readonly bool HasVolume() => Size.X > 0 && Size.Y > 0 && Size.Z > 0;
    public readonly Vector3 GetCenter() => Position + Size * 0.5f;

    /// <summary>The smallest box holding this one and <paramref name="point"/>.</summary>
    public readonly Aabb Expand(Vector3 point)
    {
        var lo = new Vector3(MathF.Min(Position.X, point.X), MathF.Min(Position.Y, point.Y), MathF.Min(Position.Z, point.Z));
        var end = End;
        var hi = new Vector3(MathF.Max(end.X, point.X), MathF.Max(end.Y, point.Y), MathF.Max(end.Z, point.Z));
        return new Aabb(lo, hi - lo);
    }

    public static bool operator ==(Aabb a, Aabb b) => a.Equals(b);
    public static bool operator !=(Aabb a, Aabb b) => !a.Equals(b);
    public readonly bool Equals(Aabb other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Aabb a && Equals(a);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}
