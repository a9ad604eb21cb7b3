// Stand-in for the Godot engine: the engine's main loop. NOT part of Godot's API: Godot.StandIn.Loop is the
// host hook that stubs/Run drives (Start once, then Frame per frame until QuitRequested). It installs a
// main-thread SynchronizationContext (so awaits continue on the frame loop), creates the SceneTree and its
// root window, and runs each frame in Godot's order.
using System.Collections.Concurrent;

namespace Godot.StandIn;

public static class Loop
{
    static MainThreadContext? _context;
    static readonly List<Tween> _tweens = new();
    static readonly List<Node> _freeQueue = new();
    static readonly List<Action> _afterFrame = new();

    /// <summary>The tree created by <see cref="Start"/>.</summary>
    public static SceneTree? Tree { get; private set; }

    /// <summary>Set by SceneTree.Quit.</summary>
    public static bool QuitRequested { get; internal set; }
    public static int ExitCode { get; internal set; }

    /// <summary>Creates the tree with its root window (size from project.godot, else 1280x720) and installs
    /// the main-thread SynchronizationContext on the calling thread, which must then call Frame.</summary>
    public static SceneTree Start()
    {
        _context = new MainThreadContext();
        SynchronizationContext.SetSynchronizationContext(_context);
        var w = ProjectSettings.GetSetting("display/window/size/viewport_width", 1280).AsInt32();
        var h = ProjectSettings.GetSetting("display/window/size/viewport_height", 720).AsInt32();
        Tree = new SceneTree(new Vector2I(w > 0 ? w : 1280, h > 0 ? h : 720));
        return Tree;
    }

    /// <summary>Runs one frame of <paramref name="delta"/> real seconds.</summary>
    public static void Frame(double delta)
    {
        var tree = Tree ?? throw new InvalidOperationException("Loop.Start first.");
        SynchronizationContext.SetSynchronizationContext(_context);
        var scaled = delta * Engine.TimeScale;

        _context!.RunPending();
        Input.FlushBuffered(tree);
        Guard(tree.EmitProcessFrame);

        var nodes = new List<Node>();
        tree.Root.CollectTreeOrder(nodes);
        foreach (var n in nodes)
        {
            if (!GodotObject.IsInstanceValid(n) || !n.IsInsideTree()) continue;
            if (n is Timer t) Guard(() => t.Tick(scaled));
            if (n.ProcessEnabled) Guard(() => n._Process(scaled));
        }
        Deferred.Flush();

        foreach (var timer in tree.Timers.ToArray())
        {
            var fired = false;
            Guard(() => fired = timer.Tick(scaled, delta));
            if (fired || timer.IsDisposed) tree.Timers.Remove(timer);
        }

        foreach (var tw in _tweens.ToArray())
        {
            var alive = true;
            Guard(() => alive = tw.Step(scaled));
            if (!alive) _tweens.Remove(tw);
        }
        Deferred.Flush();

        nodes.Clear();
        tree.Root.CollectTreeOrder(nodes);
        foreach (var n in nodes)
            if (n is CanvasItem { RedrawQueued: true } ci && GodotObject.IsInstanceValid(ci) && ci.IsVisibleInTree())
            {
                ci.RedrawQueued = false;
                if (Overrides.Has(ci.GetType(), nameof(CanvasItem._Draw))) Guard(ci._Draw);
            }

        while (_freeQueue.Count > 0)
        {
            var batch = _freeQueue.ToArray();
            _freeQueue.Clear();
            foreach (var n in batch) Guard(n.FreeNow);
        }

        var after = _afterFrame.ToArray();
        _afterFrame.Clear();
        foreach (var a in after) Guard(a);

        Engine.ProcessFrames++;
    }

    internal static void AddTween(Tween t) => _tweens.Add(t);
    internal static void QueueFree(Node n) => _freeQueue.Add(n);
    internal static void AfterFrame(Action a) => _afterFrame.Add(a);

    /// <summary>Runs an engine callback; an exception is reported and the frame goes on, as in Godot.</summary>
    internal static void Guard(Action a)
    {
        try { a(); }
        catch (Exception e) { GD.PushError(e.ToString()); }
    }

    sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback cb, object? state)> _queue = new();
        readonly int _thread = System.Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (System.Environment.CurrentManagedThreadId == _thread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Exception? error = null;
            _queue.Enqueue((_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null));
            done.Wait();
            if (error is not null) throw error;
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs what was posted before this call; later posts wait for the next frame.</summary>
        internal void RunPending()
        {
            for (var n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
                Guard(() => item.cb(item.state));
        }
    }
}
