/*
 * Builds a full-screen academy view in _Ready: a header with the total stars earned, a back
 * button, a daily puzzle panel, a two-column grid of course cards, and a hidden course detail
 * panel. Star counts come from the saved LevelStars map through StarsOf, and the puzzle's last
 * solve date and streak come from the same settings. Opening a course rebuilds the detail panel's
 * rows. Choosing a level or the puzzle raises StartLevel for the host to act on, while the back
 * button raises Back. A course id passed to the constructor opens that course as soon as the
 * screen is ready.
 */
using System;
using System.Linq;
using BriviNo.Game.Core;
using BriviNo.Shared;
using Godot;
using BriviNo.Core.Learning;

namespace BriviNo.Game.UI;

/// <summary>The chess academy: courses of lessons worth up to three stars each,
/// plus the daily puzzle.</summary>
public partial class UniversityScreen : Godot.Control
{
    public event System.Action Back;
    /// <summary>A level to open, the course it belongs to, and whether this
    /// is the daily puzzle (which has no course).</summary>
    public event System.Action<Level, Course, bool> StartLevel;

    /// <summary>
    /// Course id to open at the end of _Ready; null shows only the overview, and an id that
    /// Academy.FindCourse does not find is ignored.
    /// </summary>
    private readonly string _openCourse;
    /// <summary>
    /// Created once in _Ready and reused by every OpenCourse call, so OpenCourse must not run
    /// before _Ready.
    /// </summary>
    private PanelContainer _coursePanel;
    private VBoxContainer _courseBody;
    public UniversityScreen(string openCourse = null) => _openCourse = openCourse;

    /// <summary>
    /// A level with no saved entry counts as zero stars, which OpenCourse treats as not completed.
    /// </summary>
    public static int StarsOf(string levelId) =>
        App.I.Settings.LevelStars.TryGetValue(levelId, out int s) ? s : 0;
    /// <summary>
    /// Builds a three-slot rating, e.g. 2 gives "★★☆"; s must be 0 to 3, because above 3 the
    /// negative count makes the string constructor throw.
    /// </summary>
    public static string StarText(int s) => new string('★', s) + new string('☆', 3 - s);

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        var s = App.I.Settings;

        var head = Ui.Col(2);
        head.Position = new Vector2(64, 36);
        head.AddChild(Ui.Caps("FenteLio's BriviNo", 15, Ui.Gold));
        head.AddChild(Ui.Title("Chess University", 64));
        // Stars count only real lessons — daily: entries (quiz days)
        // live in the same map but they are not part of the curriculum.
        int earned = s.LevelStars.Where(k => !k.Key.StartsWith("daily:")).Sum(k => k.Value);
        // Each level is worth up to three stars, so 4 courses of 10 levels give a total of 120.
        int total = Academy.Courses.Sum(c => c.Levels.Length) * 3;
        head.AddChild(Ui.Text(Lang.T("Learn to play — from your very first move to famous checkmates.") + "   " +
            Lang.F("★ {0} / {1} stars earned", earned, total), 18, Ui.Muted, false));
        AddChild(head);
        Ui.Reveal(head);

        // Back is raised with a null check, so the button does nothing when no handler is
        // attached.
        var backBtn = Ui.Button("‹  Back", () => Back?.Invoke(), false, 17, 140);
        backBtn.AnchorLeft = backBtn.AnchorRight = 1;
        backBtn.OffsetLeft = -204; backBtn.OffsetRight = -64; backBtn.OffsetTop = 48;
        AddChild(backBtn);

        // Daily puzzle — a fresh tactic every day, streak-tracked.
        var today = DateOnly.FromDateTime(System.DateTime.Now);
        var puz = Puzzles.Daily(today);
        // DailySolved holds the last solve date as yyyy-MM-dd text, so a plain string comparison
        // matches the day.
        bool solvedToday = s.DailySolved == today.ToString("yyyy-MM-dd");
        // The streak counts only if the last solve was today or yesterday; on the 10th, a last
        // solve on the 8th shows a streak of 0, though the stored DailyStreak is left unchanged
        // here.
        bool streakAlive = solvedToday || s.DailySolved == today.AddDays(-1).ToString("yyyy-MM-dd");
        var dp = Ui.Panel(24, true, true);
        dp.Position = new Vector2(64, 200);
        dp.CustomMinimumSize = new Vector2(420, 0);
        var dc = Ui.Col(10);
        dc.AddChild(Ui.Caps(Lang.T("Daily puzzle") + "  ·  " + today.ToString("dddd d MMMM", Lang.Culture), 13, Ui.Gold));
        dc.AddChild(Ui.Title(puz.Title, 30));
        dc.AddChild(Ui.Text(puz.Goal, 18, Ui.Ink));
        var hint = Ui.Text(puz.Hint, 15, Ui.Muted, false);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hint.CustomMinimumSize = new Vector2(370, 0);
        dc.AddChild(hint);
        int streak = streakAlive ? s.DailyStreak : 0;
        dc.AddChild(Ui.Text(Lang.F(streak == 1 ? "✦ Streak: {0} day" : "✦ Streak: {0} days", streak) +
            (solvedToday ? "   ·   " + Lang.T("solved today ✓") : ""),
            17, solvedToday ? Ui.Good : Ui.Gold, false));
        // The puzzle is wrapped as a Mate level built from its id, FEN and mate-in count, and it
        // is raised with a null course and the daily flag set.
        var dailyLvl = new Level(puz.Id, puz.Title, puz.Hint, puz.Fen, LevelKind.Mate, N: puz.MateIn);
        dc.AddChild(Ui.Button(solvedToday ? "Solve it again" : "►  Solve today's puzzle",
            () => StartLevel?.Invoke(dailyLvl, null, true), !solvedToday));
        dp.AddChild(dc);
        AddChild(dp);
        Ui.Reveal(dp, 0.15f);

        // Course cards.
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 16);
        grid.AddThemeConstantOverride("v_separation", 16);
        grid.AnchorLeft = 0; grid.AnchorRight = 1;
        grid.OffsetLeft = 520; grid.OffsetRight = -64; grid.OffsetTop = 200;
        // Staggers the card reveals: the first card starts after 0.2 s, the second after 0.27 s,
        // the third after 0.34 s.
        int i = 0;
        foreach (var c in Academy.Courses)
        {
            var card = Ui.Panel(18, false, true);
            card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            var cc = Ui.Col(6);
            int stars = c.Levels.Sum(l => StarsOf(l.Id));
            // Completed = any level with at least one star.
            int done = c.Levels.Count(l => StarsOf(l.Id) > 0);
            var top = Ui.Row(12,
                Ui.Text(c.Icon, 34, Ui.Gold, false),
                Ui.Col(0, Ui.Text(c.Title, 22, Ui.Ink), Ui.Caps(
                    $"{c.Audience}  ·  {done}/{c.Levels.Length} levels  ·  ★ {stars}/{c.Levels.Length * 3}", 12, Ui.Gold)));
            cc.AddChild(top);
            var desc = Ui.Text(c.Blurb, 15, Ui.Muted, false);
            desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            desc.CustomMinimumSize = new Vector2(300, 44);
            cc.AddChild(desc);
            var course = c;
            // Whether a course is unlocked depends on the client's plan tier and the course id; a
            // locked course offers the upgrade prompt instead of opening.
            if (PlanRules.CourseUnlocked(App.I.Client.Tier, c.Id))
                cc.AddChild(Ui.Row(8,
                    Ui.Button(done == 0 ? "Start" : done == c.Levels.Length ? "Review" : "Continue",
                        () => OpenCourse(course), done < c.Levels.Length, 15, 140), Ui.Spacer()));
            else
            { // the dimmed card shows its course is for Champions
                cc.AddChild(Ui.Row(8, Ui.Button("♛  Champion",
                    () => Ui.Upgrade(this, Lang.F("The \"{0}\" course", course.Title)), false, 15, 140), Ui.Spacer()));
                // Dims the locked card by drawing it at 80% opacity.
                card.Modulate = new Color(1, 1, 1, 0.8f);
            }
            card.AddChild(cc);
            grid.AddChild(card);
            Ui.Reveal(card, 0.2f + 0.07f * i++);
        }
        AddChild(grid);

        // Course detail panel (hidden until a course opens).
        _coursePanel = Ui.Panel(24, true, true);
        _coursePanel.AnchorLeft = _coursePanel.AnchorRight = 0.5f;
        _coursePanel.AnchorTop = _coursePanel.AnchorBottom = 0.5f;
        _coursePanel.OffsetLeft = -430; _coursePanel.OffsetRight = 430;
        _coursePanel.OffsetTop = -330; _coursePanel.OffsetBottom = 330;
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _courseBody = Ui.Col(10);
        _courseBody.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(_courseBody);
        _coursePanel.AddChild(scroll);
        _coursePanel.Visible = false;
        AddChild(_coursePanel);
        // Runs last because OpenCourse fills _courseBody and shows _coursePanel, both created just
        // above.
        if (_openCourse != null) { var c = Academy.FindCourse(_openCourse); if (c != null) OpenCourse(c); }
    }

    private void OpenCourse(Course c)
    {
        // Removes the rows of any previously opened course; the child list is copied first because
        // the freed nodes are only deleted later.
        foreach (var k in _courseBody.GetChildren().ToList()) k.QueueFree();
        _courseBody.AddChild(Ui.Row(12,
            Ui.Text(c.Icon, 40, Ui.Gold, false),
            Ui.Col(0, Ui.Title(c.Title, 36), Ui.Caps(c.Audience, 13, Ui.Gold)),
            Ui.Spacer(),
            Ui.Button("✕", () => _coursePanel.Visible = false, false, 18, 50)));
        var blurb = Ui.Text(c.Blurb, 17, Ui.Muted, false);
        blurb.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _courseBody.AddChild(blurb);
        _courseBody.AddChild(Ui.Divider());
        int n = 1;
        bool prevDone = true; // a fresh player may begin at the start
        foreach (var lv in c.Levels)
        {
            // st decides the star display, the button label and whether the next level unlocks.
            int st = StarsOf(lv.Id);
            var lvl = lv;
            var line = Ui.Row(12);
            line.AddChild(Ui.Text((n++).ToString(), 20, Ui.Gold, true));
            var col = Ui.Col(0, Ui.Text(lv.Title, 19, Ui.Ink), Ui.Text(Shorten(lv.Text), 14, Ui.Muted, false));
            col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            line.AddChild(col);
            line.AddChild(Ui.Text(StarText(st), 22, st > 0 ? Ui.Gold : Ui.Muted, false));
            var play = Ui.Button(st > 0 ? "Replay" : (prevDone ? "Play" : "Locked"),
                () => StartLevel?.Invoke(lvl, c, false), st == 0 && prevDone, 15, 110);
            play.Disabled = !prevDone; // a course is played in order
            line.AddChild(play);
            _courseBody.AddChild(line);
            // A level unlocks only when the one before it has a star; stars of 2, 0, 0 show
            // Replay, Play, Locked.
            prevDone = st > 0;
        }
        _coursePanel.Visible = true;
        // A zero delay makes the panel appear at once, unlike the staggered cards.
        Ui.Reveal(_coursePanel, 0f);
        App.I.Sound.Play(Sfx.Page);
    }

    /// <summary>
    /// Text longer than 90 characters is cut to 87, trailing spaces are trimmed and an ellipsis is
    /// added, so a 120-character text shows at most 88 characters.
    /// </summary>
    private static string Shorten(string s) => s.Length > 90 ? s.Substring(0, 87).TrimEnd() + "…" : s;
}
