// Stand-in for the Godot engine: the visual 3D nodes (geometry, meshes, labels, lights, probes,
// fog, particles, environment) and Skeleton3D. Plain holders with no renderer.
namespace Godot;

public partial class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long { Off = 0, On = 1, DoubleSided = 2, ShadowsOnly = 3 }
    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public float ExtraCullMargin { get; set; }
    public Material? MaterialOverride { get; set; }
    /// <summary>
    /// The value is dropped in this stub, whereas Godot stores it as a per-instance shader uniform
    /// on this geometry.
    /// </summary>
    public void SetInstanceShaderParameter(StringName name, Variant value) { }
}

public partial class MeshInstance3D : GeometryInstance3D
{
    public Mesh? Mesh { get; set; }
}

public partial class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMesh? Multimesh { get; set; }
}

public partial class Label3D : GeometryInstance3D
{
    public string Text { get; set; } = "";
    public Font? Font { get; set; }
    public int FontSize { get; set; } = 32;
    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
    public Color OutlineModulate { get; set; } = new Color(0, 0, 0, 1);
    public int OutlineSize { get; set; } = 12;
    public float PixelSize { get; set; } = 0.005f;
    public bool Shaded { get; set; }
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
}

public partial class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = new Color(1, 1, 1, 1);
    public float LightEnergy { get; set; } = 1f;
    public float LightSize { get; set; }
    public float LightSpecular { get; set; } = 0.5f;
    public uint LightCullMask { get; set; } = 0xFFFFFFFF;
    public float LightVolumetricFogEnergy { get; set; } = 1f;
    public float ShadowBlur { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
}

public partial class DirectionalLight3D : Light3D { }

public partial class OmniLight3D : Light3D
{
    public float OmniRange { get; set; } = 5f;
    public float OmniAttenuation { get; set; } = 1f;
}

public partial class SpotLight3D : Light3D
{
    public float SpotRange { get; set; } = 5f;
    public float SpotAttenuation { get; set; } = 1f;
    public float SpotAngle { get; set; } = 45f;
    public float SpotAngleAttenuation { get; set; } = 1f;
}

public partial class ReflectionProbe : VisualInstance3D
{
    public enum UpdateModeEnum : long { Once = 0, Always = 1 }
    public UpdateModeEnum UpdateMode { get; set; }
    public float Intensity { get; set; } = 1f;
    public float MaxDistance { get; set; }
    public Vector3 Size { get; set; } = new Vector3(20, 20, 20);
    public bool BoxProjection { get; set; }
    public bool Interior { get; set; }
    public uint CullMask { get; set; } = 1048575;
}

public partial class FogVolume : VisualInstance3D
{
    public Vector3 Size { get; set; } = new Vector3(2, 2, 2);
    public RenderingServer.FogVolumeShape Shape { get; set; } = RenderingServer.FogVolumeShape.Box;
    public Material? Material { get; set; }
}

public partial class WorldEnvironment : Node
{
    public Environment? Environment { get; set; }
}

public partial class CpuParticles3D : GeometryInstance3D
{
    public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, SphereSurface = 2, Box = 3, Points = 4, DirectedPoints = 5, Ring = 6, Max = 7 }
    /// <summary>
    /// Emitting and OneShot are only stored here and no particles are made, whereas in Godot a
    /// one-shot emitter turns Emitting off after one cycle.
    /// </summary>
    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1.0;
    public bool OneShot { get; set; }
    public double Preprocess { get; set; }
    public float Explosiveness { get; set; }
    public bool LocalCoords { get; set; }
    public Mesh? Mesh { get; set; }
    public EmissionShapeEnum EmissionShape { get; set; }
    public Vector3 EmissionRingAxis { get; set; } = new Vector3(0, 0, 1);
    public float EmissionRingHeight { get; set; } = 1f;
    public float EmissionRingRadius { get; set; } = 1f;
    public float EmissionRingInnerRadius { get; set; }
    public Vector3 Direction { get; set; } = new Vector3(1, 0, 0);
    public float Spread { get; set; } = 45f;
    public Vector3 Gravity { get; set; } = new Vector3(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public float DampingMin { get; set; }
    public float DampingMax { get; set; }
    public float ScaleAmountMin { get; set; } = 1f;
    public float ScaleAmountMax { get; set; } = 1f;
}

public partial class GpuParticles3D : GeometryInstance3D
{
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1.0;
    public double Preprocess { get; set; }
    public int FixedFps { get; set; } = 30;
    public bool Interpolate { get; set; } = true;
    public Material? ProcessMaterial { get; set; }
    public Mesh? DrawPass1 { get; set; }
    public Aabb VisibilityAabb { get; set; } = new Aabb(new Vector3(-4, -4, -4), new Vector3(8, 8, 8));
}

/// <summary>A skeleton comes only from an imported model, which no scene here loads: it holds no bones.</summary>
public partial class Skeleton3D : Node3D
{
    /// <summary>
    /// Every name gives -1 in this stub, whereas Godot returns the index of the named bone.
    /// </summary>
    public int FindBone(string name) => -1;
    public int GetBoneCount() => 0;
    /// <summary>
    /// The setters ignore their arguments, so the Get methods give the identity transform whatever
    /// was set, unlike Godot.
    /// </summary>
    public void SetBoneParent(int boneIdx, int parentIdx) { }
    public Transform3D GetBoneRest(int boneIdx) => Transform3D.Identity;
    public void SetBoneRest(int boneIdx, Transform3D rest) { }
    public Transform3D GetBoneGlobalRest(int boneIdx) => Transform3D.Identity;
    public void SetBonePoseRotation(int boneIdx, Quaternion rotation) { }
    public Transform3D GetBoneGlobalPose(int boneIdx) => Transform3D.Identity;
    public void ResetBonePoses() { }
}
