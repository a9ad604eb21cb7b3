/*
 * Builds and keeps current the in-game overlay for a four-player game held by a FourSession.
 * _Ready creates every control once, hooks the session's Changed, Announce and Ended events, and
 * draws the first state. _ExitTree unhooks those events again. Refresh redraws the seat cards,
 * turn pill, take-back state and recent moves from the session each time it runs. During a clocked
 * match (Match set), _Process also calls it twice a second so the running clock counts down.
 * Leaving and rematching are not carried out here; they are raised as the Leave and Rematch events
 * for whoever owns the screen.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using BriviNo.Core.Four;
using BriviNo.Game.Core;
using BriviNo.Game.Gameplay;
using BriviNo.Game.World;

namespace BriviNo.Game.UI;

public partial class FourScreen : Control
{
    /// <summary>
    /// Set once by the constructor; every displayed value is read back from it in Refresh rather
    /// than cached in this class.
    /// </summary>
    private readonly FourSession _s;
    /// <summary>
    /// Public so other screens can reuse it; ShowRules passes it through Lang.T before display.
    /// </summary>
    public const string RulesText =
        "Red, Blue, Yellow and Green play in turn, clockwise from Red.\n\n" +
        "Free-for-all: everyone for themselves. Captures score points (pawn 1, knight 3, bishop 3, rook 5, queen 9, a promoted queen 1) and a checkmate scores 20. A player who is checkmated, stalemated or resigns is out: their army turns to stone and stays as walls (worth 0). The game ends when one player is left, or when only two are left and the leader is more than 20 points ahead. Most points wins.\n\n" +
        "Teams: Red + Yellow against Blue + Green. Partners can't capture each other. The first checkmate wins it for the team.\n\n" +
        "Pawns become queens on the 8th rank, the centre line. Castling both ways; no en passant.";

    /// <summary>
    /// These three arrays are indexed by seat 0–3, the same index used for PlayerColor, Setup.Names
    /// and the game's Alive and Points arrays.
    /// </summary>
    private readonly PanelContainer[] _cards = new PanelContainer[4];
    private readonly Label[] _status = new Label[4];
    private readonly Label[] _points = new Label[4];
    private readonly List<string> _lines = new();
    private Label _turn, _log, _announce;
    private PanelContainer _turnPill, _resultPanel, _announcePanel;
    private Label _result;
    private Button _takeBack;
    private Tween _announceTween;
    /// <summary>
    /// Seconds gathered since the last clock-driven Refresh in _Process.
    /// </summary>
    private double _tick;
    /// <summary>
    /// Raised with ?.Invoke, so having no subscriber is allowed.
    /// </summary>
    public event Action Leave, Rematch;

    public FourScreen(FourSession s) { _s = s; }

    public override void _Ready()
    {
        // The root covers the whole viewport but ignores the mouse, so clicks on empty areas reach
        // what lies beneath while the child panels still take input.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        var setup = _s.Setup;

        // players
        _turnPill = Ui.Panel(10, false, true);
        // Anchoring both sides to the middle with offsets of ±230 centres a 460-pixel pill, 22
        // pixels from the top.
        _turnPill.AnchorLeft = _turnPill.AnchorRight = 0.5f;
        _turnPill.OffsetLeft = -230; _turnPill.OffsetRight = 230; _turnPill.OffsetTop = 22;
        _turn = Ui.Text("", 19, Ui.Ink, true); _turn.HorizontalAlignment = HorizontalAlignment.Center;
        _turnPill.AddChild(_turn);
        AddChild(_turnPill);

        var left = Ui.Col(10);
        left.Position = new Vector2(34, 34);
        left.CustomMinimumSize = new Vector2(330, 0);
        left.AddChild(Ui.Caps(setup.Mode == FourMode.Teams ? "Four Realms · 2 v 2 teams" : "Four Realms · free-for-all", 14, Ui.Gold));
        for (int seat = 0; seat < 4; seat++)
        {
            var card = Ui.Panel(12, false, true);
            var row = Ui.Row(12);
            var dot = new Panel { CustomMinimumSize = new Vector2(34, 34) };
            dot.AddThemeStyleboxOverride("panel", Ui.Box(FourPlayerBoard.PlayerColor[seat],
                FourPlayerBoard.PlayerColor[seat].Lightened(0.3f), 17, 2, 10, 0, 0));
            var who = Ui.Col();
            who.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            // In Teams mode, even seats (0, 2) are labelled Red/Yellow and odd seats (1, 3)
            // Blue/Green, so partners are the seats two apart.
            var name = Ui.Text(Lang.T(setup.Names[seat]) + (setup.Mode == FourMode.Teams ? "  · " + Lang.T(seat % 2 == 0 ? "Red/Yellow" : "Blue/Green") : ""), 17, Ui.Ink, true);
            name.ClipText = true;
            _status[seat] = Ui.Text("", 13, Ui.Muted, false);
            who.AddChild(name); who.AddChild(_status[seat]);
            // Created for every seat because Refresh always writes to it, but added to the card
            // only in free-for-all; in Teams mode the label is never placed in the tree.
            _points[seat] = Ui.Title("0", 30, false);
            row.AddChild(dot); row.AddChild(who);
            if (setup.Mode == FourMode.FreeForAll) row.AddChild(_points[seat]);
            card.AddChild(row);
            _cards[seat] = card;
            left.AddChild(card);
        }
        var help = Ui.Text(setup.Mode == FourMode.FreeForAll
            ? "Points: pawn 1 · knight 3 · bishop 3 · rook 5 · queen 9 · checkmate 20. Last realm standing ends the game — most points wins."
            : "Partners sit opposite. Checkmate either opponent to win.", 13, Ui.Muted, false);
        help.AutowrapMode = TextServer.AutowrapMode.Word;
        help.CustomMinimumSize = new Vector2(300, 0);
        help.HorizontalAlignment = HorizontalAlignment.Left;
        var helpPanel = Ui.Panel(12);
        helpPanel.AddChild(help);
        left.AddChild(helpPanel);
        AddChild(left);

        // move list
        var logPanel = Ui.Panel(14, false, true);
        logPanel.AnchorLeft = logPanel.AnchorRight = 1f;
        logPanel.OffsetLeft = -340; logPanel.OffsetRight = -30; logPanel.OffsetTop = 34;
        var right = Ui.Col(8);
        right.AddChild(Ui.Caps("Moves", 13));
        _log = Ui.Text("", 14, Ui.Ink, false); _log.CustomMinimumSize = new Vector2(280, 0);
        _log.AutowrapMode = TextServer.AutowrapMode.Word;
        right.AddChild(_log);
        logPanel.AddChild(right);
        AddChild(logPanel);

        _announcePanel = Ui.Panel(14, true, true);
        _announcePanel.AnchorLeft = _announcePanel.AnchorRight = 0.5f;
        _announcePanel.OffsetLeft = -280; _announcePanel.OffsetRight = 280; _announcePanel.OffsetTop = 96;
        _announce = Ui.Title("", 30, true);
        _announce.HorizontalAlignment = HorizontalAlignment.Center;
        _announce.AutowrapMode = TextServer.AutowrapMode.Word;
        _announcePanel.AddChild(_announce);
        // Starts fully transparent; ShowAnnounce fades it in and out. Ignoring the mouse keeps the
        // invisible panel from blocking clicks.
        _announcePanel.Modulate = Colors.White with { A = 0 };
        _announcePanel.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_announcePanel);

        // bottom bar
        var bottom = Ui.Panel(12);
        Ui.DockBottom(bottom, 22);
        var bar = Ui.Row(8);
        bar.AddChild(Ui.Button("Resign", ConfirmResign, false));
        // Always created because Refresh sets its Disabled flag, but shown only with a single
        // human seat and no Match.
        _takeBack = Ui.Button("Take back", () => _s.TakeBack());
        if (_s.Seats == 1 && _s.Match == null) bar.AddChild(_takeBack);
        bar.AddChild(Ui.Caps("View", 12));
        for (int seat = 0; seat < 4; seat++)
        {
            // A C# for-loop variable is shared by all closures, so each button captures its own
            // copy; without it every View button would call LookFrom(4).
            int s = seat;
            bar.AddChild(Ui.Button(FourGame.Names[seat], () => _s.LookFrom(s), false, 14));
        }
        bar.AddChild(Ui.Button("Above", () => _s.LookFromAbove(), false, 14));
        bar.AddChild(Ui.Button("Rules", ShowRules));
        bar.AddChild(Ui.Button("⚙", () => SettingsDialog.Show(this, false), false, 18));
        bar.AddChild(Ui.Spacer());
        bar.AddChild(Ui.Button("Leave", ConfirmLeave));
        bottom.AddChild(bar);
        AddChild(bottom);

        // result
        _resultPanel = Ui.Panel(30, true, true);
        _resultPanel.AnchorLeft = _resultPanel.AnchorRight = 0.5f;
        _resultPanel.AnchorTop = _resultPanel.AnchorBottom = 0.5f;
        _resultPanel.OffsetLeft = -360; _resultPanel.OffsetRight = 360;
        _resultPanel.OffsetTop = -120; _resultPanel.OffsetBottom = 120;
        var rc = Ui.Col(16);
        _result = Ui.Title("", 32, true);
        _result.HorizontalAlignment = HorizontalAlignment.Center;
        _result.AutowrapMode = TextServer.AutowrapMode.Word;
        rc.AddChild(_result);
        // "Look at the board" only hides the panel; nothing on this screen shows it again.
        rc.AddChild(Ui.Row(12, Ui.Spacer(), Ui.Button("Play again", () => Rematch?.Invoke(), true, 17, 200),
            Ui.Button("Look at the board", () => _resultPanel.Visible = false, false, 17, 180),
            Ui.Button("Leave", () => Leave?.Invoke(), false, 17, 120), Ui.Spacer()));
        _resultPanel.AddChild(rc);
        _resultPanel.Visible = false;
        AddChild(_resultPanel);

        // Hooked only after all controls exist, because each handler writes to them; the Refresh
        // that follows draws the opening state.
        _s.Changed += Refresh;
        _s.Announce += ShowAnnounce;
        _s.Ended += ShowResult;
        Refresh();
    }

    private void ShowRules()
    {
        Ui.Notice(this, "Four Realms — rules", Lang.T(RulesText));
    }

    public override void _Process(double delta)
    {
        // Only a clocked match needs timed redraws, and they stop once the game is over, so the
        // clocks freeze.
        if (_s.Match == null || _s.Game.IsOver) return;
        _tick += delta;
        // The tick resets to zero rather than subtracting 0.5, so there is at most one redraw per
        // half second and any extra time is dropped.
        if (_tick >= 0.5) { _tick = 0; Refresh(); }
    }

    public override void _ExitTree()
    {
        // Mirrors the subscriptions in _Ready, so the session does not call into this node after
        // it leaves the tree.
        _s.Changed -= Refresh;
        _s.Announce -= ShowAnnounce;
        _s.Ended -= ShowResult;
    }

    private void Refresh()
    {
        var g = _s.Game;
        for (int seat = 0; seat < 4; seat++)
        {
            // Only the side to move in an unfinished game is highlighted: a tint of its colour at
            // 0.18 alpha, a border in that colour and a thicker border.
            bool mine = g.Turn == seat && !g.IsOver;
            var col = FourPlayerBoard.PlayerColor[seat];
            _cards[seat].AddThemeStyleboxOverride("panel", Ui.Box(mine ? new Color(col.R, col.G, col.B, 0.18f) : new Color(0.06f, 0.07f, 0.1f, 0.78f),
                mine ? col : new Color(1, 1, 1, 0.08f), 16, mine ? 2 : 1, 12, mine ? 16 : 0));
            // Seats that are out are drawn at half opacity.
            _cards[seat].Modulate = g.Alive[seat] ? Colors.White : new Color(1, 1, 1, 0.5f);
            // With one human seat it reads "Your army". With several human seats it reads "Player
            // at this PC". Computer seats show the shared Level.
            string who = _s.Setup.Human[seat] ? (_s.Seats == 1 ? Lang.T("Your army") : Lang.T("Player at this PC")) : "Computer · " + Lang.T(_s.Setup.Level.ToString());
            _status[seat].Text = !g.Alive[seat] ? Lang.T("Out — turned to stone") : g.InCheck(seat) ? who + " · " + Lang.T("in check") : who;
            _points[seat].Text = g.Points[seat].ToString();
            if (_s.Match != null && g.Alive[seat])
            {
                // Only the seat to move loses time: the time since ClockAt is taken from its
                // stored ClockMs. For example, 65000 − 5000 = 60000 is shown as "1:00", and 125000
                // as "2:05". Negative results are clamped to zero.
                long ms = _s.ClockMs[seat] - (g.Turn == seat && !g.IsOver ? (long)(Time.GetTicksMsec() - _s.ClockAt) : 0);
                ms = Math.Max(0, ms);
                _status[seat].Text += $"  ·  {ms / 60000}:{ms / 1000 % 60:00}";
            }
        }
        _turn.Text = g.IsOver ? Lang.T("Game over") : _s.HumanTurn ? (_s.Seats == 1 ? Lang.T("Your move") : Lang.F("{0} to move", _s.Setup.Names[g.Turn])) : Lang.F("{0} is thinking…", _s.Setup.Names[g.Turn]);
        // The pill border takes the colour of g.Turn even after the game is over.
        _turnPill.AddThemeStyleboxOverride("panel", Ui.Box(new Color(0.05f, 0.06f, 0.1f, 0.85f),
            FourPlayerBoard.PlayerColor[g.Turn], 24, 2, 10, 12, 0));
        _takeBack.Disabled = !_s.CanTakeBack;
        // Shows the last 16 moves, each prefixed by the first letter of its player's name in
        // brackets and followed by "  +n" when the move scored points.
        var lines = g.Moves.TakeLast(16).Select(r => $"[{FourGame.Names[r.Player][0]}] {r.Text}{(r.Points > 0 ? $"  +{r.Points}" : "")}");
        _log.Text = string.Join("\n", lines);
    }

    /// <summary>
    /// New text replaces the old at once. The tween fades in over 0.25 s, holds for 2.2 s and fades
    /// out over 0.5 s, about 2.95 s in all.
    /// </summary>
    private void ShowAnnounce(string text)
    {
        _announce.Text = text;
        _announceTween?.Kill();
        var t = CreateTween();
        _announceTween = t;
        t.TweenProperty(_announcePanel, "modulate:a", 1f, 0.25);
        t.TweenInterval(2.2);
        t.TweenProperty(_announcePanel, "modulate:a", 0f, 0.5);
    }

    private void ShowResult(string text, bool humanWon)
    {
        _result.Text = text;
        if (humanWon)
        {
            // Splits at the first "  ·  " into a title and subtitle for VictoryScreen. For
            // example, "Red wins  ·  42 points" gives "Red wins" and "42 points"; with no
            // separator the subtitle is empty.
            var parts = text.Split("  ·  ", 2);
            var overlay = new VictoryScreen(parts[0], parts.Length > 1 ? parts[1] : "");
            // The result panel appears only after the victory overlay closes. IsInstanceValid
            // covers the case where this screen was freed first.
            overlay.Closed += () => { if (IsInstanceValid(this)) { _resultPanel.Visible = true; Ui.Reveal(_resultPanel); } };
            AddChild(overlay);
        }
        else { _resultPanel.Visible = true; Ui.Reveal(_resultPanel); }
    }

    private void ConfirmResign()
    {
        // No confirmation is offered once the game is over.
        if (_s.Game.IsOver) return;
        var dlg = new ConfirmationDialog
        {
            DialogText = Lang.T("Resign? Your army turns to stone and you're out of this game."),
            OkButtonText = Lang.T("Resign"), CancelButtonText = Lang.T("Keep playing"),
        };
        // The dialog is a child of this screen, so it is freed with it; the session resigns only
        // on OK.
        dlg.Confirmed += () => _s.Resign();
        AddChild(dlg);
        dlg.PopupCentered();
    }

    /// <summary>
    /// A clocked match with your seat still alive asks first, then resigns, plays the defeat sound
    /// and raises Leave. A finished game or several human seats leave at once. Otherwise the single
    /// human seat, if still alive, gets the same prompt, and confirming plays the sound and raises
    /// Leave without calling Resign.
    /// </summary>
    private void ConfirmLeave()
    {
        // leaving mid-game is a loss
        if (_s.Match != null && !_s.Game.IsOver && _s.Game.Alive[_s.Match.YourSeat])
        {
            var dlg = new ConfirmationDialog
            {
                DialogText = Lang.T("Leave this game? You will lose it."),
                OkButtonText = Lang.T("Leave and lose"), CancelButtonText = Lang.T("Keep playing"),
            };
            dlg.Confirmed += () => { _s.Resign(); App.I.Sound.Play(Sfx.Defeat); Leave?.Invoke(); };
            AddChild(dlg);
            dlg.PopupCentered();
            return;
        }
        if (_s.Game.IsOver || _s.Seats > 1) { Leave?.Invoke(); return; }
        // IndexOf returns -1 when no seat is human, and the next line then leaves directly.
        int human = Array.IndexOf(_s.Setup.Human, true);
        if (human < 0 || !_s.Game.Alive[human]) { Leave?.Invoke(); return; }
        var dialog = new ConfirmationDialog
        {
            DialogText = Lang.T("Leave this game? You will lose it."),
            OkButtonText = Lang.T("Leave and lose"), CancelButtonText = Lang.T("Keep playing"),
        };
        dialog.Confirmed += () => { App.I.Sound.Play(Sfx.Defeat); Leave?.Invoke(); };
        AddChild(dialog);
        dialog.PopupCentered();
    }
}
