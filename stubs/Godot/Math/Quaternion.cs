// Stand-in for the Godot engine: Quaternion, a 3D rotation (computed for real; right-handed).
namespace Godot;

public struct Quaternion : IEquatable<Quaternion>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    /// <summary>Rotation of <paramref name="angle"/> radians around the normalized <paramref name="axis"/>.</summary>
    public Quaternion(Vector3 axis, float angle)
    {
        // Godot throws in debug builds when the axis is not normalized. This stub makes no such
        // check and divides by the axis length instead, so an axis of (0, 2, 0) acts as (0, 1, 0).
        float d = axis.Length();
        if (d == 0) { X = Y = Z = W = 0; return; }
        float s = MathF.Sin(angle * 0.5f) / d;
        X = axis.X * s; Y = axis.Y * s; Z = axis.Z * s; W = MathF.Cos(angle * 0.5f);
    }

    public Quaternion(Basis basis) => this = basis.GetQuaternion();

    public static Quaternion Identity => new(0, 0, 0, 1);

    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z + W * W;
    public readonly Quaternion Normalized() => this / Length();
    /// <summary>
    /// Godot's Inverse throws in debug builds on a quaternion that is not normalized. Here it
    /// always returns the conjugate.
    /// </summary>
    public readonly Quaternion Inverse() => new(-X, -Y, -Z, W);
    public readonly float Dot(Quaternion b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;
    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz) => new Basis(this).GetEuler(order);

    /// <summary>Spherical interpolation along the shorter arc (both quaternions normalized).</summary>
    public readonly Quaternion Slerp(Quaternion to, float weight)
    {
        // Godot's Slerp throws in debug builds when either quaternion is not normalized. This stub
        // skips both checks and blends whatever it is given.
        float cos = Dot(to);
        var to1 = to;
        if (cos < 0) { cos = -cos; to1 = -to; }
        float s0, s1;
        if (1 - cos > Mathf.Epsilon)
        {
            float omega = MathF.Acos(cos), sin = MathF.Sin(omega);
            s0 = MathF.Sin((1 - weight) * omega) / sin;
            s1 = MathF.Sin(weight * omega) / sin;
        }
        else { s0 = 1 - weight; s1 = weight; }
        return new Quaternion(s0 * X + s1 * to1.X, s0 * Y + s1 * to1.Y, s0 * Z + s1 * to1.Z, s0 * W + s1 * to1.W);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
        a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.X, q.Y, q.Z);
        Vector3 uv = u.Cross(v);
        return v + (uv * q.W + u.Cross(uv)) * 2f;
    }

    public static Quaternion operator *(Quaternion q, float s) => new(q.X * s, q.Y * s, q.Z * s, q.W * s);
    public static Quaternion operator /(Quaternion q, float s) => new(q.X / s, q.Y / s, q.Z / s, q.W / s);
    public static Quaternion operator +(Quaternion a, Quaternion b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static Quaternion operator -(Quaternion a, Quaternion b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
    public static Quaternion operator -(Quaternion q) => new(-q.X, -q.Y, -q.Z, -q.W);
    public static bool operator ==(Quaternion a, Quaternion b) => a.Equals(b);
    public static bool operator !=(Quaternion a, Quaternion b) => !a.Equals(b);

    public readonly bool Equals(Quaternion other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly bool Equals(object? obj) => obj is Quaternion q && Equals(q);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
    public override readonly string ToString() => $"({Fmt.F(X)}, {Fmt.F(Y)}, {Fmt.F(Z)}, {Fmt.F(W)})";
}
