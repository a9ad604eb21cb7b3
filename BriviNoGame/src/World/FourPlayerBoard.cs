/*
 * Builds and animates a 3D scene for a four-player chess board, using board coordinates 0–13 on
 * each axis with the 3×3 corners cut away. Build must run first: it clears the node, lays out
 * squares, frame, inlay, edge strips, table and lights, and prepares per-player and stone piece
 * materials along with the "Pieces" container. ShowPosition draws a plain position dictionary,
 * while ShowGame and AnimateLast work from a FourGame and keep _bySq in step with the board, so
 * Pick can ray-test live piece nodes. AnimateLast plays the capture, hop, castling rook, promotion
 * and stone conversion in that order before calling its callback. Mark overlays highlights on top
 * of the squares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BriviNo.Core.Rules;
using BriviNo.Core.Four;

namespace BriviNo.Game.World;

/// <summary>
/// 4-Player Chess on a 14×14 board with 3-by-3 corners,
/// in 3D. Each player has their own Realm skin. Pieces that lose their king
/// don't get removed — they turn to stone in place.
/// </summary>
public partial class FourPlayerBoard : Node3D
{
    /// <summary>
    /// Side length of the square grid; Valid, Build's loops and StartPosition all assume 14, with
    /// the playable arms at indices 3–10.
    /// </summary>
    public const int N = 14;
    /// <summary>
    /// Container for piece nodes, created at the end of Build; ShowPosition, ShowGame and Spawn use
    /// it and fail if Build has not run.
    /// </summary>
    private Node3D _pieces = null!;
    private ThemeDef _th = null!;
    /// <summary>
    /// One material set per player, indexed by player number 0–3 and filled in Build.
    /// </summary>
    private PieceFactory.PieceMaterials[] _mats = null!;
    private PieceFactory.PieceMaterials _stone = null!;

    public static bool Valid(int x, int y)
        => x is >= 0 and < N && y is >= 0 and < N && (x is >= 3 and <= 10 || y is >= 3 and <= 10);

    /// <summary>Board coordinates (0-13 each way) to world. Y is the board top surface.</summary>
    public static Vector3 Cell(int x, int y) => new(x - 6.5f, 0.365f, y - 6.5f);

    /// <summary>
    /// Indexed by player number; it tints pieces, edge strips and capture shards.
    /// </summary>
    public static readonly Color[] PlayerColor =
        { new("#d8323f"), new("#2f7fe0"), new("#e8b730"), new("#2fae5c") };

    /// <summary>
    /// Theme ids looked up by player number when Build is asked for realm-clash squares.
    /// </summary>
    public static readonly string[] PlayerRealm = { "forge", "ocean", "goldleaf", "matrix" };
    /// <summary>
    /// Y rotation in degrees for each player, used so knights (and Soldier-style pieces, plus 90)
    /// face the same way for that player.
    /// </summary>
    private static readonly int[] Forward = { 90, 0, -90, 180 };

    /// <summary>
    /// Stone marks a piece drawn with the stone material; its Player still picks its facing.
    /// </summary>
    public readonly record struct Piece(PieceType Type, int Player, bool Stone = false);

    /// <summary>
    /// Player 0 sits on the y = 13 edge with pawns on y = 12, player 1 on x = 0, player 2 on y = 0
    /// and player 3 on x = 13. Players 2 and 3 use backA, which swaps king and queen relative to
    /// back.
    /// </summary>
    public static Dictionary<(int x, int y), Piece> StartPosition()
    {
        var d = new Dictionary<(int, int), Piece>();
        var back = new[] { PieceType.Rook, PieceType.Knight, PieceType.Bishop, PieceType.Queen,
            PieceType.King, PieceType.Bishop, PieceType.Knight, PieceType.Rook };
        var backA = new[] { PieceType.Rook, PieceType.Knight, PieceType.Bishop, PieceType.King,
            PieceType.Queen, PieceType.Bishop, PieceType.Knight, PieceType.Rook };
        for (int i = 0; i < 8; i++)
        {
            d[(3 + i, 13)] = new(back[i], 0);
            d[(3 + i, 12)] = new(PieceType.Pawn, 0);
            d[(0, 3 + i)] = new(back[i], 1);
            d[(1, 3 + i)] = new(PieceType.Pawn, 1);
            d[(3 + i, 0)] = new(backA[i], 2);
            d[(3 + i, 1)] = new(PieceType.Pawn, 2);
            d[(13, 3 + i)] = new(backA[i], 3);
            d[(12, 3 + i)] = new(PieceType.Pawn, 3);
        }
        return d;
    }

    /// <summary>
    /// Frees every existing child first, including earlier piece nodes and marks, so calling Build
    /// again rebuilds the whole scene with the new theme.
    /// </summary>
    public void Build(ThemeDef th, bool realmClash)
    {
        _th = th;
        foreach (Node c in GetChildren()) c.QueueFree();
        _marks.Clear();

        // Cross-shaped quadrilateral board.
        var sets = new Dictionary<string, (Godot.Material, Godot.Material)>();
        (Godot.Material, Godot.Material) Mats(ThemeDef t)
        {
            // Caches the light/dark square pair per theme id, so in realm-clash mode each of the
            // at most five themes builds its materials once rather than once per square.
            if (!sets.TryGetValue(t.Id, out var m))
                sets[t.Id] = m = (Materials.Square(t.Light, t, Vector2.Zero, 1.6f),
                    Materials.Square(t.Dark, t, new Vector2(0.37f, 0.21f), 1.6f));
            return m;
        }

        var quadMesh = new PlaneMesh { Size = Vector2.One };
        for (int y = 0; y < N; y++) for (int x = 0; x < N; x++)
        {
            if (!Valid(x, y)) continue;
            var t = th;
            if (realmClash)
            {
                // Assigns a square to the arm whose home rows it lies in. The cut-away corners
                // make the tests exclusive: (5,12) gives 0, (1,5) gives 1, (7,1) gives 2, (12,6)
                // gives 3, and any square with both coordinates in 3–10, such as (7,7), gives -1
                // and keeps the base theme.
                int zone = y >= 11 ? 0 : x <= 2 ? 1 : y <= 2 ? 2 : x >= 11 ? 3 : -1;
                if (zone >= 0) t = ThemeLibrary.ById(PlayerRealm[zone]);
            }
            var (light, dark) = Mats(t);
            var quad = new MeshInstance3D { Mesh = quadMesh };
            // A checkerboard by parity: (3,13) has sum 16 and is light, (4,13) is dark.
            quad.MaterialOverride = (x + y) % 2 == 0 ? light : dark;
            // Squares sit 0.001 below the nominal surface from Cell, so marks and strips raised by
            // a few thousandths stay above them.
            quad.Position = Cell(x, y) - new Vector3(0, 0.001f, 0);
            AddChild(quad);
        }

        // Frame — two crossed slabs under the board.
        var frame = th.Frame ?? MatDef.Of("#111111", 0.5f, 0.35f, 0);
        Godot.Material frameMat = th.Shimmer
            ? Materials.Square(frame, th, new Vector2(0.5f, 0.5f), 2.4f)
            : Materials.Standard(frame, 3f);
        // Each 0.36-tall slab is centred at 0.18, so its top (0.36) lies just below the squares,
        // and the two crossed boxes follow the cross outline.
        foreach (var (w, d) in new (float, float)[] { (15.8f, 9.8f), (9.8f, 15.8f) })
        {
            var slab = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(w, 0.36f, d) } };
            slab.MaterialOverride = frameMat;
            slab.Position = new Vector3(0, 0.18f, 0);
            AddChild(slab);
        }

        // Inlay strips at the perimeter between the outer row/col and the frame.
        string inlay = th.Inlay;
        if (inlay != null)
        {
            var strip = Materials.Emissive(new(inlay), th.InlayGlow * 1.4f);
            // Twelve corners of the cross outline in world units: arms run from -4 to 4 across and
            // reach ±7. Index i joins to i + 1, with the modulo closing the loop back to the first
            // point.
            var pts = new (float, float)[] {
                (-4, -7), (4, -7), (4, -4), (7, -4), (7, 4), (4, 4), (4, 7), (-4, 7), (-4, 4), (-7, 4), (-7, -4), (-4, -4) };
            for (int i = 0; i < pts.Length; i++)
            {
                var (ax, ay) = pts[i]; var (bx, by) = pts[(i + 1) % pts.Length];
                // Pushes a vertical strip 0.09 outward by the sign of its position. For
                // (4,-7)→(4,-4), mx = +0.09, so the strip sits at x = 4.09, z = -5.5. For a
                // segment crossing the centre line, such as (-4,-7)→(4,-7), the sign is 0 and mx
                // stays 0.
                var mx = Math.Sign(ax + bx) * (ax == bx ? 0.09f : 0);
                var my = Math.Sign(ay + by) * (ay == by ? 0.09f : 0);
                // The extra 0.18 makes adjacent strips overlap at the corners: the segment from z
                // = -7 to z = -4 gets length 3.18.
                float len = Math.Abs(bx - ax) + Math.Abs(by - ay) + 0.18f;
                var line = new MeshInstance3D { Mesh = new BoxMesh { Size = ax == bx ? new Vector3(0.035f, 0.01f, len) : new Vector3(len, 0.01f, 0.035f) } };
                line.MaterialOverride = strip;
                line.Position = new Vector3((ax + bx) / 2 + mx, 0.369f, (ay + by) / 2 + my);
                line.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                AddChild(line);
            }
        }

        // A glowing strip along each player's edge, in their color.
        for (int pl = 0; pl < 4; pl++)
        {
            var glow = Materials.Emissive(PlayerColor[pl], 1.6f, 0.95f);
            // Each strip lies 7.45 from the centre on that player's home edge; the outer squares
            // end at ±7. It is 8 long, matching the eight-square width of an arm.
            var (cp, cs) = pl switch
            {
                0 => (new Vector3(0, 0.37f, 7.45f), new Vector3(8, 0.012f, 0.16f)),
                1 => (new Vector3(-7.45f, 0.37f, 0), new Vector3(0.16f, 0.012f, 8)),
                2 => (new Vector3(0, 0.37f, -7.45f), new Vector3(8, 0.012f, 0.16f)),
                _ => (new Vector3(7.45f, 0.37f, 0), new Vector3(0.16f, 0.012f, 8)),
            };
            var edge = new MeshInstance3D { Mesh = new BoxMesh { Size = cs } };
            edge.MaterialOverride = glow;
            edge.Position = cp;
            edge.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            AddChild(edge);
        }

        // The polished table under it.
        var tableColor = new Color(th.Table).Lerp(new Color(th.Bg), 0.3f);
        var trimColor = new Color(th.Ui).Lerp(Godot.Colors.White, 0.25f);
        var accentColor = new Color(th.Swatch[1]).Lerp(new Color(th.Ui), 0.5f);
        var tableMat = Materials.Standard(new MatDef
        {
            Color = "#ffffff",
            Rough = 0.1f,
            Metal = 0.05f,
            Map = $"marble:#{tableColor.ToHtml(false)}:#{trimColor.ToHtml(false)}:#{accentColor.ToHtml(false)}",
            Clearcoat = 1.0f,
            ClearcoatRough = 0.5f,
        }, 9f);
        // The unit cylinder is scaled to radius 10.6 and centred at -0.211 with height 0.42, so
        // its top is at -0.001, just under the frame's bottom at 0.
        var tp = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 1, BottomRadius = 1, Height = 0.42f, RadialSegments = 160 } };
        tp.MaterialOverride = tableMat;
        tp.Position = new Vector3(0, -0.211f, 0);
        tp.Scale = new Vector3(10.6f, 1f, 10.6f);
        AddChild(tp);
        // The pedestal is 9 tall and centred at -4.92, so its top meets the table's underside at
        // about -0.42.
        var bar = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 3, BottomRadius = 4.4f, Height = 9, RadialSegments = 64 } };
        var bas = new StandardMaterial3D { AlbedoColor = new Color(th.Bg).Darkened(0.4f), Metallic = 0.6f, Roughness = 0.35f };
        bar.MaterialOverride = bas;
        bar.Position = new Vector3(0, -4.92f, 0);
        AddChild(bar);

        // Four lights, one per side.
        foreach (var l in new (float x, float z)[] { (0, 5.2f), (-5.2f, 0), (0, -5.2f), (5.2f, 0) })
        {
            // One spot over each arm at height 9.5, rotated -90° about X to point straight down.
            var light = new SpotLight3D
            {
                LightColor = new Color(th.KeyColor).Lerp(Godot.Colors.White, 0.6f),
                LightEnergy = 4.5f * th.BoardLight,
                LightSpecular = 0.08f,
                SpotRange = 14,
                SpotAngle = 32,
                SpotAngleAttenuation = 0.3f,
                ShadowEnabled = false,
                Position = new Vector3(l.x, 9.5f, l.z),
                RotationDegrees = new Vector3(-90, 0, 0),
            };
            AddChild(light);
        }

        // Every piece is later created as PieceColor.White, so W and B share the same
        // player-tinted material. Player colour is lightened 12% toward white.
        _mats = new PieceFactory.PieceMaterials[4];
        var baseMats = PieceFactory.MaterialsFor(th);
        for (int pl = 0; pl < 4; pl++)
        {
            var pc = PlayerColor[pl];
            var wood = th.White with { Color = "#" + pc.Lerp(Godot.Colors.White, 0.12f).ToHtml(false) };
            var m = Materials.Piece(wood, th, 1f);
            // When the theme has a second white material, its colour is pulled 70% toward the
            // player colour. Otherwise the base W2 is kept, unless it is the same object as base
            // W, in which case the tinted main material stands in.
            var acc = th.White2 != null
                ? Materials.Piece(th.White2 with { Color = "#" + new Color(th.White2.Color).Lerp(pc, 0.7f).ToHtml(false) }, th, 1f)
                : null;
            _mats[pl] = new PieceFactory.PieceMaterials
            {
                W = m, B = m, W2 = acc ?? (baseMats.W2 == baseMats.W ? m : baseMats.W2), B2 = acc ?? (baseMats.W2 == baseMats.W ? m : baseMats.W2),
                W3 = m, B3 = m, Acc = baseMats.Acc,
                EdgeW = Materials.Emissive(pc, 2f), EdgeB = Materials.Emissive(pc, 2f),
            };
        }
        var stoneMat = Materials.Standard(new MatDef { Color = "#d9d6cf", Rough = 0.85f, Metal = 0, Map = "marble:#b9b6ae:#e4e1da:#8f8c86" }, 2f);
        // One stone material fills every slot, so stone pieces look uniform whatever parts
        // PieceFactory gives them.
        _stone = new PieceFactory.PieceMaterials { W = stoneMat, B = stoneMat, W2 = stoneMat, B2 = stoneMat, W3 = stoneMat, B3 = stoneMat, Acc = stoneMat, EdgeW = stoneMat, EdgeB = stoneMat };

        _pieces = new Node3D { Name = "Pieces" };
        AddChild(_pieces);
    }

    /// <summary>
    /// Redraws from a coordinate dictionary without touching _bySq, so Pick and AnimateLast do not
    /// see pieces placed this way.
    /// </summary>
    public void ShowPosition(IReadOnlyDictionary<(int x, int y), Piece> pos)
    {
        foreach (Node c in _pieces.GetChildren()) c.QueueFree();
        foreach (var ((x, y), piece) in pos)
        {
            var m = piece.Stone ? _stone : _mats[piece.Player];
            var n = PieceFactory.Create(piece.Type, PieceColor.White, _th, m);
            n.Position = Cell(x, y);
            if (piece.Type == PieceType.Knight)
                n.RotationDegrees = new Vector3(0, Forward[piece.Player], 0);
            else if (_th.Style == PieceStyle.Soldier)
                n.RotationDegrees = new Vector3(0, Forward[piece.Player] + 90, 0);
            if (piece.Stone)
                n.RotationDegrees += new Vector3(0, 0, 0);
            _pieces.AddChild(n);
        }
    }

    /// <summary>
    /// Maps a square index to the node currently drawn there. AnimateLast, TurnToStone and Pick
    /// read it; ShowGame rebuilds it.
    /// </summary>
    private readonly Dictionary<int, PieceNode> _bySq = new();
    /// <summary>
    /// Records per player that the army already shows as stone, so TurnToStone converts each
    /// eliminated player once.
    /// </summary>
    private readonly Dictionary<int, bool> _stoneShown = new();
    public bool Animating { get; private set; }

    /// <summary>
    /// A Dead piece gets the stone material but still keeps its player's facing.
    /// </summary>
    private PieceNode Spawn(FourPiece pc, int sq)
    {
        var m = pc.Dead ? _stone : _mats[pc.Player];
        var node = PieceFactory.Create(pc.Type, PieceColor.White, _th, m);
        node.Position = Cell(FourGame.X(sq), FourGame.Y(sq));
        if (pc.Type == PieceType.Knight)
            node.RotationDegrees = new Vector3(0, Forward[pc.Player], 0);
        else if (_th.Style == PieceStyle.Soldier)
            node.RotationDegrees = new Vector3(0, Forward[pc.Player] + 90, 0);
        _pieces.AddChild(node);
        return node;
    }

    /// <summary>Non-animated render — used on load/undo/redo.</summary>
    public void ShowGame(FourGame g)
    {
        foreach (Node c in _pieces.GetChildren()) c.QueueFree();
        _bySq.Clear();
        for (int sq = 0; sq < g.Board.Length; sq++)
            if (g.Board[sq] is { } pc)
                _bySq[sq] = Spawn(pc, sq);
        // Players already out are marked as shown, because Spawn has drawn their Dead pieces as
        // stone, and the later TurnToStone must not replay the conversion.
        for (int i = 0; i < 4; i++) _stoneShown[i] = !g.Alive[i];
    }

    /// <summary>Animates the last move in g.Moves, then calls done.</summary>
    public void AnimateLast(FourGame g, System.Action done)
    {
        // With no moves recorded there is nothing to play, and the callback still fires so the
        // caller can continue.
        if (g.Moves.Count == 0) { done(); return; }
        var rec = g.Moves[^1];
        var m = rec.Move;
        Animating = true;

        // Whatever stood on the target square shatters — in its owner's color, or stone grey.
        if (_bySq.Remove(m.To, out var victim))
        {
            // A captured piece that was still alive shatters in its owner's colour; a stone or
            // missing capture record gives grey.
            var vc = rec.Captured is { } c && !c.Dead ? PlayerColor[c.Player] : new Color("#b9b6ae");
            Shatter(victim, vc);
        }
        // If no node is on the origin square, the view is out of step with the game. A full
        // ShowGame redraw replaces the animation, and done fires at once.
        if (!_bySq.Remove(m.From, out var mover)) { ShowGame(g); Animating = false; done(); return; }
        // The mover is keyed at its destination before the hop starts, so lookups during the
        // animation already find it there.
        _bySq[m.To] = mover;

        var to = Cell(FourGame.X(m.To), FourGame.Y(m.To));
        Arc(mover, mover.Position, to, 0.5f, () =>
        {
            // Castling: the rook jumps too.
            if (m.IsCastle && _bySq.Remove(m.RookFrom, out var rook))
            {
                _bySq[m.RookTo] = rook;
                Arc(rook, rook.Position, Cell(FourGame.X(m.RookTo), FourGame.Y(m.RookTo)), 0.4f, null);
            }
            // Promotion: the pawn is now the promoted piece.
            if (m.Promotion && g.Board[m.To] is { } pp)
            {
                // The pawn node is replaced by a fresh node built from the game's board entry. It
                // grows from 0.2 scale with a slight overshoot.
                mover.QueueFree();
                var nn = Spawn(pp, m.To);
                _bySq[m.To] = nn;
                nn.Scale = Vector3.One * 0.2f;
                nn.CreateTween().TweenProperty(nn, "scale", Vector3.One, 0.5).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            }
            // Stone conversion starts only after all move effects, and Animating stays true until
            // the very end so callers can hold input.
            TurnToStone(g);
            Animating = false;
            done();
        });
    }

    // Turn eliminated players' armies to stone, one piece after another, with a little pop.
    private void TurnToStone(FourGame g)
    {
        for (int pl = 0; pl < 4; pl++)
        {
            // A player is converted once: only when no longer alive and not yet shown as stone.
            if (g.Alive[pl] || _stoneShown.GetValueOrDefault(pl)) continue;
            _stoneShown[pl] = true;
            int i = 0;
            // Works on a snapshot of the square map while callbacks later overwrite entries.
            // Ownership comes from the game board, not from the node.
            foreach (var (sq, old) in _bySq.ToList())
            {
                if (g.Board[sq] is not { } pc || pc.Player != pl) continue;
                var t = CreateTween();
                // Staggers each piece by 0.05 s: the tenth converted piece starts at 0.45 s.
                t.TweenInterval(0.05 * i++);
                t.TweenCallback(Callable.From(() =>
                {
                    // Skips the swap if a redraw has freed the node during the delay, which avoids
                    // spawning a stray stone piece over a fresh position.
                    if (!GodotObject.IsInstanceValid(old)) return;
                    var n = Spawn(pc with { Dead = true }, sq);
                    n.Rotation = old.Rotation;
                    _bySq[sq] = n;
                    old.QueueFree();
                    n.Scale = new Vector3(1.12f, 0.9f, 1.12f);
                    n.CreateTween().TweenProperty(n, "scale", Vector3.One, 0.35).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
                    Dust(n.Position);
                }));
            }
        }
    }

    /// <summary>Arcing hop: lift, travel, drop.</summary>
    private static void Arc(Node3D n, Vector3 from, Vector3 to, float seconds, System.Action done)
    {
        // Peak height grows with distance: a four-square hop rises 0.7 + 4 × 0.07 = 0.98.
        float h = 0.7f + from.DistanceTo(to) * 0.07f;
        var t = n.CreateTween();
        t.TweenMethod(Callable.From((float p) =>
        {
            var pos = from.Lerp(to, p);
            // sin(p·π) is 0 at both ends and 1 at the midpoint, so the piece leaves and lands
            // exactly at the given points and is highest halfway.
            pos.Y += Mathf.Sin(p * Mathf.Pi) * h;
            n.Position = pos;
        }), 0f, 1f, seconds).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        // The callback is queued after the motion tween, so it runs only when the piece has
        // landed; a null callback is allowed.
        if (done != null) t.TweenCallback(Callable.From(done));
    }

    /// <summary>A piece squashes flat and bursts into shards, then is freed.</summary>
    private void Shatter(Node3D victim, Color c)
    {
        var at = victim.Position + new Vector3(0, 0.5f, 0);
        var t = victim.CreateTween();
        // The piece flattens over 0.18 s and is freed right after, while the shards keep flying.
        t.TweenProperty(victim, "scale", new Vector3(1.25f, 0.2f, 1.25f), 0.18).SetTrans(Tween.TransitionType.Quad);
        t.TweenCallback(Callable.From(victim.QueueFree));
        var shards = new CpuParticles3D
        {
            Emitting = true, OneShot = true, Amount = 48, Lifetime = 1.1,
            Explosiveness = 1f, Position = at,
            Mesh = new BoxMesh { Size = new Vector3(0.07f, 0.07f, 0.02f) },
            Direction = Vector3.Up, Spread = 70, InitialVelocityMin = 1.8f, InitialVelocityMax = 4,
            Gravity = new Vector3(0, -9, 0), AngularVelocityMin = -500, AngularVelocityMax = 500,
            ScaleAmountMin = 0.6f, ScaleAmountMax = 1.4f,
        };
        var m = new StandardMaterial3D { AlbedoColor = c, Metallic = 0.4f, Roughness = 0.3f, EmissionEnabled = true, Emission = c, EmissionEnergyMultiplier = 0.6f };
        shards.MaterialOverride = m;
        AddChild(shards);
        // The timer outlasts the 1.1 s particle lifetime before freeing the emitter. The second
        // argument lets it run while the tree is paused, and the validity check covers an emitter
        // already freed by a rebuild.
        GetTree().CreateTimer(1.6, true).Timeout += () => { if (GodotObject.IsInstanceValid(shards)) shards.QueueFree(); };
    }

    private void Dust(Vector3 at)
    {
        var d = new CpuParticles3D
        {
            Emitting = true, OneShot = true, Amount = 14, Lifetime = 0.8,
            Explosiveness = 0.9f, Position = at + new Vector3(0, 0.1f, 0),
            Mesh = new SphereMesh { Radius = 0.05f, Height = 0.1f },
            Direction = Vector3.Up, Spread = 80, InitialVelocityMin = 0.4f, InitialVelocityMax = 1.1f,
            Gravity = new Vector3(0, -1.5f, 0), ScaleAmountMin = 0.6f, ScaleAmountMax = 1.5f,
        };
        d.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color("#c9c6bf"), Roughness = 1f };
        AddChild(d);
        // Freed after 1.2 s, longer than the 0.8 s lifetime, with the same guard as in Shatter.
        GetTree().CreateTimer(1.2, true).Timeout += () => { if (GodotObject.IsInstanceValid(d)) d.QueueFree(); };
    }

    // Click picking — raycast against pieces, fallback to plane for empty squares.
    public int? Pick(Camera3D cam, Vector2 screen)
    {
        var o = cam.ProjectRayOrigin(screen);
        var d = cam.ProjectRayNormal(screen);
        float best = float.MaxValue;
        int? hit = null;
        // Each piece counts as a vertical cylinder of radius 0.3 (0.09 = 0.3²) around its
        // position. Solving the ray's horizontal distance against that radius gives a quadratic in
        // t.
        foreach (var (sq, node) in _bySq)
        {
            if (!GodotObject.IsInstanceValid(node)) continue;
            var pos = node.Position;
            float h = PieceFactory.HeightOf(node.Type);
            float dx = o.X - pos.X, dz = o.Z - pos.Z;
            float a = d.X * d.X + d.Z * d.Z;
            float b = 2 * (dx * d.X + dz * d.Z);
            float c = dx * dx + dz * dz - 0.09f;
            float disc = b * b - 4 * a * c;
            // A negative discriminant means the ray misses the cylinder. A near-zero a means the
            // ray is almost vertical, and the quadratic breaks down.
            if (disc < 0 || a < 1e-6f) continue;
            // The smaller root is the entry point. Keeping the least t picks the piece nearest the
            // camera when several overlap on screen.
            float t = (-b - Mathf.Sqrt(disc)) / (2 * a);
            if (t < 0 || t >= best) continue;
            float hitY = o.Y + d.Y * t;
            // The hit only counts if it falls between the piece's base and its height from
            // PieceFactory, so rays passing over short pieces are not caught.
            if (hitY < pos.Y || hitY > pos.Y + h) continue;
            best = t;
            hit = sq;
        }
        if (hit != null) return hit;
        // A ray parallel to the board never reaches the plane.
        if (Mathf.Abs(d.Y) < 1e-5f) return null;
        // The fallback intersects a plane at 0.36, just under the square surface, and rejects
        // planes behind the camera.
        float tt = (0.36f - o.Y) / d.Y;
        if (tt < 0) return null;
        var p = o + d * tt;
        // Undoes Cell's -6.5 shift, with square edges at whole units: world x = 0.2 gives
        // floor(7.2) = 7, whose centre Cell puts at 0.5. Points in the cut corners or off the
        // board return null.
        int x = Mathf.FloorToInt(p.X + 7), y = Mathf.FloorToInt(p.Z + 7);
        return Valid(x, y) ? FourGame.Sq(x, y) : null;
    }

    private readonly List<Node3D> _marks = new();

    /// <summary>
    /// Each call replaces every previous highlight. Inputs are board coordinates, not square
    /// indices.
    /// </summary>
    public void Mark(IEnumerable<(int x, int y)> last, (int x, int y)? check, IEnumerable<(int x, int y)> dots)
    {
        foreach (var m in _marks) m.QueueFree();
        _marks.Clear();
        var ui = new Color(_th.Ui);
        var quad = new PlaneMesh { Size = Vector2.One * 0.98f };
        // Last-move squares get a faint theme-UI glow, the check square a strong red, and target
        // dots a bright disc.
        foreach (var (x, y) in last)
        {
            var m = new MeshInstance3D { Mesh = quad };
            m.MaterialOverride = Materials.Emissive(ui, 0.35f, 0.14f);
            // Lifts of 0.004, 0.005 and 0.008 stack the layers so a dot over a last-move or check
            // square draws on top without flicker.
            AddMark(m, x, y, 0.004f);
        }
        if (check is { } c)
        {
            var m = new MeshInstance3D { Mesh = new PlaneMesh { Size = Vector2.One * 0.96f } };
            m.MaterialOverride = Materials.Emissive(new("#ff2a3a"), 1.6f, 0.55f);
            AddMark(m, c.x, c.y, 0.005f);
        }
        foreach (var (x, y) in dots)
        {
            var m = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.13f, BottomRadius = 0.13f, Height = 0.01f } };
            m.MaterialOverride = Materials.Emissive(ui, 1.8f, 0.7f);
            AddMark(m, x, y, 0.008f);
        }
    }

    private void AddMark(MeshInstance3D m, int x, int y, float lift)
    {
        m.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        m.Position = Cell(x, y) + new Vector3(0, lift, 0);
        AddChild(m);
        _marks.Add(m);
    }

    /// <summary>
    /// Builds a demo position from the start layout. Go moves whatever is on the origin and does
    /// nothing if it is empty, so later steps act on earlier results.
    /// </summary>
    public static Dictionary<(int x, int y), Piece> SamplePosition()
    {
        var d = StartPosition();
        void Go((int x, int y) from, (int x, int y) to) { if (d.Remove(from, out var p)) d[to] = p; }
        // scatter a few moves so all four corners read
        Go((7, 12), (7, 10)); Go((6, 12), (6, 11)); Go((8, 13), (9, 10)); Go((6, 13), (8, 8));
        Go((1, 7), (3, 7)); Go((1, 6), (2, 6)); Go((0, 9), (2, 10)); Go((0, 6), (5, 3));
        Go((6, 1), (6, 3)); Go((7, 1), (7, 2)); Go((5, 0), (9, 4)); Go((4, 0), (5, 2));
        Go((12, 6), (10, 6)); Go((12, 7), (11, 7)); Go((13, 4), (11, 3));
        // (11,7) is removed after the earlier Go moved player 3's pawn there, and (12,5) is an
        // unmoved player 3 pawn.
        d.Remove((12, 5)); d.Remove((11, 7)); // a couple of captured pieces
        // one player is stone
        foreach (var k in d.Keys.ToList()) if (d[k].Player == 3) d[k] = d[k] with { Stone = true };
        return d;
    }
}
