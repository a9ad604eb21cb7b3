// Stand-in for the Godot engine: CanvasItem, Node2D and CanvasLayer. Visibility and modulate are held;
// Draw* calls draw nothing (there is no renderer); QueueRedraw makes the frame loop call _Draw once.
namespace Godot;

public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2, Fill = 3 }
public enum VerticalAlignment : long { Top = 0, Center = 1, Bottom = 2, Fill = 3 }

public partial class CanvasItem : Node
{
    public new class MethodName : Node.MethodName { }

    bool _visible = true;
    internal bool RedrawQueued = true;

    public Material? Material { get; set; }
    public Color Modulate { get; set; } = new(1, 1, 1, 1);

    public bool Visible
    {
        get => _visible;
        set { if (_visible != value) { _visible = value; OnVisibilityChanged(); } }
    }

    /// <summary>
    /// Showing or hiding raises no event here, unlike Godot's visibility_changed signal; showing
    /// only queues a redraw.
    /// </summary>
    internal virtual void OnVisibilityChanged() { if (_visible) RedrawQueued = true; }

    /// <summary>Visible, and so are all canvas ancestors up to the canvas layer or window.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node? n = this; n is not null; n = n.ParentOrNull)
        {
            switch (n)
            {
                case CanvasItem ci when !ci._visible: return false;
                case CanvasLayer cl: return cl.Visible;
                case Window w: return w.Visible;
            }
        }
        return true;
    }

    public virtual void _Draw() { }
    public void QueueRedraw() => RedrawQueued = true;

    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null) { }
}

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
}

public partial class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
    public bool Visible { get; set; } = true;
}
