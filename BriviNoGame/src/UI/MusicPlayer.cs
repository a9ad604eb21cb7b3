/*
 * Builds a floating strip of music controls on its parent's right edge and keeps it in step with
 * the shared sound service. _Ready lays out a row of icon buttons whose clicks call straight into
 * that service. It then hooks Refresh to MusicChanged, so the title, play/pause shape, mute shape
 * and dimming always come from the service's state, not from what the buttons did. The song list
 * is a popup menu rebuilt each time it opens, and picking an entry plays that index. The nested
 * Glyph class draws every icon itself and redraws when its Shape changes.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;

namespace BriviNo.Game.UI;

/// <summary>
/// The bottom-right floating player: a shaded strip holding the song title
/// and compact, icon-only play / pause / stop / next / previous / mute / song-list controls.
/// It drives <see cref="Core.SoundFx"/> and re-reads it whenever the state changes.
/// </summary>
public partial class MusicPlayer : PanelContainer
{
    /// <summary>
    /// Every call goes through this property, so the strip always uses whichever sound service the
    /// app holds at the moment of the call.
    /// </summary>
    private static Core.SoundFx S => Core.App.I.Sound;

    private Label _title = null!;
    private Glyph _play = null!, _mute = null!;
    private PopupMenu _list = null!;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;   // the strip floats; only its buttons take clicks
        AddThemeStyleboxOverride("panel",
            Ui.Box(Ui.GlassDeep, new Color(Ui.Gold, 0.35f), 22, 1, 6));   // shaded translucent oval
        // Both horizontal anchors sit on the right edge and the control grows leftward, so a wider
        // strip extends to the left while its right side stays 24 pixels in from the parent's
        // edge.
        AnchorLeft = AnchorRight = 1;
        GrowHorizontal = GrowDirection.Begin;
        OffsetRight = -24;
        OffsetTop = 14;

        var row = Ui.Row(4);

        // A fixed minimum width with clipping and ellipsis keeps a long title from resizing the
        // strip; the name is cut short with an ellipsis instead.
        _title = new Label
        {
            CustomMinimumSize = new Vector2(190, 0),   // room for the song title
            ClipText = true,
            VerticalAlignment = VerticalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        _title.AddThemeFontOverride("font", Ui.BodyBold);
        _title.AddThemeFontSizeOverride("font_size", 14);
        _title.AddThemeColorOverride("font_color", Ui.Ink);
        // A narrow spacer pads the note icon off the panel's left edge.
        row.AddChild(new Control { CustomMinimumSize = new Vector2(6, 0) });
        // Built with no action, so it stays a decorative icon; its mouse filter is also Ignore so
        // clicks on it pass through like on the strip itself.
        row.AddChild(new Glyph(Glyph.Kind.Note) { MouseFilter = MouseFilterEnum.Ignore });
        row.AddChild(_title);
        row.AddChild(new Glyph(Glyph.Kind.Prev, S.PreviousMusic, "Previous song"));
        row.AddChild(_play = new Glyph(Glyph.Kind.Play, S.PlayPauseMusic, "Play / pause"));
        row.AddChild(new Glyph(Glyph.Kind.Stop, S.StopMusic, "Stop"));
        row.AddChild(new Glyph(Glyph.Kind.Next, S.NextMusic, "Next song"));
        // Mute only flips the service flag; the new icon and dimming arrive through MusicChanged
        // and Refresh, not from this lambda.
        row.AddChild(_mute = new Glyph(Glyph.Kind.Speaker, () => S.MusicMuted = !S.MusicMuted,
                                       "Mute / unmute the music"));
        row.AddChild(new Glyph(Glyph.Kind.List, ShowList, "All songs"));

        AddChild(row);

        _list = new PopupMenu();
        // IndexPressed reports the item's position as a long; items are added in song order, so
        // that position is the song index PlaySong expects.
        _list.IndexPressed += i => S.PlaySong((int)i);
        AddChild(_list);

        // The direct call fills the title and icons now rather than waiting for the first
        // MusicChanged.
        S.MusicChanged += Refresh;
        Refresh();
    }

    /// <summary>
    /// The handler is attached to the shared sound service, so leaving it after the node leaves the
    /// tree would keep calling Refresh on this node.
    /// </summary>
    public override void _ExitTree() => S.MusicChanged -= Refresh;

    /// <summary>Update the title and the play/mute glyphs from the player state.</summary>
    private void Refresh()
    {
        // With an empty song list the title shows the translated "No music" rather than whatever
        // SongTitle holds.
        _title.Text = S.Songs.Count == 0 ? Core.Lang.T("No music") : S.SongTitle;
        // The button shows the action it will perform: Pause while playing, Play in every other
        // state, stopped or paused alike.
        _play.Shape = S.Music == Core.SoundFx.MusicState.Playing ? Glyph.Kind.Pause : Glyph.Kind.Play;
        _mute.Shape = S.MusicMuted ? Glyph.Kind.Muted : Glyph.Kind.Speaker;
        // Muting also fades the whole strip, children included, to 75% opacity.
        Modulate = S.MusicMuted ? new Color(1, 1, 1, 0.75f) : Colors.White;
    }

    /// <summary>
    /// Rebuilt from scratch on each opening so the items and the current song's check mark match
    /// the service at that moment.
    /// </summary>
    private void ShowList()
    {
        _list.Clear();
        for (int i = 0; i < S.Songs.Count; i++)
        {
            // Each item shows the file name without folder or extension, so a path ending in
            // "Night Theme.ogg" shows "Night Theme"; its id is the song index.
            _list.AddRadioCheckItem(Path.GetFileNameWithoutExtension(S.Songs[i]), i);
            _list.SetItemChecked(i, i == S.SongIndex);
        }
        // The menu is 240 pixels wide with its right edge lined up with the strip's, 4 pixels
        // below it; a strip at x 1000, 400 wide and 40 tall puts it at x 1160, y + 44. Height 0
        // lets the menu size itself to its items.
        var r = GetGlobalRect();
        _list.Popup(new Rect2I((Vector2I)(r.Position + new Vector2(r.Size.X - 240, r.Size.Y + 4)),
                               new Vector2I(240, 0)));
    }

    /// <summary>A flat, icon-only control — a small hand-drawn glyph (gold, brightening on
    /// hover and press) rather than a bordered button. With no action it is just a display
    /// icon.</summary>
    private partial class Glyph : Button
    {
        public enum Kind { Note, Prev, Play, Pause, Stop, Next, Speaker, Muted, List }

        private Kind _shape;
        public Kind Shape
        {
            get => _shape;
            // Redraws only on a real change, so Refresh can assign the same shape on every state
            // change without extra drawing.
            set { if (_shape == value) return; _shape = value; QueueRedraw(); }
        }

        /// <summary>
        /// Godot instantiates script classes through a parameterless constructor; the strip itself
        /// always builds glyphs through the other one.
        /// </summary>
        public Glyph() { }
        public Glyph(Kind k, Action? click = null, string tip = "")
        {
            _shape = k;
            Flat = true;
            FocusMode = Control.FocusModeEnum.None;
            // The note icon is narrower, 18 pixels, since it only sits beside the title; every
            // other glyph gets a 30 by 30 area.
            CustomMinimumSize = new Vector2(k == Kind.Note ? 18 : 30, 30);
            if (click == null)
                return;                     // decorative icon — no action, no hover state
            TooltipText = Core.Lang.T(tip);
            MouseDefaultCursorShape = CursorShape.PointingHand;
            // Each press plays the click sound first, then runs the action.
            Pressed += () => { Core.App.I.Sound.Play(Core.Sfx.Click); click(); };
            // Hover changes only the drawing, so entering and leaving must request a redraw for
            // the highlight to appear and clear.
            MouseEntered += QueueRedraw;
            MouseExited += QueueRedraw;
        }

        public override void _Draw()
        {
            // Every shape is drawn around the centre in units of u, six pixels, so each icon spans
            // about 12 pixels whatever the button size.
            Vector2 c = Size / 2;
            bool h = IsHovered();
            if (h)                          // soft round highlight behind the glyph
                DrawCircle(c, 14, new Color(Ui.Gold, 0.18f));
            Color col = h ? new Color("#fff3d0") : Ui.Gold;
            const float u = 6;

            switch (_shape)
            {
                case Kind.Note:             // a quaver beside the title
                    DrawCircle(c + new Vector2(-2, 5), 3, col);
                    DrawLine(c + new Vector2(1, 5), c + new Vector2(1, -6), col, 1.6f);
                    DrawLine(c + new Vector2(1, -6), c + new Vector2(5, -3), col, 1.6f);
                    break;
                case Kind.Play:
                    DrawColoredPolygon(new[] { c + new Vector2(-u * .7f, -u), c + new Vector2(u, 0),
                                               c + new Vector2(-u * .7f, u) }, col);
                    break;
                case Kind.Pause:
                    // Two bars 3.3 pixels wide and 12 tall, spanning x -4.8 to -1.5 and 1.5 to
                    // 4.8, leaving a 3-pixel gap around the centre.
                    DrawRect(new Rect2(c + new Vector2(-u * .8f, -u), new Vector2(u * .55f, u * 2)), col);
                    DrawRect(new Rect2(c + new Vector2(u * .25f, -u), new Vector2(u * .55f, u * 2)), col);
                    break;
                case Kind.Stop:
                    DrawRect(new Rect2(c - new Vector2(u * .8f, u * .8f), new Vector2(u * 1.6f, u * 1.6f)), col);
                    break;
                case Kind.Next:
                    DrawColoredPolygon(new[] { c + new Vector2(-u, -u * .8f), c + new Vector2(u * .4f, 0),
                                               c + new Vector2(-u, u * .8f) }, col);
                    // The triangle's tip reaches x +2.4 and the 2-pixel bar starts at +3, leaving
                    // a thin gap; Prev mirrors this about the centre.
                    DrawRect(new Rect2(c + new Vector2(u * .5f, -u * .8f), new Vector2(2, u * 1.6f)), col);
                    break;
                case Kind.Prev:
                    DrawColoredPolygon(new[] { c + new Vector2(u, -u * .8f), c + new Vector2(-u * .4f, 0),
                                               c + new Vector2(u, u * .8f) }, col);
                    DrawRect(new Rect2(c + new Vector2(-u * .5f - 2, -u * .8f), new Vector2(2, u * 1.6f)), col);
                    break;
                case Kind.Speaker:
                case Kind.Muted:
                    // A six-point outline: a small box on the left widening into a cone that
                    // reaches full height u at x +1.8.
                    DrawColoredPolygon(new[] { c + new Vector2(-u, -2.5f), c + new Vector2(-u * .4f, -2.5f),
                                               c + new Vector2(u * .3f, -u), c + new Vector2(u * .3f, u),
                                               c + new Vector2(-u * .4f, 2.5f), c + new Vector2(-u, 2.5f) }, col);
                    if (_shape == Kind.Speaker)
                    {
                        // Two arcs at the cone's mouth, radii 4 and 7.5, each about 0.9 radians
                        // either side of rightward, draw the sound waves.
                        DrawArc(c + new Vector2(u * .3f, 0), 4, -.9f, .9f, 8, col, 1.5f);
                        DrawArc(c + new Vector2(u * .3f, 0), 7.5f, -.9f, .9f, 10, col, 1.5f);
                    }
                    else
                    {                                   // muted — a cross
                        DrawLine(c + new Vector2(u * .7f, -3.5f), c + new Vector2(u * 1.5f, 3.5f), col, 1.8f);
                        DrawLine(c + new Vector2(u * 1.5f, -3.5f), c + new Vector2(u * .7f, 3.5f), col, 1.8f);
                    }
                    break;
                case Kind.List:                     // three lines — the song list
                    // i of -1, 0 and 1 gives three 2-pixel bars 4.5 pixels apart, centred
                    // vertically.
                    for (int i = -1; i <= 1; i++)
                        DrawRect(new Rect2(c + new Vector2(-u, i * 4.5f - 1), new Vector2(u * 2, 2)), col);
                    break;
            }
        }
    }
}
