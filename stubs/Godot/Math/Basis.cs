// Stand-in for the Godot engine: Basis, the 3×3 matrix of a 3D transform (computed for real).
// Columns are the local axes X, Y, Z; rotations are right-handed; Euler order YXZ by default.
namespace Godot;

public enum EulerOrder : long { Xyz, Xzy, Yxz, Yzx, Zxy, Zyx }

public struct Basis : IEquatable<Basis>
{
    public Vector3 Row0;
    public Vector3 Row1;
    public Vector3 Row2;

    public static Basis Identity => new(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

    /// <summary>Builds a basis from its three column vectors (the local axes).</summary>
    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        Row0 = new Vector3(column0.X, column1.X, column2.X);
        Row1 = new Vector3(column0.Y, column1.Y, column2.Y);
        Row2 = new Vector3(column0.Z, column1.Z, column2.Z);
    }

    /// <summary>Rotation of <paramref name="angle"/> radians around the normalized <paramref name="axis"/> (Rodrigues).</summary>
    public Basis(Vector3 axis, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c;
        float x = axis.X, y = axis.Y, z = axis.Z;
        Row0 = new Vector3(c + x * x * t, x * y * t - z * s, x * z * t + y * s);
        Row1 = new Vector3(x * y * t + z * s, c + y * y * t, y * z * t - x * s);
        Row2 = new Vector3(x * z * t - y * s, y * z * t + x * s, c + z * z * t);
    }

    /// <summary>The rotation of a (not necessarily unit) quaternion.</summary>
    public Basis(Quaternion q)
    {
        float s = 2f / q.LengthSquared();
        float xs = q.X * s, ys = q.Y * s, zs = q.Z * s;
        float wx = q.W * xs, wy = q.W * ys, wz = q.W * zs;
        float xx = q.X * xs, xy = q.X * ys, xz = q.X * zs;
        float yy = q.Y * ys, yz = q.Y * zs, zz = q.Z * zs;
        Row0 = new Vector3(1 - (yy + zz), xy - wz, xz + wy);
        Row1 = new Vector3(xy + wz, 1 - (xx + zz), yz - wx);
        Row2 = new Vector3(xz - wy, yz + wx, 1 - (xx + yy));
    }

    public Vector3 X { readonly get => new(Row0.X, Row1.X, Row2.X); set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; } }
    public Vector3 Y { readonly get => new(Row0.Y, Row1.Y, Row2.Y); set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; } }
    public Vector3 Z { readonly get => new(Row0.Z, Row1.Z, Row2.Z); set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; } }

    /// <summary>Length of each axis; negative on all three when the basis mirrors.</summary>
    public readonly Vector3 Scale
    {
        get
        {
            // A basis with determinant zero gets a sign of 1 here, so the raw axis lengths come
            // back. Godot's Scale multiplies by the sign of the determinant, which gives a zero
            // vector in that case.
            float sign = Determinant() < 0 ? -1 : 1;
            return new Vector3(X.Length(), Y.Length(), Z.Length()) * sign;
        }
    }

    public readonly float Determinant() =>
        Row0.X * (Row1.Y * Row2.Z - Row1.Z * Row2.Y)
        - Row0.Y * (Row1.X * Row2.Z - Row1.Z * Row2.X)
        + Row0.Z * (Row1.X * Row2.Y - Row1.Y * Row2.X);

    public readonly Basis Transposed()
    {
        var b = new Basis();
        b.Row0 = X; b.Row1 = Y; b.Row2 = Z;
        return b;
    }

    public readonly Basis Inverse()
    {
        float co0 = Row1.Y * Row2.Z - Row1.Z * Row2.Y;
        float co1 = Row1.Z * Row2.X - Row1.X * Row2.Z;
        float co2 = Row1.X * Row2.Y - Row1.Y * Row2.X;
        float det = Row0.X * co0 + Row0.Y * co1 + Row0.Z * co2;
        if (det == 0) throw new InvalidOperationException("Determinant is zero.");
        float s = 1f / det;
        var b = new Basis();
        b.Row0 = new Vector3(co0, Row0.Z * Row2.Y - Row0.Y * Row2.Z, Row0.Y * Row1.Z - Row0.Z * Row1.Y) * s;
        b.Row1 = new Vector3(co1, Row0.X * Row2.Z - Row0.Z * Row2.X, Row0.Z * Row1.X - Row0.X * Row1.Z) * s;
        b.Row2 = new Vector3(co2, Row0.Y * Row2.X - Row0.X * Row2.Y, Row0.X * Row1.Y - Row0.Y * Row1.X) * s;
        return b;
    }

    /// <summary>Gram-Schmidt on the columns: unit, perpendicular axes.</summary>
    public readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized(), y = Y, z = Z;
        y = (y - x * x.Dot(y)).Normalized();
        z = (z - x * x.Dot(z) - y * y.Dot(z)).Normalized();
        return new Basis(x, y, z);
    }

    /// <summary>Scaled in the parent's frame: row i is multiplied by scale[i].</summary>
    public readonly Basis Scaled(Vector3 scale)
    {
        var b = this;
        b.Row0 *= scale.X; b.Row1 *= scale.Y; b.Row2 *= scale.Z;
        return b;
    }

    public static Basis FromScale(Vector3 scale) => new(new Vector3(scale.X, 0, 0), new Vector3(0, scale.Y, 0), new Vector3(0, 0, scale.Z));

    /// <summary>Rotation from Euler angles; the order's letters read left to right as the product (YXZ = Ry·Rx·Rz).</summary>
    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        var x = new Basis(new Vector3(1, 0, 0), euler.X);
        var y = new Basis(new Vector3(0, 1, 0), euler.Y);
        var z = new Basis(new Vector3(0, 0, 1), euler.Z);
        return order switch
        {
            EulerOrder.Xyz => x * y * z,
            EulerOrder.Xzy => x * z * y,
            EulerOrder.Yxz => y * x * z,
            EulerOrder.Yzx => y * z * x,
            EulerOrder.Zxy => z * x * y,
            _ => z * y * x,
        };
    }

    /// <summary>Euler angles of the rotation part; YXZ (the engine's default) or XYZ.</summary>
    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        var m = Orthonormalized();
        if (m.Determinant() < 0) { m.Row0 = -m.Row0; m.Row1 = -m.Row1; m.Row2 = -m.Row2; }
        switch (order)
        {
            case EulerOrder.Yxz:
            {
                // Ry·Rx·Rz has row1 = (cx·sz, cx·cz, -sx), column2 = (sy·cx, -sx, cy·cx).
                float m12 = m.Row1.Z;
                if (m12 >= 1 - Mathf.Epsilon) return new Vector3(-Mathf.Pi / 2, -MathF.Atan2(m.Row0.Y, m.Row0.X), 0);
                if (m12 <= -(1 - Mathf.Epsilon)) return new Vector3(Mathf.Pi / 2, MathF.Atan2(m.Row0.Y, m.Row0.X), 0);
                return new Vector3(MathF.Asin(-m12), MathF.Atan2(m.Row0.Z, m.Row2.Z), MathF.Atan2(m.Row1.X, m.Row1.Y));
            }
            case EulerOrder.Xyz:
            {
                // Rx·Ry·Rz has row0 = (cy·cz, -cy·sz, sy), column2 = (sy, -sx·cy, cx·cy).
                float m02 = m.Row0.Z;
                if (m02 >= 1 - Mathf.Epsilon) return new Vector3(MathF.Atan2(m.Row2.Y, m.Row1.Y), Mathf.Pi / 2, 0);
                if (m02 <= -(1 - Mathf.Epsilon)) return new Vector3(-MathF.Atan2(m.Row1.X, m.Row1.Y), -Mathf.Pi / 2, 0);
                return new Vector3(MathF.Atan2(-m.Row1.Z, m.Row2.Z), MathF.Asin(m02), MathF.Atan2(-m.Row0.Y, m.Row0.X));
            }
            default:
                // Only YXZ and XYZ are decomposed, and the other four orders throw here. Godot's
                // GetEuler returns angles for all six Euler orders.
                throw new NotSupportedException("Stand-in: only YXZ and XYZ Euler orders are decomposed.");
        }
    }

    /// <summary>The rotation part as a unit quaternion (scale removed, mirroring undone).</summary>
    public readonly Quaternion GetRotationQuaternion()
    {
        var m = Orthonormalized();
        if (m.Determinant() < 0) { m.Row0 = -m.Row0; m.Row1 = -m.Row1; m.Row2 = -m.Row2; }
        return m.GetQuaternion();
    }

    /// <summary>The quaternion of a pure rotation matrix.</summary>
    internal readonly Quaternion GetQuaternion()
    {
        float m00 = Row0.X, m11 = Row1.Y, m22 = Row2.Z, trace = m00 + m11 + m22;
        float x, y, z, w, s;
        if (trace > 0)
        {
            s = MathF.Sqrt(trace + 1) * 2;
            w = s / 4; x = (Row2.Y - Row1.Z) / s; y = (Row0.Z - Row2.X) / s; z = (Row1.X - Row0.Y) / s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            s = MathF.Sqrt(1 + m00 - m11 - m22) * 2;
            w = (Row2.Y - Row1.Z) / s; x = s / 4; y = (Row0.Y + Row1.X) / s; z = (Row0.Z + Row2.X) / s;
        }
        else if (m11 > m22)
        {
            s = MathF.Sqrt(1 + m11 - m00 - m22) * 2;
            w = (Row0.Z - Row2.X) / s; x = (Row0.Y + Row1.X) / s; y = s / 4; z = (Row1.Z + Row2.Y) / s;
        }
        else
        {
            s = MathF.Sqrt(1 + m22 - m00 - m11) * 2;
            w = (Row1.X - Row0.Y) / s; x = (Row0.Z + Row2.X) / s; y = (Row1.Z + Row2.Y) / s; z = s / 4;
        }
        return new Quaternion(x, y, z, w);
    }

    /// <summary>A rotation whose -Z axis points along <paramref name="target"/> (+Z with useModelFront), Y toward <paramref name="up"/>.</summary>
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var u = up ?? new Vector3(0, 1, 0);
        if (target.LengthSquared() == 0) throw new ArgumentException("The target vector can't be zero.", nameof(target));
        Vector3 z = -target.Normalized();
        Vector3 x = u.Cross(z);
        if (x.LengthSquared() == 0) throw new ArgumentException("The target vector and up vector can't be parallel.", nameof(target));
        x = x.Normalized();
        Vector3 y = z.Cross(x);
        if (useModelFront) { x = -x; z = -z; }
        return new Basis(x, y, z);
    }

    public readonly bool IsEqualApprox(Basis b) => Row0.IsEqualApprox(b.Row0) && Row1.IsEqualApprox(b.Row1) && Row2.IsEqualApprox(b.Row2);

    public static Basis operator *(Basis a, Basis b)
    {
        var r = new Basis();
        Vector3 bx = b.X, by = b.Y, bz = b.Z;
        r.Row0 = new Vector3(a.Row0.Dot(bx), a.Row0.Dot(by), a.Row0.Dot(bz));
        r.Row1 = new Vector3(a.Row1.Dot(bx), a.Row1.Dot(by), a.Row1.Dot(bz));
        r.Row2 = new Vector3(a.Row2.Dot(bx), a.Row2.Dot(by), a.Row2.Dot(bz));
        return r;
    }

    public static Vector3 operator *(Basis b, Vector3 v) => new(b.Row0.Dot(v), b.Row1.Dot(v), b.Row2.Dot(v));

    public static bool operator ==(Basis a, Basis b) => a.Equals(b);
    public static bool operator !=(Basis a, Basis b) => !a.Equals(b);
    public readonly bool Equals(Basis other) => Row0 == other.Row0 && Row1 == other.Row1 && Row2 == other.Row2;
    public override readonly bool Equals(object? obj) => obj is Basis b && Equals(b);
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}
