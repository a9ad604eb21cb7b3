/*
 * Places a Camera3D on a sphere around a look point each frame. _Process picks a target azimuth,
 * polar angle, distance and look point from Mode, and adds the user's orbit offsets in the game,
 * four-player and builder modes. It then damps the current values toward those targets before
 * setting the position. _UnhandledInput only writes the offsets and resets _sinceInput, and that
 * timer is what selects fast damping. The offsets persist across mode changes until ResetView
 * clears them.
 */
using Godot;
using System;

namespace BriviNo.Game.World;

/// Perspective camera rig with one framing per mode: an entrance sway, a slow lobby panorama, a
/// behind-the-side-you-play view (flipped for black), a four-player view from your own seat, and
/// builder cameras. Game, four-player and builder cameras take orbit input: right-drag or middle-drag
/// rotates, a right double-click or a plain middle click reframes, the wheel zooms, and Home resets.
/// Attach to a Camera3D.
public partial class OrbitCamera : Camera3D
{
    public CameraMode Mode { get; set; }
    public bool FlipForBlack { get; set; }
    /// The square your character stands on — the four-player camera frames from YOUR seat.
    public int Seat { get; set; }
    /// Skip position damping and snap straight to the mode's frame.
    public bool Snap { get; set; }

    /// Polar angle of the four-player frame; below 20 it looks from nearly overhead.
    public float FourPolar { get; set; } = 50f;
    /// <summary>
    /// These fields hold angles in degrees, and _Process converts them to radians only when it
    /// computes the position.
    /// </summary>
    private float _pol = 52f;     // current values, damped toward the targets
    private float _dist = 13.6f;
    private float _sinceInput = 99f;  // seconds since the last orbit input — damping is faster right after input
    private Vector3 _look = new Vector3(0f, 0.3f, 0.3f);

    /// <summary>
    /// _t is elapsed time that drives the sway and rotation modes; _az is the current damped
    /// azimuth, and the _user* fields are the offsets set by input.
    /// </summary>
    private float _az, _t, _userAz, _userPol, _userZoom;
    private bool _dragging, _dragMoved;
    // Game and four-player cameras keep the user's orbit within a narrow range.
    private bool Limited => Mode is CameraMode.Game or CameraMode.FourPlayer;

    public override void _Ready()
    {
        Fov = 48f; Near = 0.05f; Far = 120f;
        CullMask = 524287u;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Entrance and Lobby ignore input entirely, and their frames do not read the user offsets
        // either.
        if (Mode is not (CameraMode.FourPlayer or CameraMode.Game or CameraMode.Builder or CameraMode.BuilderRoom)) return;
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Home) { ResetView(); return; }
        if (e is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex is MouseButton.Right or MouseButton.Middle)
            {
                if (mb.Pressed)
                {
                    _dragging = true; _dragMoved = false;
                    // A right double-click reframes; a middle click without dragging does too.
                    if (mb.DoubleClick && mb.ButtonIndex == MouseButton.Right) ResetView();
                }
                else
                {
                    // A middle release counts as a click only if no motion since the press passed
                    // the drag threshold.
                    if (mb.ButtonIndex == MouseButton.Middle && !_dragMoved) ResetView();
                    _dragging = false;
                }
            }
            if (mb.Pressed && mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
            {
                // Wheel-up moves the camera closer. Limited modes allow 6.5 units in and 2 out;
                // the other modes scale each step to 0.6 and allow 4 in and 6 out.
                float step = mb.ButtonIndex == MouseButton.WheelUp ? -0.8f : 0.8f;
                _userZoom = Limited
                    ? Mathf.Clamp(_userZoom + step, -6.5f, 2f)
                    : Mathf.Clamp(_userZoom + step * 0.75f, -4f, 6f);
                _sinceInput = 0f;
            }
        }
        else if (e is InputEventMouseMotion m && _dragging)
        {
            // Moves longer than 2 pixels (squared length over 4) mark the press as a drag.
            _dragMoved |= m.Relative.LengthSquared() > 4f;
            if (Limited)
            {
                // Limited modes turn more slowly: a 10-pixel drag to the right turns the view by
                // -1.5°.
                _userAz = Mathf.Clamp(_userAz - m.Relative.X * 0.15f, -70f, 70f);
                _userPol = Mathf.Clamp(_userPol + m.Relative.Y * 0.12f, -24f, 14f);
            }
            else
            {
                _userAz = Mathf.Wrap(_userAz - m.Relative.X * 0.25f, -180f, 180f);  // free 360° rotation
                _userPol = Mathf.Clamp(_userPol + m.Relative.Y * 0.2f, -24f, 80f);
            }
            _sinceInput = 0f;
        }
    }

    /// Restore the mode's default frame: no user offset.
    public void ResetView() { _userAz = _userPol = _userZoom = 0f; _sinceInput = 0f; }
    public override void _Process(double delta)
    {
        float dt = (float)delta;
        _t += dt; _sinceInput += dt;
        Vector3 look; float az, pol, dist;
        switch (Mode)
        {
            case CameraMode.Entrance:
                // Slow sway over the room from a low, far-front position.
                az = Mathf.Sin(_t * 0.07f) * 30f;
                pol = 71f + Mathf.Sin(_t * 0.05f) * 3f;
                dist = 15.5f;
                look = new Vector3(0f, 2.2f, -2.2f);
                break;
            case CameraMode.Lobby:
                // Gentle panorama of the lobby.
                az = Mathf.Sin(_t * 0.04f) * 18f;
                pol = 68f;
                dist = 16f;
                look = new Vector3(0f, 2f, -2.4f);
                break;
            case CameraMode.FourPlayer:
                // Seat & 3 keeps the index within 0–3, so seat 5 uses index 1 (-90°).
                az = _userAz + new[] { 0f, -90f, 180f, 90f }[Seat & 3];  // behind your own square
                pol = FourPolar + _userPol;
                // A near-overhead frame (FourPolar below 20) backs off further and centres the
                // look point on the board.
                dist = (FourPolar < 20f ? 19.5f : 16.8f) + _userZoom;
                // The look offset is rotated by the same azimuth, so it always shifts toward the
                // seat being framed.
                look = new Vector3(0f, 0.3f, FourPolar < 20f ? 0f : 1.3f).Rotated(Vector3.Up, Mathf.DegToRad(az));
                break;
            case CameraMode.Builder:
                // single regal camera: gentle sway around the scene centre (polar 58°)
                az = _userAz + Mathf.Sin(_t * 0.06f) * 14f;
                pol = 58f + _userPol;
                dist = 15f + _userZoom;
                look = new Vector3(0f, 0.6f, -0.6f);
                break;
            case CameraMode.BuilderRoom:
                // room builder camera: slow continuous rotation
                az = _userAz + _t * 3.5f;
                pol = 74f + _userPol;
                dist = 34f + _userZoom * 2.5f;
                look = new Vector3(0f, -2.5f, 0f);
                break;
            default:
                // Behind the side you play, turned around for black.
                az = _userAz + (FlipForBlack ? 180 : 0);
                pol = 54f + _userPol;
                dist = 15.5f + _userZoom;
                look = new Vector3(0f, 1.6f, FlipForBlack ? 1.2f : -1.2f);
                break;
        }
        // Builder cameras: tilting past 70° raises the look point so the floor doesn't fill the centre.
        if (Mode is CameraMode.Builder or CameraMode.BuilderRoom)
        {
            // For example, polar 80 gives extra 10 and raises the look point by 9; the polar angle
            // itself is then capped at 86°.
            float extra = Mathf.Max(0f, pol - 70f);
            pol = Mathf.Min(pol, 86f);
            look += new Vector3(0f, extra * 0.9f, 0f);
        }
        // Exponential damping: quick right after user input, gentle otherwise; Snap jumps straight there.
        float blend = Snap ? 1f : (1f - Mathf.Exp(-dt * (_sinceInput < 0.5f ? 9f : 1.6f)));
        // LerpAngle takes the shortest way across the ±180° seam, so wrapped drags don't make the
        // camera swing the long way round.
        _az = Mathf.LerpAngle(Mathf.DegToRad(_az), Mathf.DegToRad(az), blend) * 180f / MathF.PI;
        _pol = Mathf.Lerp(_pol, pol, blend);
        _dist = Mathf.Lerp(_dist, dist, blend);
        _look = _look.Lerp(look, blend);
        float a = Mathf.DegToRad(_az), p = Mathf.DegToRad(_pol);
        // Polar angle is measured from straight up, and azimuth 0 places the camera on the +Z side
        // of the look point. For example, polar 54 at distance 15.5 gives an offset of about (0,
        // 9.1, 12.5).
        Position = _look + new Vector3(Mathf.Sin(a) * Mathf.Sin(p), Mathf.Cos(p), Mathf.Cos(a) * Mathf.Sin(p)) * _dist;
        // LookAt runs after Position is set, so the camera aims from its new spot.
        LookAt(_look);
    }
}
