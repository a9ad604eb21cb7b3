/*
 * Draws the puzzle-rush overlay: a panel with the countdown, solved count, strike marks, goal and
 * stored best, plus a centred flash label. Score, strikes, time left and the over flag live in a
 * Run passed in, which the overlay reads and changes. Every frame the clock drains, and each new
 * mistake reported by the lesson session adds a strike. Time-out or a third strike calls End,
 * which raises TimeUp once; Stop raises Leave.
 */
using System.Linq;
using BriviNo.Core.Learning;
using BriviNo.Game.Core;
using BriviNo.Game.Gameplay;
using Godot;

namespace BriviNo.Game.UI;

/// <summary>In-game overlay for puzzle rush.</summary>
public partial class RushScreen : Control
{
    /// <summary>Shared puzzle-rush state.</summary>
    public sealed class Run
    {
        public int Score;
        public int Strikes;
        /// <summary>
        /// Seconds left; 180 is the three-minute start shown as 3:00.
        /// </summary>
        public double Left = 180;
        public bool Over;
        /// <summary>
        /// All mate-in-one puzzles come first in shuffled order, then the deeper mates shuffled, so
        /// shorter mates are always handed out before longer ones.
        /// </summary>
        private readonly Puzzle[] _order = ((Puzzle[])Puzzles.All)
            .Where(p => p.MateIn == 1).OrderBy(_ => Random.Shared.Next())
            .Concat(((Puzzle[])Puzzles.All).Where(p => p.MateIn > 1).OrderBy(_ => Random.Shared.Next()))
            .ToArray();
        private int _i;

        /// <summary>
        /// Wraps back to the start of the order once every puzzle has been handed out.
        /// </summary>
        public Puzzle Next() => _order[_i++ % _order.Length];
    }

    private readonly LessonSession _s;
    private readonly Run _run;
    private Label _clock = null!, _score = null!, _strikes = null!, _goal = null!, _flash = null!;
    /// <summary>
    /// Last mistake count seen from the session, so each rise is counted only once.
    /// </summary>
    private int _mistakes;

    public event System.Action? Leave, TimeUp;

    public RushScreen(LessonSession s, Run run)
    {
        _s = s;
        _run = run;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Pure overlay: clicks pass straight through to the board underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        PanelContainer p = Ui.Panel(20, false, true);
        p.Position = new Vector2(28, 28);
        p.CustomMinimumSize = new Vector2(360, 0);
        VBoxContainer v = Ui.Col(8);
        v.AddChild(Ui.Caps("⚡ Puzzle Rush", 15, Ui.Gold));
        _clock = Ui.Title("3:00", 58, false);
        _score = Ui.Title("0", 40, true);
        _strikes = Ui.Text("", 26, Ui.Bad);
        _goal = Ui.Text("", 17, Ui.Ink);
        _goal.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _goal.CustomMinimumSize = new Vector2(320, 0);
        v.AddChild(_clock);
        v.AddChild(Ui.Row(10, Ui.Caps("Solved", 13), _score));
        v.AddChild(_strikes);
        v.AddChild(Ui.Divider());
        v.AddChild(_goal);
        v.AddChild(Ui.Text(Lang.F("Best: {0}", App.I.Settings.Extras.RushBest), 14, Ui.Muted, false));
        v.AddChild(Ui.Button("Stop", () => Leave?.Invoke()));
        p.AddChild(v);
        AddChild(p);

        _flash = Ui.Title("", 44, true);
        _flash.AnchorLeft = _flash.AnchorRight = 0.5f;
        _flash.OffsetLeft = -300;
        _flash.OffsetRight = 300;
        _flash.OffsetTop = 40;
        _flash.HorizontalAlignment = HorizontalAlignment.Center;
        _flash.Modulate = new Color(1, 1, 1, 0);
        AddChild(_flash);

        _goal.Text = (_s.Player == BriviNo.Core.Rules.PieceColor.White ? Lang.T("White") : Lang.T("Black")) + " — " +
                     Lang.F("mate in {0}", _s.Level.N);
        _s.Say += (_, _) =>
        {
            // A rise of two between messages still adds only one strike.
            if (_s.Mistakes > _mistakes)
            {
                _mistakes = _s.Mistakes;
                Strike();
            }
        };
        // Calls the private Show below, filling the score and strike labels from the run.
        Show();
    }

    public void Flash(string text, Color c)
    {
        _flash.Text = text;
        _flash.AddThemeColorOverride("font_color", c);
        var t = CreateTween();
        _flash.Modulate = Colors.White;
        // Shown fully opaque, then after 0.3 s fades to transparent over 0.9 s.
        t.TweenProperty(_flash, "modulate:a", 0f, 0.9).SetDelay(0.3);
    }

    private void Strike()
    {
        _run.Strikes++;
        Flash("✗", Ui.Bad);
        Show();
        if (_run.Strikes >= 3)
        {
            End();
        }
    }

    public override void _Process(double delta)
    {
        if (_run.Over)
        {
            return;
        }
        _run.Left -= delta;
        if (_run.Left <= 0)
        {
            // Clamped so the label reads 0:00; later frames return early once Over is set.
            _run.Left = 0;
            End();
        }
        // For example, 125.7 s left reads 2:05; the clock turns red under 20 s.
        _clock.Text = $"{(int)_run.Left / 60}:{(int)_run.Left % 60:00}";
        _clock.AddThemeColorOverride("font_color", _run.Left < 20 ? Ui.Bad : Ui.Ink);
    }

    private void Show()
    {
        _score.Text = _run.Score.ToString();
        // Max keeps the dot count from going negative past three strikes; one strike shows ✗··.
        _strikes.Text = new string('✗', _run.Strikes) + new string('·', System.Math.Max(0, 3 - _run.Strikes));
    }

    private void End()
    {
        // This guard means TimeUp fires only once, even if both time-out and a third strike call
        // End.
        if (_run.Over)
        {
            return;
        }
        _run.Over = true;
        TimeUp?.Invoke();
    }
}
