// Stand-in for the Godot engine: MainLoop, SceneTree (root window, one-shot timers, ProcessFrame, Quit)
// SceneTreeTimer and the Timer node. Timers count down with the frame time scaled by Engine.TimeScale,
// unless created with ignoreTimeScale. Nothing pauses in this stand-in, so processAlways changes nothing.
namespace Godot;

public partial class MainLoop : GodotObject
{
    public const long NotificationApplicationFocusIn = 2016;
    public const long NotificationApplicationFocusOut = 2017;
}

public partial class SceneTree : MainLoop
{
    internal readonly List<SceneTreeTimer> Timers = new();

    public event Action? ProcessFrame;

    public Window Root { get; }

    internal SceneTree(Vector2I rootSize)
    {
        Root = new Window { Name = "root", Size = rootSize };
        Root.EnterAsRoot(this);
    }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        // processInPhysics is ignored as well: the timer counts down with the frame delta, where
        // Godot would count it down in physics frames.
        var t = new SceneTreeTimer(timeSec, ignoreTimeScale);
        Timers.Add(t);
        return t;
    }

    public Tween CreateTween() => new(null);

    public void Quit(int exitCode = 0)
    {
        StandIn.Loop.QuitRequested = true;
        StandIn.Loop.ExitCode = exitCode;
    }

    internal void EmitProcessFrame() => ProcessFrame?.Invoke();
}

public partial class SceneTreeTimer : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    readonly bool _ignoreTimeScale;

    public event Action? Timeout;

    double TimeLeft;

    internal SceneTreeTimer(double time, bool ignoreTimeScale)
    {
        TimeLeft = time;
        _ignoreTimeScale = ignoreTimeScale;
    }

    /// <summary>Counts down; true once it has fired.</summary>
    internal bool Tick(double scaledDelta, double realDelta)
    {
        TimeLeft -= _ignoreTimeScale ? realDelta : scaledDelta;
        if (TimeLeft > 0) return false;
        TimeLeft = 0;
        Timeout?.Invoke();
        return true;
    }

    internal override bool ConnectOnce(string signal, Action onEmit)
    {
        if (signal != "timeout") return false;
        void Once() { Timeout -= Once; onEmit(); }
        Timeout += Once;
        return true;
    }
}

public partial class Timer : Node
{
    double _left;
    bool _running;

    public event Action? Timeout;

    public bool Autostart { get; set; }
    public double WaitTime { get; set; } = 1.0;

    /// <summary>
    /// Start is private here, unlike Godot's public Start, so only Autostart starts this timer.
    /// With no OneShot, it always repeats.
    /// </summary>
    void Start()
    {
        _left = WaitTime;
        _running = true;
    }

    internal override void OnEnteredTree()
    {
        if (Autostart && !_running) Start();
    }

    internal void Tick(double delta)
    {
        if (!_running) return;
        _left -= delta;
        if (_left > 0) return;
        _left += WaitTime;
        Timeout?.Invoke();
    }

    internal override bool ConnectOnce(string signal, Action onEmit)
    {
        if (signal != "timeout") return false;
        void Once() { Timeout -= Once; onEmit(); }
        Timeout += Once;
        return true;
    }
}
