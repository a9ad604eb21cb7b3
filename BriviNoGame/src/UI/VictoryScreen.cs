/*
 * The win overlay. _Ready darkens the screen, starts the equipped victory dance (confetti when
 * none is equipped; fireworks, golden rain or thunder from the shop), plays the applause and pops
 * a card with the title and subtitle in. A click, or Shown seconds, closes it: the overlay fades
 * out, raises Closed once and frees itself, and the caller then shows its result panel.
 */
using BriviNo.Game.Core;
using Godot;

namespace BriviNo.Game.UI;

/// <summary>A brief fireworks honour for a win, laid over the whole screen.</summary>
public partial class VictoryScreen : Control
{
    /// <summary>Seconds before the overlay closes by itself.</summary>
    private const double Shown = 5.0;
    private static readonly Color[] Confetti =
        { new("#e9c46a"), new("#ff5a5f"), new("#36e3ff"), new("#6fd6a0"), new("#c77dff") };

    private readonly string _title, _subtitle;
    private ColorRect _flash = null!;
    private bool _closing;

    /// <summary>Raised once, after the overlay has faded out.</summary>
    public event Action? Closed;

    public VictoryScreen(string title, string subtitle) { _title = title; _subtitle = subtitle; }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        GuiInput += e => { if (e is InputEventMouseButton { Pressed: true }) Close(); };

        var wash = new ColorRect { Color = new Color(0.01f, 0.01f, 0.03f, 0f), MouseFilter = MouseFilterEnum.Ignore };
        wash.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(wash);
        CreateTween().TweenProperty(wash, "color:a", 0.55f, 0.4);

        Dance(Rewards.EquippedItem("dance"), GetViewport().GetVisibleRect().Size);
        // Above the dance, below the card: thunder lights it.
        _flash = new ColorRect { Color = new Color(1, 1, 1, 0), MouseFilter = MouseFilterEnum.Ignore };
        _flash.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_flash);

        // A 720×220 card centred on the screen, popping from 85% with a slight overshoot.
        var card = Ui.Panel(30, deep: true, transient: true, gold: true);
        card.MouseFilter = MouseFilterEnum.Ignore;
        card.AnchorLeft = card.AnchorRight = card.AnchorTop = card.AnchorBottom = 0.5f;
        card.OffsetLeft = -360; card.OffsetRight = 360; card.OffsetTop = -110; card.OffsetBottom = 110;
        card.PivotOffset = new Vector2(360, 110);
        var col = Ui.Col(12);
        var title = Ui.Title(_title, 48, true, wrap: true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(title);
        if (_subtitle.Length > 0) col.AddChild(Ui.Text(_subtitle, 22, Ui.Ink, center: true));
        card.AddChild(col);
        AddChild(card);
        card.Scale = Vector2.One * 0.85f;
        Ui.Reveal(card, 0.2f);
        CreateTween().TweenProperty(card, "scale", Vector2.One, 0.6).SetDelay(0.2)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);

        App.I.Sound.Play(Sfx.Applause);
        var t = CreateTween();
        t.TweenInterval(Shown);
        t.TweenCallback(Callable.From(Close));
    }

    private void Dance(ShopItem? dance, Vector2 size)
    {
        var tint = dance is null ? Ui.Gold : new Color(dance.Color);
        switch (dance?.Id)
        {
            case "dance-fireworks":
                // Eight rockets burst one after another at random points in the upper two thirds.
                var rockets = CreateTween();
                for (int i = 0; i < 8; i++)
                {
                    rockets.TweenCallback(Callable.From(() => AddChild(Burst(
                        new Vector2(size.X * (0.15f + 0.7f * GD.Randf()), size.Y * (0.12f + 0.5f * GD.Randf())),
                        Vector2.One * 4, Confetti[GD.RandRange(0, Confetti.Length - 1)]))));
                    rockets.TweenInterval(0.45);
                }
                break;
            case "dance-goldrain":
                AddChild(Fall(size, tint, 160, 0.9f));
                AddChild(Fall(size, Colors.White, 40, 0.5f));
                break;
            case "dance-lightning":
                // Four strikes: a white flash and a column of sparks at a random place.
                var strikes = CreateTween();
                for (int i = 0; i < 4; i++)
                {
                    strikes.TweenCallback(Callable.From(() =>
                    {
                        App.I.Sound.Play(Sfx.Caught);
                        AddChild(Burst(new Vector2(size.X * (0.15f + 0.7f * GD.Randf()), size.Y * 0.35f),
                            new Vector2(6, size.Y * 0.35f), tint));
                        _flash.Color = tint.Lightened(0.6f) with { A = 0.5f };
                        CreateTween().TweenProperty(_flash, "color:a", 0f, 0.35);
                    }));
                    strikes.TweenInterval(0.9);
                }
                break;
            default:
                foreach (var c in Confetti) AddChild(Fall(size, c, 45, 0.55f));
                break;
        }
    }

    /// <summary>Pieces falling from a strip above the screen: confetti and golden rain.</summary>
    private static CpuParticles2D Fall(Vector2 size, Color color, int amount, float scale) => new()
    {
        Emitting = true, Amount = amount, Lifetime = 4.0, Texture = SplashScreen.Dot(),
        Position = new Vector2(size.X / 2f, -20), EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
        EmissionRectExtents = new Vector2(size.X / 2f, 10), Direction = Vector2.Down, Spread = 25f,
        InitialVelocityMin = 120f, InitialVelocityMax = 260f, Gravity = new Vector2(0, 140f),
        AngularVelocityMin = -180f, AngularVelocityMax = 180f,
        ScaleAmountMin = scale * 0.4f, ScaleAmountMax = scale, ColorRamp = SplashScreen.Ramp(color, color),
    };

    /// <summary>One explosive, additive burst of sparks that slow down and sink.</summary>
    private static CpuParticles2D Burst(Vector2 at, Vector2 extents, Color color) => new()
    {
        Emitting = true, OneShot = true, Amount = 140, Lifetime = 1.6, Explosiveness = 0.95f,
        Texture = SplashScreen.Dot(), Position = at, EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
        EmissionRectExtents = extents, Direction = Vector2.Up, Spread = 180f,
        InitialVelocityMin = 120f, InitialVelocityMax = 320f, Gravity = new Vector2(0, 160f),
        DampingMin = 60f, DampingMax = 120f, ScaleAmountMin = 0.2f, ScaleAmountMax = 0.6f,
        ColorRamp = SplashScreen.Ramp(color, color.Lightened(0.5f)),
        Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
    };

    private void Close()
    {
        // A click and the timer can both arrive; only the first closes.
        if (_closing) return;
        _closing = true;
        MouseFilter = MouseFilterEnum.Ignore;
        var t = CreateTween();
        t.TweenProperty(this, "modulate:a", 0f, 0.4);
        t.TweenCallback(Callable.From(() => { Closed?.Invoke(); QueueFree(); }));
    }
}
