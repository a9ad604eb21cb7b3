/*
 * Runs the intro on a single elapsed-time clock: _Process reads _t each frame to form the dust
 * into the logo shape, burst it at 4.1 s, reveal the art with a flare and sound at _revealAt, then
 * fade in a pulsing prompt. _Ready builds the children in draw order, or, when either asset is
 * absent, sets _broken so _Process and _Input do nothing and defers Finished and self-free. Layout
 * reruns on every resize to fit the shader aspect, the emitters and the dust's target block. Leave
 * is the single exit, reached by a press or 14 s after the reveal; it raises Finished midway
 * through a flash tween and frees the node afterwards.
 */
using BriviNo.Game.Core;
using Godot;

namespace BriviNo.Game.UI;

/// <summary>
/// The opening brand moment: the painted art is revealed behind rising embers while
/// the logo assembles from drifting dust and bursts. Any press, or a timeout, finishes
/// the intro; without the baked art the intro is skipped outright.
/// </summary>
public partial class SplashScreen : Control
{
    private const string ArtPath = "res://Assets/Brand/splash.png";
    private const string LogoPath = "res://Assets/Brand/logo.png";

    private ColorRect _art;
    private TextureRect _logo;
    private ShaderMaterial _artMat, _logoMat;
    private CpuParticles2D _embers, _motes, _burst;
    private Label _prompt;
    private Control _pill;
    private ColorRect _flash;

    private double _t;
    private bool _leaving, _revealed, _burstDone, _broken;
    /// <summary>
    /// Reveal time in seconds of _t; the flare, prompt fade, motes and auto-leave are all offset
    /// from it, so with 5 the prompt starts at 7.6 s and the screen leaves by itself at 19 s.
    /// </summary>
    private float _revealAt = 5.0f;
    private ParticleLogo _particles;

    /// <summary>
    /// Raised once per instance: deferred on the skip path, otherwise from the tween callback in
    /// Leave, before the node is freed.
    /// </summary>
    public event System.Action Finished;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        // Added first so it draws beneath everything else; Leave later hides it along with the
        // other ColorRects except _flash.
        AddChild(Full(new ColorRect { Color = new Color(0.010f, 0.012f, 0.030f, 1f) }));

        var art = ResourceLoader.Exists(ArtPath) ? GD.Load<Texture2D>(ArtPath) : null;
        if (art == null || !ResourceLoader.Exists(LogoPath))
        {
            GD.PushWarning("Splash art missing from this build — skipping the intro.");
            _broken = true;
            // Deferred so Finished fires after _Ready returns, letting a handler attached later in
            // the same frame still receive it.
            Callable.From(() => { Finished?.Invoke(); QueueFree(); }).CallDeferred();
            return;
        }

        _artMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/splash_art.gdshader") };
        _artMat.SetShaderParameter("art", art);
        // Width over height as a float, for example 1920×1080 gives about 1.78; Layout supplies
        // the matching screen_aspect.
        _artMat.SetShaderParameter("img_aspect", art.GetWidth() / (float)art.GetHeight());
        _art = Full(new ColorRect { Material = _artMat, MouseFilter = MouseFilterEnum.Ignore });
        AddChild(_art);

        // Motes are fewer, slower, longer-lived and bluish and start only after the reveal; embers
        // are warmer and faster and start at 0.8 s.
        _motes = Particles(120, 9.0, new Color(0.45f, 0.75f, 1f, 0.8f), 0.55f, 0.8f);
        _embers = Particles(220, 6.0, new Color(1f, 0.78f, 0.38f, 1.0f), 0.8f, 1.4f);
        AddChild(_motes);
        AddChild(_embers);

        _logoMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/splash_logo.gdshader") };
        _logo = new TextureRect
        {
            Texture = GD.Load<Texture2D>(LogoPath),
            Material = _logoMat,
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        _logo.AnchorLeft = 0.2f;
        _logo.AnchorRight = 0.8f;
        _logo.AnchorTop = 0.12f;
        _logo.AnchorBottom = 0.88f;
        AddChild(_logo);
        // The bitmap itself is never shown; the dust draws the logo.
        _logo.Visible = false;

        // The logo's pixels are the dust's target shape.
        _particles = new ParticleLogo();
        AddChild(_particles);

        // A one-shot burst of 600 dots released almost at once; the negative y gravity lifts them
        // as they slow, and it fires only once, at 4.1 s.
        _burst = new CpuParticles2D
        {
            Emitting = false, OneShot = true, Amount = 600, Lifetime = 2.6,
            Explosiveness = 0.92f, EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            Direction = Vector2.Up, Spread = 180f, InitialVelocityMin = 40f, InitialVelocityMax = 340f,
            Gravity = new Vector2(0, -60f), DampingMin = 30f, DampingMax = 80f,
            ScaleAmountMin = 0.15f, ScaleAmountMax = 0.7f, Texture = Dot(),
            ColorRamp = Ramp(new Color(1f, 0.85f, 0.5f), new Color(0.35f, 0.65f, 1f)),
        };
        // Additive blending makes overlapping dots add up to brighter light.
        _burst.Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        AddChild(_burst);

        _prompt = Ui.Text("✦  Click or press any key to enter the realms  ✦", 22, new Color("#ffe3a3"), true);
        _prompt.HorizontalAlignment = HorizontalAlignment.Center;
        var wash = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore };
        wash.AddThemeStyleboxOverride("panel", Ui.Box(new Color(0.02f, 0.03f, 0.08f, 0.72f),
            new Color(1f, 0.80f, 0.40f, 0.55f), 30));
        wash.AnchorLeft = 0.5f;
        wash.AnchorRight = 0.5f;
        wash.AnchorTop = 1.0f;
        wash.AnchorBottom = 1.0f;
        // The pill is 660 px wide, centred horizontally, and sits 58 to 118 px above the bottom
        // edge.
        wash.OffsetLeft = -330; wash.OffsetRight = 330;
        wash.OffsetTop = -118; wash.OffsetBottom = -58;
        wash.AddChild(_prompt);
        // Starts fully transparent; _Process fades it in after the reveal.
        wash.Modulate = Colors.White with { A = 0f };
        _pill = wash;
        AddChild(wash);

        // Added last so it covers everything; it starts at zero alpha and is the only ColorRect
        // that Leave keeps visible.
        _flash = Full(new ColorRect { Color = new Color(1f, 0.93f, 0.78f, 0f), MouseFilter = MouseFilterEnum.Ignore });
        AddChild(_flash);

        Resized += Layout;
        // The first call runs here because Resized only fires on later size changes.
        Layout();
        App.I.Sound.Play(Sfx.Swell);
    }

    private void Layout()
    {
        // The Max keeps the division finite before the control has any height.
        _artMat.SetShaderParameter("screen_aspect", Size.X / Mathf.Max(1f, Size.Y));
        foreach (var e in new[] { _embers, _motes })
        {
            // The emitters sit 20 px below the bottom edge and span the full width, so particles
            // rise into view from off-screen.
            e.Position = new Vector2(Size.X / 2f, Size.Y + 20);
            e.EmissionRectExtents = new Vector2(Size.X / 2f, 10);
        }
        // A centred 3:2 block that the dust gathers into.
        float w = Mathf.Min(Size.X * 0.62f, Size.Y * 0.74f * 1.5f);
        float h = w / 1.5f;
        var block = new Rect2((Size.X - w) / 2f, (Size.Y - h) / 2f, w, h);
        // The first layout sets the dust up; later resizes just retarget it.
        if (_particles.GetChildCount() == 0) _particles.Setup(_logo.Texture, block);
        else _particles.SetArea(block);
        _burst.Position = Size / 2f;
        // The burst covers the central 52% of the width and 56% of the height.
        _burst.EmissionRectExtents = new Vector2(Size.X * 0.26f, Size.Y * 0.28f);
    }

    public override void _Process(double delta)
    {
        if (_broken) return;
        _t += delta;
        float t = (float)_t;

        // The dust self-forms over the opening seconds, bursts just ahead of the
        // reveal and is hidden soon after it.
        _particles.Form = Smooth(0.3f, 2.8f, t);
        if (!_burstDone && t > 4.1f)
        {
            _burstDone = true;
            _burst.Emitting = true;
            _particles.Burst();
        }
        if (t > 6.2f)
            _particles.Visible = false;

        // The living art: revealed at its moment, then drifting slowly inward while
        // following the pointer.
        float u = Mathf.Max(0f, t - _revealAt);
        _artMat.SetShaderParameter("t", u);
        // Reveal ramps from 0 to 1 over 2.2 s; zoom eases from 1.12 to 1.0 and the vertical pan
        // from -0.015 to 0 over 16 s, while the horizontal pan sways by at most 0.01.
        _artMat.SetShaderParameter("reveal", Smooth(_revealAt, _revealAt + 2.2f, t));
        _artMat.SetShaderParameter("zoom", Mathf.Lerp(1.12f, 1.0f, Smooth(_revealAt, _revealAt + 16f, t)));
        _artMat.SetShaderParameter("pan", new Vector2(Mathf.Sin(u * 0.07f) * 0.01f,
            Mathf.Lerp(-0.015f, 0f, Smooth(_revealAt, _revealAt + 16f, t))));
        // Normalised to this control's size and clamped so a pointer outside the window stays at
        // the edge.
        var mouse = GetViewport().GetMousePosition() / Size;
        _artMat.SetShaderParameter("mouse", new Vector2(Mathf.Clamp(mouse.X, 0, 1), Mathf.Clamp(mouse.Y, 0, 1)));

        // A brief flare peaks as the art is revealed and fades out quickly.
        float flare = t < _revealAt ? 0f : Mathf.Exp(-(t - _revealAt - 0.25f) * 2.2f) * Smooth(_revealAt, _revealAt + 0.25f, t);
        _artMat.SetShaderParameter("flare", flare);
        if (!_revealed && t >= _revealAt)
        {
            _revealed = true;
            App.I.Sound.Play(Sfx.Reveal);
        }

        _embers.Emitting = t > 0.8f && !_leaving;
        _motes.Emitting = t > _revealAt && !_leaving;

        if (t > _revealAt + 2.6f && !_leaving)
        {
            // Opacity reaches full about 0.67 s after it starts, then pulses between 0.5 and 1.0;
            // once leaving, the last value is kept.
            _pill.Modulate = Colors.White with { A = Mathf.Min(1f, (t - _revealAt - 2.6f) * 1.5f) * (0.75f + 0.25f * Mathf.Sin((t - _revealAt) * 2.4f)) };
        }
        if (t > _revealAt + 14f) Leave();
    }

    public override void _Input(InputEvent e)
    {
        if (_broken || _leaving) return;
        // Only fresh presses count; releases, key echo repeats and motion events do not.
        bool go = e is InputEventMouseButton { Pressed: true }
            || (e is InputEventKey { Pressed: true, Echo: false })
            || (e is InputEventJoypadButton { Pressed: true })
            || (e is InputEventScreenTouch { Pressed: true });
        // Presses in the first quarter second are ignored, so they cannot skip the intro at once.
        if (!go || _t < 0.25) return;
        // Marking the press handled stops it from reaching other nodes this frame.
        GetViewport().SetInputAsHandled();
        Leave();
    }

    private void Leave()
    {
        // Both the timeout and input call this, so the guard keeps the sound, tween and Finished
        // to a single run.
        if (_leaving) return;
        _leaving = true;
        App.I.Sound.Play(Sfx.ThemeSwitch);
        var t = CreateTween();
        // The sequence brightens the flash to 0.85 in 0.25 s, runs the callback at that peak,
        // fades the flash out over 0.9 s, and only then frees the node.
        t.TweenProperty(_flash, "color:a", 0.85f, 0.25).SetTrans(Tween.TransitionType.Quad);
        t.TweenCallback(Callable.From(() =>
        {
            // Close the deferral window: by the time Main swaps this screen out, the
            // splash holds no pixels at all, so no compositor frame can put the old
            // screen's visuals behind the new one.
            _art.Visible = false; _particles.Visible = false;
            _embers.Emitting = false; _motes.Emitting = false;
            _pill.Visible = false;
            // Hides the backdrop and the art rect too; _flash is skipped because it must finish
            // its fade.
            foreach (Node child in GetChildren())
                if (child is ColorRect v && v != _flash) v.Visible = false;
            // Lets input pass through to whatever lies beneath during the fade-out.
            MouseFilter = MouseFilterEnum.Ignore;
            Finished?.Invoke();
        }));
        t.TweenProperty(_flash, "color:a", 0f, 0.9).SetTrans(Tween.TransitionType.Sine);
        t.TweenCallback(Callable.From(QueueFree));
    }

    private static float Smooth(float a, float b, float t)
    {
        // Smoothstep from a to b, which requires a ≠ b: Smooth(0, 2, 1) gives 0.5 and Smooth(0, 2,
        // 0.5) gives 0.15625.
        float x = Mathf.Clamp((t - a) / (b - a), 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    private static T Full<T>(T c) where T : Control
    {
        c.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        return c;
    }

    /// <summary>
    /// Frees the shared dot texture.
    /// </summary>
    internal static void ReleaseCaches()
    {
        // Clearing the field makes the next Dot call build a fresh texture.
        _dot?.Dispose();
        _dot = null;
    }

    private static Texture2D _dot;
    /// <summary>
    /// Built lazily and shared by every emitter of every instance: a 32 px radial fade from opaque
    /// white at the centre through 0.55 alpha at a quarter radius to clear at the edge.
    /// </summary>
    internal static Texture2D Dot()
    {
        if (_dot != null) return _dot;
        var g = new Gradient();
        g.SetColor(0, Colors.White);
        g.SetColor(1, new Color(1, 1, 1, 0));
        g.AddPoint(0.25f, new Color(1, 1, 1, 0.55f));
        return _dot = new GradientTexture2D
        { Gradient = g, Fill = GradientTexture2D.FillEnum.Radial,
          FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1, 0.5f), Width = 32, Height = 32 };
    }

    internal static Gradient Ramp(Color a, Color b)
    {
        var g = new Gradient();
        // Both ends are transparent, so a particle fades in to a by 10% of its life, shifts to b
        // at 0.7 alpha by 60%, then fades out.
        g.SetColor(0, a with { A = 0 });
        g.SetColor(1, b with { A = 0 });
        g.AddPoint(0.1f, a);
        g.AddPoint(0.6f, b with { A = 0.7f });
        return g;
    }

    /// <summary>
    /// The speed value scales the 40–140 px/s launch range, so the embers' 1.4 gives 56–196.
    /// </summary>
    private static CpuParticles2D Particles(int amount, double life, Color color, float maxScale, float speed)
    {
        var p = new CpuParticles2D
        {
            Emitting = false, Amount = amount, Lifetime = life, Preprocess = 0,
            Texture = Dot(),
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            Direction = Vector2.Up, Spread = 18f,
            InitialVelocityMin = 40f * speed, InitialVelocityMax = 140f * speed,
            Gravity = new Vector2(8f, -12f),
            ScaleAmountMin = 0.12f, ScaleAmountMax = maxScale,
            ColorRamp = Ramp(color, color.Lerp(new Color(1f, 0.40f, 0.15f), 0.4f)),
            AngularVelocityMin = -40f, AngularVelocityMax = 40f,
            TangentialAccelMin = -12f, TangentialAccelMax = 12f,
        };
        p.Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
        return p;
    }
}
