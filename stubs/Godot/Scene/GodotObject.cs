// Stand-in for the Godot engine: GodotObject (base of every engine object), RefCounted, Resource and Rid.
// Metadata, deferred calls by method name, ToSignal awaits and instance validity work for real.
using System.Reflection;

namespace Godot;

public partial class GodotObject : IDisposable
{
    /// <summary>Names of methods (Godot's source generator extends these per class).</summary>
    public class MethodName { }
    /// <summary>Names of signals (Godot's source generator extends these per class).</summary>
    public class SignalName { }

    bool _disposed;
    Dictionary<string, Variant>? _meta;

    internal bool IsDisposed => _disposed;

    public static bool IsInstanceValid(GodotObject? instance) => instance is not null && !instance._disposed;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) => _disposed = true;

    public virtual void _Notification(int what) { }

    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name.ToString()] = value;

    public Variant GetMeta(StringName name, Variant @default = default) =>
        _meta is not null && _meta.TryGetValue(name.ToString(), out var v) ? v : @default;

    /// <summary>Calls the method at the end of the current frame's work (engine or C# method name).</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        var name = method.ToString();
        Deferred.Post(() =>
        {
            if (!IsInstanceValid(this)) return;
            StandIn.Invoker.Call(this, name, args);
        });
        return default;
    }

    /// <summary>Awaits the next emission of <paramref name="signal"/> on <paramref name="source"/>.</summary>
    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        var name = signal.ToString();
        if (name == "frame_post_draw") StandIn.Loop.AfterFrame(awaiter.Complete);
        else if (!source.ConnectOnce(name, awaiter.Complete))
            StandIn.Invoker.ConnectEventOnce(source, name, awaiter.Complete);
        return awaiter;
    }

    /// <summary>Stand-in hook: types that raise a signal themselves connect a one-shot waiter here.</summary>
    internal virtual bool ConnectOnce(string signal, Action onEmit) => false;
}

public partial class RefCounted : GodotObject
{
    public new class MethodName : GodotObject.MethodName { }
    public new class SignalName : GodotObject.SignalName { }
}

public readonly struct Rid
{
    readonly ulong _id;
    internal Rid(ulong id) => _id = id;
    public ulong Id => _id;
    public bool IsValid => _id != 0;
}

public partial class Resource : RefCounted
{
    static long _nextRid;
    ulong _rid;

    public Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy._rid = 0;
        return copy;
    }

    public Rid GetRid()
    {
        if (_rid == 0) _rid = (ulong)Interlocked.Increment(ref _nextRid);
        return new Rid(_rid);
    }
}
