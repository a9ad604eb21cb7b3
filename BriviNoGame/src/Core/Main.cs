/*
 * Builds one 3D world and a UI layer above it, then moves the player between screens, each paired
 * with an optional director node that drives the board. `_screen` and `_director` are the shared
 * state here: SetScreen, StartSession and StartFour drop the old pair before attaching a new one,
 * and most handlers test the director's type to decide things such as whether a game is underway.
 * Command-line user arguments can pick a starting screen, run scripted click tests, or capture
 * screenshots and thumbnails and then quit. Board, room and piece-set changes pass plan checks,
 * save settings and rebuild the board, putting back any game in progress. Client events wired in
 * `_Ready` (matches, challenges, reconnects, plan changes) redirect the screens.
 */
using System.Net.Http;
using System.Text.Json;
using BriviNo.Core.Four;
using BriviNo.Core.Learning;
using BriviNo.Core.Legends;
using BriviNo.Core.Rules;
using BriviNo.Core.Time;
using BriviNo.Engine;
using BriviNo.Game.Characters;
using BriviNo.Game.Gameplay;
using BriviNo.Game.UI;
using BriviNo.Game.World;
using BriviNo.Game.World.Living;
using BriviNo.Game.World.Rooms;
using BriviNo.Shared;
using Godot;

namespace BriviNo.Game.Core;

/// <summary>
/// The whole experience lives here: one world, one camera, and screens that
/// come and go above it. A game is a screen, an entrance is a screen, so every
/// move between them is the camera drifting through the same scene while the
/// pieces glide between squares.
/// </summary>
public partial class Main : Node
{
    /// <summary>
    /// Created once in `_Ready` before anything else runs, so every other member can use it without
    /// a null check.
    /// </summary>
    public RealmsWorld World { get; private set; } = null!;

    /// <summary>
    /// Layer 10 draws above the 3D world. The music layer (40) and splash layer (50) are stacked
    /// above it.
    /// </summary>
    private CanvasLayer _ui = null!;
    /// <summary>
    /// The screen control currently shown under `_uiRoot`. It is replaced as a pair with
    /// `_director`.
    /// </summary>
    private Control? _screen;
    /// <summary>
    /// Whatever drives the board for the current screen: a DemoDirector, a GameSession, a
    /// LessonSession, a LegendReplay or a FourSession. Many decisions below rest on which of these
    /// it is.
    /// </summary>
    private Node? _director;
    /// <summary>
    /// Parent of every screen, popup and toast. Film, `--clean` and thumbnail runs hide it so that
    /// only the world is drawn.
    /// </summary>
    private Control _uiRoot = null!;
    /// <summary>
    /// True for any scripted run. It skips the sign-in redirect, the plan checks, the tour and the
    /// update check.
    /// </summary>
    private bool _automation;
    /// <summary>
    /// At most one challenge popup is kept. A new challenge or a found match closes the old one
    /// first.
    /// </summary>
    private PopupPanel? _challengePopup;
    /// <summary>
    /// Only StartFilm sets this. While it is true, UpdateBanner keeps the banner hidden.
    /// </summary>
    private bool _film;

    public override void _Ready()
    {
        Name = "Main";

        // The room is applied before the board theme, so the board is placed into the room it
        // belongs to. With no saved room, the room that owns the saved board is used.
        World = new RealmsWorld();
        AddChild(World);
        World.ApplyRoom(App.I.Settings.RoomId ?? RoomFor(App.I.Settings.ThemeId));
        World.ApplyTheme(App.I.Settings.ThemeId);
        ApplyPreferences();

        _ui = new CanvasLayer { Layer = 10 };
        AddChild(_ui);
        // Ignore lets clicks pass through the full-screen root to the 3D board; otherwise the
        // empty root would swallow them.
        var root = new Control { Theme = Ui.CreateTheme(), MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _ui.AddChild(root);
        _uiRoot = root;

        // This is computed before any handler or screen is created, because ShowEntrance and the
        // plan checks read it.
        _automation = OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--screen")
            || a.StartsWith("--autotest") || a == "--meshcheck" || a == "--make-thumbs");

        App.I.Client.MatchFound += OnMatchFound;
        App.I.Client.ChallengeReceived += ShowChallenge;
        // The resume task is discarded on purpose. ResumeAsync catches its own failures, so a
        // reconnect never throws here.
        App.I.Client.Reconnected += () => _ = ResumeAsync();
        App.I.Client.ProfileChanged += CheckThemeAllowed;
        Rewards.Toast += t => Ui.Toast(_uiRoot, t);
        // Four-player matches go straight to a new session and replace whatever screen is showing,
        // unless the current four-player session is already playing that game.
        App.I.Client.FourMatchFound += m =>
        {
            // Already in this game (the echo of moving): let it run. Otherwise
            // it is a fresh match and anything on screen steps aside for it.
            if (_director is FourSession { Match: not null } live && live.Match!.GameId == m.GameId) return;
            StartFourOnline(m);
        };

        // A thumbnail run does nothing else: no login, no argument screens, no music and no
        // splash.
        if (OS.GetCmdlineUserArgs().Contains("--make-thumbs"))
        {
            _ = MakeThumbsAsync();
        }
        else
        {
        // Scripted runs skip the login and the resume. A normal start shows the login and tries to
        // resume the session in the background.
        if (_automation) ShowEntrance();
        else _ = StartAsync();

        // Arguments are applied in the order given, so a later screen argument replaces an earlier
        // one. Theme, room and set arguments should come before the screen they are meant to
        // affect.
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            // The prefix lengths are sliced off by hand: "--theme=" is 8 characters, so
            // "--theme=neon" yields "neon". "--room=" is 7 and "--set=" is 6.
            if (arg.StartsWith("--theme=")) SetTheme(arg[8..]);
            if (arg.StartsWith("--room=")) SetRoom(arg[7..]);
            // The word "none" selects no set (null), which the code elsewhere treats as the
            // classic pieces.
            if (arg.StartsWith("--set=")) SetPieceSet(arg[6..] is "none" ? null : arg[6..]);
            if (arg == "--clean")
            {
                // This is deferred until after `_Ready`, so the music and splash layers that are
                // created later in this method exist and are hidden too.
                Callable.From(() =>
                {
                    foreach (var n in GetChildren())
                        if (n is CanvasLayer c) c.Visible = false;
                    _uiRoot.Visible = false;
                }).CallDeferred();
            }
            // This only acts when the current screen is the entrance. On any other screen the tab
            // argument is ignored.
            if (arg.StartsWith("--tab="))
                (_screen as EntranceScreen)?.ShowTab(arg[6..]);
            if (arg == "--view=room")
                World.Camera.Mode = CameraMode.BuilderRoom;
            if (arg == "--screen=game") StartLocal(LocalMode.VsComputer);
            if (arg == "--screen=lobby") ShowLobby();
            if (arg == "--screen=legends") ShowLegends();
            // "--screen=legend:" is 16 characters. An unknown id finds no game and leaves the
            // screen unchanged.
            if (arg.StartsWith("--screen=legend:"))
            {
                var g = LegendaryGames.Find(arg[16..]);
                if (g is not null) WatchLegend(g);
            }
            if (arg == "--screen=university") ShowUniversity();
            if (arg == "--screen=profile") ShowProfile();
            if (arg == "--screen=tour") UI.Tour.Show(_uiRoot);
            if (arg == "--screen=credits") UI.Credits.Show(_uiRoot);
            if (arg == "--screen=settings") UI.SettingsDialog.Show(_uiRoot, true);
            // A name containing "teams" picks team mode, and "clash" turns on the clash flag.
            // "watch" marks no seat true, so all four are bots; otherwise only the first seat is
            // marked. Example: "--screen=four-teams-watch" gives teams with four bots.
            if (arg.StartsWith("--screen=four") && arg != "--screen=foursetup")
            {
                var mode = arg.Contains("teams") ? FourMode.Teams : FourMode.FreeForAll;
                var seats = arg.Contains("watch")
                    ? new[] { false, false, false, false }
                    : new[] { true, false, false, false };
                StartFour(new FourSetup(mode, seats, FourBotLevel.Normal,
                    App.I.Settings.ThemeId, arg.Contains("clash"), new[] { "You", "Blue", "Yellow", "Green" }));
            }
            if (arg == "--screen=modes") ModesDialog.Show(_uiRoot, this);
            if (arg == "--screen=quests")
            {
                // The coin total is raised to at least 700 and never lowered, so the quests dialog
                // has something to show.
                App.I.Settings.Extras.CoinsEarned = System.Math.Max(App.I.Settings.Extras.CoinsEarned, 700);
                QuestsDialog.Show(_uiRoot);
            }
            if (arg == "--screen=campaign") CampaignDialog.Show(_uiRoot, this);
            if (arg == "--screen=rush") StartRush();
            // The index is zero-based, so this is the seventh campaign chapter.
            if (arg == "--screen=campaign7")
                StartCampaign(Modes.Campaign[6]);
            if (arg.StartsWith("--dance="))
            {
                var d = arg[8..];
                App.I.Settings.Extras.Equipped["dance"] = d;
            }
            if (arg == "--streak5")
            {
                App.I.Settings.Extras.WinStreak = 5;
                App.I.Settings.Extras.Equipped["trail"] = "trail-embers";
            }
            if (arg == "--screen=foursetup")
                FourSetupDialog.Show(_uiRoot, StartFour);
            if (arg == "--screen=upgrade") Ui.Upgrade(_uiRoot, "The Neon Study collection");
            if (arg == "--screen=victory")
            {
                StartLocal(LocalMode.VsComputer);
                // A sample victory overlay is laid over a fresh game against the computer, for
                // screenshots.
                _uiRoot.AddChild(new VictoryScreen("EvleNix wins by checkmate",
                    "Rating 1642 → 1658 (+16)"));
            }
            // "--screen=level:" is 15 characters. Every course is searched, so an id found in
            // several courses starts several lessons, and the last one started is the one left on
            // screen.
            if (arg.StartsWith("--screen=level:"))
            {
                var id = arg[15..];
                foreach (var course in Academy.Courses)
                {
                    var lvl = course.Levels.FirstOrDefault(x => x.Id == id);
                    if (lvl is not null) StartLesson(lvl, course, false);
                }
            }
            // "--screen=film" is 13 characters, so the camera name starts after one separator
            // character. "--screen=film:four" gives "four", and the bare argument falls back to
            // "entrance".
            if (arg.StartsWith("--screen=film"))
                StartFilm(arg.Length > 14 ? arg[14..] : "entrance");
            // This clears the board to an empty position and lines up the pieces beside it with
            // sound on. It frees the screen and director directly instead of swapping in new ones.
            if (arg == "--screen=pieces")
            {
                RealmsWorld.Silent = false;
                _screen?.QueueFree();
                _director?.QueueFree();
                _director = null;
                World.ShowPosition(Position.FromFen("8/8/8/8/8/8/8/8 w - - 0 1"));
                World.ShowLineup();
            }
            // Prints the vertex and index counts of the first surface of three generated piece
            // meshes, then quits before any later argument runs.
            if (arg == "--meshcheck")
            {
                foreach (var t in new[] { PieceType.Queen, PieceType.Knight, PieceType.King })
                {
                    var am = PieceFactory.Classic(t);
                    GD.Print($"MESHCHECK {t}: {am.SurfaceGetArrayLen(0)} vertices, {am.SurfaceGetArrayIndexLen(0)} indices");
                }
                GetTree().Quit();
            }
            if (arg == "--autotest") _ = AutoTestAsync();
            if (arg == "--autotest-lesson") _ = LessonTestAsync();
            if (arg.StartsWith("--shot=")) _ = CaptureAsync(arg[7..]);
            if (arg.StartsWith("--four-preview=")) _ = FourPreviewAsync(arg[15..]);
        }

        // The music player gets its own layer above the UI, so it stays visible and clickable over
        // every screen.
        var musicHost = new CanvasLayer { Layer = 40 };
        AddChild(musicHost);
        // UI theme on it, so the buttons match what they are attached to.
        musicHost.AddChild(new MusicPlayer { Theme = root.Theme });
        var args = OS.GetCmdlineUserArgs();
        // The splash plays when `--splash` forces it, or when no scripted screen, test, mesh check
        // or `--nosplash` argument is present.
        if (args.Contains("--splash") || !args.Any(a => a.StartsWith("--screen")
            || a.StartsWith("--autotest") || a == "--meshcheck" || a == "--nosplash"))
        {
            var splashHost = new CanvasLayer { Layer = 50 };
            AddChild(splashHost);
            var splash = new SplashScreen();
            // The host layer frees itself once the splash leaves the tree, so no empty layer is
            // left behind.
            splash.TreeExited += splashHost.QueueFree;
            splashHost.AddChild(splash);
        }
        }
    }

    /// <summary>
    /// Scripted opening test: it starts a local game, clicks e2 and then e4 with synthetic mouse
    /// events, samples the board for about 24 seconds and prints the final FEN. The waits of 1 s
    /// and 3 s give the screen and the pieces time to settle before the clicks.
    /// </summary>
    private async Task AutoTestAsync()
    {
        await ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);
        StartLocal(OS.GetCmdlineUserArgs().Contains("--vs-computer") ? LocalMode.VsComputer : LocalMode.PassAndPlay);
        await ToSignal(GetTree().CreateTimer(3.0), SceneTreeTimer.SignalName.Timeout);

        foreach (var square in new[] { "e2", "e4" })
        {
            // The first click aims 0.7 units above the square, where the piece stands, so picking
            // lands on the piece. The second click aims at the bare target square.
            var lift = square == "e2" ? new Vector3(0, 0.7f, 0) : Vector3.Zero;
            var at = World.Camera.UnprojectPosition(BoardBuilder.SquarePos(Square.Parse(square)) + lift);
            GD.Print($"AUTOTEST click {square} at {at} (picked {(World.PickSquare(at) is {} n ? Square.Name(n) : "none")}) interactive={World.Interactive} animating={World.Animating}");
            // A press and a release are sent, because one button-down alone is not a full click.
            foreach (var down in new[] { true, false })
            {
                var ev = new InputEventMouseButton
                {
                    ButtonIndex = MouseButton.Left, Pressed = down, Position = at, GlobalPosition = at
                };
                Input.ParseInputEvent(ev);
            }
            await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
        }

        // Twelve samples, two seconds apart, cover 24 seconds. The cast holds because StartLocal
        // always installs a GameSession as the director.
        for (int t = 0; t < 12; t++)
        {
            await ToSignal(GetTree().CreateTimer(2.0), SceneTreeTimer.SignalName.Timeout);
            GD.Print($"AUTOTEST t={t * 2} animating={World.Animating} moves={((GameSession)_director!).Game.Moves.Count}");
        }
        GD.Print("AUTOTEST fen " + ((GameSession)_director!).Game.Position.ToFen());
        GetTree().Quit();
    }

    /// <summary>
    /// Plays the first lesson for real by clicking the squares, exactly the way
    /// a player would, and reports how the board settles after each move.
    /// </summary>
    private async Task LessonTestAsync()
    {
        // The one-second wait lets `_Ready` finish and the scene come up before the lesson starts.
        await ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);
        var course = Academy.Courses[0];
        StartLesson(course.Levels[0], course, false);
        var lesson = (LessonSession)_director!;
        lesson.Completed += s => GD.Print($"LESSONTEST completed with {s} stars");
        await ToSignal(GetTree().CreateTimer(2.0), SceneTreeTimer.SignalName.Timeout);

        // Three rook-like moves are played on the first level of the first course: a1→a6, a6→f6,
        // f6→f2.
        foreach (var (from, to) in new[] { ("a1", "a6"), ("a6", "f6"), ("f6", "f2") })
        {
            foreach (var square in new[] { from, to })
            {
                // The from-square is clicked 0.6 units up, at the piece, and the to-square at
                // board height.
                var at = World.Camera.UnprojectPosition(BoardBuilder.SquarePos(Square.Parse(square)) + new Vector3(0, square == from ? 0.6f : 0, 0));
                foreach (var down in new[] { true, false })
                    Input.ParseInputEvent(new InputEventMouseButton
                    {
                        ButtonIndex = MouseButton.Left, Pressed = down, Position = at, GlobalPosition = at
                    });
                await ToSignal(GetTree().CreateTimer(0.4), SceneTreeTimer.SignalName.Timeout);
            }
            // Waits in half-second steps until the lesson is neither busy nor animating, giving up
            // after 40 steps (20 seconds).
            for (int t = 0; t < 40 && (lesson.Busy || World.Animating); t++)
                await ToSignal(GetTree().CreateTimer(0.5), SceneTreeTimer.SignalName.Timeout);
            GD.Print($"LESSONTEST after {from}-{to}: stars left {lesson.StarsLeft}, moves {lesson.MovesUsed}, done {lesson.Done}, busy {lesson.Busy}, anim {World.Animating}, fen {lesson.Pos.ToFen()}");
        }
        GetTree().Quit();
    }

    /// <summary>
    /// Renders each four-player view and writes it as a PNG. This needs a
    /// working display, since the picture is read back from the viewport.
    /// </summary>
    private async Task FourPreviewAsync(string dir)
    {
        // The output folder and any missing parents are created first, so SavePng has somewhere to
        // write.
        DirAccess.MakeDirRecursiveAbsolute(dir);
        _screen?.QueueFree();
        _director?.QueueFree();
        _screen = null;
        _director = null;
        // Silent stays true for the whole run, because nothing after this resets it.
        RealmsWorld.Silent = true;
        // Each entry holds: board theme, clash flag, "start" or "mid" position, camera seat (0–3),
        // camera polar angle, and file name. The entries at 10° are the ones named "top".
        var shots = new[]
        {
            ("goldleaf", false, "start", 0, 46f, "goldleaf-start"),
            ("goldleaf", false, "mid", 0, 46f, "goldleaf-mid"),
            ("goldleaf", false, "mid", 0, 10f, "goldleaf-top"),
            ("goldleaf", true, "start", 0, 46f, "clash-start"),
            ("goldleaf", true, "mid", 1, 46f, "clash-blue"),
            ("goldleaf", true, "start", 0, 10f, "clash-top"),
            ("neon", false, "mid", 0, 46f, "neon-mid"),
            ("forge", false, "mid", 0, 46f, "forge-mid"),
            ("ocean", false, "mid", 2, 46f, "ocean-yellow"),
            ("synth", false, "start", 0, 46f, "synth-start"),
            ("renaissance", false, "mid", 0, 46f, "renaissance-mid"),
            ("walnut", false, "mid", 3, 46f, "walnut-green"),
            ("fortress", false, "start", 0, 46f, "fortress-start"),
            ("imperial", false, "mid", 0, 46f, "imperial-mid"),
            ("aurora", false, "start", 0, 46f, "aurora-start"),
        };
        foreach (var (realm, clash, pos, seat, polar, name) in shots)
        {
            World.ApplyTheme(realm);
            var board = World.ShowFourPlayer(clash);
            board.ShowPosition(pos == "start" ? FourPlayerBoard.StartPosition() : FourPlayerBoard.SamplePosition());
            // Only mid-game positions get the sample highlights, so the start pictures show a bare
            // board.
            if (pos == "mid")
                board.Mark([(5, 3), (0, 6)], null, [(5, 4), (5, 5), (5, 6), (4, 4), (6, 4)]);
            World.Camera.Mode = CameraMode.FourPlayer;
            World.Camera.Seat = seat;
            World.Camera.FourPolar = polar;
            // Snap makes the camera jump to its new seat instead of easing, so the shot is not
            // taken mid-flight.
            World.Camera.Snap = true;
            // Give the new board time to reach its place and be drawn before
            // the frame is read back.
            await ToSignal(GetTree().CreateTimer(2.5), SceneTreeTimer.SignalName.Timeout);
            // Reading the texture only after a frame has been drawn ensures the saved picture
            // shows the board just set up.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            GetViewport().GetTexture().GetImage().SavePng($"{dir}/{name}.png");
            GD.Print("FOUR " + name);
        }
        GetTree().Quit();
    }

    private async Task CaptureAsync(string path)
    {
        // The default wait is 8 seconds. `--shot-delay=2.5` gives 2.5 s, and the invariant culture
        // makes the decimal point parse the same in every locale.
        double delay = 8.0;
        foreach (var a in OS.GetCmdlineUserArgs())
            if (a.StartsWith("--shot-delay=")) delay = double.Parse(a[13..], System.Globalization.CultureInfo.InvariantCulture);
        await ToSignal(GetTree().CreateTimer(delay), SceneTreeTimer.SignalName.Timeout);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        GetViewport().GetTexture().GetImage().SavePng(path);
        GetTree().Quit();
    }

    public void ApplyPreferences()
    {
        var s = App.I.Settings;
        World.SetHands(s.Hands);
        // "Cinematic" gives 0.55 and "Normal" gives 0.33. Any other value, null included, gives
        // 0.22. Callers run this after every board rebuild and session start, so new hands pick up
        // the saved speed.
        HandRig.Slow = s.AnimationSpeed switch { "Cinematic" => 0.55f, "Normal" => 0.33f, _ => 0.22f };
    }

    /// <summary>
    /// Drops the old screen and director before installing the new pair. The screen goes under
    /// `_uiRoot` and the director under this node. Callers then Attach the director to the world
    /// themselves.
    /// </summary>
    private void SetScreen(Control c, Node? director = null)
    {
        Drop(_screen);
        Drop(_director);
        _screen = c;
        _director = director;
        // A demo is watched, never played, so any sound it provokes is turned down.
        RealmsWorld.Silent = director is DemoDirector;
        _uiRoot.AddChild(c);
        if (director is not null) AddChild(director);
        UpdateBanner();
    }

    /// <summary>
    /// A null or already freed node is skipped. Removing it from its parent at once takes it out of
    /// the tree in this frame, and QueueFree then releases it at the end of the frame.
    /// </summary>
    private static void Drop(Node? n)
    {
        if (n is null || !GodotObject.IsInstanceValid(n)) return;
        n.GetParent()?.RemoveChild(n);
        n.QueueFree();
    }

    /// <summary>
    /// The portrait and voice ride along while there is an actual game to look
    /// at, and pack away when the camera is wandering between screens or over
    /// the legends that have no voice to attach them to.
    /// </summary>
    private void UpdateBanner()
    {
        // The banner is hidden during a film and on the legends, university and login screens, and
        // shown on every other screen.
        var b = World.Banner;
        if (b is not null && GodotObject.IsInstanceValid(b))
            b.Visible = !_film && _screen is not (LegendsScreen or UniversityScreen or LoginScreen);
    }

    /// <summary>
    /// Writes a thumbnail of every board and of every piece set into the
    /// thumbnails folder and quits, so the pictures cost nothing to redo after
    /// any change to the art.
    /// </summary>
    private async Task MakeThumbsAsync()
    {
        // Only the UI layer exists on this path, since music and splash are never made, so hiding
        // every CanvasLayer leaves just the world.
        foreach (var n in GetChildren())
            if (n is CanvasLayer c) c.Visible = false;
        _uiRoot.Visible = false;

        var s = App.I.Settings;
        // The player's room, board and set are copied here and written back at the end. The method
        // changes them only in memory and never saves them.
        string? room0 = s.RoomId, board0 = s.ThemeId, set0 = s.SetId;
        // A still life wants to hold still: the idle sway and the drifting
        // light would be a blur in the middle of a thumbnail, so the whole
        // room holds one attitude and is shot once.
        var cam = World.Camera;
        // Stopping the camera's own processing keeps it from overriding the fixed pose set in
        // Shoot.
        cam.SetProcess(false);
        cam.Fov = 34f;
        // The resource path is turned into an absolute file-system path, because the file name is
        // joined with System.IO and written with SaveJpg.
        var dir = ProjectSettings.GlobalizePath("res://Assets/Living/Thumbs");
        int made = 0;

        // The room is rebuilt only when it changes, but the board is rebuilt every time, so each
        // shot gets the board and set just chosen.
        void Apply(string roomId, string boardId, string? setId)
        {
            bool rebuild = s.RoomId != roomId;
            s.RoomId = roomId; s.ThemeId = boardId; s.SetId = setId;
            if (rebuild) World.ApplyRoom(roomId);
            RebuildBoard();
        }

        // Places the camera on a sphere around the target. Yaw turns around the vertical axis, and
        // the polar angle is measured down from straight up. Example: yaw 30°, polar 74° and
        // distance 17.5 give an offset of about (8.41, 4.82, 14.57).
        async Task Shoot(string file, Vector3 target, float yawDeg, float polDeg, float dist)
        {
            if (World.Banner is { } b && GodotObject.IsInstanceValid(b)) b.Visible = false;
            // The thumbnail wants the board on its own, not the pieces lined up
            // beside it.
            foreach (var n in World.Board.Root.GetChildren())
                if (n is Node3D n3 && Math.Abs(n3.Position.X) > 5.3f) n3.Visible = false;
            float yaw = Mathf.DegToRad(yawDeg), pol = Mathf.DegToRad(polDeg);
            cam.LookAtFromPosition(target + new Vector3(Mathf.Sin(yaw) * Mathf.Sin(pol),
                Mathf.Cos(pol), Mathf.Cos(yaw) * Mathf.Sin(pol)) * dist, target);
            await ToSignal(GetTree().CreateTimer(2.4), SceneTreeTimer.SignalName.Timeout);
            // The banner is checked again right before the read-back, so it is hidden in the saved
            // frame whatever happened during the wait.
            if (World.Banner is { } b2 && GodotObject.IsInstanceValid(b2)) b2.Visible = false;
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var img = GetViewport().GetTexture().GetImage();
            // A band across the middle of the frame, twice as wide as it is tall.
            int w = img.GetWidth(); int h = w / 2;
            img = img.GetRegion(new Rect2I(0, (img.GetHeight() - h) / 2, w, h));
            // A thumbnail is read small, so it is stored small.
            img.Resize(320, 160, Image.Interpolation.Lanczos);
            var path = System.IO.Path.Combine(dir, file);
            var err = img.SaveJpg(path, 0.90f);
            GD.Print(err == Error.Ok ? "thumb: " + path : $"thumb FAILED ({err}): {path}");
            // Only files that saved without error are counted in the final total.
            if (err == Error.Ok) made++;
        }

        // One card per board, shot bare in the room that belongs to it.
        foreach (var theme in ThemeLibrary.All)
        {
            Apply(RoomFor(theme.Id), theme.Id, null);
            // Nobody has moved, so there is no idle motion and nothing was
            // going to come along to render the world - the viewport only
            // draws when something asks it to. Ask.
            try { World.ShowPosition(Position.FromFen("8/8/8/8/8/8/8/8 w - - 0 1")); } catch { }
            await Shoot("board-" + theme.Id + ".jpg", new Vector3(0, -1.3f, 0),
                30f, 74f, 17.5f);
        }

        // A rank of every piece set, with a room appropriate to it, so a new
        // set is appended and judged rather than hand-carved over again.
        foreach (var st in SetLibrary.All)
        {
            // The room that lists this set is used, or the first room when none does. Showing the
            // start position puts every piece type on the board.
            var room = RoomLibrary.All.FirstOrDefault(r => r.Set == st.Id) ?? RoomLibrary.All[0];
            Apply(room.Id, room.Board, st.Id);
            World.ShowPosition(Position.Start());
            await Shoot("set-" + st.Id + ".jpg",
                BoardBuilder.SquarePos(3) + new Vector3(0.5f, 0.75f, 0),
                18f, 72f, 5.2f);
        }

        // The player's original room, board and set are restored in memory before quitting.
        s.RoomId = room0; s.ThemeId = board0; s.SetId = set0;
        GD.Print($"thumbs: {made} pictures written to {dir}");
        GetTree().Quit();
    }

    /// <summary>
    /// The room that belongs to a board, since a board is purchased as part of
    /// a whole room rather than on its own.
    /// </summary>
    public static string RoomFor(string boardId) =>
        RoomLibrary.All.FirstOrDefault(r => r.Board == boardId)?.Id ?? RoomLibrary.All[0].Id;

    /// <summary>
    /// Moves the player to another room and settles the board they sit in.
    /// </summary>
    public void SetRoom(string roomId)
    {
        // There is no plan check here, unlike ApplyRoomBuild. The choice is saved first, and the
        // board is rebuilt only when ApplyRoom reports that it changed anything.
        App.I.Settings.RoomId = roomId;
        App.I.SaveSettings();
        if (World.ApplyRoom(roomId)) RebuildBoard();
        (_screen as EntranceScreen)?.RefreshCards();
    }

    /// <summary>
    /// Moves to a room and a board together, as choosing a photograph does, and
    /// redraws the game once. A choice that is unpaid for opens the upgrade
    /// page naming the part that is missing.
    /// </summary>
    public void ApplyRoomBuild(string roomId, string boardId, string? setId)
    {
        // The checks run in order: room, then board, then set. The first one that fails opens the
        // upgrade page and returns before anything is saved or changed. Scripted runs skip them
        // all.
        string tier = App.I.Client.Tier;
        if (!_automation)
        {
            if (!RoomLibrary.Unlocked(tier, roomId))
            {
                Ui.Upgrade(_uiRoot, Lang.F("The {0} room",
                    RoomLibrary.ById(roomId).Name));
                return;
            }
            if (!PlanRules.RealmUnlocked(tier, boardId))
            {
                Ui.Upgrade(_uiRoot, Lang.F("The {0} collection", ThemeLibrary.ById(boardId).Name));
                return;
            }
            if (setId is not null && !SetLibrary.Unlocked(tier, setId))
            {
                Ui.Upgrade(_uiRoot, Lang.F("The {0} pieces",
                    SetLibrary.All.FirstOrDefault(x => x.Id == setId)?.Name ?? setId));
                return;
            }
        }

        var s = App.I.Settings;
        // Choosing exactly the current room, board and set does nothing: no sound and no rebuild.
        if (s.RoomId == roomId && s.ThemeId == boardId && s.SetId == setId) return;

        App.I.Sound.Play(Sfx.ThemeSwitch);
        // Whether the room changed is read before the settings are overwritten. After the
        // assignment, the comparison would always be equal.
        bool roomChanged = s.RoomId != roomId;
        s.RoomId = roomId;
        s.ThemeId = boardId;
        s.SetId = setId;
        App.I.SaveSettings();
        if (roomChanged) World.ApplyRoom(roomId);
        RebuildBoard();
        (_screen as EntranceScreen)?.RefreshCards();
    }

    /// <summary>
    /// This is not checked against the plan. A null set means the classic pieces, and any game
    /// underway is put back on the rebuilt board.
    /// </summary>
    public void SetPieceSet(string? setId)
    {
        App.I.Settings.SetId = setId;
        App.I.SaveSettings();
        RebuildBoard();
        (_screen as EntranceScreen)?.RefreshCards();
    }

    private void RebuildBoard()
    {
        // The new board is drawn bare; a game that is underway is put back on it.
        var game = (_director as GameSession)?.Game;
        // Captured pieces are grouped by the colour that made the capture: the first list holds
        // pieces taken by White, the second those taken by Black.
        World.ApplyTheme(App.I.Settings.ThemeId, game?.Position);
        if (game is not null)
            World.ShowPosition(game.Position,
                game.Moves.Where(m => !m.Captured.IsEmpty && m.Moved.Color == PieceColor.White).Select(m => m.Captured),
                game.Moves.Where(m => !m.Captured.IsEmpty && m.Moved.Color == PieceColor.Black).Select(m => m.Captured));
        ApplyPreferences();
        // The demo is attached again so it drives the board that ApplyTheme just built.
        if (_director is DemoDirector demo) demo.Attach(World);
        (_director as IBoardDirector)?.Redraw();
        UpdateBanner();
    }

    /// <summary>
    /// Switches the board, unless the plan does not include it, in which case
    /// the upgrade page names it instead.
    /// </summary>
    public void SetTheme(string id)
    {
        // Unlike ApplyRoomBuild, this changes only the board. The saved room is left as it is.
        if (!_automation && !PlanRules.RealmUnlocked(App.I.Client.Tier, id))
        {
            Ui.Upgrade(_uiRoot, Lang.F("The {0} collection", ThemeLibrary.ById(id).Name));
            return;
        }
        App.I.Sound.Play(Sfx.ThemeSwitch);
        App.I.Settings.ThemeId = id;
        App.I.SaveSettings();
        (_screen as EntranceScreen)?.RefreshCards();
        var pos = (_director as GameSession)?.Game.Position;
        var game = (_director as GameSession)?.Game;
        World.ApplyTheme(id, pos);
        if (game is not null)
            World.ShowPosition(game.Position,
                game.Moves.Where(m => !m.Captured.IsEmpty && m.Moved.Color == PieceColor.White).Select(m => m.Captured),
                game.Moves.Where(m => !m.Captured.IsEmpty && m.Moved.Color == PieceColor.Black).Select(m => m.Captured));
        ApplyPreferences();
        if (_director is DemoDirector demo) demo.Attach(World);
        (_director as IBoardDirector)?.Redraw();
        UpdateBanner();
    }

    private async Task StartAsync()
    {
        // The login screen is shown at once. It is replaced only if the stored session resumes and
        // the player has not already left the login screen during the wait.
        ShowLogin();
        if (await App.I.Client.TryResumeAsync() && _screen is LoginScreen)
        {
            ShowEntrance();
            await ResumeAsync();
        }
    }

    private async Task ResumeAsync()
    {
        try
        {
            // Nothing is asked of the server while offline. A found game is handed to App.Post
            // instead of being started directly after the await.
            if (!App.I.Client.Connected) return;
            var match = await App.I.Client.GetCurrentGameAsync();
            if (match is not null) App.Post(() => OnMatchFound(match));
        }
        catch (Exception ex) { GD.PushWarning("Resume: " + ex.Message); }
    }

    private void OnMatchFound(MatchFoundDto m)
    {
        // A repeated notice for a game already being played is ignored. If the player was only
        // spectating that game, it restarts as a playing session.
        if (_director is OnlineGameSession current && current.GameId == m.GameId && !current.Spectating) return;
        CloseChallengePopup();
        StartOnline(m);
    }

    /// <summary>
    /// When the plan changes, a board or piece set it no longer covers is
    /// swapped for a free one, though never in the middle of a game.
    /// </summary>
    private void CheckThemeAllowed()
    {
        var s = App.I.Settings;
        // A game in progress is never disturbed. The check reruns whenever the profile changes and
        // each time the entrance opens, so a swap happens later, outside the game.
        if (!_automation && !PlanRules.RealmUnlocked(App.I.Client.Tier, s.ThemeId)
            && _director is not GameSession)
        {
            // The standing board is no longer theirs; fall back to the first
            // free one.
            s.ThemeId = PlanRules.FreeRealms[0];
            App.I.SaveSettings();
            World.ApplyTheme(s.ThemeId);
            ApplyPreferences();
            if (_director is DemoDirector demo) demo.Attach(World);
        }
        // SetPieceSet saves the change and rebuilds the board, so the free pieces appear at once.
        if (!_automation && s.SetId is { } setId
            && !SetLibrary.Unlocked(App.I.Client.Tier, setId)
            && _director is not GameSession)
            SetPieceSet(null); // the classic pieces never lapse
    }

    private void CloseChallengePopup()
    {
        // The field is cleared even when the popup was already freed, so a stale reference is
        // never reused.
        if (_challengePopup is not null && GodotObject.IsInstanceValid(_challengePopup))
            _challengePopup.QueueFree();
        _challengePopup = null;
    }

    private void ShowChallenge(ChallengeDto c)
    {
        var client = App.I.Client;

        // While playing a live, unfinished game (not spectating, no result yet), any challenge is
        // declined automatically and no popup is shown.
        if (_director is OnlineGameSession { Spectating: false, ResultText: null })
        {
            client.DeclineChallengeAsync(c.Code);
            return;
        }

        // A newer challenge replaces an open popup instead of stacking a second one.
        CloseChallengePopup();
        App.I.Sound.Play(Sfx.Notify);
        var popup = new PopupPanel();
        var root = Ui.Col(12);
        root.CustomMinimumSize = new Vector2(480, 0);
        root.AddChild(Ui.Caps("Challenge", 14, Ui.Gold));
        root.AddChild(Ui.Title(Lang.F("{0} ({1}) challenges you", c.FromName, c.FromRating), 28));
        // The time control string is parsed only to get its category label for the summary line.
        var tc = TimeControl.Parse(c.TimeControl);
        root.AddChild(Ui.Text($"{c.TimeControl} {Lang.T(tc.Category.ToString())}  ·  {(c.Rated ? Lang.T("Rated") : Lang.T("casual"))}  ·  {ThemeLibrary.ById(c.RealmId).Name}", 17, Ui.Ink));
        // Starts empty and shows the server's message if accepting fails.
        var err = Ui.Text("", 14, Ui.Bad);
        err.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        root.AddChild(err);
        root.AddChild(Ui.Row(10, Ui.Spacer(), Ui.Button("Decline", () =>
        {
            client.DeclineChallengeAsync(c.Code);
            CloseChallengePopup();
        }, false, 17, 120), Ui.Button("Accept", async () =>
        {
            try { await client.AcceptChallengeAsync(c.Code); }
            catch (Exception ex) { err.Text = ex.Message; }
        }, true, 17, 140)));
        Ui.ShowFitted(_uiRoot, popup, root);
        _challengePopup = popup;
    }

    /// <summary>
    /// Rebuilds the current screen so its captions come up in the new language.
    /// </summary>
    public void RefreshForLanguage()
    {
        // Screens not listed here, such as games and lessons, are left as they are. The login case
        // goes through ShowEntrance, which sends a signed-out player back to the login.
        switch (_screen)
        {
            case EntranceScreen:
            case LoginScreen: ShowEntrance(); break;
            case LobbyScreen: ShowLobby(); break;
            case UniversityScreen: ShowUniversity(); break;
            case LegendsScreen: ShowLegends(); break;
            case ProfileScreen: ShowProfile(); break;
        }
    }

    /// <summary>
    /// The profile uses the lobby camera with a slower demo game behind it. A replay opened from
    /// here returns to the profile's games tab instead of the legends list.
    /// </summary>
    public void ShowProfile(string tab = "profile")
    {
        World.Camera.Mode = CameraMode.Lobby;
        World.ClearMarkers();
        var screen = new ProfileScreen(tab);
        screen.Back += ShowEntrance;
        screen.Replay += g => WatchLegend(g, () => ShowProfile("games"));
        var demo = new DemoDirector { Pause = 2.2 };
        SetScreen(screen, demo);
        demo.Attach(World);
    }

    /// <summary>
    /// A game running on its own with a camera on it and no interface, for a
    /// still or a clip.
    /// </summary>
    private void StartFilm(string cam)
    {
        // With the four-player camera this starts an all-bot four-player game. Otherwise it runs a
        // demo game behind an empty control. The UI root is hidden and the banner updated
        // afterwards, because StartFour itself does not update the banner.
        _film = true;
        World.ClearMarkers();
        if (cam == "four")
        {
            StartFour(new FourSetup(FourMode.FreeForAll, new[] { false, false, false, false },
                FourBotLevel.Normal, App.I.Settings.ThemeId, false, new[] { "Red", "Blue", "Yellow", "Green" }));
        }
        else
        {
            World.Camera.Mode = cam switch
            {
                "game" => CameraMode.Game,
                "lobby" => CameraMode.Lobby,
                _ => CameraMode.Entrance,
            };
            var demo = new DemoDirector { Pause = 0.9 };
            SetScreen(new Control(), demo);
            demo.Attach(World);
        }
        _uiRoot.Visible = false;
        UpdateBanner();
    }

    /// <summary>
    /// A demo game plays behind the login, and signing in goes straight to the entrance.
    /// </summary>
    public void ShowLogin()
    {
        World.Camera.Mode = CameraMode.Entrance;
        World.ClearMarkers();
        var screen = new LoginScreen();
        screen.SignedIn += ShowEntrance;
        var demo = new DemoDirector();
        SetScreen(screen, demo);
        demo.Attach(World);
    }

    public void ShowEntrance()
    {
        // A player who is not signed in is sent to the login instead, except in scripted runs.
        if (!_automation && !App.I.Client.SignedIn) { ShowLogin(); return; }

        World.Camera.Mode = CameraMode.Entrance;
        var screen = new EntranceScreen();
        screen.PlayOnline += ShowLobby;
        screen.PlayLocal += ShowSetup;
        screen.ThemeChosen += SetTheme;
        screen.RoomChosen += id => ApplyRoomBuild(id, App.I.Settings.ThemeId, App.I.Settings.SetId);
        // An empty set id from the entrance means the classic pieces (null). With no saved room,
        // the room that owns the current board is used.
        screen.SetChosen += id => ApplyRoomBuild(App.I.Settings.RoomId ?? RoomFor(App.I.Settings.ThemeId),
            App.I.Settings.ThemeId, id == "" ? null : id);
        screen.OpenLegends += ShowLegends;
        screen.OpenFour += () => FourSetupDialog.Show(_uiRoot, StartFour);
        screen.OpenModes += () => ModesDialog.Show(_uiRoot, this);
        screen.OpenQuests += () => QuestsDialog.Show(_uiRoot);
        screen.OpenUniversity += () => ShowUniversity();
        screen.SignOut += async () =>
        {
            await App.I.Client.SignOutAsync();
            ShowLogin();
        };
        screen.OpenProfile += () => ShowProfile();

        var demo = new DemoDirector();
        SetScreen(screen, demo);
        demo.Attach(World);
        // Only interactive runs re-check the plan, show the first-run tour and look for an update.
        if (!_automation)
        {
            CheckThemeAllowed();
            if (!App.I.Settings.TourDone) UI.Tour.Show(_uiRoot);
            _ = CheckForUpdateAsync(screen);
        }
    }

    /// <summary>
    /// The portable client checks the website for a newer one on each start and
    /// the entrance screen offers it. Best effort: no network, no nag.
    /// </summary>
    private static bool _updateChecked;
    /// <summary>
    /// The static flag limits the check to once per process, however often the entrance is shown.
    /// Any failure (network, timeout, bad JSON, missing field) only prints a line.
    /// </summary>
    private async Task CheckForUpdateAsync(EntranceScreen e)
    {
        if (_updateChecked) return;
        _updateChecked = true;
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var doc = System.Text.Json.JsonDocument.Parse(
                await http.GetStringAsync(Endpoints.WebPage("api/game/latest")));
            var latest = doc.RootElement.GetProperty("version").GetString() ?? "";
            var mine = (string)ProjectSettings.GetSetting("application/config/version", "0.0.0");
            // Any suffix after '-' is dropped before comparing. For example, latest "1.4.0-beta"
            // becomes 1.4.0, which beats a local "1.3.2" and shows the offer. If either version
            // fails to parse, nothing is shown.
            if (Version.TryParse(latest.Split('-')[0], out var a) && Version.TryParse(mine.Split('-')[0], out var b) && a > b)
                App.Post(() => { if (GodotObject.IsInstanceValid(e)) e.ShowUpdate(latest); });
        }
        catch (Exception ex) { GD.Print("Update check skipped: " + ex.Message); }
    }

    public void ShowLobby()
    {
        World.Camera.Mode = CameraMode.Lobby;
        var screen = new LobbyScreen();
        screen.Back += ShowEntrance;
        screen.WatchTable += (t, r) =>
        {
            // Only a table with a game id and both players seated can be watched. It opens as an
            // online session built from the table's data.
            if (t.GameId is { } id && t.White is not null && t.Black is not null)
                StartSession(new OnlineGameSession(id, t.White.DisplayName, t.Black.DisplayName,
                    t.White.Rating, t.Black.Rating, r.TimeControl) { WhiteId = t.White.PlayerId });
        };
        var demo = new DemoDirector { Pause = 2.2 };
        SetScreen(screen, demo);
        demo.Attach(World);
    }

    public void ShowRealmWars() => RealmWarsScreen.Show(_uiRoot);
    public void ShowArena() => ArenaScreen.Show(_uiRoot);
    public void ShowFourOnline() => FourOnline.ShowQueue(_uiRoot, this);

    /// <summary>
    /// Puzzle Rush: one puzzle at a time, the next as soon as the last is
    /// solved, until the clock runs out.
    /// </summary>
    public void StartRush() => NextRush(new RushScreen.Run());

    private void NextRush(RushScreen.Run run)
    {
        // Each rush puzzle is wrapped as a lesson level and played in a LessonSession flagged as a
        // rush. Its completion chains to the next puzzle.
        var p = run.Next();
        var lesson = new LessonSession(new Level(
            p.Id, p.Title, p.Hint, p.Fen, LevelKind.Mate, "", SpecialGoal.None, p.MateIn), null, false)
        { Rush = true };
        var screen = new RushScreen(lesson, run);
        World.Camera.Mode = CameraMode.Game;
        // A solve counts only while the run is live. The half-second timer checks `run.Over`
        // again, because the clock may run out or the player may leave during that pause.
        lesson.Completed += _ =>
        {
            if (run.Over) return;
            run.Score++;
            App.I.Sound.Play(Sfx.Star);
            GetTree().CreateTimer(0.5).Timeout += () => { if (!run.Over) NextRush(run); };
        };
        // Deferred so the rush screen is not replaced while it is still raising its own event.
        // Coins are 3 per solve: 7 solved gives 21 coins. A best is saved only when strictly
        // higher.
        screen.TimeUp += () => Callable.From(() =>
        {
            bool best = run.Score > App.I.Settings.Extras.RushBest;
            if (best) { App.I.Settings.Extras.RushBest = run.Score; App.I.SaveSettings(); }
            Rewards.Count("rush", run.Score, setMax: true);
            if (run.Score > 0) Rewards.Earn(run.Score * 3);
            App.I.Sound.Play(best ? Sfx.Star : Sfx.Ding);
            Ui.Notice(_uiRoot, Lang.T("Puzzle Rush"), Lang.F("You solved {0} puzzles.", run.Score)
                + (best ? "\n" + Lang.T("A new personal best!") : "")
                + "\n" + Lang.F("+{0} coins", run.Score * 3));
            ShowEntrance();
        }).CallDeferred();
        // Marking the run over first stops a pending next-puzzle timer from starting a rush after
        // the player has left.
        screen.Leave += () => { run.Over = true; ShowEntrance(); };
        SetScreen(screen, lesson);
        lesson.Attach(World);
        ApplyPreferences();
    }

    public void StartCampaign(Modes.Chapter ch)
    {
        // The chapter's board is applied to the world but not written to settings, so the player's
        // own board returns when it is next applied. The tag records the chapter number for later
        // use.
        World.ApplyTheme(ch.Realm);
        var color = ch.PlayerBlack ? PieceColor.Black : PieceColor.White;
        var s = new LocalGameSession(LocalMode.VsComputer, color, ch.Strength,
            TimeControl.Parse(ch.TimeControl), App.I.Client.Profile?.DisplayName ?? "You", ch.Fen, ch.Variant);
        s.NameEngine(Lang.T(ch.Boss));
        s.Tag = $"campaign:{ch.Number}";
        StartSession(s);
        Ui.Toast(_uiRoot, Lang.F("Chapter {0}: {1}", ch.Number, Lang.T(ch.Title)) + " — " + Lang.T(ch.Twist));
    }

    /// <summary>
    /// Sets the player against the computer from a position in a game that a
    /// legend won.
    /// </summary>
    private void StartDuel(LegendGame g)
    {
        // Returns null for a drawn game, since there is no winner to play as. Otherwise it gives
        // the position, the side to play, the winner's name and the move index.
        var d = Modes.Duel(g);
        if (d is null)
        {
            Ui.Notice(_uiRoot, "Legends Duel", Lang.T("This game ended in a draw — pick a game that a legend won."));
            return;
        }
        var (fen, side, moverName, moveNo) = d.Value;
        var s = new LocalGameSession(LocalMode.VsComputer, side, EngineDifficulty.Master,
            TimeControl.Parse("15+10"), App.I.Client.Profile?.DisplayName ?? "You", fen);
        s.NameEngine(moverName + " (Stockfish)");
        s.Tag = "duel:" + g.Id;
        StartSession(s);
        // The half-move index is turned into a full-move number: 24 gives 24 / 2 + 1 = 13.
        Ui.Toast(_uiRoot, Lang.F("{0}, move {1}: can you beat {2} from here?",
            g.Title, moveNo / 2 + 1, moverName));
    }

    /// <summary>
    /// Sits the player at an online four-player match once one is found.
    /// </summary>
    public void StartFourOnline(FourMatchDto match)
    {
        // Installs the pair by hand instead of through SetScreen, hiding the banner directly. The
        // director is added to the tree before Attach, as in StartSession. A rematch goes back to
        // the online queue.
        Drop(_screen);
        Drop(_director);
        RealmsWorld.Silent = false;
        if (World.Banner is { } b && GodotObject.IsInstanceValid(b)) b.Visible = false;
        var session = new FourSession(match);
        AddChild(session);
        _director = session;
        session.Attach(World);
        var screen = new FourScreen(session);
        screen.Leave += ShowEntrance;
        screen.Rematch += ShowFourOnline;
        _screen = screen;
        _uiRoot.AddChild(screen);
        Ui.Toast(_uiRoot, Lang.F("You play {0}", Lang.T(FourGame.Names[match.YourSeat])));
    }

    /// <summary>
    /// Same installation as the online version. A rematch starts a fresh session with the same
    /// setup, seats and names.
    /// </summary>
    public void StartFour(FourSetup setup)
    {
        Drop(_screen);
        Drop(_director);
        RealmsWorld.Silent = false;
        if (World.Banner is { } b && GodotObject.IsInstanceValid(b)) b.Visible = false;
        var session = new FourSession(setup);
        AddChild(session);
        _director = session;
        session.Attach(World);
        var screen = new FourScreen(session);
        screen.Leave += ShowEntrance;
        screen.Rematch += () => StartFour(setup);
        _screen = screen;
        _uiRoot.AddChild(screen);
    }

    /// <summary>
    /// Watching a replay returns to this list by default, while a duel leaves for a game against
    /// the computer.
    /// </summary>
    public void ShowLegends()
    {
        World.Camera.Mode = CameraMode.Lobby;
        World.ClearMarkers();
        var screen = new LegendsScreen();
        screen.Back += ShowEntrance;
        screen.Watch += g => WatchLegend(g);
        screen.Duel += StartDuel;
        var demo = new DemoDirector { Pause = 2.2 };
        SetScreen(screen, demo);
        demo.Attach(World);
    }

    /// <summary>
    /// Leaving goes to `back` when one is given (the profile passes its games tab), otherwise to
    /// the legends list. Home always goes to the entrance.
    /// </summary>
    private void WatchLegend(LegendGame g, Action? back = null)
    {
        var replay = new LegendReplay(g);
        var screen = new ReplayScreen(replay);
        screen.Leave += back ?? ShowLegends;
        screen.Home += ShowEntrance;
        screen.CycleTheme += CycleThemeBy;
        screen.PlayFromHere += fen =>
        {
            // The player takes the side to move in the chosen position. Paid accounts get the
            // Expert level and everyone else Club.
            var color = Position.FromFen(fen).SideToMove;
            StartSession(new LocalGameSession(LocalMode.VsComputer, color,
                App.I.Client.Paid ? EngineDifficulty.Expert : EngineDifficulty.Club,
                TimeControl.Parse(App.I.Settings.TimeControl),
                App.I.Client.Profile?.DisplayName ?? "You", fen));
        };
        SetScreen(screen, replay);
        replay.Attach(World);
        ApplyPreferences();
    }

    /// <summary>
    /// Steps to the next board in either direction, skipping those the plan
    /// does not include.
    /// </summary>
    private void CycleThemeBy(int dir)
    {
        // Moves one step at a time until it reaches a board the plan unlocks. Adding the length
        // keeps the index non-negative: with 10 boards, 0 going back gives (0 − 1 + 10) % 10 = 9.
        // If none is unlocked, the loop ends on a locked board and SetTheme shows the upgrade
        // page.
        int idx = ThemeLibrary.IndexOf(World.Theme.Id);
        for (int step = 0; step < ThemeLibrary.All.Length; step++)
        {
            idx = (idx + dir + ThemeLibrary.All.Length) % ThemeLibrary.All.Length;
            if (PlanRules.RealmUnlocked(App.I.Client.Tier, ThemeLibrary.All[idx].Id)) break;
        }
        SetTheme(ThemeLibrary.All[idx].Id);
    }

    /// <summary>
    /// `openCourse` lets a returning lesson reopen the course it came from. Null shows the default
    /// view.
    /// </summary>
    public void ShowUniversity(string? openCourse = null)
    {
        World.Camera.Mode = CameraMode.Lobby;
        World.ClearMarkers();
        var screen = new UniversityScreen(openCourse);
        screen.Back += ShowEntrance;
        screen.StartLevel += StartLesson;
        var demo = new DemoDirector { Pause = 2.2 };
        SetScreen(screen, demo);
        demo.Attach(World);
    }

    /// <summary>
    /// Leaving a daily lesson reopens the university with no course. A course lesson reopens its
    /// course. Next chains into the following level of the same course, never as a daily.
    /// </summary>
    private void StartLesson(Level level, Course? course, bool daily)
    {
        var s = new LessonSession(level, course, daily);
        var screen = new LessonScreen(s);
        screen.Leave += () => ShowUniversity(daily ? null : course?.Id);
        screen.Next += next => StartLesson(next, course, false);
        SetScreen(screen, s);
        s.Attach(World);
        ApplyPreferences();
    }

    private void ShowSetup(LocalMode mode) { ShowSetup(mode, ChessVariant.Standard); }

    public void ShowSetup(LocalMode mode, ChessVariant variant)
    {
        var s = App.I.Settings;
        var popup = new PopupPanel();
        var root = Ui.Col(12);
        // The title names the variant when there is one, and otherwise the local mode.
        root.AddChild(Ui.Title(variant switch
        {
            ChessVariant.Chess960 => "Chess960",
            ChessVariant.KingOfTheHill => "King of the Hill",
            ChessVariant.ThreeCheck => "Three-check",
            _ => mode switch { LocalMode.PassAndPlay => "Pass & Play", LocalMode.Training => "Training", _ => "Play the Computer" },
        }, 34));
        if (variant != ChessVariant.Standard)
        {
            var rule = Ui.Text(Modes.Rule(variant), 15, Ui.Muted);
            rule.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            rule.CustomMinimumSize = new Vector2(520, 0);
            root.AddChild(rule);
        }
        // White is the default. "Random" picks a colour once, at the moment the chip is clicked.
        // Pass-and-play shows no chips and always starts as White.
        PieceColor side = PieceColor.White;
        if (mode != LocalMode.PassAndPlay)
        {
            root.AddChild(Ui.Caps("Play as", 13));
            var sideChips = new List<Button>();
            foreach (var (label, c) in new (string, PieceColor?)[] { ("White", PieceColor.White), ("Black", PieceColor.Black), ("Random", null) })
            {
                Button chip = null!;
                chip = Ui.Chip(label, c == PieceColor.White, () =>
                {
                    side = c ?? (Godot.GD.Randf() < 0.5 ? PieceColor.White : PieceColor.Black);
                    Ui.SelectOnly(sideChips, chip);
                });
                sideChips.Add(chip);
            }
            root.AddChild(Ui.Row(8, sideChips.ToArray()));
        }
        // The remembered strength is looked up by name. An unknown name falls back to Club.
        var diff = EngineDifficulty.All.FirstOrDefault(d => d.Name == s.EngineDifficulty) ?? EngineDifficulty.Club;
        // A remembered strength that the plan does not cover falls back to Club.
        if (!PlanRules.EngineLevelUnlocked(App.I.Client.Tier, diff.Name))
            diff = EngineDifficulty.Club;
        if (mode == LocalMode.VsComputer)
        {
            root.AddChild(Ui.Caps("Strength (Stockfish UCI_Elo)", 13));
            var chips = new List<Button>();
            foreach (var d in EngineDifficulty.All)
            {
                Button chip = null!;
                // Strengths the plan does not include still show, dimmed, and
                // open the upgrade page.
                bool open = PlanRules.EngineLevelUnlocked(App.I.Client.Tier, d.Name);
                // Each chip shows its rating, or "full" for a level with no rating.
                chip = Ui.Chip(d.Elo is int elo ? $"{Lang.T(d.Name)}\n{elo}" : Lang.T(d.Name) + "\n" + Lang.T("full"), d == diff, () =>
                {
                    if (!open)
                    {
                        // A locked chip is released again without raising its signal, so the
                        // previous choice stays selected and `diff` is unchanged.
                        chip.SetPressedNoSignal(false);
                        Ui.Upgrade(_uiRoot, Lang.F("Stockfish · {0}", Lang.T(d.Name)));
                        return;
                    }
                    diff = d;
                    Ui.SelectOnly(chips, chip);
                });
                if (!open) chip.Modulate = new Color(1, 1, 1, 0.55f);
                chip.CustomMinimumSize = new Vector2(96, 56);
                chips.Add(chip);
            }
            root.AddChild(Ui.Row(8, chips.ToArray()));
        }
        root.AddChild(Ui.Caps("Clock", 13));
        var tc = TimeControl.Parse(s.TimeControl);
        var tcChips = new List<Button>();
        foreach (var t in TimeControl.Presets)
        {
            Button chip = null!;
            // The chip matching the saved clock starts selected. If the saved clock is not a
            // preset, no chip is selected, but the saved clock is still used.
            chip = Ui.Chip($"{t}\n{Lang.T(t.Category.ToString())}", t == tc, () => { tc = t; Ui.SelectOnly(tcChips, chip); });
            chip.CustomMinimumSize = new Vector2(88, 56);
            tcChips.Add(chip);
        }
        root.AddChild(Ui.Row(8, tcChips.ToArray()));
        // The notice appears for any mode with a computer opponent when the engine file is absent.
        // It only informs and does not block starting.
        if (mode != LocalMode.PassAndPlay && !File.Exists(LocalGameSession.EnginePath()))
        {
            var missing = Ui.Text("Stockfish isn't installed yet, so the built-in engine will play. See Assets/Engines/README.md.", 14, Ui.Muted);
            missing.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            missing.CustomMinimumSize = new Vector2(560, 0);
            root.AddChild(missing);
        }
        // Begin saves the chosen strength and clock as the new defaults, closes the popup and
        // starts the game with the chosen side and variant.
        root.AddChild(Ui.Button("Begin", () =>
        {
            s.EngineDifficulty = diff.Name;
            s.TimeControl = tc.ToString();
            App.I.SaveSettings();
            popup.Hide();
            popup.QueueFree();
            StartSession(new LocalGameSession(mode, side, diff, tc,
                App.I.Client.Profile?.DisplayName ?? "You", null, variant));
        }, true, 19));
        Ui.ShowFitted(_uiRoot, popup, root);
    }

    /// <summary>
    /// Used by scripted runs: the player is White, the level is Club, and the clock is the saved
    /// one.
    /// </summary>
    private void StartLocal(LocalMode mode)
        => StartSession(new LocalGameSession(mode, PieceColor.White, EngineDifficulty.Club,
            TimeControl.Parse(App.I.Settings.TimeControl), "You"));

    private void StartOnline(MatchFoundDto m)
    {
        // The match's board replaces the current one in memory, without SaveSettings, so both
        // players see the same board.
        if (m.RealmId != World.Theme.Id)
        {
            App.I.Settings.ThemeId = m.RealmId;
            World.ApplyTheme(m.RealmId);
            ApplyPreferences();
        }
        StartSession(new OnlineGameSession(m, App.I.Client.Profile?.PlayerId ?? ""));
    }

    private void StartSession(GameSession session)
    {
        // Drops the old pair, turns sound back on, shows the banner, and adds the session to the
        // tree before Attach. Leaving an online game returns to the lobby and any other game to
        // the entrance. Rematch works only for local games, through the session's own Rematch.
        Drop(_screen);
        Drop(_director);
        RealmsWorld.Silent = false;
        AddChild(session);
        if (World.Banner is { } b && GodotObject.IsInstanceValid(b)) b.Visible = true;
        _director = session;
        session.Attach(World);
        ApplyPreferences();

        var screen = new GameScreen(session);
        screen.Leave += () => { if (session is OnlineGameSession) ShowLobby(); else ShowEntrance(); };
        _screen = screen;
        screen.Rematch += () => { if (session is LocalGameSession l) StartSession(l.Rematch()); };
        screen.CycleTheme += CycleThemeBy;
        _screen = screen;
        _uiRoot.AddChild(screen);
    }
}
