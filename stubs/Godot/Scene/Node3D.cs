// Stand-in for the Godot engine: Node3D (3D transform node) and VisualInstance3D. Local and global
// transforms, Euler rotation (YXZ as Godot), scale, quaternion, LookAt and Rotate are computed for real.
namespace Godot;

public partial class Node3D : Node
{
    Vector3 _position;
    Vector3 _rotation;           // Euler, YXZ order, radians
    Vector3 _scale = new(1, 1, 1);
    bool _visible = true;

    public Vector3 Position { get => _position; set => _position = value; }
    public Vector3 Rotation { get => _rotation; set => _rotation = value; }
    public Vector3 Scale { get => _scale; set => _scale = value; }
    /// <summary>
    /// Visible is only stored here; unlike Godot, setting it emits no visibility_changed signal.
    /// </summary>
    public bool Visible { get => _visible; set => _visible = value; }

    public Vector3 RotationDegrees
    {
        get => _rotation * (180f / MathF.PI);
        set => _rotation = value * (MathF.PI / 180f);
    }

    public Basis Basis
    {
        get => LocalM3().ToBasis();
        set => SetLocalBasis(M3.From(value));
    }

    public Quaternion Quaternion
    {
        get => M3.Euler(_rotation).ToQuaternion();
        set => _rotation = M3.FromQuaternion(value).ToEuler();
    }

    public Transform3D Transform
    {
        get => new(Basis, _position);
        set { Basis = value.Basis; _position = value.Origin; }
    }

    public Transform3D GlobalTransform
    {
        get { var (m, o) = GlobalM(); return new Transform3D(m.ToBasis(), o); }
        set => SetGlobal(M3.From(value.Basis), value.Origin);
    }

    public Vector3 GlobalPosition
    {
        get => GlobalM().o;
        set
        {
            if (GetParentOrNull3D() is { } p)
            {
                var (pm, po) = p.GlobalM();
                _position = pm.Inverse().Mul(value - po);
            }
            else _position = value;
        }
    }

    /// <summary>
    /// Godot's Rotate expects a normalized axis, while here M3.Axis normalizes whatever axis it is
    /// given. The rotation is applied on the left of the local basis, as in Godot.
    /// </summary>
    public void Rotate(Vector3 axis, float angle) => SetLocalBasis(M3.Axis(axis, angle).Mul(LocalM3()));
    public void RotateY(float angle) => Rotate(new Vector3(0, 1, 0), angle);

    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false) =>
        LookAtFromPosition(GlobalM().o, target, up, useModelFront);

    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var u = up ?? new Vector3(0, 1, 0);
        var z = -(target - position).Normalized();
        if (useModelFront) z = -z;
        var x = u.Cross(z);
        if (x.LengthSquared() < 1e-12f) { GD.PushError("Node3D.LookAt: target and up vectors are colinear."); return; }
        x = x.Normalized();
        var y = z.Cross(x);
        var keepScale = _scale;
        SetGlobal(new M3(x, y, z), position);
        _scale = keepScale;
    }

    Node3D? GetParentOrNull3D() => ParentOrNull as Node3D;

    internal M3 LocalM3() => M3.Euler(_rotation).Mul(M3.Diag(_scale));

    internal (M3 m, Vector3 o) GlobalM()
    {
        var lm = LocalM3();
        if (GetParentOrNull3D() is not { } p) return (lm, _position);
        var (pm, po) = p.GlobalM();
        return (pm.Mul(lm), pm.Mul(_position) + po);
    }

    void SetGlobal(M3 m, Vector3 origin)
    {
        if (GetParentOrNull3D() is { } p)
        {
            var (pm, po) = p.GlobalM();
            var inv = pm.Inverse();
            SetLocalBasis(inv.Mul(m));
            _position = inv.Mul(origin - po);
        }
        else { SetLocalBasis(m); _position = origin; }
    }

    /// <summary>
    /// Godot keeps an assigned basis as given, shear included. Here the basis is split into an
    /// orthonormalized Euler rotation and a per-axis scale, so any shear is dropped and Basis later
    /// reads back as Ry*Rx*Rz times Diag(scale).
    /// </summary>
    void SetLocalBasis(M3 m)
    {
        var (rot, scale) = m.Decompose();
        _rotation = rot.ToEuler();
        _scale = scale;
    }
}

public partial class VisualInstance3D : Node3D
{
    public uint Layers { get; set; } = 1;
}

/// <summary>Stand-in helper: a 3x3 matrix by columns, for Node3D and Camera3D math.</summary>
internal readonly struct M3
{
    public readonly Vector3 C0, C1, C2;
    public M3(Vector3 c0, Vector3 c1, Vector3 c2) { C0 = c0; C1 = c1; C2 = c2; }

    public static M3 Identity => new(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));
    public static M3 Diag(Vector3 s) => new(new(s.X, 0, 0), new(0, s.Y, 0), new(0, 0, s.Z));

    public static M3 From(Basis b) => new(b * new Vector3(1, 0, 0), b * new Vector3(0, 1, 0), b * new Vector3(0, 0, 1));
    public Basis ToBasis() => new(C0, C1, C2);

    public Vector3 Mul(Vector3 v) => C0 * v.X + C1 * v.Y + C2 * v.Z;
    public M3 Mul(M3 o) => new(Mul(o.C0), Mul(o.C1), Mul(o.C2));

    float R(int r, int c) { var col = c == 0 ? C0 : c == 1 ? C1 : C2; return r == 0 ? col.X : r == 1 ? col.Y : col.Z; }

    public float Det() => C0.Dot(C1.Cross(C2));

    public M3 Inverse()
    {
        var d = Det();
        if (MathF.Abs(d) < 1e-20f) return Identity;
        // rows of the inverse are the cross products of the columns
        var r0 = C1.Cross(C2) / d; var r1 = C2.Cross(C0) / d; var r2 = C0.Cross(C1) / d;
        return new(new(r0.X, r1.X, r2.X), new(r0.Y, r1.Y, r2.Y), new(r0.Z, r1.Z, r2.Z));
    }

    public static M3 Axis(Vector3 axis, float angle)
    {
        var a = axis.Normalized();
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1 - c;
        return new(
            new(t * a.X * a.X + c, t * a.X * a.Y + s * a.Z, t * a.X * a.Z - s * a.Y),
            new(t * a.X * a.Y - s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z + s * a.X),
            new(t * a.X * a.Z + s * a.Y, t * a.Y * a.Z - s * a.X, t * a.Z * a.Z + c));
    }

    /// <summary>Rotation for Euler angles in Godot's default YXZ order: Ry * Rx * Rz.</summary>
    public static M3 Euler(Vector3 e)
    {
        float cx = MathF.Cos(e.X), sx = MathF.Sin(e.X), cy = MathF.Cos(e.Y), sy = MathF.Sin(e.Y), cz = MathF.Cos(e.Z), sz = MathF.Sin(e.Z);
        var rx = new M3(new(1, 0, 0), new(0, cx, sx), new(0, -sx, cx));
        var ry = new M3(new(cy, 0, -sy), new(0, 1, 0), new(sy, 0, cy));
        var rz = new M3(new(cz, sz, 0), new(-sz, cz, 0), new(0, 0, 1));
        return ry.Mul(rx).Mul(rz);
    }

    public Vector3 ToEuler()
    {
        var m12 = R(1, 2);
        if (m12 < 1 - 1e-6f && m12 > -1 + 1e-6f)
            return new(MathF.Asin(-m12), MathF.Atan2(R(0, 2), R(2, 2)), MathF.Atan2(R(1, 0), R(1, 1)));
        return new(m12 < 0 ? MathF.PI / 2 : -MathF.PI / 2, MathF.Atan2(-R(2, 0), R(0, 0)), 0);
    }

    /// <summary>Splits into a pure rotation and a scale (negative determinant goes into the scale).</summary>
    public (M3 rot, Vector3 scale) Decompose()
    {
        var s = new Vector3(C0.Length(), C1.Length(), C2.Length());
        if (Det() < 0) s = -s;
        var rot = new M3(s.X != 0 ? C0 / s.X : new(1, 0, 0), s.Y != 0 ? C1 / s.Y : new(0, 1, 0), s.Z != 0 ? C2 / s.Z : new(0, 0, 1));
        return (rot.Orthonormalized(), s);
    }

    M3 Orthonormalized()
    {
        var x = C0.Normalized();
        var y = (C1 - x * x.Dot(C1)).Normalized();
        var z = (C2 - x * x.Dot(C2) - y * y.Dot(C2)).Normalized();
        return new(x, y, z);
    }

    public static M3 FromQuaternion(Quaternion q)
    {
        var n = MathF.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
        if (n < 1e-12f) return Identity;
        float x = q.X / n, y = q.Y / n, z = q.Z / n, w = q.W / n;
        return new(
            new(1 - 2 * (y * y + z * z), 2 * (x * y + z * w), 2 * (x * z - y * w)),
            new(2 * (x * y - z * w), 1 - 2 * (x * x + z * z), 2 * (y * z + x * w)),
            new(2 * (x * z + y * w), 2 * (y * z - x * w), 1 - 2 * (x * x + y * y)));
    }

    public Quaternion ToQuaternion()
    {
        float m00 = R(0, 0), m11 = R(1, 1), m22 = R(2, 2), tr = m00 + m11 + m22;
        float x, y, z, w;
        if (tr > 0)
        {
            var s = MathF.Sqrt(tr + 1) * 2;
            w = 0.25f * s; x = (R(2, 1) - R(1, 2)) / s; y = (R(0, 2) - R(2, 0)) / s; z = (R(1, 0) - R(0, 1)) / s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            var s = MathF.Sqrt(1 + m00 - m11 - m22) * 2;
            w = (R(2, 1) - R(1, 2)) / s; x = 0.25f * s; y = (R(0, 1) + R(1, 0)) / s; z = (R(0, 2) + R(2, 0)) / s;
        }
        else if (m11 > m22)
        {
            var s = MathF.Sqrt(1 + m11 - m00 - m22) * 2;
            w = (R(0, 2) - R(2, 0)) / s; x = (R(0, 1) + R(1, 0)) / s; y = 0.25f * s; z = (R(1, 2) + R(2, 1)) / s;
        }
        else
        {
            var s = MathF.Sqrt(1 + m22 - m00 - m11) * 2;
            w = (R(1, 0) - R(0, 1)) / s; x = (R(0, 2) + R(2, 0)) / s; y = (R(1, 2) + R(2, 1)) / s; z = 0.25f * s;
        }
        return new Quaternion(x, y, z, w);
    }
}
