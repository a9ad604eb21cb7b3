// Stand-in for the Godot engine: Viewport and Window (the root window and popups/dialogs), and the
// viewport texture. Sizes are held (root: 1280x720 or project.godot's display/window/size); the current
// camera, the mouse position and input handling are tracked for real. Nothing is rendered.
namespace Godot;

public partial class Viewport : Node
{
    public enum Msaa : long { Disabled = 0, Msaa2X = 1, Msaa4X = 2, Msaa8X = 3 }
    public enum Scaling3DModeEnum : long { Bilinear = 0, Fsr = 1 }
    public enum ScreenSpaceAAEnum : long { Disabled = 0, Fxaa = 1 }

    Camera3D? _camera;
    ViewportTexture? _texture;

    public Msaa Msaa3D { get; set; }
    public Scaling3DModeEnum Scaling3DMode { get; set; }
    public float Scaling3DScale { get; set; } = 1f;
    public ScreenSpaceAAEnum ScreenSpaceAA { get; set; }

    Control? _focus;
    internal void SetFocus(Control c) => _focus = c;

    internal virtual Vector2I ViewportSize => new(1280, 720);

    public Rect2 GetVisibleRect() => new(Vector2.Zero, new Vector2(ViewportSize.X, ViewportSize.Y));

    public Vector2 GetMousePosition() => Input.MousePosition;

    public void SetInputAsHandled() => Input.Handled = true;

    public Camera3D GetCamera3D()
    {
        if (_camera is { } c && IsInstanceValid(c) && c.IsInsideTree() && c.GetViewport() == this) return c;
        _camera = null;
        var all = new List<Node>();
        CollectTreeOrder(all);
        _camera = all.OfType<Camera3D>().FirstOrDefault(x => x.GetViewport() == this);
        return _camera!;
    }

    internal void SetCurrentCamera(Camera3D c) => _camera = c;

    public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);
}

/// <summary>What the viewport shows. There is no renderer: its image is blank, at the viewport's size.</summary>
public partial class ViewportTexture : Texture2D
{
    readonly Viewport _viewport;
    internal ViewportTexture(Viewport viewport) => _viewport = viewport;

    public override int GetWidth() => _viewport.ViewportSize.X;
    public override int GetHeight() => _viewport.ViewportSize.Y;

    public override Image GetImage()
    {
        var s = _viewport.ViewportSize;
        return Image.CreateEmpty(Math.Max(1, s.X), Math.Max(1, s.Y), false, Image.Format.Rgba8);
    }
}

public partial class Window : Viewport
{
    bool _visible = true;
    Vector2I _size = new(100, 100);

    public bool Exclusive { get; set; }
    public Vector2I MinSize { get; set; }
    public Vector2I Position { get; set; }

    public Vector2I Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            foreach (var c in ChildList.ToArray())
                if (c is Control ctl) ctl.OnParentResized();
        }
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            OnVisibilityChanged(value);
        }
    }

    internal override Vector2I ViewportSize => _size;

    internal virtual void OnVisibilityChanged(bool visible) { }

    public void Hide() => Visible = false;

    public void MoveToCenter()
    {
        var root = IsInsideTree() ? GetTree().Root.Size : new Vector2I(1280, 720);
        Position = new Vector2I((root.X - _size.X) / 2, (root.Y - _size.Y) / 2);
    }

    public void Popup(Rect2I? rect = null)
    {
        if (rect is { } r) { Position = r.Position; Size = r.Size; }
        Visible = true;
    }

    public void PopupCentered(Vector2I? minsize = null)
    {
        var want = minsize ?? Vector2I.Zero;
        Size = new Vector2I(Math.Max(Math.Max(want.X, MinSize.X), _size.X), Math.Max(Math.Max(want.Y, MinSize.Y), _size.Y));
        MoveToCenter();
        Visible = true;
    }

    /// <summary>
    /// The name and theme type are ignored and an empty style box is always returned; Godot looks
    /// the style box up in the window's theme.
    /// </summary>
    public StyleBox GetThemeStylebox(StringName name, StringName? themeType = null) => new StyleBoxEmpty();
}
