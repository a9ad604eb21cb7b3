// Stand-in for the Godot engine: Callable (a C# delegate the engine can call, now or deferred) and the queue of
// deferred calls that the frame loop drains.
namespace Godot;

public readonly struct Callable
{
    readonly Func<Variant[], Variant>? _call;
    readonly Delegate? _delegate;

    Callable(Delegate d, Func<Variant[], Variant> call) { _delegate = d; _call = call; }

    /// <summary>The wrapped C# delegate (null for an empty Callable).</summary>
    public Delegate? Delegate => _delegate;

    public static Callable From(Action action) => new(action, _ => { action(); return default; });

    public static Callable From<T0>(Action<T0> action) =>
        new(action, a => { action(Arg<T0>(a, 0)); return default; });

    public static Callable From<TResult>(Func<TResult> func) => new(func, _ => Variant.From(func()));

    public static Callable From<T0, TResult>(Func<T0, TResult> func) => new(func, a => Variant.From(func(Arg<T0>(a, 0))));

    static T Arg<T>(Variant[] args, int i) => i < args.Length ? args[i].As<T>() : default!;

    /// <summary>Calls the delegate now with the given arguments.</summary>
    public Variant Call(params Variant[] args) => _call is null ? default : _call(args);

    /// <summary>Calls the delegate later in this frame, after the current callback (drained by the frame loop).</summary>
    public void CallDeferred(params Variant[] args)
    {
        var call = _call;
        if (call is not null) Deferred.Post(() => call(args));
    }
}

/// <summary>
/// Stand-in internals: the deferred-call queue. <see cref="Post"/> enqueues (any thread); the frame loop calls
/// <see cref="Flush"/>, which runs every queued call, including calls posted while flushing.
/// </summary>
internal static class Deferred
{
    static readonly Queue<Action> _queue = new();
    static readonly object _gate = new();

    public static void Post(Action a)
    {
        lock (_gate) _queue.Enqueue(a);
    }

    public static bool HasPending { get { lock (_gate) return _queue.Count > 0; } }

    public static void Flush()
    {
        while (true)
        {
            Action next;
            lock (_gate)
            {
                if (_queue.Count == 0) return;
                next = _queue.Dequeue();
            }
            try { next(); }
            catch (Exception e) { GD.PushError(e); }
        }
    }
}
