// Stand-in for the Godot engine: Variant (the engine's tagged value), StringName and NodePath.
// A Variant holds the boxed C# value with its Godot type; numbers are kept as the engine keeps them
// (integers as long, floats as double), packed arrays as the C# arrays they came from.
using System.Globalization;

namespace Godot;

public partial struct Variant
{
    public enum Type : long
    {
        Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Transform2D, Vector4,
        Vector4I, Plane, Quaternion, Aabb, Basis, Transform3D, Projection, Color, StringName, NodePath, Rid, Object,
        Callable, Signal, Dictionary, Array, PackedByteArray, PackedInt32Array, PackedInt64Array, PackedFloat32Array,
        PackedFloat64Array, PackedStringArray, PackedVector2Array, PackedVector3Array, PackedColorArray,
        PackedVector4Array, Max,
    }

    readonly object? _obj;
    readonly Type _type;

    Variant(object? obj, Type type) { _obj = obj; _type = obj is null ? Type.Nil : type; }

    public readonly Type VariantType => _type;

    /// <summary>The held value as a C# object (null for Nil).</summary>
    public readonly object? Obj => _obj;

    /// <summary>Wraps any value the engine can hold.</summary>
    public static Variant From<T>(in T from) => Wrap(from);

    /// <summary>
    /// Only the C# types listed here are accepted and anything else throws. Enum values and the
    /// engine's Vector3I, Vector4I, Plane, Projection and Signal values therefore cannot be wrapped
    /// by this stub, whereas Godot's Variant.From holds all of them, with enums stored as integers.
    /// </summary>
    internal static Variant Wrap(object? o) => o switch
    {
        null => default,
        Variant v => v,
        bool b => b,
        int i => i,
        long l => l,
        uint u => (long)u,
        ulong ul => (long)ul,
        float f => f,
        double d => d,
        string s => s,
        Vector2 v2 => v2,
        Vector2I v2i => v2i,
        Rect2 r => r,
        Rect2I ri => ri,
        Vector3 v3 => v3,
        Transform2D t2 => t2,
        Vector4 v4 => v4,
        Quaternion q => q,
        Aabb a => a,
        Basis bs => bs,
        Transform3D t3 => t3,
        Color c => c,
        StringName sn => sn,
        NodePath np => np,
        Rid rid => rid,
        GodotObject go => go,
        Callable cb => cb,
        Collections.Dictionary dict => dict,
        Collections.Array arr => arr,
        byte[] pb => pb,
        int[] pi => pi,
        long[] pl => pl,
        float[] pf => pf,
        double[] pd => pd,
        string[] ps => ps,
        Vector2[] pv2 => pv2,
        Vector3[] pv3 => pv3,
        Color[] pc => pc,
        Vector4[] pv4 => pv4,
        _ => throw new ArgumentException($"Stand-in Variant cannot hold {o.GetType()}"),
    };

    public static implicit operator Variant(bool from) => new(from, Type.Bool);
    public static implicit operator Variant(int from) => new((long)from, Type.Int);
    public static implicit operator Variant(long from) => new(from, Type.Int);
    public static implicit operator Variant(float from) => new((double)from, Type.Float);
    public static implicit operator Variant(double from) => new(from, Type.Float);
    public static implicit operator Variant(string from) => new(from, Type.String);
    public static implicit operator Variant(Vector2 from) => new(from, Type.Vector2);
    public static implicit operator Variant(Vector2I from) => new(from, Type.Vector2I);
    public static implicit operator Variant(Rect2 from) => new(from, Type.Rect2);
    public static implicit operator Variant(Rect2I from) => new(from, Type.Rect2I);
    public static implicit operator Variant(Vector3 from) => new(from, Type.Vector3);
    public static implicit operator Variant(Transform2D from) => new(from, Type.Transform2D);
    public static implicit operator Variant(Vector4 from) => new(from, Type.Vector4);
    public static implicit operator Variant(Quaternion from) => new(from, Type.Quaternion);
    public static implicit operator Variant(Aabb from) => new(from, Type.Aabb);
    public static implicit operator Variant(Basis from) => new(from, Type.Basis);
    public static implicit operator Variant(Transform3D from) => new(from, Type.Transform3D);
    public static implicit operator Variant(Color from) => new(from, Type.Color);
    public static implicit operator Variant(StringName from) => new(from, Type.StringName);
    public static implicit operator Variant(NodePath from) => new(from, Type.NodePath);
    public static implicit operator Variant(Rid from) => new(from, Type.Rid);
    public static implicit operator Variant(GodotObject from) => new(from, Type.Object);
    public static implicit operator Variant(Callable from) => new(from, Type.Callable);
    public static implicit operator Variant(Collections.Dictionary from) => new(from, Type.Dictionary);
    public static implicit operator Variant(Collections.Array from) => new(from, Type.Array);
    public static implicit operator Variant(byte[] from) => new(from, Type.PackedByteArray);
    public static implicit operator Variant(int[] from) => new(from, Type.PackedInt32Array);
    public static implicit operator Variant(long[] from) => new(from, Type.PackedInt64Array);
    public static implicit operator Variant(float[] from) => new(from, Type.PackedFloat32Array);
    public static implicit operator Variant(double[] from) => new(from, Type.PackedFloat64Array);
    public static implicit operator Variant(string[] from) => new(from, Type.PackedStringArray);
    public static implicit operator Variant(Vector2[] from) => new(from, Type.PackedVector2Array);
    public static implicit operator Variant(Vector3[] from) => new(from, Type.PackedVector3Array);
    public static implicit operator Variant(Color[] from) => new(from, Type.PackedColorArray);
    public static implicit operator Variant(Vector4[] from) => new(from, Type.PackedVector4Array);

    public static explicit operator bool(Variant from) => from.AsBool();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();
    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator Vector2(Variant from) => from.AsVector2();
    public static explicit operator Vector3(Variant from) => from.AsVector3();
    public static explicit operator Color(Variant from) => from.AsColor();
    public static explicit operator GodotObject?(Variant from) => from.AsGodotObject();

    /// <summary>
    /// Any value not matched here counts as true, including an empty string or a zero vector.
    /// Godot's conversion treats an empty string and other zero-like values as false.
    /// </summary>
    public readonly bool AsBool() => _obj switch { bool b => b, long l => l != 0, double d => d != 0, null => false, _ => true };
    public readonly long AsInt64() => _obj switch { long l => l, double d => (long)d, bool b => b ? 1 : 0, string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0, _ => 0 };
    public readonly int AsInt32() => (int)AsInt64();
    public readonly double AsDouble() => _obj switch { double d => d, long l => l, bool b => b ? 1 : 0, string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0, _ => 0 };
    public readonly float AsSingle() => (float)AsDouble();
    public readonly Vector2 AsVector2() => _obj switch { Vector2 v => v, Vector2I v => v, _ => default };
    public readonly Vector2I AsVector2I() => _obj switch { Vector2I v => v, Vector2 v => (Vector2I)v, _ => default };
    public readonly Vector3 AsVector3() => _obj switch { Vector3 v => v, _ => default };
    public readonly Vector4 AsVector4() => _obj is Vector4 v ? v : default;
    public readonly Quaternion AsQuaternion() => _obj switch { Quaternion q => q, Basis b => b.GetQuaternion(), _ => default };
    public readonly Basis AsBasis() => _obj switch { Basis b => b, Quaternion q => new Basis(q), _ => default };
    public readonly Transform3D AsTransform3D() => _obj is Transform3D t ? t : default;
    public readonly Rect2 AsRect2() => _obj is Rect2 r ? r : default;
    public readonly Color AsColor() => _obj switch { Color c => c, string s when Color.HtmlIsValid(s) => Color.FromHtml(s), _ => default };
    public readonly GodotObject? AsGodotObject() => _obj as GodotObject;
    public readonly StringName AsStringName() => _obj as StringName ?? new StringName(AsString());
    public readonly NodePath AsNodePath() => _obj as NodePath ?? new NodePath(AsString());
    public readonly Callable AsCallable() => _obj is Callable c ? c : default;
    /// <summary>
    /// A Variant that does not hold this exact collection type gives a new empty one here. The
    /// packed-array getters below likewise give an empty array unless the held value is that exact
    /// C# array. Godot instead converts an Array holding suitable elements into the requested
    /// packed array.
    /// </summary>
    public readonly Collections.Array AsGodotArray() => _obj as Collections.Array ?? new Collections.Array();
    public readonly Collections.Dictionary AsGodotDictionary() => _obj as Collections.Dictionary ?? new Collections.Dictionary();
    public readonly byte[] AsByteArray() => _obj as byte[] ?? [];
    public readonly int[] AsInt32Array() => _obj as int[] ?? [];
    public readonly float[] AsFloat32Array() => _obj as float[] ?? [];
    public readonly string[] AsStringArray() => _obj as string[] ?? [];
    public readonly Vector2[] AsVector2Array() => _obj as Vector2[] ?? [];
    public readonly Vector3[] AsVector3Array() => _obj as Vector3[] ?? [];
    public readonly Color[] AsColorArray() => _obj as Color[] ?? [];

    /// <summary>The text form: strings as they are, numbers invariant, engine values in their Godot form.</summary>
    public readonly string AsString() => _obj switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        double d => d.ToString(CultureInfo.InvariantCulture),
        long l => l.ToString(CultureInfo.InvariantCulture),
        _ => _obj.ToString() ?? "",
    };

    /// <summary>Converts to the C# type <typeparamref name="T"/> (what typed callables receive).</summary>
    public readonly T As<T>() => (T)AsObject(typeof(T))!;

    internal readonly object? AsObject(System.Type t)
    {
        if (t == typeof(Variant)) return this;
        if (t == typeof(float)) return AsSingle();
        if (t == typeof(double)) return AsDouble();
        if (t == typeof(int)) return AsInt32();
        if (t == typeof(long)) return AsInt64();
        if (t == typeof(bool)) return AsBool();
        if (t == typeof(string)) return _obj is null ? null : AsString();
        if (t == typeof(StringName)) return AsStringName();
        if (t == typeof(NodePath)) return AsNodePath();
        if (t == typeof(Vector2)) return AsVector2();
        if (t == typeof(Vector3)) return AsVector3();
        if (t == typeof(Color)) return AsColor();
        if (t == typeof(Quaternion)) return AsQuaternion();
        if (_obj is null) return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (t.IsInstanceOfType(_obj)) return _obj;
        if (t.IsEnum) return Enum.ToObject(t, AsInt64());
        throw new InvalidCastException($"Stand-in Variant: cannot convert {_type} to {t}");
    }

    public override readonly string ToString() => AsString();
}

/// <summary>An interned engine name; converts to and from string.</summary>
public sealed class StringName : IEquatable<StringName>
{
    readonly string _s;

    public StringName() { _s = ""; }
    public StringName(string name) { _s = name ?? ""; }

    public bool IsEmpty => _s.Length == 0;

    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName from) => from?._s!;

    public static bool operator ==(StringName? left, StringName? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(StringName? left, StringName? right) => !(left == right);

    public bool Equals(StringName? other) => other is not null && other._s == _s;
    public override bool Equals(object? obj) => obj is StringName s && Equals(s);
    public override int GetHashCode() => _s.GetHashCode();
    public override string ToString() => _s;
}

/// <summary>A path to a node ("A/B/C", "../X", "/root/Main"), optionally with ":property:sub" names.</summary>
public sealed class NodePath : IEquatable<NodePath>
{
    readonly string _path;

    public NodePath() { _path = ""; }
    public NodePath(string path) { _path = path ?? ""; }

    public bool IsEmpty => _path.Length == 0;
    public bool IsAbsolute() => _path.StartsWith('/');

    string NamesPart => _path.Split(':')[0];
    string[] Names => NamesPart.Split('/', StringSplitOptions.RemoveEmptyEntries);
    string[] SubNames => _path.Split(':').Skip(1).ToArray();

    public int GetNameCount() => Names.Length;
    public string GetName(int idx) => Names[idx];
    public int GetSubNameCount() => SubNames.Length;
    public string GetSubName(int idx) => SubNames[idx];
    public string GetConcatenatedNames() => NamesPart;
    public string GetConcatenatedSubNames() => string.Join(':', SubNames);

    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from?._path!;

    public static bool operator ==(NodePath? left, NodePath? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(NodePath? left, NodePath? right) => !(left == right);

    public bool Equals(NodePath? other) => other is not null && other._path == _path;
    public override bool Equals(object? obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
    public override string ToString() => _path;
}
