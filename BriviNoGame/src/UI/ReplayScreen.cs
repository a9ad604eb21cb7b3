/*
 * Builds the replay screen on top of a LegendReplay, which holds the ply, the playback state and
 * the moves; every control reads from it or drives it. _Ready lays out the header, story card,
 * caption, clickable move list, control bar and end panel. It then subscribes to the replay's
 * Changed, MomentReached and Finished events, and _ExitTree removes those handlers again. The
 * ghost coach turns the SAN moves into UCI, reviews them with an engine on a background task, and
 * posts the result back to the main thread. On each Changed, ShowGhostFor rebuilds the position
 * before the current ply and shows the better move. Leaving, theme cycling and continuing play are
 * passed to the host through events.
 */
using System;
using System.Collections.Generic;
using BriviNo.Core.Legends;
using BriviNo.Core.Rules;
using BriviNo.Game.Gameplay;
using Godot;

namespace BriviNo.Game.UI;

public partial class ReplayScreen : Control
{
    /// <summary>
    /// Raised by the Legends and Back to the Hall buttons, and by Main menu when Home has no
    /// subscriber.
    /// </summary>
    public event Action? Leave;
    public event Action? Home;                // go all the way to the main menu
    public event Action<int>? CycleTheme;
    /// <summary>
    /// Raised after playback stops, with the position of _r.Game, which is the position after the
    /// current ply.
    /// </summary>
    public event Action<string>? PlayFromHere;   // fen of the position at the current ply

    private readonly LegendReplay _r;
    private Button _ghostBtn = null!;
    /// <summary>
    /// Null means the coach is off, and StartGhost uses that as its on/off toggle.
    /// </summary>
    private ReviewResult? _review;
    private bool _ghostCaption;

    private RichTextLabel _moves = null!;
    private Label _caption = null!;
    private Label _ply = null!;
    private Label _ending = null!;
    private PanelContainer _captionPanel = null!;
    private PanelContainer _endPanel = null!;
    private Button _playBtn = null!;
    private Button _handBtn = null!;
    /// <summary>
    /// Kept so Ui.SelectOnly can mark only the chosen speed chip.
    /// </summary>
    private readonly List<Button> _speeds = new();

    // --- ghost coach: review the replayed game and show better moves as a ghost --------------

    private void StartGhost()
    {
        // On again? Clear it and go back to the plain replay.
        if (_review != null)
        {
            // Clearing the review first makes every later ShowGhostFor return early, so the ghost
            // stays gone while stepping.
            _review = null;
            World.ClearGhost();
            _ghostBtn.Text = Core.Lang.T("👻 Ghost coach");
            return;
        }
        string engine = LocalGameSession.EnginePath();
        // If no engine file exists, only a notice is shown; the button keeps its label and stays
        // enabled.
        if (!System.IO.File.Exists(engine))
        {
            Ui.Notice(this, Core.Lang.T("Ghost coach"),
                      Core.Lang.T("Stockfish isn't installed in this copy of the game."));
            return;
        }
        _ghostBtn.Text = Core.Lang.T("👻 Reviewing…");
        // The button stays disabled while the review runs so a second click can't start another
        // one. Both the success path and the failure path re-enable it.
        _ghostBtn.Disabled = true;

        var uci = new System.Collections.Generic.List<string>();
        // SAN can only be read against the position it was played in, so each move is played on a
        // scratch game before the next one is parsed.
        var probe = new ChessGame();
        foreach (string san in _r.Sans)
        {
            var m = Notation.ParseSan(probe.Position, san);
            uci.Add(m.ToUci());
            probe.Play(m);
        }

        // Engine work runs off the main thread; the task is discarded, and its outcome reaches the
        // UI only through App.Post.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                var review = await GameReview.AnalyzeAsync(engine,
                    BriviNo.Core.Rules.Position.StartFen, uci);
                Core.App.Post(() =>
                {
                    // The screen may have been freed while the engine ran, so a stale callback
                    // must not touch its nodes.
                    if (!GodotObject.IsInstanceValid(this)) return;
                    _review = review;
                    _ghostBtn.Disabled = false;
                    _ghostBtn.Text = Core.Lang.T("👻 Ghost coach: on");
                    // Only mistakes and blunders are counted, but ShowGhostFor also shows
                    // inaccuracies, so more ghosts can appear than the toast reports.
                    int mistakes = System.Linq.Enumerable.Count(review.Moves,
                        m => m.Class == MoveClass.Mistake || m.Class == MoveClass.Blunder);
                    Ui.Toast(this, Core.Lang.F("Ghost coach found {0} mistakes. Step through the game: the ghost shows the better move.", mistakes));
                    // Shows the ghost for the current ply right away instead of waiting for the
                    // next Changed.
                    ShowGhostFor();
                });
            }
            catch (Exception ex)
            {
                Core.App.Post(() =>
                {
                    if (!GodotObject.IsInstanceValid(this)) return;
                    _ghostBtn.Disabled = false;
                    _ghostBtn.Text = Core.Lang.T("👻 Ghost coach");
                    Ui.Notice(this, Core.Lang.T("Ghost coach"), ex.Message);
                });
            }
        });
    }

    /// Show the better move for the position at the current ply, as a ghost on the 3D board.
    /// No review loaded, or the ply was a good move: hide it.
    private void ShowGhostFor()
    {
        // Clearing first means every early return below leaves the board without a ghost.
        World.ClearGhost();
        if (_ghostCaption) { _captionPanel.Visible = false; _ghostCaption = false; }
        if (_review == null || _r.Ply == 0) return;
        // A review entry matches when its Ply equals _r.Ply, which is the move that led to the
        // position now shown.
        var rm = System.Linq.Enumerable.FirstOrDefault(_review.Moves, m => m.Ply == _r.Ply);
        if (rm == null || rm.Class is not (MoveClass.Inaccuracy or MoveClass.Mistake or MoveClass.Blunder)
            || rm.BestSan == null)
            return;

        // The position *before* the move being shown: replay all but its last ply.
        var before = new ChessGame();
        // For example, at ply 5 this plays Sans[0] to Sans[3], the position before the fifth move,
        // and BestSan is read against that position.
        for (int i = 0; i < _r.Ply - 1; i++)
            before.Play(Notation.ParseSan(before.Position, _r.Sans[i]));
        try
        {
            var best = Notation.ParseSan(before.Position, rm.BestSan);
            World.ShowGhost(before.Position, best);
            _caption.Text = Core.Lang.F("{0} {1} — better was {2}", rm.San, Core.Lang.T(rm.Verdict), rm.BestSan);
            _captionPanel.Modulate = Colors.White;
            _captionPanel.Visible = true;
            _ghostCaption = true;
        }
        catch { /* an unparseable line just doesn't show */ }
    }

    public ReplayScreen(LegendReplay replay) => _r = replay;

    /// <summary>
    /// The node is looked up again on every access, so this only works while the screen is in the
    /// scene tree.
    /// </summary>
    private World.RealmsWorld World => GetTree().Root.GetNode<Core.Main>("Main").World;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        var g = _r.Legend;

        var head = Ui.Panel(14, translucent: true);
        // With both horizontal anchors at the middle, offsets of ±380 give a centred panel 760 px
        // wide.
        head.AnchorLeft = head.AnchorRight = 0.5f; head.OffsetLeft = -380; head.OffsetRight = 380; head.OffsetTop = 18;
        var hv = Ui.Col(2);
        var title = Ui.Title(g.Title, 30); title.HorizontalAlignment = HorizontalAlignment.Center;
        var who = Ui.Text($"♔ {g.White}  vs  ♚ {g.Black}   ·   {g.Event}, {g.Year}", 15, Ui.Muted);
        who.HorizontalAlignment = HorizontalAlignment.Center;
        who.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hv.AddChild(title); hv.AddChild(who);
        head.AddChild(hv);
        AddChild(head);

        var card = Ui.Panel(20, translucent: true);
        card.Position = new Vector2(28, 140);
        card.CustomMinimumSize = new Vector2(380, 0);
        var cv = Ui.Col(10);
        cv.AddChild(Ui.Caps($"{g.Era} era  ·  {g.Year}", 13, Ui.Gold));
        var story = Ui.Text(g.Story, 17, Ui.Ink);
        story.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        story.CustomMinimumSize = new Vector2(340, 0);
        cv.AddChild(story);
        cv.AddChild(Ui.Divider());
        _ply = Ui.Text("", 15, Ui.Muted);
        cv.AddChild(_ply);
        card.AddChild(cv);
        AddChild(card);

        _captionPanel = Ui.Panel(18, true, translucent: true);
        _captionPanel.AnchorLeft = _captionPanel.AnchorRight = 0.5f;
        _captionPanel.OffsetLeft = -360; _captionPanel.OffsetRight = 360; _captionPanel.OffsetTop = 128;
        _caption = Ui.Text("", 22, Ui.Gold, bold: true);
        _caption.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _caption.HorizontalAlignment = HorizontalAlignment.Center;
        _captionPanel.AddChild(_caption);
        _captionPanel.Visible = false;
        AddChild(_captionPanel);

        var mc = Ui.Panel(16, translucent: true);
        // Anchored right and bottom: the panel spans from 360 to 28 px left of the right edge, and
        // from 140 px down to 120 px above the bottom.
        mc.AnchorLeft = mc.AnchorRight = 1; mc.OffsetLeft = -360; mc.OffsetRight = -28; mc.OffsetTop = 140; mc.AnchorBottom = 1; mc.OffsetBottom = -120;
        var mv = Ui.Col(8);
        mv.AddChild(Ui.Caps("Moves — click to jump"));
        _moves = new RichTextLabel { BbcodeEnabled = true, SizeFlagsVertical = SizeFlags.ExpandFill, MetaUnderlined = false };
        _moves.AddThemeFontSizeOverride("normal_font_size", 17);
        // The meta text is the ply number that Refresh writes into each [url=N] tag, so a click
        // jumps to the position after that move.
        _moves.MetaClicked += meta => { _r.Stop(); _r.JumpTo(int.Parse(meta.AsString())); };
        mv.AddChild(_moves);
        mc.AddChild(mv);
        AddChild(mc);

        var bottom = Ui.Panel(12, translucent: true);
        Ui.DockBottom(bottom, 22);
        var row = Ui.Row(8);
        // Each step button stops playback first, so autoplay can't move on past the chosen
        // position.
        row.AddChild(Ui.Button("|◄", () => { _r.Stop(); _r.JumpTo(0); }, fontSize: 18, minW: 54));
        row.AddChild(Ui.Button("◀", () => { _r.Stop(); _r.Prev(); }, fontSize: 18, minW: 54));
        _playBtn = Ui.Button("❚❚  Pause", () => _r.TogglePlay(), accent: true, fontSize: 16, minW: 130);
        row.AddChild(_playBtn);
        row.AddChild(Ui.Button("►", () => { _r.Stop(); _r.Next(); }, fontSize: 18, minW: 54));
        row.AddChild(Ui.Button("►|", () => { _r.Stop(); _r.JumpTo(_r.Sans.Count); }, fontSize: 18, minW: 54));
        // Each value is the number of seconds between moves, stored in _r.Pause. A chip starts
        // selected only if it is within 0.01 of the current Pause.
        foreach (var (label, sec) in new[] { ("Slow", 3.0), ("Normal", 1.6), ("Fast", 0.6) })
        {
            // Declared before it is assigned so the click lambda can capture it; the value is set
            // before any click can happen.
            Button? b = null;
            b = Ui.Chip(label, Math.Abs(_r.Pause - sec) < 0.01,
                        () => { _r.Pause = sec; Ui.SelectOnly(_speeds, b!); });
            _speeds.Add(b);
            row.AddChild(b);
        }
        row.AddChild(Ui.Button("Flip", () => World.Camera.FlipForBlack = !World.Camera.FlipForBlack, fontSize: 15));
        var st = Core.App.I.Settings;
        _handBtn = Ui.Button(st.Hands ? "Hand: on" : "Hand: off", () =>
        {
            // The setting is applied to the world and saved at once on every toggle.
            st.Hands = !st.Hands;
            World.SetHands(st.Hands);
            _handBtn.Text = st.Hands ? "Hand: on" : "Hand: off";
            Core.App.I.SaveSettings();
        }, fontSize: 15);
        row.AddChild(_handBtn);
        // CycleTheme receives the direction: -1 for back, 1 for forward.
        row.AddChild(Ui.Button("‹", () => CycleTheme?.Invoke(-1), fontSize: 18));
        row.AddChild(Ui.Button("Collection ›", () => CycleTheme?.Invoke(1), fontSize: 15));
        row.AddChild(Ui.Button("♞ Play from here", () =>
        {
            _r.Stop();
            PlayFromHere?.Invoke(_r.Game.Position.ToFen());
        }, fontSize: 15));
        _ghostBtn = Ui.Button("👻 Ghost coach", StartGhost, fontSize: 15);
        _ghostBtn.TooltipText = Core.Lang.T("Stockfish reviews the game; at every mistake a ghost piece shows the better move.");
        row.AddChild(_ghostBtn);
        row.AddChild(Ui.Spacer());
        row.AddChild(Ui.Button("Legends", () => Leave?.Invoke(), fontSize: 15));
        row.AddChild(Ui.Button("Main menu", () =>
        {
            _r.Stop();
            // Home goes to the main menu; without it, fall back to Leave.
            (Home ?? Leave)?.Invoke();
        }, fontSize: 15));
        bottom.AddChild(row);
        AddChild(bottom);

        _endPanel = Ui.Panel(24, true, translucent: true);
        _endPanel.AnchorLeft = _endPanel.AnchorRight = 0.5f;
        _endPanel.AnchorTop = _endPanel.AnchorBottom = 1;
        _endPanel.OffsetLeft = -340; _endPanel.OffsetRight = 340; _endPanel.OffsetTop = -260; _endPanel.OffsetBottom = -116;
        var ev = Ui.Col(12);
        _ending = Ui.Title("", 28); _ending.HorizontalAlignment = HorizontalAlignment.Center;
        _ending.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        ev.AddChild(_ending);
        ev.AddChild(Ui.Row(10, Ui.Spacer(),
            Ui.Button("↺ Watch again", () => { _endPanel.Visible = false; _r.TogglePlay(); }, accent: true, fontSize: 17),
            Ui.Button("Back to the Hall", () => Leave?.Invoke(), fontSize: 17),
            Ui.Spacer()));
        _endPanel.AddChild(ev);
        _endPanel.Visible = false;
        AddChild(_endPanel);

        // On each Changed, Refresh runs before ShowGhostFor, so a ghost caption replaces whatever
        // the caption showed before.
        _r.Changed += Refresh;
        _r.Changed += ShowGhostFor;
        _r.MomentReached += ShowCaption;
        _r.Finished += ShowEnd;
        Refresh();
    }

    public override void _ExitTree()
    {
        // Removing the handlers stops the replay from calling into this node after it has left the
        // tree. Clearing the ghost keeps it from staying on the board.
        _r.Changed -= Refresh;
        _r.Changed -= ShowGhostFor;
        _r.MomentReached -= ShowCaption;
        _r.Finished -= ShowEnd;
        World.ClearGhost();
    }

    private void ShowCaption(string text)
    {
        _caption.Text = text;
        _captionPanel.Visible = true;
        _ghostCaption = false;
        // The caption starts transparent and fades in over 0.4 s.
        _captionPanel.Modulate = new Color(1, 1, 1, 0);
        var tw = CreateTween();
        tw.TweenProperty(_captionPanel, "modulate:a", 1.0, 0.4);
        // The caption stays up for at least 3.5 s and longer at slow speeds: Slow (3.0) gives 5.5
        // s, Normal (1.6) gives 4.1 s and Fast (0.6) gives 3.5 s.
        tw.TweenInterval(Math.Max(3.5, _r.Pause + 2.5));
        tw.TweenProperty(_captionPanel, "modulate:a", 0.0, 0.6);
        Core.App.I.Sound.Play(Core.Sfx.Notify);
    }

    private void ShowEnd()
    {
        _ending.Text = _r.EndingText();
        _endPanel.Visible = true;
        Ui.Reveal(_endPanel);
    }

    private void Refresh()
    {
        // The button reads Pause while playing, Replay at the end and Play otherwise.
        _playBtn.Text = _r.Playing ? "❚❚  Pause" : (_r.AtEnd ? "↺  Replay" : "►  Play");
        int ply = _r.Ply;
        // Ply 5 reads "Move 3 … White" and ply 6 reads "Move 3 … Black". With 41 plies in total,
        // the count shows 21.
        _ply.Text = ply == 0
            ? "Starting position"
            : $"Move {(ply + 1) / 2} of {(_r.Sans.Count + 1) / 2}  ·  " +
              $"{(ply % 2 == 1 ? "White" : "Black")} played {_r.Game.Moves[^1].San}";
        // Moving away from the end hides the end panel, but reaching the end does not show it;
        // only Finished does that.
        if (!_r.AtEnd) _endPanel.Visible = false;   // stepping back drops the verdict

        // Moves, the current one marked, story moments gilded.
        var sb = new System.Text.StringBuilder();
        string gold = Ui.Gold.ToHtml(false);
        // Each row holds two plies, and the inner loop stops at Count, so a final White move sits
        // on its own row.
        for (int i = 0; i < _r.Sans.Count; i += 2)
        {
            sb.Append($"[color=#8a8170]{i / 2 + 1}.[/color]  ");
            for (int j = i; j < Math.Min(i + 2, _r.Sans.Count); j++)
            {
                // j is a zero-based index, so ply j + 1 is the move that produced that position.
                // That move is bold gold, earlier moves are plain and later moves are dimmed.
                bool cur = j + 1 == ply, played = j < ply;
                bool story = _r.Legend.MomentAt(j + 1) != null;
                string san = _r.Sans[j];
                string token = cur ? $"[b][color=#{gold}]{san}[/color][/b]"
                                   : (played ? san : "[color=#6b6457]" + san + "[/color]");
                if (story) token += $"[color=#{gold}]✦[/color]";
                // The ply number goes into the url tag, and MetaClicked parses it back.
                sb.Append($"[url={j + 1}]{token}[/url]    ");
            }
            sb.Append('\n');
        }
        _moves.Text = sb.ToString();
        int line = Math.Max(0, (ply - 1) / 2 - 4);
        // Deferred so the scroll happens after the label has laid out its new text.
        _moves.CallDeferred(RichTextLabel.MethodName.ScrollToLine, line);
    }
}
