// Stand-in for the Godot engine: Control, the base of GUI nodes. Anchors, offsets, size flags and theme
// overrides are held, not laid out; only a full-rect preset follows its parent's size. Events are C# events.
namespace Godot;

public partial class Control : CanvasItem
{
    public new class MethodName : CanvasItem.MethodName
    {
        public static readonly StringName GrabFocus = "grab_focus";
    }

    public enum CursorShape : long { Arrow = 0, Ibeam = 1, PointingHand = 2 }
    public enum FocusModeEnum : long { None = 0, Click = 1, All = 2 }
    public enum GrowDirection : long { Begin = 0, End = 1, Both = 2 }
    public enum LayoutPreset : long { TopLeft = 0, FullRect = 15 }
    public enum LayoutPresetMode : long { Minsize = 0, KeepWidth = 1, KeepHeight = 2, KeepSize = 3 }
    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }
    [Flags] public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    Vector2 _size;
    Vector2 _customMinimumSize;
    bool _fullRect;

#pragma warning disable CS0067 // raised by GUI hit-testing, which this stand-in has not (no layout)
    public event Action<InputEvent>? GuiInput;
    public event Action? MouseEntered;
    public event Action? MouseExited;
#pragma warning restore CS0067
    public event Action? MinimumSizeChanged;
    public event Action? Resized;

    public float AnchorBottom { get; set; }
    public float AnchorLeft { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorTop { get; set; }
    public float OffsetBottom { get; set; }
    public float OffsetLeft { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetTop { get; set; }
    public FocusModeEnum FocusMode { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public CursorShape MouseDefaultCursorShape { get; set; }
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public Vector2 PivotOffset { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = new(1, 1);
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public Theme? Theme { get; set; }
    public string TooltipText { get; set; } = "";

    public Vector2 Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            Resized?.Invoke();
            foreach (var c in ChildList.ToArray())
                if (c is Control { _fullRect: true } cc) cc.Size = value;
        }
    }

    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set
        {
            if (_customMinimumSize == value) return;
            _customMinimumSize = value;
            if (_size.X < value.X || _size.Y < value.Y) Size = new Vector2(MathF.Max(_size.X, value.X), MathF.Max(_size.Y, value.Y));
            MinimumSizeChanged?.Invoke();
        }
    }

    /// <summary>
    /// Only the custom minimum is returned; Godot combines it with the control's own minimum size,
    /// such as the size its text or children need.
    /// </summary>
    public Vector2 GetCombinedMinimumSize() => _customMinimumSize;

    public Rect2 GetGlobalRect()
    {
        var p = Vector2.Zero;
        for (Node? n = this; n is Control c; n = n.ParentOrNull) p += c.Position;
        return new Rect2(p, _size);
    }

    public void GrabFocus() => GetViewport()?.SetFocus(this);

    /// <summary>
    /// Only FullRect does anything here: any other preset just stops following the parent, and
    /// keepOffsets is ignored, whereas Godot sets the anchors and offsets for each preset.
    /// </summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) => ApplyPreset(preset);
    /// <summary>
    /// The resize mode and margin are ignored, so this behaves as SetAnchorsPreset.
    /// </summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0) => ApplyPreset(preset);

    void ApplyPreset(LayoutPreset preset)
    {
        _fullRect = preset == LayoutPreset.FullRect;
        if (_fullRect) { AnchorLeft = AnchorTop = 0; AnchorRight = AnchorBottom = 1; FitParent(); }
    }

    void FitParent()
    {
        if (ParentOrNull is Control pc) { Position = Vector2.Zero; Size = pc.Size; }
        else if (IsInsideTree() && GetViewport() is { } vp) { Position = Vector2.Zero; Size = vp.GetVisibleRect().Size; }
    }

    internal void OnParentResized()
    {
        if (_fullRect) FitParent();
    }

    internal override void OnEnteredTree()
    {
        if (_fullRect) FitParent();
    }

    /// <summary>
    /// Theme overrides are discarded here; Godot stores them and the control draws with them.
    /// </summary>
    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeConstantOverride(StringName name, int constant) { }
    public void AddThemeFontOverride(StringName name, Font font) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { }
}
