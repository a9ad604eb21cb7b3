// Stand-in for the Godot engine: Tween and its tweeners, advancing with frame time (scaled by
// Engine.TimeScale). Property paths are Godot's snake_case names ("modulate:a", "position:y",
// "light_energy"), mapped to the C# property ("Modulate") and a sub-component after ':' (field A).
// Steps run in order; tweeners in one step run together (Parallel/SetParallel/Chain as Godot).
namespace Godot;

public partial class Tween : RefCounted
{
    /// <summary>
    /// Only six of Godot's transition types exist, with Godot's numeric values. Any other value
    /// given to Ease falls back to linear.
    /// </summary>
    public enum TransitionType : long { Linear = 0, Sine = 1, Quad = 4, Cubic = 7, Bounce = 9, Back = 10 }
    public enum EaseType : long { In = 0, Out = 1, InOut = 2, OutIn = 3 }

    readonly Node? _bound;
    readonly List<List<Tweener>> _steps = new();
    int _currentStep = -1;      // while building: the step new tweeners go to
    bool _defaultParallel, _parallelNext;
    int _loops = 1, _loopsDone;
    bool _started, _running = true, _dead;
    int _runStep;

    /// <summary>
    /// Only finished exists; Godot's step_finished and loop_finished signals are not raised.
    /// </summary>
    public event Action? Finished;

    internal Tween(Node? bound)
    {
        _bound = bound;
        StandIn.Loop.AddTween(this);
    }

    public Tween SetParallel(bool parallel = true) { _defaultParallel = _parallelNext = parallel; return this; }
    public Tween Parallel() { _parallelNext = true; return this; }
    public Tween Chain() { _parallelNext = false; return this; }
    public Tween SetLoops(int loops = 0) { _loops = loops; return this; }
    public void Kill() { _running = false; _dead = true; }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property.ToString(), StandIn.Invoker.ValueOf(finalVal), duration));

    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
        Append(new MethodTweener(method, StandIn.Invoker.ValueOf(from), StandIn.Invoker.ValueOf(to), duration));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

    T Append<T>(T t) where T : Tweener
    {
        if (_parallelNext) _currentStep = Math.Max(_currentStep, 0);
        else _currentStep++;
        _parallelNext = _defaultParallel;
        while (_steps.Count <= _currentStep) _steps.Add(new());
        _steps[_currentStep].Add(t);
        return t;
    }

    /// <summary>Advances by one frame; false once the tween is over (finished or killed).</summary>
    internal bool Step(double delta)
    {
        if (_dead) return false;
        if (_bound is not null)
        {
            if (!IsInstanceValid(_bound)) { _dead = true; return false; }
            if (!_bound.IsInsideTree()) return true;
        }
        if (!_running) return true;
        if (!_started)
        {
            if (_steps.Count == 0) { GD.PushError("Tween without commands, aborting."); _dead = true; return false; }
            _started = true;
            _runStep = 0;
            StartStep();
        }
        var rem = delta;
        var guard = 0;
        while (_running && !_dead)
        {
            var active = false;
            var left = rem;
            foreach (var t in _steps[_runStep].ToArray())
            {
                var d = rem;
                var a = t.Step(ref d);
                active |= a;
                left = active ? 0 : Math.Min(left, d);
            }
            if (_dead) return false;
            if (active) break;
            rem = left;
            _runStep++;
            if (_runStep == _steps.Count)
            {
                _loopsDone++;
                if (_loops > 0 && _loopsDone >= _loops)
                {
                    _running = false; _dead = true;
                    Finished?.Invoke();
                    return false;
                }
                _runStep = 0;
                // Godot reports an infinite loop of zero length as an error and stops the tween.
                // Here the loop only yields after 1000 passes and resumes on the next frame.
                if (++guard > 1000) break;   // an infinite loop of zero length waits for the next frame
            }
            StartStep();
            if (rem <= 0 && _steps[_runStep].Any(t => t.Duration > 0)) break;
        }
        return !_dead;
    }

    void StartStep()
    {
        foreach (var t in _steps[_runStep]) t.Start();
    }

    /// <summary>Godot's transition and easing curves, for t in [0,1].</summary>
    internal static double Ease(double t, TransitionType trans, EaseType ease)
    {
        double In(double x) => trans switch
        {
            TransitionType.Sine => 1 - Math.Cos(x * Math.PI / 2),
            TransitionType.Quad => x * x,
            TransitionType.Cubic => x * x * x,
            TransitionType.Back => x * x * (2.70158 * x - 1.70158),
            TransitionType.Bounce => 1 - BounceOut(1 - x),
            _ => x,
        };
        double Out(double x) => 1 - In(1 - x);
        return ease switch
        {
            EaseType.In => In(t),
            EaseType.Out => Out(t),
            EaseType.InOut => t < 0.5 ? In(2 * t) / 2 : 0.5 + Out(2 * t - 1) / 2,
            _ => t < 0.5 ? Out(2 * t) / 2 : 0.5 + In(2 * t - 1) / 2,
        };
    }

    static double BounceOut(double t)
    {
        if (t < 1 / 2.75) return 7.5625 * t * t;
        if (t < 2 / 2.75) { t -= 1.5 / 2.75; return 7.5625 * t * t + 0.75; }
        if (t < 2.5 / 2.75) { t -= 2.25 / 2.75; return 7.5625 * t * t + 0.9375; }
        t -= 2.625 / 2.75;
        return 7.5625 * t * t + 0.984375;
    }
}

public abstract partial class Tweener : RefCounted
{
    internal double Duration;
    internal double Delay;
    internal double Elapsed;

    internal virtual void Start() => Elapsed = 0;

    /// <summary>Advances; true while still running. On finishing, <paramref name="delta"/> keeps the unused time.</summary>
    internal bool Step(ref double delta)
    {
        var before = Elapsed;
        Elapsed += delta;
        if (before < Delay && Elapsed >= Delay) Begin();
        if (Elapsed < Delay) { delta = 0; return true; }
        var t = Duration <= 0 ? 1 : Math.Min(1, (Elapsed - Delay) / Duration);
        Apply(t);
        if (Elapsed - Delay >= Duration)
        {
            delta = Elapsed - Delay - Duration;
            Finish();
            return false;
        }
        delta = 0;
        return true;
    }

    internal virtual void Begin() { }
    internal abstract void Apply(double t);
    internal virtual void Finish() { }
}

public partial class PropertyTweener : Tweener
{
    readonly GodotObject _target;
    readonly string _path;
    readonly object? _final;
    object? _from, _to;
    bool _relative;
    Tween.TransitionType _trans;
    Tween.EaseType _ease = Tween.EaseType.InOut;

    internal PropertyTweener(GodotObject target, string path, object? final, double duration)
    {
        _target = target; _path = path; _final = final; Duration = duration;
    }

    public PropertyTweener AsRelative() { _relative = true; return this; }
    public PropertyTweener SetDelay(double delay) { Delay = delay; return this; }
    public PropertyTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }
    public PropertyTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }

    internal override void Start()
    {
        base.Start();
        if (Delay <= 0) Begin();
    }

    internal override void Begin()
    {
        if (!IsInstanceValid(_target)) return;
        _from = StandIn.PropertyPath.Get(_target, _path);
        var fin = StandIn.Values.ConvertLike(_final, _from);
        _to = _relative ? StandIn.Values.Add(_from, fin) : fin;
    }

    internal override void Apply(double t)
    {
        if (!IsInstanceValid(_target) || _from is null) return;
        StandIn.PropertyPath.Set(_target, _path, StandIn.Values.Lerp(_from, _to, Tween.Ease(t, _trans, _ease)));
    }
}

public partial class MethodTweener : Tweener
{
    readonly Callable _method;
    readonly object? _from, _to;
    Tween.TransitionType _trans;
    Tween.EaseType _ease = Tween.EaseType.InOut;

    internal MethodTweener(Callable method, object? from, object? to, double duration)
    {
        _method = method; _from = from; _to = StandIn.Values.ConvertLike(to, from); Duration = duration;
    }

    public MethodTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }
    public MethodTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }

    internal override void Apply(double t) =>
        StandIn.Invoker.CallCallable(_method, StandIn.Values.Lerp(_from, _to, Tween.Ease(t, _trans, _ease)));
}

public partial class CallbackTweener : Tweener
{
    readonly Callable _callback;
    internal CallbackTweener(Callable callback) => _callback = callback;
    internal override void Apply(double t) { }
    internal override void Finish() => StandIn.Invoker.CallCallable(_callback);
}

public partial class IntervalTweener : Tweener
{
    internal IntervalTweener(double time) => Duration = time;
    internal override void Apply(double t) { }
}
