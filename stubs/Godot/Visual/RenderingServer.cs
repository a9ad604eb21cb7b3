// Stand-in for the Godot engine: RenderingServer. There is no renderer; the singleton exists so
// code can await its frame_post_draw signal (raised after each frame by the frame loop).
namespace Godot;

public static partial class RenderingServer
{
    public enum FogVolumeShape : long { Ellipsoid = 0, Cone = 1, Cylinder = 2, Box = 3, World = 4, Max = 5 }

    public class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }

    public static GodotObject Singleton { get; } = new GodotObject();

    /// <summary>No GPU buffers: the update is accepted and dropped.</summary>
    public static void MeshSurfaceUpdateVertexRegion(Rid mesh, int surface, int offset, byte[] data) { }
}
