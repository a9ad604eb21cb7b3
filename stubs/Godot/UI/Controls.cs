// Stand-in for the Godot engine: ranges (Range, ProgressBar, Slider, HSlider, SpinBox, ScrollBar),
// containers, panels, separators, ColorRect and TextureRect. Values and holders only; no layout, except
// that TabContainer shows only its current tab, as Godot does.
namespace Godot;

public partial class Range : Control
{
    double _min, _max = 100, _step = 1, _value;

    public event Action<double>? ValueChanged;

    public double MinValue { get => _min; set { _min = value; Value = _value; } }
    public double MaxValue { get => _max; set { _max = value; Value = _value; } }
    public double Step { get => _step; set { _step = value; Value = _value; } }

    public double Value
    {
        get => _value;
        set
        {
            var v = value;
            if (_step > 0) v = Math.Round((v - _min) / _step) * _step + _min;
            v = Math.Clamp(v, _min, Math.Max(_min, _max));
            if (v == _value) return;
            _value = v;
            ValueChanged?.Invoke(v);
        }
    }
}

public partial class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;
}

public partial class Slider : Range { }
public partial class HSlider : Slider { }

public partial class SpinBox : Range
{
    public string Prefix { get; set; } = "";
}

public partial class ScrollBar : Range { }
public partial class VScrollBar : ScrollBar { }

public partial class Container : Control { }

public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }
    public AlignmentMode Alignment { get; set; }
}

public partial class HBoxContainer : BoxContainer { }
public partial class VBoxContainer : BoxContainer { }
public partial class FlowContainer : Container { }
public partial class HFlowContainer : FlowContainer { }
public partial class MarginContainer : Container { }
public partial class PanelContainer : Container { }
public partial class Panel : Control { }

public partial class GridContainer : Container
{
    public int Columns { get; set; } = 1;
}

public partial class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3 }

    VScrollBar? _vbar;

    public bool FollowFocus { get; set; }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;

    /// <summary>
    /// Does nothing here; Godot scrolls so the control comes into view.
    /// </summary>
    public void EnsureControlVisible(Control control) { }

    public VScrollBar GetVScrollBar()
    {
        if (_vbar is null) { _vbar = new VScrollBar { Name = "_v_scroll" }; AddChild(_vbar, false, InternalMode.Back); }
        return _vbar;
    }
}

public partial class TabContainer : Container
{
    int _current;

    public int CurrentTab
    {
        get => _current;
        // No TabChanged event is raised here, unlike Godot's tab_changed signal.
        set { _current = value; ShowCurrent(); }
    }

    internal override void OnChildAdded(Node child) => ShowCurrent();

    void ShowCurrent()
    {
        var i = 0;
        foreach (var c in GetChildren())
            if (c is Control ctl) ctl.Visible = i++ == _current;
    }
}

public partial class Separator : Control { }
public partial class HSeparator : Separator { }

public partial class ColorRect : Control
{
    public Color Color { get; set; } = new(1, 1, 1, 1);
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1 }
    public enum StretchModeEnum : long { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }

    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
    public Texture2D? Texture { get; set; }
}
