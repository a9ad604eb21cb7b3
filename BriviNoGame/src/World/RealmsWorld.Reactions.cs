/*
 * Visual reactions to moves. AnimateMove's landing calls React, which shatters captures, shakes a
 * checked king, lifts every checking piece and rears a knight that forks two or more pieces, using
 * its own geometric attack test. It also holds the checkmate slow motion, the looping ghost of a
 * suggested move, glove and trail cosmetics, and the win-streak particles. React, Trail and
 * ApplyStreak do nothing while Silent is set.
 */
using System;
using Godot;
using System.Linq;
using System.Collections.Generic;
using BriviNo.Core.Rules;
using BriviNo.Game.Characters;
using BriviNo.Game.Core;
using BriviNo.Game.World.Rooms;

namespace BriviNo.Game.World;


public partial class RealmsWorld : Node3D
{
    /// <summary>React to any move from the cached position's vantage.</summary>
    private void React(Move m, Position after, PieceColor byColor, PieceNode mover,
        bool captured, int capturedSquare)
    {
        // Works on the position after the move; mover is the node now standing on the destination.
        if (Silent) return;
        if (captured) Shatter(BoardBuilder.SquarePos(capturedSquare));

        // ---- Check: the king trembles ----
        if (after.InCheck())
        {
            int king = after.KingSquare(after.SideToMove);
            if (_bySquare.TryGetValue(king, out var kn)) Tremble(kn);

            // ---- Every piece of the mover's side that gives check rises ----
            foreach (var (sq, node) in _bySquare)
            {
                // Every node of the moving side is tested against the king, so a discovered check
                // lights up the uncovered piece as well as the mover.
                Piece p = after[sq];
                if (p.IsEmpty || p.Color != byColor) continue;
                if (Attacks(after, sq, king)) Rise(node, new Color(Theme.Ui));
            }
        }

        // ---- Fork: a knight that lands and threatens two at once ----
        if (mover.Type == PieceType.Knight)
        {
            // Counts enemy knights, bishops, rooks, queens and kings one knight jump from the
            // landing square; pawns do not count. Two or more is a fork.
            int targets = 0;
            foreach (int t in KnightTargets(m.To))
            {
                Piece q = after[t];
                if (!q.IsEmpty && q.Color != byColor
                    && q.Type is PieceType.Knight or PieceType.Bishop or PieceType.Rook
                        or PieceType.Queen or PieceType.King)
                    targets++;
            }
            if (targets >= 2)
            {
                Rear(mover);
                // The reward binds to the PLAYER's move only. We get here for
                // the engine's too, and a fork is exactly the kind of thing it
                // plays - which would grade us on its own knights.
                if (LocalSide == byColor)
                    Rewards.Count("fork", 1, setMax: false);
            }
        }

        if (LocalSide == byColor) ApplyStreak();  // first crown lands WITH the move
    }

    /// <summary>
    /// Up to eight squares, with off-board jumps dropped, so a corner square yields two.
    /// </summary>
    private static IEnumerable<int> KnightTargets(int sq)
    {
        int f = Square.File(sq), r = Square.Rank(sq);
        foreach (var (df, dr) in new[] { (1, 2), (2, 1), (-1, 2), (-2, 1), (1, -2), (2, -1), (-1, -2), (-2, -1) })
        {
            if (Square.OnBoard(f + df, r + dr)) yield return Square.Make(f + df, r + dr);
        }
    }

    /// <summary>Geometric attack test: the piece's move pattern, with any piece
    /// standing in between blocking a slider.</summary>
    private static bool Attacks(Position pos, int from, int target)
    {
        // Pawns attack one file sideways and one rank forward for their colour, and knights and
        // kings by offset. A slider needs a matching line and a clear path. Only squares strictly
        // between are checked, so a rook on a1 reaching a4 looks at a2 and a3. A target equal to
        // the source is rejected.
        Piece src = pos[from];
        int f = Square.File(from), r = Square.Rank(from), tf = Square.File(target), tr = Square.Rank(target);
        int df = tf - f, dr = tr - r;

        if (src.Type == PieceType.Pawn)
            return Math.Abs(df) == 1 && dr == (src.Color == PieceColor.White ? 1 : -1);
        if (src.Type == PieceType.Knight)
            return (Math.Abs(df) == 1 && Math.Abs(dr) == 2) || (Math.Abs(df) == 2 && Math.Abs(dr) == 1);
        if (src.Type == PieceType.King)
            return Math.Max(Math.Abs(df), Math.Abs(dr)) == 1;

        bool straight = df == 0 || dr == 0, diag = Math.Abs(df) == Math.Abs(dr);
        if (!((src.Type == PieceType.Queen && (straight || diag))
            || (src.Type == PieceType.Rook && straight)
            || (src.Type == PieceType.Bishop && diag))
            || (df == 0 && dr == 0)) return false;

        int sf = Math.Sign(df), sr = Math.Sign(dr);
        for (int x = f + sf, y = r + sr; x != tf || y != tr; x += sf, y += sr)
            if (!pos[Square.Make(x, y)].IsEmpty) return false;
        return true;
    }

    /// <summary>A burst of particles where a piece was taken, styled by the scenery.</summary>
    private void Shatter(Vector3 at)
    {
        // Digital sceneries, matched by name, get translucent prism bits in the UI colour. Forge
        // and Pyramid get rising orange embers. Everything else gets emissive metal cubes in the
        // theme's spark colour.
        Scenery theme = Theme.Scenery;
        bool dig = theme.ToString() is "NeonRoom" or "Synth" or "Nebula" or "Matrix" or "Aurora"; // bits
        bool fire = theme == Scenery.Forge || theme == Scenery.Pyramid; // embers

        var color = dig ? new Color(Theme.Ui) : fire ? new Color("#ff6a1a") : new Color(Theme.Spark);
        var p = new CpuParticles3D
        {
            Emitting = true,
            OneShot = true,
            Amount = dig ? 60 : 40,
            Lifetime = fire ? 1.6f : 1.1f,
            Explosiveness = 1f,
            Mesh = dig ? (Mesh)new PrismMesh { Size = new Vector3(0.08f, 0.1f, 0.02f) }
                : fire ? new SphereMesh { Radius = 0.04f, Height = 0.08f }
                : new BoxMesh { Size = new Vector3(0.05f, 0.05f, 0.05f) },
            Position = at + new Vector3(0, 0.45f, 0),
            Direction = Vector3.Up,
            Spread = dig ? 80f : 55f,
            InitialVelocityMin = 1.6f,
            InitialVelocityMax = dig ? 4.2f : 3f,
            // ember - light rises slow; glass shards fall like glass
            Gravity = fire ? new Vector3(0, 2.2f, 0) : new Vector3(0, -9f, 0),
            DampingMin = fire ? 1.5f : 0f,
            DampingMax = fire ? 3f : 0f,
            AngularVelocityMin = -600f,
            AngularVelocityMax = 600f,
            ScaleAmountMin = 0.6f,
            ScaleAmountMax = 1.5f,
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = dig ? new Color(color) { A = 0.6f } : color,
                Transparency = dig ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
                EmissionEnabled = true,
                Emission = color,
                EmissionEnergyMultiplier = fire ? 3.5f : dig ? 1.6f : 0.8f,
                Metallic = dig ? .2f : .8f,
                Roughness = dig ? .05f : .3f,
            },
        };
        AddChild(p);
        // Freed after 2.2 s, past the longest particle lifetime of 1.6 s.
        GetTree().CreateTimer(2.2f).Timeout += () => { if (GodotObject.IsInstanceValid(p)) p.QueueFree(); };
    }

    /// <summary>Quick oscillation = the king is in check. Convey it.</summary>
    private static void Tremble(Node3D king)
    {
        // Six swings of alternating sign and shrinking size, 0.07, -0.058, 0.047, -0.035, 0.023
        // and -0.012 radians, 0.06 s each, then back to 0.
        var tw = king.CreateTween();
        for (int i = 0; i < 6; i++)
            tw.TweenProperty(king, "rotation:z", ((i % 2 == 0 ? 1 : -1) * 0.07f) * (1 - i / 6f), 0.06f);
        tw.TweenProperty(king, "rotation:z", 0f, 0.06f);
    }

    /// <summary>A checking piece hops up with a coloured light.</summary>
    private void Rise(Node3D piece, Color glow)
    {
        // Hops 0.35 above the current height and bounces back; a light on the piece fades to zero
        // in 1 s and frees itself.
        float y0 = piece.Position.Y;
        var tw = piece.CreateTween();
        tw.TweenProperty(piece, "position:y", y0 + 0.35f, 0.18f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        tw.TweenProperty(piece, "position:y", y0, 0.3f).SetTrans(Tween.TransitionType.Bounce).SetEase(Tween.EaseType.Out);
        var l = new OmniLight3D { LightColor = glow, LightEnergy = 2.4f, OmniRange = 1.6f, Position = new Vector3(0, 0.8f, 0) };
        piece.AddChild(l);
        var tw2 = l.CreateTween();
        tw2.TweenProperty(l, "light_energy", 0f, 1.0f);
        tw2.TweenCallback(Callable.From(l.QueueFree));
    }

    /// <summary>Knight rears up on a fork. Forks land with personality.</summary>
    private static void Rear(Node3D knight)
    {
        var tw = knight.CreateTween();
        var basis = knight.Rotation;                        // forward is -Z; wobble relative to facing
        // The tilt is about Z turned by the knight's yaw, so it leans the same way relative to its
        // own facing. Both hop heights are read now, when the tween is built.
        tw.TweenProperty(knight, "rotation", basis + new Vector3(0f, 0f, 0.45f).Rotated(Vector3.Up, basis.Y), 0.22f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        tw.TweenProperty(knight, "position:y", knight.Position.Y + 0.25f, 0.12f);
        tw.TweenProperty(knight, "position:y", knight.Position.Y, 0.18f).SetTrans(Tween.TransitionType.Bounce);
        tw.TweenProperty(knight, "rotation", basis, 0.3f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }
    /// <summary>Mate: slow-mo tilt.</summary>
    public void KingFalls(PieceColor loser, Position pos)
    {
        // A negative square means no king was found; nothing happens then, nor when the square has
        // no node.
        int sq = pos.KingSquare(loser);
        if (sq < 0 || !_bySquare.TryGetValue(sq, out var king)) return;
        // TimeScale is engine-wide, so every tween and timer slows with it.
        Godot.Engine.TimeScale = 0.35f;
        var tw = king.CreateTween();
        tw.TweenInterval(0.15f);
        tw.TweenProperty(king, "rotation:z", Godot.Mathf.DegToRad(84f), 0.9f)
            .SetTrans(Tween.TransitionType.Bounce).SetEase(Tween.EaseType.Out);
        tw.Parallel().TweenProperty(king, "position:y", king.Position.Y + 0.05f, 0.9f);
        // Restores normal speed when the fall ends: 0.15 + 0.9 = 1.05 s of scaled time is 3 real
        // seconds at 0.35, matching the backup timer below, which ignores time scale and fires
        // even if this tween never finishes.
        tw.TweenCallback(Callable.From(() => Godot.Engine.TimeScale = 1f));
        // hold the slow-mo just long enough to read; never freeze the game on it
        GetTree().CreateTimer(3f, processAlways: true, processInPhysics: false, ignoreTimeScale: true)
            .Timeout += () => Godot.Engine.TimeScale = 1f;
        Shatter(BoardBuilder.SquarePos(sq));
    }

    /// <summary>A ghost piece replays the suggested move until cleared.</summary>
    public void ShowGhost(Position before, Move best)
    {
        // Only one ghost exists, so the previous one is freed first. An empty from-square shows
        // nothing.
        ClearGhost();
        Piece pc = before[best.From];
        if (pc.IsEmpty) return;
        var mat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.55f, 0.95f, 1f, 0.38f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            EmissionEnabled = true, Emission = new Color("#7fe9ff"), EmissionEnergyMultiplier = 1.4f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        // Every material slot gets the same translucent unshaded material, so the whole piece
        // glows alike; it also casts no shadow.
        var md = new PieceFactory.PieceMaterials
        {
            W = mat, B = mat, W2 = mat, B2 = mat, W3 = mat, B3 = mat,
            Acc = mat, EdgeW = mat, EdgeB = mat
        };
        var n = PieceFactory.Create(pc.Type, pc.Color, Theme, md, hasShadow: false);
        Vector3 from = BoardBuilder.SquarePos(best.From);
        int toSq = best.IsCastle ? best.CastleSquares().Item1 : best.To;
        Vector3 to = BoardBuilder.SquarePos(toSq);
        n.Position = from;
        AddChild(n);
        _ghost = n;
        // Each cycle lasts 2.5 s: a 0.4 s wait, a 1.1 s arc peaking 0.6 high, a 1 s hold, then a
        // snap back.
        var tw = n.CreateTween().SetLoops(0);                     // loop until ClearGhost
        tw.TweenInterval(0.4f);
        tw.TweenMethod(Callable.From((float t) =>
        {
            var p = from.Lerp(to, t);
            p.Y += Godot.Mathf.Sin(t * Godot.Mathf.Pi) * 0.6f;
            n.Position = p;
        }), 0f, 1f, 1.1f).SetTrans(Tween.TransitionType.Sine);
        tw.TweenInterval(1.0f);
        tw.TweenCallback(Callable.From(() => n.Position = from));  // snap back, replay
        // Marks the target square, flagged as a capture if it is occupied and the move is not
        // castling.
        Board.ShowLegal(new[] { (toSq, !best.IsCastle && !before[toSq].IsEmpty) });
    }

    public void ClearGhost() { if (_ghost != null && GodotObject.IsInstanceValid(_ghost)) _ghost.QueueFree(); _ghost = null; }

    /// <summary>Hands and trail, if the player owns and equipped them.</summary>
    public void ApplyCosmetics()
    {
        if (Hands == null || !Hands.Ready) { ApplyStreak(); return; }  // forcing Build here would fight the two-player rig over the node
        ShopItem gloves = Rewards.EquippedItem("gloves");
        // The local glove takes the equipped item's colour; neon glows at 1.2, ruby at 0.4, and
        // any other at 0. With no LocalSide, White is treated as local, and the other hand gets
        // the plain glove.
        Hands.SetGlove(LocalSide ?? PieceColor.White,
            gloves != null ? new Color(gloves.Color) : (Color?)null,
            gloves?.Id == "glove-neon" ? 1.2f : gloves?.Id == "glove-ruby" ? 0.4f : 0f);
        Hands.SetGlove(LocalSide?.Opponent() ?? PieceColor.Black, null, 0f);
        ApplyStreak();  // three in a row burns even before the first move
    }

    private void Trail(Node3D mover, PieceColor byColor)
    {
        // Only the local side's moves get a trail.
        if (Silent || LocalSide != byColor) return;
        ShopItem trailItem = Rewards.EquippedItem("trail");
        if (trailItem == null) return;
        var c = new Color(trailItem.Color);
        // World-space particles stay where they were emitted, leaving a wake behind the moving
        // piece. Embers drift up, frost sinks, and other trails float.
        var p = new CpuParticles3D
        {
            Amount = 70, Lifetime = 0.7f, Emitting = true, LocalCoords = false,
            Position = new Vector3(0, 0.35f, 0),
            Mesh = new SphereMesh { Radius = .03f, Height = .06f },
            Direction = Vector3.Up, Spread = 180f, InitialVelocityMin = .1f, InitialVelocityMax = .5f,
            Gravity = trailItem.Id == "trail-embers" ? new Vector3(0, 1.2f, 0)
                : trailItem.Id == "trail-frost" ? new Vector3(0, -1.5f, 0)
                : Vector3.Zero,
            ScaleAmountMin = .5f, ScaleAmountMax = 1.4f,
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = c, EmissionEnabled = true, Emission = c, EmissionEnergyMultiplier = 2.5f,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
            },
        };
        mover.AddChild(p);
        // Emission stops after 1.4 s, and the node is freed 0.8 s later, after the 0.7 s lifetime
        // of the last particles.
        GetTree().CreateTimer(1.4f).Timeout += () =>
        {
            if (!GodotObject.IsInstanceValid(p)) return;
            p.Emitting = false;
            GetTree().CreateTimer(0.8f).Timeout += () => { if (GodotObject.IsInstanceValid(p)) p.QueueFree(); };
        };
    }

    /// <summary>Streak effect on the local side's pieces: from three wins in a
    /// row a ring of rising sparks, from five a hotter crown of spikes. Below
    /// three the effect comes off again.</summary>
    public void ApplyStreak()
    {
        // Only board nodes of the local colour are touched; tray pieces are left alone. A child
        // named StreakFx marks a piece that already has the effect, so repeated calls add nothing
        // twice and keep an existing effect as it is.
        if (Silent || LocalSide is not PieceColor c) return;
        int k = Rewards.Streak;
        foreach (var (_, node) in _bySquare)
        {
            if (!GodotObject.IsInstanceValid(node) || node.Side != c) continue;
            bool has = node.HasNode("StreakFx");
            if (k < 3) { if (has) node.GetNode("StreakFx").QueueFree(); continue; }
            if (has) continue;
            bool hot = k >= 5; // crowned
            var core = hot ? new Color("#7ab8ff") : new Color("#ff7a1a"); // blue when crowned, orange before
            var p = new CpuParticles3D
            {
                Name = "StreakFx",
                Amount = hot ? 30 : 34, Lifetime = hot ? 0.35f : 0.8f, Emitting = true,
                Position = new Vector3(0, 0.1f, 0),
                // The crown's bits are small SPIKES of light rising from the
                // ring - not dice. A cube turned every direction read as dice.
                Mesh = hot ? new BoxMesh { Size = new Vector3(0.022f, 0.2f, 0.022f) }
                           : new SphereMesh { Radius = .05f, Height = .1f },
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring,
                EmissionRingRadius = 0.22f, EmissionRingInnerRadius = 0.15f,
                EmissionRingHeight = 0.05f, EmissionRingAxis = Vector3.Up,
                Direction = Vector3.Up, Spread = hot ? 60f : 12f,
                InitialVelocityMin = hot ? 1.2f : 0.4f, InitialVelocityMax = hot ? 2.4f : 0.9f,
                Gravity = new Vector3(0f, hot ? 0f : 0.6f, 0f),
                ScaleAmountMin = .5f, ScaleAmountMax = 1.3f,
                AngularVelocityMin = hot ? -900f : 0f, AngularVelocityMax = hot ? 900f : 0f,
                MaterialOverride = new StandardMaterial3D
                {
                    AlbedoColor = core, EmissionEnabled = true, Emission = core, EmissionEnergyMultiplier = 6f,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
                },
            };
            node.AddChild(p);
        }
    }
}
