/*
 * Owns the two-player chess scene: _Ready creates the camera, the environment holder, the hand rig
 * and a Pieces root, and ApplyTheme then builds everything theme-dependent under one per-theme
 * node, so a theme change frees and rebuilds it in one step. Piece nodes are indexed by square in
 * _bySquare, and captured ones sit in per-side trays. ShowPosition rebuilds both from a rules
 * Position, while AnimateMove updates them move by move and tweens the change. A move counter lets
 * a full redraw cancel any landing callback still pending. Mouse releases that are not drags
 * become square indices through PickSquare and are raised as SquareClicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BriviNo.Core.Rules;
using BriviNo.Game.Characters;
using BriviNo.Game.Core;
using BriviNo.Game.World.Rooms;

namespace BriviNo.Game.World;

/// <summary>The 3D scene: board, camera, and the pieces on it.</summary>
public partial class RealmsWorld : Node3D
{
    public OrbitCamera Camera { get; private set; }
    public OpponentBanner Banner { get; private set; }
    public HandRig Hands { get; private set; }
    public BoardBuilder Board { get; private set; }
    /// <summary>
    /// The looping ghost piece from ShowGhost, or null; ClearGhost frees it.
    /// </summary>
    private Node3D _ghost;
    /// <summary>
    /// Clicks only become SquareClicked while this is true and no move is animating.
    /// </summary>
    public bool Interactive { get; set; }
    /// <summary>
    /// The player's colour, or null. Trails, fork rewards and streak effects apply only to the side
    /// equal to it, and ApplyStreak does nothing while it is null.
    /// </summary>
    public PieceColor? LocalSide { get; set; }
    /// <summary>
    /// Set from the start of AnimateMove until 0.12 s after the landing, and cleared by
    /// ShowPosition; input is ignored meanwhile.
    /// </summary>
    public bool Animating { get; private set; }

    /// <summary>
    /// Parent of the lights, board, backdrop, banner and four-player board; ApplyTheme frees it and
    /// makes a new one.
    /// </summary>
    private Node3D _themeRoot;
    /// <summary>
    /// Holds every piece node, both on the board and in the trays; ShowPosition empties it and
    /// ShowFourPlayer hides it.
    /// </summary>
    private Node3D _pieces;
    private WorldEnvironment _env;
    private PieceFactory.PieceMaterials _mats;
    /// <summary>
    /// Square index 0–63 to the node standing there. AnimateMove keeps it current move by move, so
    /// PickSquare, React and Pulse can read it while a move is still animating.
    /// </summary>
    private readonly Dictionary<int, PieceNode> _bySquare = new();
    /// <summary>
    /// Captured piece nodes per capturing colour, in capture order; the list length picks the next
    /// tray slot.
    /// </summary>
    private readonly Dictionary<PieceColor, List<PieceNode>> _trays =
        new() { [PieceColor.White] = new(), [PieceColor.Black] = new() };
    public ThemeDef Theme { get; private set; } = ThemeLibrary.All[0];
    private string _opponentName = "Stockfish";
    private int? _opponentElo;
    private bool _handsOn = true;
    /// <summary>
    /// Where the left button went down, compared on release to tell a click from a camera drag.
    /// </summary>
    private Vector2 _pressPos;
    /// <summary>
    /// Bumped by ShowPosition and by each AnimateMove. A landing callback that sees a different
    /// value has been superseded and does nothing.
    /// </summary>
    private int _moveId;

    /// <summary>
    /// While set, React, Trail and ApplyStreak add no effects and AnimateMove plays no sounds. It
    /// is static, so it covers every instance.
    /// </summary>
    public static bool Silent { get; set; }

    public event System.Action<int> SquareClicked;

    /// <summary>
    /// Builds only the theme-independent nodes. AnimateMove and Highlight dereference Board, which
    /// only ApplyTheme creates, so ApplyTheme has to run before they are used.
    /// </summary>
    public override void _Ready()
    {
        Name = "World";

        Camera = new OrbitCamera { Name = "Camera" };
        AddChild(Camera);
        Camera.MakeCurrent();

        _env = new WorldEnvironment();
        AddChild(_env);

        Hands = new HandRig();
        AddChild(Hands);
        Hands.Build();

        _pieces = new Node3D { Name = "Pieces" };
        AddChild(_pieces);
    }

    /// <summary>
    /// The four-player board while it is shown, else null; ApplyTheme rebuilds it when set.
    /// </summary>
    public FourPlayerBoard Four { get; private set; }
    public event System.Action<FourPlayerBoard> FourRebuilt;
    /// <summary>
    /// The realmClash flag of the last ShowFourPlayer call, reused when a theme change rebuilds
    /// that board.
    /// </summary>
    private bool _fourClash;
    private RoomDome _roomNode;
    private Node3D _markers;
    /// <summary>
    /// Shared by every star and danger marker across all instances; each is created on first use.
    /// </summary>
    private static StandardMaterial3D _gemMat, _gemGlow, _dangerMat;

    public void SetOpponent(string name, int? elo = null)
    {
        // Stored so that a later ApplyTheme builds the new banner with them; a banner that already
        // exists updates at once.
        _opponentName = name;
        _opponentElo = elo;
        Banner?.SetOpponentName(name);
        Banner?.SetRating(elo);
    }

    public void ApplyTheme(string id, Position position = null)
    {
        Theme = ThemeLibrary.ById(id);
        // With a room attached the walls ARE the environment — the stage
        // backdrop would raise a wall around the visitor.
        BoardBuilder.InRoom = Room != null;
        // Learn which textures this theme needs, then kick off their load so
        // every material below already has its maps when it's first used —
        // no finish pops in with a piece.
        Tex.Prewarm(new[] { Theme.White, Theme.Black, Theme.White2, Theme.Black2,
            Theme.White3, Theme.Black3, Theme.Light, Theme.Dark, Theme.Frame, Theme.Accent }
            .Where(m => m != null).SelectMany(m => new[] { m.Map, m.MetalMap, m.NormalMap, m.EmissiveMap })
            .Where(n => n != null));
        // The old root and everything under it, including any four-player board, is freed at the
        // end of the frame.
        _themeRoot?.QueueFree();
        _themeRoot = new Node3D { Name = "Theme_" + Theme.Id };
        AddChild(_themeRoot);

        // BuildEnvironment must come first, because it replaces _env.Environment, which the room
        // exposure and ApplyHallLook read next.
        BuildEnvironment(Theme);
        _roomNode?.SetExposure(_env.Environment.TonemapExposure);
        ApplyHallLook();

        // The set choice is the user's, not the theme's, so carry it over.
        string set = App.I.Settings.SetId;
        // The user's piece set is kept only if its data exists; otherwise the factory gets null.
        PieceFactory.SetId = set != null && Living.LivingData.Exists("set", set) ? set : null;

        Board = new BoardBuilder();
        Board.Build(Theme);
        // Pieces read the board's Ride through a shared static; ShowFourPlayer clears it and
        // HideFourPlayer restores it.
        PieceNode.Ride = Board.Ride;
        _roomNode?.SetColumnTop(Board.ColumnTop);
        _themeRoot.AddChild(Board.Root);

        App.I.Sound.SetAmbience(Theme.Scenery);
        if (Room == null)
        {
            var backdrop = new Backdrop();
            _themeRoot.AddChild(backdrop);
            backdrop.Build(Theme);
        }

        Banner = new OpponentBanner();
        _themeRoot.AddChild(Banner);
        Banner.Build(Theme, _opponentName, _opponentElo);

        // The materials must exist before ShowPosition, which builds every piece with them.
        _mats = PieceFactory.MaterialsFor(Theme);

        // CapturedTypes snapshots the trays before ShowPosition clears them, so captures survive
        // the theme change in the new style; a null position means the starting position.
        ShowPosition(position ?? BriviNo.Core.Rules.Position.Start(),
            CapturedTypes(PieceColor.White), CapturedTypes(PieceColor.Black));

        if (Four != null)
        {
            // The old board went with the freed theme root, so the reference is dropped and
            // ShowFourPlayer builds a new one under the new root with the stored clash flag.
            Four = null;
            FourRebuilt?.Invoke(ShowFourPlayer(_fourClash));
        }
    }

    /// <summary>
    /// Reduces each tray node to its type and side, so the tray can be recreated from scratch.
    /// </summary>
    private List<Piece> CapturedTypes(PieceColor capturer) =>
        _trays[capturer].Select(p => new Piece(p.Type, p.Side)).ToList();

    /// <summary>
    /// The quality setting gates the costly parts. Performance turns off glow, key-light shadows
    /// and the reflection probe; Ultra adds SSAO, SSR and a sized key light. Every light goes under
    /// _themeRoot, so the next ApplyTheme removes them.
    /// </summary>
    private void BuildEnvironment(ThemeDef th)
    {
        bool perf = App.I.Settings.Quality == "Performance";
        bool ultra = App.I.Settings.Quality == "Ultra";

        var sky = new Sky();
        sky.SkyMaterial = new ProceduralSkyMaterial
        {
            SkyTopColor = new Color(th.HemiSky).Darkened(0.55f),
            SkyHorizonColor = new Color(th.FogColor).Lightened(0.15f),
            GroundBottomColor = new Color(th.HemiGround),
            GroundHorizonColor = new Color(th.FogColor),
            SunAngleMax = 30f,
            SkyEnergyMultiplier = th.Env * 1.4f,
        };

        // The background is a flat colour; the sky serves only as the source of reflected light.
        // Ambient energy never drops below 0.95: a HemiIntensity of 0.5 gives 0.8, which is raised
        // to 0.95.
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(th.Bg),
            Sky = sky,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(th.HemiSky).Lerp(new Color(th.HemiGround), 0.35f).Lerp(Colors.White, 0.25f),
            AmbientLightEnergy = Mathf.Max(0.95f, th.HemiIntensity * 1.6f),
            ReflectedLightSource = Godot.Environment.ReflectionSource.Sky,
            TonemapMode = Godot.Environment.ToneMapper.Aces,
            TonemapExposure = th.Exposure + 0.33f,
            TonemapWhite = 6f,

            GlowEnabled = !perf,
            GlowIntensity = 0.35f + th.Bloom * 1.4f,
            GlowBloom = th.Bloom * 0.25f,
            GlowHdrThreshold = 1.0f,
            GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Softlight,

            FogEnabled = true,
            FogLightColor = new Color(th.FogColor),
            FogDensity = th.FogDensity * 0.4f,
            FogSkyAffect = 0.6f,
            FogAerialPerspective = 0.2f,

            SsaoEnabled = ultra,
            SsaoRadius = 0.6f,
            SsaoIntensity = 1.4f,

            SsrEnabled = ultra,
            SsrMaxSteps = 32,
            SsrFadeIn = 0.15f,
            SsrFadeOut = 2.0f,
            SsrDepthTolerance = 0.2f,

            AdjustmentEnabled = true,
            AdjustmentSaturation = 1.05f,
            AdjustmentContrast = 1.04f,
        };
        _env.Environment = env;

        // One overhead key light with a tight cone; fill, bounce and rim
        // lights follow.
        var key = new SpotLight3D
        {
            LightColor = new Color(th.KeyColor),
            LightEnergy = th.KeyIntensity / 300f * 2.4f,
            SpotRange = 30f,
            SpotAngle = 38f,
            SpotAngleAttenuation = 0.6f,
            ShadowEnabled = !perf,
            ShadowBlur = 1.5f,
            LightSize = ultra ? 0.6f : 0f,     // area light → real contact shadows
            Position = new Vector3(3.5f, 13f, 6.5f),
        };
        // LookAt needs the node in the scene tree, so the light is added first; _themeRoot is
        // already in the tree. A KeyIntensity of 300 gives energy 2.4.
        _themeRoot.AddChild(key);
        key.LookAt(new Vector3(0f, 0f, 0f), Vector3.Up);

        // A soft, shadowless light from above for faces and piece tops.
        var face = new SpotLight3D
        {
            LightColor = new Color(th.KeyColor).Lerp(Colors.White, 0.6f),
            LightEnergy = 7.5f * th.BoardLight,
            SpotRange = 17.0f,
            SpotAngle = 42f,
            SpotAngleAttenuation = 0.25f,
            ShadowEnabled = false,
            Position = new Vector3(0f, 10.5f, 0.6f),
            // Straight down, so it pools around all the pieces, white and
            // black alike, with no side to favour.
            RotationDegrees = new Vector3(-90f, 0f, 0f),
        };
        _themeRoot.AddChild(face);

        var fill = new SpotLight3D
        {
            LightColor = new Color(th.KeyColor).Lerp(Colors.White, 0.75f),
            LightEnergy = 3.2f * th.BoardLight,
            SpotRange = 22f,
            SpotAngle = 32f,
            SpotAngleAttenuation = 0.4f,
            ShadowEnabled = false,
            LightSpecular = 0.25f,
            Position = new Vector3(0f, 6.5f, 11f),
        };
        _themeRoot.AddChild(fill);
        // Added before LookAt for the same reason as the key light; it aims just above the board
        // centre.
        fill.LookAt(new Vector3(0f, 0.4f, 0f), Vector3.Up);

        var bounce = new DirectionalLight3D
        {
            LightColor = new Color(th.HemiSky),
            LightEnergy = th.HemiIntensity * 0.35f,
            ShadowEnabled = false,
            RotationDegrees = new Vector3(-60f, -140f, 0f),
        };
        _themeRoot.AddChild(bounce);

        // Two rim lights behind the board at x ±7; an intensity of 40 yields energy 1.6.
        _themeRoot.AddChild(new OmniLight3D
        {
            LightColor = new Color(th.RimA),
            LightEnergy = th.RimAIntensity / 40f * 1.6f,
            OmniRange = 14f,
            Position = new Vector3(-7f, 3.2f, -4.5f),
        });
        _themeRoot.AddChild(new OmniLight3D
        {
            LightColor = new Color(th.RimB),
            LightEnergy = th.RimBIntensity / 40f * 1.6f,
            OmniRange = 14f,
            Position = new Vector3(7f, 3.2f, -4.5f),
        });

        // With UpdateMode Once it captures when it enters the tree, not every frame.
        if (!perf) _themeRoot.AddChild(new ReflectionProbe
        {
            Size = new Vector3(24, 12, 24), Position = new Vector3(0, 2.5f, 0),
            BoxProjection = false, UpdateMode = ReflectionProbe.UpdateModeEnum.Once,
            Intensity = th.Env + 0.3f, MaxDistance = 40
        });
    }

    /// <summary>Rebuild all pieces to match a position. Used at fresh game
    /// start, resume, and on every confirmed move so the node tree can't
    /// drift out of sync with the rules engine.</summary>
    public void ShowPosition(Position pos,
        IEnumerable<Piece> capturedByWhite = null, IEnumerable<Piece> capturedByBlack = null)
    {
        // The hands are parked before the pieces they might hold are torn down.
        Hands?.Park();
        // Abort any move animation still in flight before tearing the nodes
        // down — otherwise its pending callback tries to tween a freed piece
        // (e.g. an opponent move arriving while we paint a decline).
        Animating = false;
        _moveId++;

        // Each child is detached at once as well as queued for freeing, so _pieces holds only the
        // new nodes from here on and an old node fails the IsInsideTree test in AnimateMove's
        // landing.
        foreach (var child in _pieces.GetChildren(false))
        {
            _pieces.RemoveChild(child);
            child.QueueFree();
        }
        _bySquare.Clear();
        _trays[PieceColor.White].Clear();
        _trays[PieceColor.Black].Clear();

        // Squares are indexed 0–63, and only occupied ones get a node.
        for (int i = 0; i < 64; i++)
        {
            Piece p = pos[i];
            if (p.IsEmpty) continue;
            var node = PieceFactory.Create(p.Type, p.Color, Theme, _mats, hasShadow: true);
            node.Position = BoardBuilder.SquarePos(i);
            _pieces.AddChild(node);
            _bySquare[i] = node;
        }

        // Each side's captures go back into its tray.
        foreach ((PieceColor capturer, var caps) in new[] {
            (PieceColor.White, capturedByWhite),
            (PieceColor.Black, capturedByBlack) })
        {
            // A null capture list adds nothing to that tray.
            foreach (Piece cap in caps ?? Enumerable.Empty<Piece>())
                AddToTray(capturer, PieceFactory.Create(cap.Type, cap.Color, Theme, _mats,
                    hasShadow: true), animate: false);
        }
        // The ring goes on the king of the side to move when it is in check, and is cleared
        // otherwise.
        Board?.ShowCheck(pos.InCheck() ? pos.KingSquare(pos.SideToMove) : null);
        // Fresh nodes carry no streak effect, so it is applied again.
        ApplyStreak();
    }

    /// <summary>
    /// The slot comes from the tray size before the add, so the first capture takes slot 0 and the
    /// second slot 1. A piece taken from the board is reused; only a new node is parented here.
    /// </summary>
    private void AddToTray(PieceColor capturer, PieceNode piece, bool animate)
    {
        var tray = _trays[capturer];
        var slot = BoardBuilder.TraySlot(capturer, tray.Count);
        tray.Add(piece);
        if (piece.GetParent() == null) _pieces.AddChild(piece);

        if (!animate)
        {
            piece.Position = slot;
            piece.Scale = Vector3.One * 0.6f;
            return;
        }

        var from = piece.Position;
        // Ease-in-out for the slide, not an overshoot. A BackOut lands past the
        // slot and springs back, so with the spinning knights and bishops it
        // read as those pieces bouncing across the table. The eagerness to be
        // at the slot belongs to the hands; the piece itself just arrives.
        var tw = piece.CreateTween().SetParallel(true);
        // Slides in a straight line with a sine lift that peaks at 1.4 halfway, while it scales to
        // 0.6 and turns half a circle on Y, all in parallel over 0.8 s.
        tw.TweenMethod(Callable.From((float t) =>
        {
            var p = from.Lerp(slot, t);
            p.Y += Mathf.Sin(t * Mathf.Pi) * 1.4f;
            piece.Position = p;
        }), 0f, 1f, 0.8f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        tw.TweenProperty(piece, "scale", Vector3.One * 0.6f, 0.8f).SetTrans(Tween.TransitionType.Sine);
        tw.TweenProperty(piece, "rotation:y", piece.Rotation.Y + Mathf.Pi, 0.8f);
    }

    /// <summary>Animate a move, then call done. The engine has already moved
    /// on; this is purely visual catch-up on the node tree.</summary>
    public void AnimateMove(PlayedMove pm, Position after, Action done = null)
    {
        // No node on the from-square means the scene is out of step, so it falls back to a full
        // redraw and completes at once.
        Move m = pm.Move;
        if (!_bySquare.TryGetValue(m.From, out PieceNode mover))
        {
            List<Piece> byWhite = CapturedTypes(PieceColor.White), byBlack = CapturedTypes(PieceColor.Black);
            if (!pm.Captured.IsEmpty) (pm.Moved.Color == PieceColor.White ? byWhite : byBlack).Add(pm.Captured);
            ShowPosition(after, byWhite, byBlack);
            done?.Invoke();
            return;
        }

        Animating = true;
        Board.ShowSelection(null);
        Board.ShowLegal(Array.Empty<(int, bool)>());
        // The map is updated before any tween runs: the mover is seated on its destination now,
        // the captured piece is taken out, and a castling rook is lifted out until the landing.
        _bySquare.Remove(m.From);

        // Resolve captures and the rook's hop up front so the hand and the
        // piece both know where they're going before anything moves.
        PieceNode captured = null;
        // CapturedSquare rather than To, because the taken piece can stand elsewhere, as in en
        // passant.
        if (!pm.Captured.IsEmpty && _bySquare.Remove(pm.CapturedSquare, out var cap))
            captured = cap;

        // For castling, the first item of CastleSquares is the king's target, and the second and
        // third are the rook's from and to squares.
        int dest = m.IsCastle ? m.CastleSquares().Item1 : m.To;
        PieceNode castleRook = null;
        if (m.IsCastle)
            _bySquare.Remove(m.CastleSquares().Item2, out castleRook);
        _bySquare[dest] = mover;  // seat it immediately

        var from = BoardBuilder.SquarePos(m.From);
        var to = BoardBuilder.SquarePos(dest);
        var byColor = pm.Moved.Color;
        Trail(mover, byColor);

        // This move's generation; any later ShowPosition or AnimateMove makes it stale.
        int moveId = ++_moveId;
        // Runs when the hand or the arc arrives. It returns early if superseded, or if the mover
        // was freed or has left the tree.
        void Land()
        {
            if (moveId != _moveId || !GodotObject.IsInstanceValid(mover) || !mover.IsInsideTree()) return;
            mover.Position = to;
            if (captured != null)
                AddToTray(byColor, captured, animate: true);

            if (m.IsCastle)
            {
                var (_, rookFrom, rookTo) = m.CastleSquares();
                if (castleRook != null && GodotObject.IsInstanceValid(castleRook))
                {
                    _bySquare[rookTo] = castleRook;
                    Arc(castleRook, BoardBuilder.SquarePos(rookFrom), BoardBuilder.SquarePos(rookTo), 0.7f, null);
                }
            }
            // Promotion swaps the pawn node for a new piece of the promoted type that grows from
            // 0.2 to full size, and the map entry points at the new node.
            if (m.IsPromotion)
            {
                mover.QueueFree();
                var queen = PieceFactory.Create(m.Promotion, byColor, Theme, _mats, hasShadow: true);
                queen.Position = to;
                _pieces.AddChild(queen);
                _bySquare[m.To] = queen;
                queen.Scale = Vector3.One * 0.2f;
                queen.CreateTween().TweenProperty(queen, "scale", Vector3.One, 0.6f)
                    .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            }
            Board.ShowLastMove(m.From, dest);
            Board.ShowCheck(after.InCheck() ? after.KingSquare(after.SideToMove) : null);
            // React gets the node now on the destination, which after a promotion is the new
            // piece.
            React(m, after, byColor, _bySquare.GetValueOrDefault(dest) ?? mover,
                !pm.Captured.IsEmpty, pm.CapturedSquare);

            // Sound priority is check, then capture, then castle, then a plain move. yours is true
            // only when LocalSide is set and the other colour moved, and then the Own variants of
            // capture and move play.
            bool yours = LocalSide.HasValue && byColor != LocalSide.Value;
            if (m.IsPromotion && !Silent)
                App.I.Sound.Play(Sfx.Promote);
            if (!Silent)
                App.I.Sound.Play(after.InCheck() ? Sfx.Check
                    : captured != null ? (yours ? Sfx.OpponentCapture : Sfx.Capture)
                    : m.IsCastle ? Sfx.Castle
                    : yours ? Sfx.OpponentMove : Sfx.Move);

            // Animating stays set for 0.12 s after the landing, then done runs; a superseded move
            // skips both.
            GetTree().CreateTimer(0.12f).Timeout += () =>
            {
                if (moveId != _moveId) return;
                Animating = false;
                done?.Invoke();
            };
        }

        // The hands carry the move when they're on and ready; otherwise the
        // piece arcs over on its own.
        if (_handsOn && Hands.Ready
            && Hands.Begin(mover, from, to, byColor, Land))
            return;
        // Arc time is 0.5 × max(0.6, Slow / 0.55): a Slow of 0.55 gives 0.5 s, and any Slow under
        // 0.33 bottoms out at 0.3 s.
        Arc(mover, from, to, 0.5f * Mathf.Max(0.6f, HandRig.Slow / 0.55f), Land);
    }

    private void Arc(Node3D n, Vector3 from, Vector3 to, float seconds, Action done)
    {
        // Peak lift grows with distance, 0.8 plus 0.08 per unit, so a two-unit move rises 0.96.
        // done is appended after the motion.
        float lift = 0.8f + from.DistanceTo(to) * 0.08f;
        var tween = n.CreateTween();
        tween.TweenMethod(Callable.From((float t) =>
        {
            var p = from.Lerp(to, t);
            p.Y += Mathf.Sin(t * Mathf.Pi) * lift;
            n.Position = p;
        }), 0f, 1f, seconds).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        if (done != null) tween.TweenCallback(Callable.From(done));
    }

    /// <summary>Toggle the selection ring; no targets clears the legal marks.</summary>
    public void Highlight(int? selected, params IEnumerable<(int target, bool capture)> legal)
    {
        Board.ShowSelection(selected);
        Board.ShowLegal(legal);
    }

    // ------------------------------------------------------------------
    // Free-play lineup helper
    // ------------------------------------------------------------------

    /// <summary>Place one of each piece on the board for the lineup screenshot.</summary>
    public void ShowLineup()
    {
        // The nodes go into _pieces but not into _bySquare, so they cannot be picked or animated
        // and vanish at the next ShowPosition. White stands at z 0.6 and Black at -0.6, with x
        // from -3 to 3 in steps of 1.2.
        PieceType[] order = { PieceType.King, PieceType.Queen, PieceType.Rook, PieceType.Bishop, PieceType.Knight, PieceType.Pawn };
        for (int c = 0; c < 6; c++)
        {
            foreach ((PieceColor color, float z) in new[] { (PieceColor.White, 0.6f), (PieceColor.Black, -0.6f) })
            {
                var node = PieceFactory.Create(order[c], color, Theme, _mats, hasShadow: true);
                node.Position = new Vector3(-3f + c * 1.2f, 0.36f, z);
                _pieces.AddChild(node);
            }
        }
        Camera.Mode = CameraMode.Game;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!Interactive || Animating) return;
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            // A release within 6 pixels of the press counts as a click; input is marked handled
            // only when a square was hit.
            if (mb.Pressed) _pressPos = mb.Position;
            else if (mb.Position.DistanceTo(_pressPos) <= 6f) // ignore drags (camera orbit)
            {
                int? sq = PickSquare(mb.Position);
                if (sq != null)
                {
                    SquareClicked?.Invoke(sq.Value);
                    GetViewport().SetInputAsHandled();
                }
            }
        }
    }

    /// <summary>Which square is under a screen point. Tall pieces first, then the plane.</summary>
    public int? PickSquare(Vector2 screen)
    {
        // Cast from the point on the near plane, not from the camera's origin.
        Vector3 origin = Camera.ProjectRayOrigin(screen), dir = Camera.ProjectRayNormal(screen);
        // bestT holds the nearest hit distance along the ray. Pieces and the board plane compete,
        // and the nearest wins.
        float bestT = float.MaxValue;
        int? best = null;

        foreach (var (sq, node) in _bySquare)
        {
            if (!GodotObject.IsInstanceValid(node)) continue;
            Vector3 c = node.Position;
            float h = PieceFactory.HeightOf(node.Type);

            // Intersect the ray with the piece's bounding cylinder, then step
            // along that interval and test the piece's silhouette radius at
            // each height, so the whole silhouette is pickable.
            float dx = origin.X - c.X, dz = origin.Z - c.Z;
            // A, B and K are the coefficients of the quadratic for where the ray's horizontal
            // distance from the piece axis equals 0.36. A near zero means a vertical ray, which is
            // skipped.
            float A = dir.X * dir.X + dir.Z * dir.Z;
            float B = 2 * (dx * dir.X + dz * dir.Z);
            float K = dx * dx + dz * dz - 0.36f * 0.36f;   // bounding radius
            float disc = B * B - 4 * A * K;
            if (disc < 0 || A < 1e-6f) continue;
            float sd = Mathf.Sqrt(disc);
            float tIn = (-B - sd) / (2 * A), tOut = (-B + sd) / (2 * A);
            // Marches in steps of 0.012 from the entry point, or from the ray origin if it starts
            // inside, to the exit, and stops early once past a nearer hit. The first sample within
            // the silhouette radius plus 0.015 at that height wins.
            for (float t = Math.Max(0f, tIn); t <= tOut && t < bestT; t += 0.012f)
            {
                Vector3 p = origin + dir * t;
                float rel = p.Y - c.Y;
                if (rel < 0 || rel > h) continue;
                if (new Vector2(p.X - c.X, p.Z - c.Z).Length()
                    <= PieceFactory.SilhouetteRadius(node.Type, rel) + 0.015f)
                { bestT = t; best = sq; break; }
            }
        }

        // The board plane at height 0.36 counts only if it is closer than any piece hit. Squares
        // are one unit apart and centred, so x = -3.5 maps to file 0 and z = 3.5 to rank 0. An
        // off-board hit falls back to the piece hit, if there is one.
        if (Mathf.Abs(dir.Y) > 1e-5f)
        {
            float t = (0.36f - origin.Y) / dir.Y;
            if (t > 0f && t < bestT)
            {
                Vector3 hit = origin + dir * t;
                int f = Mathf.RoundToInt(hit.X + 3.5f);
                int r = Mathf.RoundToInt(3.5f - hit.Z);
                if (Square.OnBoard(f, r)) return Square.Make(f, r);
            }
        }
        return best;
    }
}
