/*
 * Board markers: gem stars on collectible squares, red danger tiles, and a piece pulse. Stars and
 * tiles live under a lazily created Markers node and are tracked by square or in a list. Each Show
 * call frees the previous set before building the new one, and ClearMarkers empties both along
 * with the selection highlights.
 */
using Godot;
using BriviNo.Core.Rules;
using BriviNo.Game.Characters;
using BriviNo.Game.Core;

namespace BriviNo.Game.World;

public partial class RealmsWorld : Node3D
{
    private readonly System.Collections.Generic.Dictionary<int, Node3D> _stars = new();
    private readonly System.Collections.Generic.List<Node3D> _danger = new();

    /// <summary>
    /// Recreated if missing or freed, so callers can always add to it.
    /// </summary>
    private Node3D Markers
    {
        get
        {
            if (_markers == null || !GodotObject.IsInstanceValid(_markers))
            {
                _markers = new Node3D { Name = "Markers" };
                AddChild(_markers);
            }
            return _markers;
        }
    }

    public void ShowStars(System.Collections.Generic.IEnumerable<int> squares)
    {
        foreach (var n in _stars.Values) n.QueueFree();
        _stars.Clear();
        // One shared gem material and one shared glow material for every
        // star, so any number of stars costs two materials.
        if (_gemMat == null)
            _gemMat = new StandardMaterial3D
            {
                AlbedoColor = new Color("#ffd75e"), Metallic = .9f, Roughness = .18f,
                EmissionEnabled = true, Emission = new Color("#ffb52e"),
                EmissionEnergyMultiplier = 1.4f,
            };
        if (_gemGlow == null)
            _gemGlow = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(1f, .82f, .35f, .35f),
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            };
        // i staggers the pop-in, so the nth star starts 0.08 × n s late.
        int i = 0;
        foreach (int sq in squares)
        {
            var g = new Node3D { Position = BoardBuilder.SquarePos(sq) };
            var gem = new MeshInstance3D
            {
                Name = "Gem",
                Mesh = new SphereMesh { Radius = .2f, Height = .5f, RadialSegments = 5, Rings = 2 },
                MaterialOverride = _gemMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(0, .55f, 0),
            };
            var glow = new MeshInstance3D
            {
                Mesh = new TorusMesh { InnerRadius = .28f, OuterRadius = .36f, Rings = 32, RingSegments = 8 },
                MaterialOverride = _gemGlow,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(0, .02f, 0),
            };
            g.AddChild(gem);
            g.AddChild(glow);
            Markers.AddChild(g);
            _stars[sq] = g;
            g.Scale = Vector3.One * .01f;
            var tw = g.CreateTween();
            tw.TweenInterval(.08f * i++);   // staggered reveal
            tw.TweenProperty(g, "scale", Vector3.One, .45f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            // Spins a full turn every 2.4 s relative to the current angle, so it keeps turning,
            // while the bob moves between 0.55 and 0.7.
            gem.CreateTween().SetLoops().TweenProperty(gem, "rotation:y", Mathf.Tau, 2.4f).AsRelative();
            var bob = gem.CreateTween().SetLoops();
            bob.TweenProperty(gem, "position:y", .7f, .9f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
            bob.TweenProperty(gem, "position:y", .55f, .9f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        }
    }

    /// <summary>One star was taken: it rises, swells and shrinks away.
    /// Returns false for a square with no gem.</summary>
    public bool CollectStar(int sq)
    {
        // Rises 2.2 over 0.6 s while swelling to 1.8 in 0.3 s. Chain waits for both, so the 0.3 s
        // shrink starts at 0.6 s, and then the node frees itself.
        if (!_stars.Remove(sq, out var n)) return false;
        var tw = n.CreateTween().SetParallel();
        tw.TweenProperty(n, "position:y", n.Position.Y + 2.2f, .6f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        tw.TweenProperty(n, "scale", Vector3.One * 1.8f, .3f);
        tw.Chain().TweenProperty(n, "scale", Vector3.One * .01f, .3f);
        tw.Chain().TweenCallback(Callable.From(n.QueueFree));
        return true;
    }

    /// <summary>Red tint on the given squares; null clears them.</summary>
    public void ShowDanger(System.Collections.Generic.IEnumerable<int> squares)
    {
        foreach (var n in _danger) n.QueueFree();
        _danger.Clear();
        // Null only clears.
        if (squares == null) return;
        if (_dangerMat == null)
            _dangerMat = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(1f, .16f, .2f, .32f),
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            };
        foreach (int sq in squares)
        {
            var m = new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = Vector2.One * .9f },
                MaterialOverride = _dangerMat,             // one shared - see ShowStars
                Position = BoardBuilder.SquarePos(sq) + new Vector3(0, .004f, 0),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            Markers.AddChild(m);
            _danger.Add(m);
        }
    }

    public void ClearMarkers()
    {
        ShowStars(System.Array.Empty<int>());
        ShowDanger(null);
        Highlight(null, System.Array.Empty<(int, bool)>());
    }

    /// <summary>
    /// Two swells to 1.18 and back, 0.72 s in all; a square without a live node is ignored.
    /// </summary>
    public void Pulse(int sq)
    {
        if (!_bySquare.TryGetValue(sq, out var p) || !GodotObject.IsInstanceValid(p)) return;
        var tw = p.CreateTween();
        for (int i = 0; i < 2; i++)
        {
            tw.TweenProperty(p, "scale", Vector3.One * 1.18f, .18f).SetTrans(Tween.TransitionType.Sine);
            tw.TweenProperty(p, "scale", Vector3.One, .18f).SetTrans(Tween.TransitionType.Sine);
        }
    }

}
