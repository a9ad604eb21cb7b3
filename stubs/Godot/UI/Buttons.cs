// Stand-in for the Godot engine: BaseButton and its buttons. A press (Godot.StandIn.Gui.Click, as a mouse
// click) toggles a toggle button (Toggled) and then raises Pressed, in Godot's order.
namespace Godot;

public partial class BaseButton : Control
{
    bool _pressed;

    public event Action? Pressed;
    public event Action<bool>? Toggled;

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (_pressed == value) return;
            _pressed = value;
            if (ToggleMode) Toggled?.Invoke(value);
        }
    }

    public void SetPressedNoSignal(bool pressed) => _pressed = pressed;

    /// <summary>
    /// Always false here, since there is no hit-testing; Godot reports true while the mouse is over
    /// the button.
    /// </summary>
    public bool IsHovered() => false;

    /// <summary>What a completed mouse click does.</summary>
    internal void Click()
    {
        if (Disabled) return;
        if (ToggleMode) { _pressed = !_pressed; Toggled?.Invoke(_pressed); }
        Pressed?.Invoke();
    }
}

public partial class Button : BaseButton
{
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public bool Flat { get; set; }
    public Texture2D? Icon { get; set; }
    public string Text { get; set; } = "";
}

public partial class CheckBox : Button
{
    public CheckBox() => ToggleMode = true;
}

public partial class CheckButton : Button
{
    public CheckButton() => ToggleMode = true;
}

public partial class OptionButton : Button
{
    readonly List<string> _items = new();
    int _selected = -1;

    public int Selected
    {
        get => _selected;
        set
        {
            _selected = value >= 0 && value < _items.Count ? value : -1;
            Text = _selected >= 0 ? _items[_selected] : "";
        }
    }

    /// <summary>
    /// The id is ignored and no per-item id is stored; Godot keeps it for each item.
    /// </summary>
    public void AddItem(string label, int id = -1)
    {
        _items.Add(label);
        if (_selected < 0) Selected = 0;
    }

    public void AddIconItem(Texture2D texture, string label, int id = -1) => AddItem(label, id);
}
