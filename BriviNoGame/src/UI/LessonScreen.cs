/*
 * Builds and runs the on-screen interface for one lesson session, which owns the game state: this
 * control only reads the session's values and calls its actions. _Ready builds four parts once:
 * the instruction card, a speech bubble, the bottom toolbar and a hidden result overlay. It then
 * subscribes to the session's events. Changed redraws the status line, Say shows a fading message,
 * and Completed or Failed fill in and show the overlay. The subscriptions are removed in
 * _ExitTree, and the Leave and Next events pass navigation to whoever owns this screen.
 */
using System;
using System.Linq;
using BriviNo.Core.Learning;
using BriviNo.Core.Rules;
using BriviNo.Game.Core;
using BriviNo.Game.Gameplay;
using Godot;

namespace BriviNo.Game.UI;

public partial class LessonScreen : Control
{
    readonly LessonSession _s;
    Label _status = null!, _say = null!, _resultTitle = null!, _resultStars = null!, _resultText = null!;
    PanelContainer _sayPanel = null!, _result = null!;
    Button _dangerBtn = null!, _nextBtn = null!;
    /// <summary>
    /// Kept so that a new message can stop the fade still running for the previous one.
    /// </summary>
    Tween? _sayTween;
    /// <summary>
    /// Used only for three-star results; one entry is picked at random.
    /// </summary>
    static readonly string[] Cheers = { "Brilliant!", "Superb!", "Well played!", "Champion move!", "Magnificent!" };

    public event Action? Leave;
    public event Action<Level>? Next;

    public LessonScreen(LessonSession s) => _s = s;

    /// <summary>
    /// Returns the level after the current one in the course, or null when there is no course, the
    /// level is not in the course, or it is the last one. Example: with 5 levels and the current at
    /// index 4, i + 1 is 5, which is not below 5, so the result is null.
    /// </summary>
    Level? NextLevel()
    {
        if (_s.Course == null) return null;
        int i = System.Array.IndexOf(_s.Course.Levels, _s.Level);
        return i < 0 || i + 1 >= _s.Course.Levels.Length ? null : _s.Course.Levels[i + 1];
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        var L = _s.Level;

        // Instruction card.
        var card = Ui.Panel(24, false, true);
        card.Position = new Vector2(28, 28);
        card.CustomMinimumSize = new Vector2(420, 0);
        var col = Ui.Col(10);
        // The shown level number is IndexOf + 1, so the first level reads 1; a level missing from
        // the course gives -1 + 1 = 0.
        col.AddChild(Ui.Caps(_s.IsDaily ? "Daily puzzle" :
            $"{_s.Course?.Icon} {_s.Course?.Title}  ·  level {(_s.Course == null ? 0 : System.Array.IndexOf(_s.Course.Levels, L) + 1)}", 14, Ui.Gold));
        var title = Ui.Title(L.Title, 34); title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        title.CustomMinimumSize = new Vector2(370, 0); col.AddChild(title);
        col.AddChild(Ui.Text(Goal(), 19, Ui.Ink, center: true));
        var instr = Ui.Text(L.Text, 18, Ui.Ink); instr.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        instr.CustomMinimumSize = new Vector2(370, 0); col.AddChild(instr);
        col.AddChild(Ui.Divider());
        _status = Ui.Text("", 18, Ui.Gold, center: true);
        col.AddChild(_status);
        card.AddChild(col);
        AddChild(card);
        Ui.Reveal(card, 0f);

        // Teacher speech bubble.
        _sayPanel = Ui.Panel(16, true, true);
        _sayPanel.AnchorLeft = _sayPanel.AnchorRight = 0.5f;
        _sayPanel.OffsetLeft = -330; _sayPanel.OffsetRight = 330;
        _sayPanel.OffsetTop = 28;
        _say = Ui.Text("", 20, Ui.Ink, center: true);
        _say.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _say.HorizontalAlignment = HorizontalAlignment.Center;
        _sayPanel.AddChild(_say);
        _sayPanel.Visible = false;
        AddChild(_sayPanel);

        // Bottom toolbar.
        var bar = Ui.Panel(12, false, true);
        Ui.DockBottom(bar);
        var row = Ui.Row(8);
        row.AddChild(Ui.Button("✦ Hint", () => _s.Hint(), primary: true, fontSize: 16));
        // Hides the result overlay before restarting so it does not stay over the fresh board.
        row.AddChild(Ui.Button("↺ Restart", () => { _result.Visible = false; _s.Restart(); }, fontSize: 16));
        _dangerBtn = Ui.Button("◉ Show danger", () => _s.ToggleDanger(), fontSize: 16);
        // Shown only in Explore levels whose FEN piece-placement field (the part before the first
        // space) holds a lowercase letter, which in FEN means a black piece, so there is something
        // to be in danger from.
        _dangerBtn.Visible = L.Kind == LevelKind.Stars && L.Fen.Split(' ')[0].Any(char.IsLower);
        row.AddChild(_dangerBtn);
        // Looks up the "Main" node under the tree root on each click and toggles the camera's
        // FlipForBlack flag.
        row.AddChild(Ui.Button("Flip", () => { var ro = GetTree().Root.GetNode<Main>("Main"); ro.World.Camera.FlipForBlack = !ro.World.Camera.FlipForBlack; }, fontSize: 16));
        row.AddChild(Ui.Spacer());
        row.AddChild(Ui.Button((_s.IsDaily || _s.Course == null) ? "‹ University" : "‹ Levels", () => Leave?.Invoke(), fontSize: 16));
        bar.AddChild(row);
        AddChild(bar);

        // Result overlay (hidden).
        _result = Ui.Panel(30, true, true);
        _result.AnchorLeft = _result.AnchorRight = 0.5f; _result.AnchorTop = _result.AnchorBottom = 0.5f;
        _result.OffsetLeft = -330; _result.OffsetRight = 330; _result.OffsetTop = -170; _result.OffsetBottom = 170;
        var rv = Ui.Col(14);
        _resultTitle = Ui.Title("", 40); _resultTitle.HorizontalAlignment = HorizontalAlignment.Center;
        _resultStars = Ui.Text("", 64, Ui.Gold); _resultStars.HorizontalAlignment = HorizontalAlignment.Center;
        _resultText = Ui.Text("", 18, Ui.Ink); _resultText.HorizontalAlignment = HorizontalAlignment.Center; _resultText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        rv.AddChild(_resultTitle); rv.AddChild(_resultStars); rv.AddChild(_resultText);
        var rrow = Ui.Row(12);
        rrow.AddChild(Ui.Spacer());
        // Checks NextLevel again on click, so Next is only raised with a real level.
        _nextBtn = Ui.Button("Next level ›", () => { var nx = NextLevel(); if (nx != null) Next?.Invoke(nx); }, primary: true, fontSize: 17, minW: 180);
        rrow.AddChild(_nextBtn);
        rrow.AddChild(Ui.Button("↺ Try again", () => { _result.Visible = false; _s.Restart(); }, fontSize: 17, minW: 160));
        rrow.AddChild(Ui.Button("Done", () => Leave?.Invoke(), fontSize: 17, minW: 120));
        rrow.AddChild(Ui.Spacer());
        rv.AddChild(rrow);
        _result.AddChild(rv);
        _result.Visible = false;
        AddChild(_result);

        // Each handler here is removed in _ExitTree, so the session stops calling into this screen
        // once it leaves the tree.
        _s.Changed += Refresh;
        _s.Say += Speak;
        _s.Completed += OnCompleted;
        _s.Failed += OnFailed;
        // Called once by hand to fill the status line and show the opening tip, because no session
        // event has fired yet.
        Refresh();
        Speak(Opening(), true);
    }

    public override void _ExitTree()
    {
        _s.Changed -= Refresh; _s.Say -= Speak; _s.Completed -= OnCompleted; _s.Failed -= OnFailed;
    }

    /// <summary>
    /// The default arm covers Race and any kind not listed; Mate names the side from Player and the
    /// move count from Level.N.
    /// </summary>
    string Goal() => _s.Level.Kind switch
    {
        LevelKind.Stars => $"Goal: collect all {_s.StarsTotal} stars",
        LevelKind.Banquet => $"Goal: capture every black piece — every move must capture",
        LevelKind.Special => "Goal: play the secret move",
        LevelKind.Mate => $"Goal: {(_s.Player == PieceColor.White ? "White" : "Black")} to move — checkmate in {_s.Level.N}",
        _ => "Goal: get a pawn to the other side first",
    };
    /// <summary>
    /// Avoid has no arm of its own and gets the general default tip.
    /// </summary>
    string Opening() => _s.Level.Kind switch
    {
        LevelKind.Stars => "Click your piece, then click where it should go!",
        LevelKind.Banquet => "Bon appétit! Every move must be a capture.",
        LevelKind.Mate => "Find the checkmate!",
        LevelKind.PawnWars => "You play White. Push your pawns — good luck!",
        _ => "Read the tip, then make your move!",
    };

    void Refresh()
    {
        // Explore shows stars collected as total minus left, e.g. 5 total with 2 left gives "★ 3 /
        // 5"; the best count appears only when Par is above zero. Other kinds count tries as
        // mistakes plus one once done, so 2 mistakes and then a solve reads "Tries 3".
        _status.Text = _s.Level.Kind switch
        {
            LevelKind.Stars => $"★ {_s.StarsTotal - _s.StarsLeft} / {_s.StarsTotal} stars   ·   moves {_s.MovesUsed}{(_s.Par > 0 ? $"  (best: {_s.Par})" : "")}",
            LevelKind.Banquet => $"Moves {_s.MovesUsed}   ·   mistakes {_s.Mistakes}",
            LevelKind.PawnWars => (_s.Busy && !_s.Done) ? "The computer is thinking…" : $"Moves {_s.MovesUsed}",
            _ => (_s.Busy && !_s.Done) ? "Thinking…" : $"Tries {_s.Mistakes + (_s.Done ? 1 : 0)}",
        };
        _dangerBtn.Text = _s.DangerShown ? "◉ Hide danger" : "◉ Show danger";
    }

    void Speak(string text, bool good)
    {
        _say.Text = text;
        // Messages that are not good use a reddish tint instead of the normal ink colour.
        _say.AddThemeColorOverride("font_color", good ? Ui.Ink : new Color("#ffb4a8"));
        _sayPanel.Visible = true;
        _sayTween?.Kill();
        // Alpha is reset to 0 on every message. The tween fades in over 0.25 s, holds 4 s, then
        // fades out over 0.6 s. The panel stays Visible but fully transparent afterwards.
        _sayPanel.Modulate = new Color(1, 1, 1, 0);
        _sayTween = _sayPanel.CreateTween();
        _sayTween.TweenProperty(_sayPanel, "modulate:a", 1f, 0.25);
        _sayTween.TweenInterval(4.0);
        _sayTween.TweenProperty(_sayPanel, "modulate:a", 0f, 0.6);
    }

    void OnCompleted(int stars)
    {
        // GD.RandRange with ints includes both ends, hence Length - 1 as the upper bound.
        _resultTitle.Text = stars == 3 ? Cheers[GD.RandRange(0, Cheers.Length - 1)] : stars == 2 ? "Great job!" : "You did it!";
        _resultStars.Text = UniversityScreen.StarText(stars);
        var s = App.I.Settings;
        // The streak pluralises on exactly 1. Explore levels under three stars suggest beating
        // Par, and other levels ask for no mistakes or hints.
        _resultText.Text = _s.IsDaily ? $"Daily puzzle solved!  ✦ Streak: {s.DailyStreak} day{(s.DailyStreak == 1 ? "" : "s")}. Come back tomorrow for a new one." :
            _s.Level.Kind == LevelKind.Stars && stars < 3 ? $"You used {_s.MovesUsed} moves. Can you do it in {_s.Par} for three stars?" :
            stars < 3 ? "Solve it without mistakes or hints for three stars." : "Perfect — three stars!";
        _nextBtn.Visible = NextLevel() != null;
        _result.Visible = true; Ui.Reveal(_result, 0f);
        // Centring the pivot makes the stars grow from their middle, from 0.3 to full size, with a
        // Back transition that overshoots slightly.
        _resultStars.PivotOffset = _resultStars.Size / 2;
        _resultStars.Scale = Vector2.One * 0.3f;
        var tw = _resultStars.CreateTween();
        tw.TweenProperty(_resultStars, "scale", Vector2.One, 0.5).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    void OnFailed(string why)
    {
        // Failure clears the stars and hides Next, leaving only Try again and Done.
        _resultTitle.Text = "Oops!"; _resultStars.Text = ""; _resultText.Text = why;
        _nextBtn.Visible = false;
        _result.Visible = true; Ui.Reveal(_result, 0f);
    }
}
