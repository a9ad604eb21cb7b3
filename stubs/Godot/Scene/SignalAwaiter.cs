// Stand-in for the Godot engine: SignalAwaiter (what ToSignal returns) and IAwaiter. The continuation runs
// on the frame loop when the signal is emitted, as in Godot.
using System.Runtime.CompilerServices;

namespace Godot;

public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

public interface IAwaitable<out TResult>
{
    IAwaiter<TResult> GetAwaiter();
}

public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
{
    bool _completed;
    Action? _continuation;

    internal SignalAwaiter() { }

    public bool IsCompleted => _completed;
    public Variant[] GetResult() => System.Array.Empty<Variant>();
    public IAwaiter<Variant[]> GetAwaiter() => this;

    public void OnCompleted(Action continuation)
    {
        if (_completed) continuation();
        else _continuation += continuation;
    }

    internal void Complete()
    {
        if (_completed) return;
        _completed = true;
        var c = _continuation;
        _continuation = null;
        c?.Invoke();
    }
}
