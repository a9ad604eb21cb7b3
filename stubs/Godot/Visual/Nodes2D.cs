// Stand-in for the Godot engine: 2D particles and the 2D MultiMesh instance. Plain holders.
namespace Godot;

public partial class CpuParticles2D : Node2D
{
    public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, SphereSurface = 2, Rectangle = 3, Points = 4, DirectedPoints = 5, Max = 6 }
    /// <summary>
    /// Emitting and OneShot are only stored in this stub and no particles are made, whereas Godot
    /// turns Emitting off after a one-shot cycle.
    /// </summary>
    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1.0;
    public bool OneShot { get; set; }
    public double Preprocess { get; set; }
    public float Explosiveness { get; set; }
    public Texture2D? Texture { get; set; }
    public EmissionShapeEnum EmissionShape { get; set; }
    public Vector2 EmissionRectExtents { get; set; }
    public Vector2 Direction { get; set; } = new Vector2(1, 0);
    public float Spread { get; set; } = 45f;
    public Vector2 Gravity { get; set; } = new Vector2(0, 980);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public float TangentialAccelMin { get; set; }
    public float TangentialAccelMax { get; set; }
    public float DampingMin { get; set; }
    public float DampingMax { get; set; }
    public float ScaleAmountMin { get; set; } = 1f;
    public float ScaleAmountMax { get; set; } = 1f;
    public Gradient? ColorRamp { get; set; }
}

public partial class MultiMeshInstance2D : Node2D
{
    public MultiMesh? Multimesh { get; set; }
    public Texture2D? Texture { get; set; }
}
