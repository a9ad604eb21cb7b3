// Stand-in for the Godot engine: Input (ParseInputEvent and dispatch), the InputEvent family, Key and
// MouseButton. Events are buffered and dispatched at the start of the next frame, as Godot's accumulated
// input is: first _Input, then _UnhandledInput, on nodes that override them, in reverse tree order
// (children before parents, last sibling first); Viewport.SetInputAsHandled stops the event. There is no
// GUI hit-testing (no layout): controls do not take mouse events. Actions come from project.godot's [input].
using System.Text.RegularExpressions;

namespace Godot;

public enum Key : long
{
    None = 0,
    Escape = 4194305,
    Tab = 4194306,
    Backspace = 4194308,
    Enter = 4194309,
    Home = 4194317,
    End = 4194318,
    Left = 4194319,
    Up = 4194320,
    Right = 4194321,
    Down = 4194322,
    F11 = 4194342,
    Space = 32,
}

public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5 }

public static partial class Input
{
    static readonly List<InputEvent> _buffer = new();
    internal static Vector2 MousePosition;
    internal static bool Handled;

    public static void ParseInputEvent(InputEvent @event)
    {
        if (@event is InputEventMouse m) MousePosition = m.Position;
        _buffer.Add(@event);
    }

    internal static void FlushBuffered(SceneTree tree)
    {
        while (_buffer.Count > 0)
        {
            var e = _buffer[0];
            _buffer.RemoveAt(0);
            Dispatch(tree, e);
        }
    }

    static void Dispatch(SceneTree tree, InputEvent e)
    {
        if (e is InputEventMouse m) MousePosition = m.Position;
        var all = new List<Node>();
        tree.Root.CollectTreeOrder(all);
        // An open exclusive window takes the input, as in Godot; otherwise the root window does.
        Viewport target = all.OfType<Window>().LastOrDefault(w => w != tree.Root && w.Visible && w.Exclusive && w.IsInsideTree()) ?? tree.Root;
        all.Reverse();
        Handled = false;
        foreach (var pass in new[] { nameof(Node._Input), nameof(Node._UnhandledInput) })
            foreach (var n in all)
            {
                if (Handled) return;
                if (!GodotObject.IsInstanceValid(n) || !n.IsInsideTree() || !StandIn.Overrides.Has(n.GetType(), pass)) continue;
                if (n.GetViewport() != target) continue;
                StandIn.Loop.Guard(() => { if (pass == nameof(Node._Input)) n._Input(e); else n._UnhandledInput(e); });
            }
    }
}

public partial class InputEvent : Resource
{
    internal virtual bool IsPressedNow => false;
    internal virtual bool IsEchoNow => false;

    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsPressedNow && (allowEcho || !IsEchoNow) && StandIn.InputMap.Matches(action.ToString(), this);
}

public partial class InputEventFromWindow : InputEvent
{
    public long WindowId { get; set; }
}

public partial class InputEventWithModifiers : InputEventFromWindow { }

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public bool Pressed { get; set; }
    internal override bool IsPressedNow => Pressed;
    internal override bool IsEchoNow => Echo;
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public Vector2 GlobalPosition { get; set; }
    public Vector2 Position { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool DoubleClick { get; set; }
    public bool Pressed { get; set; }
    internal override bool IsPressedNow => Pressed;
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public partial class InputEventScreenTouch : InputEventFromWindow
{
    public bool Pressed { get; set; }
    internal override bool IsPressedNow => Pressed;
}

public partial class InputEventJoypadButton : InputEvent
{
    public bool Pressed { get; set; }
    internal override bool IsPressedNow => Pressed;
}
