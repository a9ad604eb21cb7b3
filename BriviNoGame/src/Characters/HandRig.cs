/*
 * Builds two skinned hands from one hand model and plays a timed pick-up-and-carry animation for
 * each move. Build must run first: it creates one hand per side, rebuilds the finger bone chains
 * off the wrist and records each curling joint's axis. Begin solves a grip pose for the piece and
 * loads a list of keys into that side's hand. _Process advances time and applies each key once as
 * it comes due. It then drives position, palm pitch and finger blend toward the key targets with
 * damped springs, and moves an attached piece along with the hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriviNo.Core.Rules;
using BriviNo.Game.World;
using Godot;

namespace BriviNo.Game.Characters;

/// <summary>
/// A pair of CG hands that reach out and hold the moved piece during a move animation. Each hand
/// is an instanced hand model whose finger bones are re-parented into chains off the wrist and
/// curled about a per-finger axis.
///
/// The hand is keyframed through the whole move: it flies in, settles over the piece, closes on
/// it, carries it over the midpoint of the move, sets it down, opens, and withdraws. Position,
/// palm pitch and finger curl are all driven by damped springs, so the motion never moves linearly.
///
/// While the hand holds the piece, the piece follows the hand's position each frame. The mesh
/// culling margin is padded so a hand reaching across the board isn't culled on its rest bounds.
/// </summary>
public partial class HandRig : Node3D
{
    /// <summary>
    /// Set only when the hand model loaded; while it is false, Begin refuses every move and no
    /// hands exist.
    /// </summary>
    public bool Ready { get; private set; }
    /// <summary>
    /// True from Begin until the animation time passes five Slow units, a Park, or the removal of
    /// that hand's piece.
    /// </summary>
    public bool Busy => _hands.Values.Any(h => h.Active);

    /// Multiplies all motion durations.
    public static float Slow { get; set; } = 0.55f;

    private const float ModelScale = 5.6f;          // model units to game units

    /// Palm pitch while the hand holds the piece.
    private const float GripPitch = 1.18f;
    private static readonly string[] Fingers = { "index", "middle", "ring", "pinky" };
    /// <summary>
    /// Each entry scales one joint's bend: an index curl of 0.78 gives 0.78 × 1.15 ≈ 0.90 radians
    /// at the first curling joint.
    /// </summary>
    private static readonly float[] KF = { 1.15f, 1.3f, 0.8f }; // finger-chain bend, proximal→distal
    private static readonly float[] KT = { 0.35f, 0.6f, 0.7f }; // thumb-chain bend

    /// <summary>
    /// Holds one hand per side and stays empty until Build succeeds, so lookups fail and callers
    /// return early.
    /// </summary>
    private readonly Dictionary<PieceColor, Hand> _hands = [];

    /// <summary>
    /// The loaded model is shared by both sides; a missing model leaves Ready false instead of
    /// throwing.
    /// </summary>
    public void Build()
    {
        Name = "Hands";
        PackedScene? src = GD.Load<PackedScene>("res://Assets/Hands/right.glb");
        if (src == null) { GD.PushWarning("Hand model missing; moves will animate without hands."); return; }
        _hands[PieceColor.White] = Create(src, PieceColor.White, new Color("#d8dce1"));
        _hands[PieceColor.Black] = Create(src, PieceColor.Black, new Color("#cfd4db"));
        Ready = true;
    }

    /// Theme glove: the scene sets each hand's glove to the theme's accent so the hands read as part
    /// of the world dressing. Null restores the default glove.
    public void SetGlove(PieceColor side, Color? color, float glow = 0f)
    {
        // Does nothing before Build or for a side with no hand.
        if (!_hands.TryGetValue(side, out Hand? h) || h.Mat == null) return;
        Color c = color ?? new Color(side == PieceColor.White ? "#d8dce1" : "#cfd4db");
        h.Mat.AlbedoColor = c;
        // A theme colour makes the glove emit its own colour; null restores the same albedo,
        // emission, metalness and roughness that Create assigned.
        h.Mat.Emission = color == null ? new Color("#c8d2e0") : c;
        h.Mat.EmissionEnergyMultiplier = color == null ? 0.05f : 0.05f + glow;   // glows in the dark
        h.Mat.Metallic = color == null ? 0f : 0.25f;                             // glove reads as leather+gem
        h.Mat.Roughness = color == null ? 0.82f : 0.45f;
    }

    /// Hand orientation where model +X is the local up axis: yaw about the vertical, then pitch
    /// tipping the fingertips from vertical up toward horizontal.
    private static Basis HandBasis(float pitch, float yaw)
    {
        // f and b are perpendicular unit vectors in the vertical YZ plane, so the basis columns
        // stay orthonormal for any pitch. Example: pitch 0 gives b = (0, -1, 0), so the first
        // column −b maps model +X to world up.
        float s = Mathf.Sin(pitch), c = Mathf.Cos(pitch);
        var f = new Vector3(0, -s, -c);    // local +X: from the wrist toward the fingertips
        var b = new Vector3(0, -c, s);     // local +Z: across the back of the hand, wrist → knuckles
        var u = new Basis(-b, -f, new Vector3(1, 0, 0));
        // Yaw is applied after pitch, so it spins the already tilted hand about world up.
        return new Basis(Vector3.Up, yaw) * u;
    }

    /// <summary>
    /// Nests root, then orient, then model, so that position and orientation can be set
    /// independently each frame; skeleton and curl data are derived once here.
    /// </summary>
    private Hand Create(PackedScene scene, PieceColor side, Color glove)
    {
        var root = new Node3D { Name = side + "Hand" };
        var orient = new Node3D();
        root.AddChild(orient);
        Node3D instance = scene.Instantiate<Node3D>();
        instance.Scale = Vector3.One * ModelScale;
        orient.AddChild(instance);
        AddChild(root);

        // Unlike a missing model, which Build tolerates, a model without a skeleton throws.
        var skel = FindChild<Skeleton3D>(instance) ?? throw new InvalidOperationException("Hand model has no skeleton.");

        // Capture the rest pose, then re-parent each finger's bones into a chain off the wrist,
        // keeping every bone's rest where it was.
        var globalRest = new Dictionary<int, Transform3D>();
        // Global rests are captured before any re-parenting, because SetBoneParent changes what
        // each bone's global rest would be.
        for (int i = 0; i < skel.GetBoneCount(); i++) globalRest[i] = skel.GetBoneGlobalRest(i);

        var chains = new Dictionary<string, string[]>
        {
            ["thumb"] = ["thumb-metacarpal", "thumb-phalanx-proximal", "thumb-phalanx-distal", "thumb-tip"],
        };
        foreach (string f in Fingers)
            chains[f] = [$"{f}-finger-metacarpal", $"{f}-finger-phalanx-proximal", $"{f}-finger-phalanx-intermediate", $"{f}-finger-phalanx-distal", $"{f}-finger-tip"];

        int wrist = skel.FindBone("wrist");
        foreach (string[] chain in chains.Values)
        {
            int parent = wrist;
            foreach (string name in chain)
            {
                int b = skel.FindBone(name);
                if (b < 0) continue;
                skel.SetBoneParent(b, parent);
                // The new local rest is the parent's inverted global rest times the bone's global
                // rest, so the bone keeps its placement under its new parent. A missing bone is
                // skipped, and the next bone attaches to the last one found.
                skel.SetBoneRest(b, globalRest[parent].AffineInverse() * globalRest[b]);
                parent = b;
            }
        }
        // Starts the skeleton from the rebuilt rests, which leaves the hand's shape unchanged.
        skel.ResetBonePoses();
        Transform3D W(string n) => globalRest[skel.FindBone(n)];
        // Bind is the bone's new local rest rotation, and Axis is the model-space axis expressed
        // in the bone's rest frame. Bind times a rotation about Axis therefore bends the joint
        // about the model direction.
        Joint[] J(string[] names, Vector3 axisModel) => names.Select(n =>
        {
            int bone = skel.FindBone(n);
            return new Joint
            {
                Bone = bone,
                Bind = skel.GetBoneRest(bone).Basis.GetRotationQuaternion(),
                Axis = (globalRest[bone].Basis.Inverse() * axisModel).Normalized()
            };
        }).ToArray();

        // Per finger, the curling joints start at the second bone in the chain; each finger curls
        // about an axis across its own direction.
        var curlAx = new Vector3(-1, 0, 0);                // curling axis in the model
        var joints = new Dictionary<string, Joint[]>();
        foreach (string finger in Fingers)
        {
            string[] ch = chains[finger];
            // The finger direction runs from the proximal phalanx to the tip, and crossing it with
            // model −X gives an axis across the finger. Only the proximal, intermediate and distal
            // joints curl; the metacarpal stays fixed.
            var pipDir = (W(ch[4]).Origin - W(ch[1]).Origin).Normalized();
            joints[finger] = J([ch[1], ch[2], ch[3]], pipDir.Cross(curlAx).Normalized());
        }
        // Thumb: the plane normal is the cross of the thumb's direction and the thumb-to-index direction.
        string[] th = chains["thumb"];
        var thMcp = (W(th[3]).Origin - W(th[0]).Origin).Normalized();
        var thMid = (W("index-finger-tip").Origin - W(th[3]).Origin).Normalized();
        // Unlike the fingers, the thumb curls from its metacarpal, about the normal of the plane
        // through the thumb and the line to the index tip.
        joints["thumb"] = J([th[0], th[1], th[2]], thMcp.Cross(thMid).Normalized());

        // Glove with a faint emission so it reads against the scene; the theme hue is set via SetGlove.
        var mat = new StandardMaterial3D
        {
            AlbedoColor = glove, Roughness = 0.82f, Metallic = 0f,
            RimEnabled = true, Rim = 0.55f, RimTint = 0.2f,
            SubsurfScatterEnabled = true, SubsurfScatterStrength = 0.25f,
            EmissionEnabled = true, Emission = new Color("#c8d2e0"), EmissionEnergyMultiplier = 0.05f,
            BacklightEnabled = true, Backlight = new Color(0.25f, 0.25f, 0.28f) // keeps the shadowed off-side finger readable
        };
        // One shared material goes on every mesh, so SetGlove's changes reach the whole hand.
        foreach (MeshInstance3D mi in FindAll<MeshInstance3D>(instance))
        {
            mi.MaterialOverride = mat;
            mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.On;
            // The skeleton's rest-pose culling bounds don't cover the fingers' motion, so a hand
            // reaching forward to grip could be culled. Pad the bounds instead of disabling the cull.
            mi.ExtraCullMargin = 2f;
        }

        // A parked hand rests above and behind its own side of the board.
        var rest = side == PieceColor.White ? new Vector3(2.6f, 15f, 11f) : new Vector3(-2.6f, 15f, -11f);
        // Black's yaw of π turns its hand to face the other way across the board.
        var hand = new Hand { Root = root, Orient = orient, Skel = skel, Joints = joints, Yaw = side == PieceColor.White ? 0f : Mathf.Pi, Rest = rest };
        // Position, target and root all start at rest with zero velocity, so the springs stay idle
        // until Begin sets a target.
        hand.P = hand.Pt = hand.Rest;
        hand.Mat = mat;
        SetPose(hand, Open);
        root.Position = hand.Rest;
        return hand;
    }

    /// <summary>
    /// Searches depth-first, checking the node itself before its children, and returns the first
    /// match or null.
    /// </summary>
    private static T? FindChild<T>(Node n) where T : Node =>
        n as T ?? n.GetChildren().Select(FindChild<T>).FirstOrDefault(x => x != null);

    /// <summary>
    /// Yields the node itself, then every match in its subtree in depth-first order.
    /// </summary>
    private static IEnumerable<T> FindAll<T>(Node n) where T : Node
    {
        if (n is T t) yield return t;
        foreach (Node c in n.GetChildren()) foreach (T x in FindAll<T>(c)) yield return x;
    }

    /// Curl amounts for each finger and the thumb.
    private sealed record Pose(float Index, float Middle, float Ring, float Pinky, float Thumb)
    {
        /// <summary>
        /// Any name other than the four fingers returns the thumb value.
        /// </summary>
        public float this[string f] => f switch { "index" => Index, "middle" => Middle, "ring" => Ring, "pinky" => Pinky, _ => Thumb };

        /// <summary>
        /// Blends linearly per component: k of 0 gives a, k of 1 gives b, and k above 1
        /// extrapolates past b.
        /// </summary>
        public static Pose Mix(Pose a, Pose b, float k) => new(
            a.Index + (b.Index - a.Index) * k, a.Middle + (b.Middle - a.Middle) * k,
            a.Ring + (b.Ring - a.Ring) * k, a.Pinky + (b.Pinky - a.Pinky) * k,
            a.Thumb + (b.Thumb - a.Thumb) * k);
    }

    /// <summary>
    /// Curl values multiply the KF and KT bend factors; Open is also the shape used when a curl key
    /// names no pose.
    /// </summary>
    private static readonly Pose Open = new(0.10f, 0.12f, 0.18f, 0.22f, 0.08f);
    private static readonly Pose Reach = new(0.30f, 0.38f, 0.95f, 1.00f, 0f);   // fingers out to take hold
    private static readonly Pose Grip = new(0.78f, 0.82f, 1.15f, 1.20f, 0.9f);  // holding

    /// <summary>
    /// Sets an absolute rotation per joint, bind times p[f] × k[i] radians about its axis, so each
    /// call replaces the previous pose instead of adding to it.
    /// </summary>
    private static void SetPose(Hand h, Pose p)
    {
        foreach ((string f, Joint[] js) in h.Joints)
        {
            float[] k = f == "thumb" ? KT : KF;
            for (int i = 0; i < js.Length; i++) h.Skel.SetBonePoseRotation(js[i].Bone, js[i].Bind * new Quaternion(js[i].Axis, p[f] * k[i]));
        }
    }

    // World position of a bone.
    private Vector3 BonePos(Hand h, string bone) => h.Skel.GlobalTransform * h.Skel.GetBoneGlobalPose(h.Skel.FindBone(bone)).Origin;

    /// Solve the grip pose by bisecting the thumb's close until the thumb tip sits the given gap
    /// from the index/middle tips, with the root at the origin and the palm at the grip pitch.
    /// Returns the pose and the grip point relative to the rig, cached per hand and gap.
    private (Pose P, Vector3 PYO) SolveGrip(Hand h, float gap)
    {
        // The gap is rounded to two decimals for the cache key, so gaps of 0.304 and 0.296 share
        // the entry "0.30".
        string key = gap.ToString("0.00");
        if (h.GripCache.TryGetValue(key, out var cached)) return cached;

        // Measuring bone positions needs the real hand at the rig origin and at grip pitch, so
        // root and orientation are restored afterwards. The finger pose left behind is replaced by
        // the next _Process.
        Vector3 rootSave = h.Root.Position; Basis orientSave = h.Orient.Basis;
        h.Root.Position = Vector3.Zero;
        h.Orient.Basis = HandBasis(GripPitch, h.Yaw);

        float lo = 0f, hi = 1.4f; Pose best = Grip;
        for (int i = 0; i < 16; i++)
        {
            // Bisects the thumb curl: if the thumb tip is still farther than the gap from the
            // index-middle midpoint, more curl is tried, otherwise less. After 16 halvings the
            // interval is 1.4/65536, about 0.00002.
            float th = (lo + hi) / 2;
            best = Grip with { Thumb = th };
            SetPose(h, best);
            float d = ((BonePos(h, "index-finger-tip") + BonePos(h, "middle-finger-tip")) * 0.5f).DistanceTo(BonePos(h, "thumb-tip"));
            if (d > gap) lo = th; else hi = th;
        }
        SetPose(h, best);
        // The grip point lies halfway between the thumb tip and the index-middle midpoint,
        // relative to the rig, so At can subtract it to put that point on the piece.
        var gripRel = ((BonePos(h, "index-finger-tip") + BonePos(h, "middle-finger-tip")) * 0.5f + BonePos(h, "thumb-tip")) * 0.5f - GlobalPosition;

        h.Root.Position = rootSave; h.Orient.Basis = orientSave;
        return h.GripCache[key] = (best, gripRel);
    }

    /// Start a hand's move animation. Returns false if the rig isn't ready or has no hand for
    /// that side.
    /// <param name="mover">The piece's graph node; the hand lifts it and follows to the destination.</param>
    /// <param name="onLanded">Called once, when the hand lets the piece go. Not called if the hand
    /// animation is cancelled instead.</param>
    public bool Begin(PieceNode mover, Vector3 from, Vector3 to, PieceColor byColor, Action onLanded)
    {
        if (!Ready || !_hands.TryGetValue(byColor, out Hand? h)) return false;

        // Example: a head height of 0.3 and a piece height of 2 give graspY = min(0.3, 0.7) = 0.3,
        // so the grip point sits 1.7 above the square.
        float pieceHeight = PieceFactory.HeightOf(mover.Type) * mover.Scale.Y;
        (float headRadius, float headHeight) = PieceFactory.Head[mover.Type];
        (Pose grip, Vector3 gripRel) = SolveGrip(h, headRadius * 1.02f);
        Vector3 At(Vector3 piecePos, float rise) => piecePos - gripRel + new Vector3(0, rise, 0);   // places the hand so its grip point lands on the piece
        h.GripPose = grip;
        float graspY = Math.Min(headHeight, pieceHeight * 0.35f); // fingers meet a little below the top
        var a = from + new Vector3(0, pieceHeight - graspY, 0);
        var b = to + new Vector3(0, pieceHeight - graspY, 0);
        var mid = a.Lerp(b, 0.5f);
        // Carry height grows with the move length up to a cap: a 5-unit move gives 0.85 + 0.4 =
        // 1.25, and any move of 7.5 units or more gives 1.45.
        float armH = 0.85f + Math.Min(0.6f, from.DistanceTo(to) * 0.08f);
        // Key times scale with Slow, so at 0.55 the last key falls at about 2.01 seconds. Keys
        // must stay in ascending time order, because _Process walks them with a single index.
        h.Keys =
        [
            new Key(0.0f * Slow, P: At(a, 0.95f), Pitch: 0.75f, Curl: 0f, Pose: Reach),          // flies in
            new Key(0.85f * Slow, P: At(a, 0f), Pitch: GripPitch, Curl: null),                   // settles over the piece
            new Key(1.20f * Slow, Curl: 1f, Pose: h.GripPose),                                   // closes+curls
            new Key(1.55f * Slow, P: At(a, armH), Pitch: 0.85f, Attach: true),                   // grips the piece and lifts
            new Key(2.0f * Slow, P: At(mid, armH + 0.35f)),                                     // carries it over the board...
            new Key(2.45f * Slow, P: At(b, armH * 0.85f)),                                    // ...and lowers it into place
            new Key(2.85f * Slow, P: At(b, 0f), Pitch: GripPitch),                                  // sets it down
            new Key(3.3f * Slow, Curl: 0f, Pose: Open),                                     // opens
            new Key(3.5f * Slow, Release: true),                                            // lets go; the piece should be home
            new Key(3.65f * Slow, P: h.Rest, Pitch: 0.45f),                                 // withdraws to rest
        ];
        // Restarts time and key index; an animation already running on this hand is replaced, and
        // its old OnLanded is dropped uncalled.
        h.T = 0f; h.Ki = 0; h.Active = true; h.Attached = false;
        h.Mover = mover; h.OnLanded = onLanded;
        // With Curl at 0, the first key's mix keeps From at Open, so the shape starts from the
        // open hand.
        h.From = Open; h.To = Reach; h.Curl = 0f; h.CurlTarget = 0f;   // first key drives the shape; close enough
        return true;
    }

    // Damped spring, one explicit Euler step.
    private static void Spring(ref float x, ref float v, float target, float w, float dt)
    {
        // Damping of 2w makes the exact spring critically damped, reaching the target without
        // oscillating. An explicit Euler step can still overshoot when w × dt grows, which is why
        // callers keep dt small.
        float a = w * w * (target - x) - 2f * w * v;
        v += a * dt;
        x += v * dt;
    }

    /// <summary>
    /// Runs for both hands every frame, even idle ones, so a parked or released hand keeps
    /// springing back to rest.
    /// </summary>
    public override void _Process(double delta)
    {
        // Clamped step: a frame hitch mustn't make the damped spring's Euler step diverge.
        float dt = Math.Min((float)delta, 0.05f);
        foreach (Hand h in _hands.Values)
        {
            if (h.Active && h.Keys != null)
            {
                h.T += dt;
                // After a long step, several keys can come due in one frame; each is applied once,
                // in order, and the index never goes back.
                while (h.Ki < h.Keys.Count && h.T >= h.Keys[h.Ki].T)
                {
                    Key k = h.Keys[h.Ki++];
                    if (k.P is Vector3 targetP) h.Pt = targetP;
                    if (k.Pitch is float pitch) h.PitchTarget = pitch;
                    // Freezes the current blend as the new From, then restarts Curl from 0 toward
                    // 1, so the shape moves on from where it actually is. Example: at Curl 0.4
                    // between Open and Reach, From becomes 40% of the way to Reach.
                    if (k.Curl.HasValue) { h.From = Pose.Mix(h.From, h.To, h.Curl); h.To = k.Pose ?? Open; h.Curl = 0f; h.Cv = 0f; h.CurlTarget = 1f; }
                    // The piece-to-hand offset is taken when the hand attaches, so the piece keeps
                    // that spacing for the rest of the carry.
                    if (k.Attach && h.Mover != null) { h.Attached = true; h.AttachOff = h.Mover.Position - h.P; if (!RealmsWorld.Silent) Core.App.I.Sound.Play(Core.Sfx.Pickup); }
                    // OnLanded is cleared before it is invoked, so it runs at most once, and only
                    // while the piece node is still valid.
                    if (k.Release) { h.Attached = false; Action? note = h.OnLanded; h.OnLanded = null; if (h.Mover != null && GodotObject.IsInstanceValid(h.Mover) && note != null) note(); }
                }
                // At Slow 0.55 the animation ends at 2.75 seconds, about 0.74 seconds after the
                // last key, which leaves time for the withdraw.
                if (h.T > 5f * Slow) h.Active = false;   // hand has finished; stop carrying the piece
            }
            // The mover can be removed out from under a still running animation; release the hand
            // then, rather than holding it forever waiting on keys that may never fire.
            if (h.Mover != null && (!GodotObject.IsInstanceValid(h.Mover) || !h.Mover.IsInsideTree()))
            {
                h.Mover = null; h.Attached = false; h.OnLanded = null; h.Active = false;
                h.Pt = h.Rest; h.CurlTarget = 0f;
            }
            // Example: a 0.1 second hitch is clamped to 0.05 and split into three steps of about
            // 0.0167.
            int steps = 3;
            float sub = dt / steps;
            for (int i = 0; i < steps; i++)   // substep: spring pathing stays smooth at unknown frame rates
            {
                // Slower keys stretch every spring too, or the origin still snaps in and the piece jumps early.
                float wPos = 6.9600005f / Math.Max(0.3f, Slow);
                // Applies the same critically damped spring as Spring, to the position vector.
                var acc = (h.Pt - h.P) * (wPos * wPos) - h.V * (2 * wPos);
                h.V += acc * sub;
                h.P += h.V * sub;
                Spring(ref h.Pitch, ref h.Pv, h.PitchTarget, 6.38f / Math.Max(0.3f, Slow), sub);
                Spring(ref h.Curl, ref h.Cv, h.CurlTarget, 9.425f / Math.Max(0.3f, Slow), sub);
            }
            h.Root.Position = h.P;
            float wobble = h.Active ? Mathf.Sin(h.T * 1.7f) * 0.025f : 0f;
            h.Orient.Basis = HandBasis(h.Pitch, h.Yaw + wobble);
            // Clamping keeps the blend from running back past From and lets it extrapolate at most
            // 5% beyond To.
            SetPose(h, Pose.Mix(h.From, h.To, Math.Clamp(h.Curl, 0f, 1.05f)));
            // Runs after the springs, so the piece always matches this frame's hand position.
            if (h.Attached && h.Mover != null) h.Mover.Position = h.P + h.AttachOff;
            h.Root.Visible = Visible;
        }
    }

    /// Drop any hand carrying a move mid-flight (reset, new game, leaving a game) and send it back
    /// to rest. The mover is left where it is.
    public void Park()
    {
        // Position jumps straight to rest, but pitch and curl are not snapped: _Process springs
        // them back from the hand's current shape.
        foreach (Hand h in _hands.Values)
        {
            h.Active = false; h.Attached = false; h.Mover = null;
            h.P = h.Pt = h.Rest; h.V = Vector3.Zero;
            h.Root.Position = h.Rest;
            h.OnLanded = null;
            h.From = Pose.Mix(h.From, h.To, Math.Clamp(h.Curl, 0f, 1.05f)); h.To = Open; h.Curl = 0f; h.Cv = 0f; h.CurlTarget = 1f;
        }
    }

    /// <summary>
    /// Holds one side's animation state. P, V and Pt are the root's spring position, velocity and
    /// target; T is the time since Begin, and Ki is the index of the next key to apply.
    /// </summary>
    private sealed class Hand
    {
        public required Node3D Root, Orient;
        public required Skeleton3D Skel;
        public required Dictionary<string, Joint[]> Joints;
        public required float Yaw;
        public required Vector3 Rest;
        // Pitch tips the fingertips from upright toward the board.
        public float Pitch = 0.5f, PitchTarget = 0.5f;
        public Vector3 P, V, Pt;
        public float Pv;
        public float Curl, Cv, CurlTarget;
        public StandardMaterial3D? Mat;
        /// <summary>
        /// GripPose stays null until Begin assigns it.
        /// </summary>
        public Pose From = Open, To = Reach, GripPose = null!;
        /// <summary>
        /// Keyed by the rounded gap text; entries are never removed.
        /// </summary>
        public readonly Dictionary<string, (Pose P, Vector3 PYO)> GripCache = new();   // grip pose needs solving once
        public List<Key>? Keys;
        public int Ki;
        public float T;
        public bool Active, Attached;
        public Vector3 AttachOff;
        public PieceNode? Mover;
        public Action? OnLanded;
    }

    /// <summary>
    /// Describes one curling bone: its index, its local rest rotation and its bend axis in its own
    /// frame, all filled once by Create.
    /// </summary>
    private sealed class Joint
    {
        public int Bone;
        public Quaternion Bind;
        public Vector3 Axis;
    }

    /// <summary>
    /// One keyframe of a hand move animation. Every field but <paramref name="T"/> is optional and
    /// means "pick up where the last key left off"; set a field only where this key changes it.
    /// </summary>
    private sealed record Key(float T, Vector3? P = null, float? Pitch = null, float? Curl = null, Pose? Pose = null, bool Attach = false, bool Release = false);
}
