// Stand-in for the Godot engine: Camera3D. Perspective projection with a vertical field of view (Godot's
// default keep-height aspect) over the viewport's size; UnprojectPosition and ProjectRayOrigin/Normal are
// exact inverses of each other, so picking a square by its unprojected position hits that square.
namespace Godot;

public partial class Camera3D : Node3D
{
    bool _wantCurrent;

    public uint CullMask { get; set; } = 1048575;
    public float Fov { get; set; } = 75f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;

    public void MakeCurrent()
    {
        _wantCurrent = true;
        if (IsInsideTree()) GetViewport()?.SetCurrentCamera(this);
    }

    internal override void OnEnteredTree()
    {
        if (_wantCurrent) GetViewport()?.SetCurrentCamera(this);
    }

    (M3 rot, Vector3 origin, float tanHalf, float aspect, Vector2 size) View()
    {
        var (m, o) = GlobalM();
        var (rot, _) = m.Decompose();
        var s = GetViewport()?.GetVisibleRect().Size ?? new Vector2(1280, 720);
        if (s.X <= 0 || s.Y <= 0) s = new Vector2(1280, 720);
        return (rot, o, MathF.Tan(Fov * MathF.PI / 360f), s.X / s.Y, s);
    }

    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        var (rot, o, t, aspect, size) = View();
        var inv = rot.Inverse();
        var local = inv.Mul(worldPoint - o);
        var depth = -local.Z;
        if (MathF.Abs(depth) < 1e-9f) depth = 1e-9f;
        var nx = local.X / depth / (t * aspect);
        var ny = local.Y / depth / t;
        return new Vector2((nx + 1) * 0.5f * size.X, (1 - ny) * 0.5f * size.Y);
    }

    public Vector3 ProjectRayOrigin(Vector2 screenPoint) => View().origin;

    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        var (rot, _, t, aspect, size) = View();
        var nx = screenPoint.X / size.X * 2 - 1;
        var ny = 1 - screenPoint.Y / size.Y * 2;
        return rot.Mul(new Vector3(nx * t * aspect, ny * t, -1)).Normalized();
    }
}
