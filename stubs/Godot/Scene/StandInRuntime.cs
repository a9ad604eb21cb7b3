// Stand-in for the Godot engine: internals of the stand-in (not Godot API): calls by method name, one-shot
// signal connections, property paths for tweens, value interpolation, and which virtuals a class overrides.
using System.Collections.Concurrent;
using System.Reflection;

namespace Godot.StandIn;

internal static class Invoker
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

    /// <summary>snake_case engine name → PascalCase C# name ("grab_focus" → "GrabFocus"); C# names stay.</summary>
    internal static string Pascal(string name) =>
        name.Contains('_') || (name.Length > 0 && char.IsLower(name[0]))
            ? string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + p[1..]))
            : name;

    internal static void Call(object target, string method, Variant[] args)
    {
        var name = Pascal(method);
        var m = target.GetType().GetMethods(Any)
            .Where(x => (x.Name == name || x.Name == method) && x.GetParameters().Length >= args.Length
                        && x.GetParameters().Skip(args.Length).All(p => p.HasDefaultValue))
            .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
        if (m is null) { GD.PushError($"Method not found: {target.GetType().Name}.{method}"); return; }
        var ps = m.GetParameters();
        var values = new object?[ps.Length];
        for (var i = 0; i < ps.Length; i++)
            values[i] = i < args.Length ? args[i].AsObject(ps[i].ParameterType) : ps[i].DefaultValue;
        try { m.Invoke(target, values); }
        catch (TargetInvocationException e) { throw e.InnerException ?? e; }
    }

    internal static void CallCallable(Callable c, object? arg) => c.Call(Variant.From(arg));
    internal static void CallCallable(Callable c) => c.Call();

    internal static object? ValueOf(Variant v) => v.Obj;

    /// <summary>Connects a one-shot parameterless handler to the C# event named after the signal.</summary>
    internal static void ConnectEventOnce(GodotObject source, string signal, Action onEmit)
    {
        var ev = source.GetType().GetEvent(Pascal(signal), Any);
        // Only events of type Action match, so signals that carry arguments can't be connected
        // this way, unlike Godot's one-shot Connect.
        if (ev?.EventHandlerType != typeof(Action)) { GD.PushError($"Signal not found: {source.GetType().Name}.{signal}"); return; }
        Action? once = null;
        once = () => { ev.RemoveEventHandler(source, once); onEmit(); };
        ev.AddEventHandler(source, once);
    }
}

/// <summary>Reads and writes a Godot property path ("modulate:a") on an object through its C# property.</summary>
internal static class PropertyPath
{
    static (PropertyInfo prop, string? sub) Find(object target, string path)
    {
        var parts = path.Split(':', 2);
        // An unknown property throws here, when the tweener begins. Godot's TweenProperty instead
        // reports an error when it is called and returns null.
        var prop = target.GetType().GetProperty(Invoker.Pascal(parts[0]), BindingFlags.Instance | BindingFlags.Public)
                   ?? throw new InvalidOperationException($"Tween: no property '{parts[0]}' on {target.GetType().Name}.");
        return (prop, parts.Length > 1 ? parts[1] : null);
    }

    static MemberInfo Member(Type t, string sub)
    {
        var n = sub.ToUpperInvariant();
        return (MemberInfo?)t.GetField(n) ?? t.GetProperty(n) ?? throw new InvalidOperationException($"Tween: no component '{sub}' on {t.Name}.");
    }

    internal static object? Get(object target, string path)
    {
        var (prop, sub) = Find(target, path);
        var v = prop.GetValue(target);
        if (sub is null || v is null) return v;
        return Member(v.GetType(), sub) switch { FieldInfo f => f.GetValue(v), PropertyInfo p => p.GetValue(v), _ => null };
    }

    internal static void Set(object target, string path, object? value)
    {
        var (prop, sub) = Find(target, path);
        if (sub is null) { prop.SetValue(target, Values.To(value, prop.PropertyType)); return; }
        var boxed = prop.GetValue(target)!;
        switch (Member(boxed.GetType(), sub))
        {
            case FieldInfo f: f.SetValue(boxed, Values.To(value, f.FieldType)); break;
            case PropertyInfo p: p.SetValue(boxed, Values.To(value, p.PropertyType)); break;
        }
        prop.SetValue(target, boxed);
    }
}

/// <summary>Arithmetic on tweened values: numbers, vectors, colors.</summary>
internal static class Values
{
    internal static object? To(object? v, Type t)
    {
        if (v is null || t.IsInstanceOfType(v)) return v;
        if (v is IConvertible && (t == typeof(float) || t == typeof(double) || t == typeof(int) || t == typeof(long)))
            return Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture);
        return v;
    }

    internal static object? ConvertLike(object? v, object? like) => like is null ? v : To(v, like.GetType());

    /// <summary>
    /// For types not matched here, a relative tween's end value is just the final value, not start
    /// plus final.
    /// </summary>
    internal static object? Add(object? a, object? b) => (a, b) switch
    {
        (float x, float y) => x + y,
        (double x, double y) => x + y,
        (int x, int y) => x + y,
        (long x, long y) => x + y,
        (Vector2 x, Vector2 y) => x + y,
        (Vector3 x, Vector3 y) => x + y,
        (Color x, Color y) => new Color(x.R + y.R, x.G + y.G, x.B + y.B, x.A + y.A),
        _ => b,
    };

    /// <summary>
    /// Types not listed here, such as Quaternion or Vector4, which Godot interpolates, don't
    /// interpolate. They hold the start value and jump to the end value at t = 1.
    /// </summary>
    internal static object? Lerp(object? a, object? b, double t) => (a, b) switch
    {
        (float x, float y) => (float)(x + (y - x) * t),
        (double x, double y) => x + (y - x) * t,
        (int x, int y) => (int)Math.Round(x + (y - x) * t),
        (long x, long y) => (long)Math.Round(x + (y - x) * t),
        (Vector2 x, Vector2 y) => x + (y - x) * (float)t,
        (Vector3 x, Vector3 y) => x + (y - x) * (float)t,
        (Color x, Color y) => new Color(
            (float)(x.R + (y.R - x.R) * t), (float)(x.G + (y.G - x.G) * t),
            (float)(x.B + (y.B - x.B) * t), (float)(x.A + (y.A - x.A) * t)),
        _ => t >= 1 ? b : a,
    };
}

/// <summary>Whether a game class overrides a Node virtual (Godot only calls overridden ones).</summary>
internal static class Overrides
{
    static readonly ConcurrentDictionary<(Type, string), bool> Cache = new();

    internal static bool Has(Type t, string method) => Cache.GetOrAdd((t, method), k =>
    {
        var m = k.Item1.GetMethod(k.Item2, BindingFlags.Instance | BindingFlags.Public);
        return m is not null && m.DeclaringType!.Assembly != typeof(Node).Assembly;
    });
}
