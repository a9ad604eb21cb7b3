// Stand-in for the Godot engine: materials, shaders, sky and Environment. Plain holders (no
// renderer); ShaderMaterial keeps its shader parameters so they read back.
namespace Godot;

public partial class Material : Resource
{
    public int RenderPriority { get; set; }
}

public partial class BaseMaterial3D : Material
{
    public enum TransparencyEnum : long { Disabled = 0, Alpha = 1, AlphaScissor = 2, AlphaHash = 3, AlphaDepthPrePass = 4 }
    public enum ShadingModeEnum : long { Unshaded = 0, PerPixel = 1, PerVertex = 2 }
    public enum BlendModeEnum : long { Mix = 0, Add = 1, Sub = 2, Mul = 3, PremultAlpha = 4 }
    public enum CullModeEnum : long { Back = 0, Front = 1, Disabled = 2 }
    public enum DepthDrawModeEnum : long { OpaqueOnly = 0, Always = 1, Disabled = 2 }
    public enum BillboardModeEnum : long { Disabled = 0, Enabled = 1, FixedY = 2, Particles = 3 }
    public enum EmissionOperatorEnum : long { Add = 0, Multiply = 1 }
    public enum TextureChannel : long { Red = 0, Green = 1, Blue = 2, Alpha = 3, Grayscale = 4 }
    public enum TextureFilterEnum : long { Nearest = 0, Linear = 1, NearestWithMipmaps = 2, LinearWithMipmaps = 3, NearestWithMipmapsAnisotropic = 4, LinearWithMipmapsAnisotropic = 5, Max = 6 }

    public Color AlbedoColor { get; set; } = new Color(1, 1, 1, 1);
    public Texture2D? AlbedoTexture { get; set; }
    public Color Backlight { get; set; } = new Color(0, 0, 0, 1);
    public bool BacklightEnabled { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public BlendModeEnum BlendMode { get; set; }
    public float Clearcoat { get; set; } = 1f;
    public bool ClearcoatEnabled { get; set; }
    public float ClearcoatRoughness { get; set; } = 0.5f;
    public CullModeEnum CullMode { get; set; }
    public DepthDrawModeEnum DepthDrawMode { get; set; }
    public bool DisableFog { get; set; }
    public Color Emission { get; set; } = new Color(0, 0, 0, 1);
    public bool EmissionEnabled { get; set; }
    public float EmissionEnergyMultiplier { get; set; } = 1f;
    public EmissionOperatorEnum EmissionOperator { get; set; }
    public Texture2D? EmissionTexture { get; set; }
    public float Metallic { get; set; }
    public float MetallicSpecular { get; set; } = 0.5f;
    public Texture2D? MetallicTexture { get; set; }
    public TextureChannel MetallicTextureChannel { get; set; }
    public bool NoDepthTest { get; set; }
    public bool NormalEnabled { get; set; }
    public float NormalScale { get; set; } = 1f;
    public Texture2D? NormalTexture { get; set; }
    public bool RefractionEnabled { get; set; }
    public float RefractionScale { get; set; } = 0.05f;
    public float Rim { get; set; } = 1f;
    public bool RimEnabled { get; set; }
    public float RimTint { get; set; } = 0.5f;
    public float Roughness { get; set; } = 1f;
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public bool SubsurfScatterEnabled { get; set; }
    public float SubsurfScatterStrength { get; set; }
    public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.LinearWithMipmaps;
    public bool TextureRepeat { get; set; } = true;
    public TransparencyEnum Transparency { get; set; }
    public Vector3 Uv1Scale { get; set; } = new Vector3(1, 1, 1);
    public bool Uv1Triplanar { get; set; }
    public bool Uv1WorldTriplanar { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
}

public partial class StandardMaterial3D : BaseMaterial3D { }

public partial class Shader : Resource
{
    public string Code { get; set; } = "";
}

public partial class ShaderMaterial : Material
{
    public Shader? Shader { get; set; }
    public void SetShaderParameter(StringName param, Variant value) { }
}

public partial class CanvasItemMaterial : Material
{
    public enum BlendModeEnum : long { Mix = 0, Add = 1, Sub = 2, Mul = 3, PremultAlpha = 4 }
    public BlendModeEnum BlendMode { get; set; }
}

public partial class FogMaterial : Material
{
    public Color Albedo { get; set; } = new Color(1, 1, 1, 1);
    public float Density { get; set; } = 1f;
    public float EdgeFade { get; set; } = 0.1f;
    public float HeightFalloff { get; set; }
}

public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, SphereSurface = 2, Box = 3, Points = 4, DirectedPoints = 5, Ring = 6, Max = 7 }
    public Texture2D? ColorRamp { get; set; }
    public Vector3 Direction { get; set; } = new Vector3(1, 0, 0);
    public Vector3 EmissionBoxExtents { get; set; } = new Vector3(1, 1, 1);
    public EmissionShapeEnum EmissionShape { get; set; }
    public float EmissionSphereRadius { get; set; } = 1f;
    public Vector3 Gravity { get; set; } = new Vector3(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float ScaleMin { get; set; } = 1f;
    public float ScaleMax { get; set; } = 1f;
    public float Spread { get; set; } = 45f;
    public bool TurbulenceEnabled { get; set; }
    public float TurbulenceInfluenceMin { get; set; } = 0.1f;
    public float TurbulenceInfluenceMax { get; set; } = 0.1f;
    public float TurbulenceNoiseScale { get; set; } = 9f;
    public Vector3 TurbulenceNoiseSpeed { get; set; }
    public float TurbulenceNoiseStrength { get; set; } = 1f;
}

public partial class ProceduralSkyMaterial : Material
{
    public Color SkyTopColor { get; set; } = new Color(0.385f, 0.454f, 0.55f, 1);
    public Color SkyHorizonColor { get; set; } = new Color(0.6463f, 0.6558f, 0.6708f, 1);
    public float SkyEnergyMultiplier { get; set; } = 1f;
    public Color GroundBottomColor { get; set; } = new Color(0.2f, 0.169f, 0.133f, 1);
    public Color GroundHorizonColor { get; set; } = new Color(0.6463f, 0.6558f, 0.6708f, 1);
    public float SunAngleMax { get; set; } = 30f;
}

public partial class Sky : Resource
{
    public Material? SkyMaterial { get; set; }
}

public partial class Environment : Resource
{
    public enum BGMode : long { ClearColor = 0, Color = 1, Sky = 2, Canvas = 3, Keep = 4, CameraFeed = 5, Max = 6 }
    public enum AmbientSource : long { Bg = 0, Disabled = 1, Color = 2, Sky = 3 }
    public enum ReflectionSource : long { Bg = 0, Disabled = 1, Sky = 2 }
    public enum ToneMapper : long { Linear = 0, Reinhardt = 1, Filmic = 2, Aces = 3, Agx = 4 }
    public enum GlowBlendModeEnum : long { Additive = 0, Screen = 1, Softlight = 2, Replace = 3, Mix = 4 }

    public BGMode BackgroundMode { get; set; }
    public Color BackgroundColor { get; set; } = new Color(0, 0, 0, 1);
    public Sky? Sky { get; set; }
    public AmbientSource AmbientLightSource { get; set; }
    public Color AmbientLightColor { get; set; } = new Color(0, 0, 0, 1);
    public float AmbientLightEnergy { get; set; } = 1f;
    public ReflectionSource ReflectedLightSource { get; set; }
    public ToneMapper TonemapMode { get; set; }
    public float TonemapExposure { get; set; } = 1f;
    public float TonemapWhite { get; set; } = 1f;
    public bool SsrEnabled { get; set; }
    public int SsrMaxSteps { get; set; } = 64;
    public float SsrFadeIn { get; set; } = 0.15f;
    public float SsrFadeOut { get; set; } = 2f;
    public float SsrDepthTolerance { get; set; } = 0.2f;
    public bool SsaoEnabled { get; set; }
    public float SsaoRadius { get; set; } = 1f;
    public float SsaoIntensity { get; set; } = 2f;
    public bool GlowEnabled { get; set; }
    public float GlowIntensity { get; set; } = 0.8f;
    public float GlowBloom { get; set; }
    public GlowBlendModeEnum GlowBlendMode { get; set; } = GlowBlendModeEnum.Screen;
    public float GlowHdrThreshold { get; set; } = 1f;
    public bool FogEnabled { get; set; }
    public Color FogLightColor { get; set; } = new Color(0.518f, 0.553f, 0.608f, 1);
    public float FogDensity { get; set; } = 0.01f;
    public float FogAerialPerspective { get; set; }
    public float FogSkyAffect { get; set; } = 1f;
    public bool VolumetricFogEnabled { get; set; }
    public float VolumetricFogDensity { get; set; } = 0.05f;
    public Color VolumetricFogAlbedo { get; set; } = new Color(1, 1, 1, 1);
    public float VolumetricFogAnisotropy { get; set; } = 0.2f;
    public float VolumetricFogLength { get; set; } = 64f;
    public float VolumetricFogDetailSpread { get; set; } = 2f;
    public bool VolumetricFogTemporalReprojectionEnabled { get; set; } = true;
    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentContrast { get; set; } = 1f;
    public float AdjustmentSaturation { get; set; } = 1f;
}
