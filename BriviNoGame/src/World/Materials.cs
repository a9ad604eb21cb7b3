/*
 * Turns authored material data (a MatDef plus a ThemeDef) into Godot materials for board squares,
 * pieces and highlights. Piece sends transmissive pieces that have a metal-roughness map to the
 * resin shader, and all other pieces to Standard. Square always uses the living-board shader, with
 * glitter, flow and clearcoat set by the theme. Standard layers maps, clearcoat, emission,
 * transparency and rim light onto a StandardMaterial3D. Emissive builds flat, unshaded glow
 * materials. Each map is set only when Tex.Get returns a texture, so a missing map just leaves
 * that feature off.
 */
using Godot;

namespace BriviNo.Game.World;

/// The living board's material system. Every surface in the scene is described as authorable data
/// — a flat albedo colour, PBR maps (albedo / metal-roughness / normal), clearcoat, emissive
/// light, and optional transmission, iridescence and opacity — and turned into a Godot material here.
public static class Materials
{
    // ── shaders ───────────────────────────────────────────────────────────────────────────────────
    private static readonly Shader LivingBoard = GD.Load<Shader>("res://Shaders/living_board.gdshader");
    private static readonly Shader ResinFlakes = GD.Load<Shader>("res://Shaders/resin_flakes.gdshader");

    /// Piece material: maps-aware, glass / resin aware.
    public static Material Piece(MatDef d, ThemeDef theme, float uvScale = 1f)
    {
        // Resin & flake-shimmer: the refractive-resin + glitter shader is used for transmissive
        // pieces that come with a metal-roughness map.
        if (d.MetalMap != null && d.Transmission > 0f)
        {
            var mat = new ShaderMaterial { Shader = ResinFlakes };
            mat.SetShaderParameter("albedo", new Color(d.Color));
            mat.SetShaderParameter("albedo_tex", Tex.Get(d.Map));
            mat.SetShaderParameter("metal_tex", Tex.Get(d.MetalMap));
            mat.SetShaderParameter("roughness", d.Rough);
            mat.SetShaderParameter("transmission", d.Transmission);
            mat.SetShaderParameter("shimmer_color", new Color(theme.ShimColor));
            // Shimmer themes push the flake glitter to 0.9; other themes keep it subtle at 0.3.
            mat.SetShaderParameter("shimmer", theme.Shimmer ? 0.9f : 0.3f);
            mat.SetShaderParameter("uv_scale", uvScale);
            return mat;
        }
        // Transmissive pieces without a metal map also end up here, and Standard renders them with
        // alpha and refraction instead of the resin shader.
        return Standard(d, uvScale);
    }

    public static ShaderMaterial Square(MatDef d, ThemeDef theme, Vector2 uvOffset, float uvScale)
    {
        // Each square gets its own ShaderMaterial so that uvOffset can differ per square while the
        // shader stays shared.
        var mat = new ShaderMaterial { Shader = LivingBoard };
        mat.SetShaderParameter("albedo", new Color(d.Color));
        Texture2D alb = Tex.Get(d.Map);
        // The use_* flags tell the shader whether to sample a texture; the texture is only set
        // when one exists.
        mat.SetShaderParameter("use_albedo_tex", alb != null);
        if (alb != null) mat.SetShaderParameter("albedo_tex", alb);
        Texture2D met = Tex.Get(d.MetalMap);
        mat.SetShaderParameter("use_metal_tex", met != null);
        if (met != null) mat.SetShaderParameter("metal_tex", met);
        mat.SetShaderParameter("metallic", d.Metal);
        // Without a metal-roughness map, roughness never drops below 0.45; for example, Rough 0.2
        // becomes 0.45, while a mapped square keeps 0.2.
        mat.SetShaderParameter("roughness", met != null ? d.Rough : Mathf.Max(0.45f, d.Rough));
        // The theme adds clearcoat and the total is capped at 0.5; for example, Clearcoat 0.3
        // gives min(0.5, 0.7) = 0.5 under a shimmer theme and 0.45 otherwise.
        mat.SetShaderParameter("clearcoat", Mathf.Min(0.5f, d.Clearcoat + (theme.Shimmer ? 0.4f : 0.15f)));
        mat.SetShaderParameter("spark_color", theme.Shimmer ? new Color(theme.ShimColor) : new Color(theme.Spark));
        mat.SetShaderParameter("glitter", theme.Shimmer ? 0.9f : 0.35f);
        mat.SetShaderParameter("flow", theme.Shimmer ? 0.35f : 0.22f);
        mat.SetShaderParameter("sheen", 0.18f);
        if (d.Emissive != null)
        {
            mat.SetShaderParameter("emission_color", new Color(d.Emissive));
            // Squares glow at a quarter of the authored intensity, so intensity 4 becomes energy
            // 1.
            mat.SetShaderParameter("emission_energy", d.EmissiveIntensity * 0.25f);
        }
        mat.SetShaderParameter("uv_offset", uvOffset);
        mat.SetShaderParameter("uv_scale", uvScale);
        return mat;
    }

    public static StandardMaterial3D Standard(MatDef d, float uvScale = 1f)
    {
        var mat = new StandardMaterial3D
        {
            AlbedoColor = new Color(d.Color),
            Metallic = d.Metal,
            Roughness = d.Rough,
            MetallicSpecular = 0.5f,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
            Uv1Scale = new Vector3(uvScale, uvScale, uvScale),
        };
        Texture2D alb = Tex.Get(d.Map);
        if (alb != null) mat.AlbedoTexture = alb;
        Texture2D met = Tex.Get(d.MetalMap);
        if (met != null)
        {
            mat.MetallicTexture = met;
            // The metalness value is read from the map's red channel.
            mat.MetallicTextureChannel = BaseMaterial3D.TextureChannel.Red;
        }
        Texture2D nrm = Tex.Get(d.NormalMap);
        if (nrm != null)
        {
            mat.NormalEnabled = true;
            mat.NormalTexture = nrm;
            mat.NormalScale = d.NormalScale;
        }
        // Clearcoat roughness is kept at 0.5 or above so the lacquer coat stays soft.
        if (d.Clearcoat > 0f) { mat.ClearcoatEnabled = true; mat.Clearcoat = d.Clearcoat; mat.ClearcoatRoughness = Mathf.Max(0.5f, d.ClearcoatRough); }
        if (d.Emissive != null)
        {
            mat.EmissionEnabled = true;
            mat.Emission = new Color(d.Emissive);
            mat.EmissionEnergyMultiplier = d.EmissiveIntensity;
            Texture2D emTex = Tex.Get(d.EmissiveMap);
            // With an emission map, the map is multiplied by the flat emission colour rather than
            // added to it.
            if (emTex != null) { mat.EmissionTexture = emTex; mat.EmissionOperator = BaseMaterial3D.EmissionOperatorEnum.Multiply; }
        }
        // Transmission takes precedence, so Opacity is ignored whenever Transmission is above
        // zero.
        if (d.Transmission > 0f)
        {
            mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            mat.DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Always;
            // Alpha falls linearly with transmission: 0.5 gives 0.725, and full transmission still
            // leaves 0.45 so the piece stays visible.
            var col = mat.AlbedoColor; col.A = 1f - d.Transmission * 0.55f; mat.AlbedoColor = col;
            mat.RefractionEnabled = true;
            mat.RefractionScale = 0.04f;
            mat.RimEnabled = true;
            mat.Rim = 0.35f;
            mat.RimTint = 0.7f;
        }
        else if (d.Opacity < 1f)
        {
            mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            var col = mat.AlbedoColor; col.A = d.Opacity; mat.AlbedoColor = col;
        }
        // Iridescence overwrites any rim values that the transmission branch set.
        if (d.Iridescence > 0f)
        {
            mat.RimEnabled = true; mat.Rim = d.Iridescence; mat.RimTint = 1f;
        }
        // Rim light catches silhouettes, the kind of thing that makes a dark, unmapped piece read against a busy board.
        if (!mat.RimEnabled)
        {
            var c = new Color(d.Color);
            // Only colours darker than luminance 0.12 that have no albedo map get the fallback
            // rim.
            bool bareDark = c.Luminance < 0.12f && d.Map == null;
            if (bareDark)
            {
                mat.RimEnabled = true; mat.Rim = 0.45f; mat.RimTint = 0.35f;
            }
        }
        return mat;
    }

    /// A flat, emissive material — selection ring, square highlight, move dot, orbit field, chat bubble, builder marker.
    public static StandardMaterial3D Emissive(Color c, float energy, float alpha = 1f)
    {
        var mat = new StandardMaterial3D
        {
            AlbedoColor = new Color(c, alpha),
            EmissionEnabled = true,
            Emission = c,
            EmissionEnergyMultiplier = energy,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        // Only translucent highlights switch to additive blending; opaque ones stay as a plain
        // unshaded colour.
        if (alpha < 1f)
        {
            mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            mat.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
            mat.NoDepthTest = false;
        }
        return mat;
    }
}
