/*
 * Acts as the root singleton that the rest of the client reaches through I. On entering the tree
 * it loads settings, applies the language, window icon and render quality, creates the server
 * client and sound node, and warms theme data. Each frame, _Process first runs the frame-rate
 * guard, which takes one-second samples and moves the 3D render scale between MinScale and a
 * learned ceiling. It then drains the actions that other threads queued through Post. Focus
 * changes cap the engine frame rate, and the guard treats that cap as a pause in measuring. On
 * exit it starts disposing the client and frees the shared caches.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using BriviNo.Game.UI;
using BriviNo.Game.World;
using BriviNo.Game.World.Living;
using Godot;

namespace BriviNo.Game.Core;

/// <summary>
/// Singleton node living in the root — owns the server client, the settings and the main-thread queue.
/// Network callbacks marshal back through Post so scene code never runs off-thread.
/// </summary>
public partial class App : Node
{
    /// <summary>
    /// Set first thing in _EnterTree; Post and every other static user depend on it being assigned.
    /// </summary>
    public static App I { get; private set; } = null!;
    public Settings Settings { get; private set; } = new();
    public RealmsClient Client { get; private set; } = null!;

    private const string SettingsPath = "user://settings.json";
    /// <summary>
    /// Filled from any thread by Post and drained only on the main thread in _Process.
    /// </summary>
    private readonly ConcurrentQueue<Action> _main = new();

    public override void _EnterTree()
    {
        I = this;

        SetWindowIcon();
        // Loaded before Lang.Apply and the window setup so both see saved values; the ??= stores
        // the system language into Settings when none was saved.
        LoadSettings();
        Lang.Apply(Settings.Language ??= Lang.FromSystem());

        Client = new RealmsClient(this);
        Sound = new SoundFx();
        AddChild(Sound);

        // Reads the loaded Settings.Quality and also resets the smooth-image guard for this
        // session.
        ApplyWindowSettings();
        // Warm up the current board, table and piece set.
        LivingData.Prefetch("board", Settings.ThemeId);
        LivingData.Prefetch("table", Settings.ThemeId);
        LivingData.Prefetch("set", Settings.SetId);
    }

    public SoundFx Sound { get; private set; } = null!;

    /// <summary>Titlebar, taskbar and alt-tab icon.</summary>
    private static void SetWindowIcon()
    {
        if (!OS.HasFeature("windows")) return;
        try
        {
            if (FileAccess.FileExists("res://Assets/Brand/app_icon.ico"))
            {
                byte[] ico = FileAccess.GetFileAsBytes("res://Assets/Brand/app_icon.ico");
                if (ico.Length > 0)
                {
                    string path = ProjectSettings.GlobalizePath("user://app_icon.ico");
                    using (Godot.FileAccess f = Godot.FileAccess.Open("user://app_icon.ico", Godot.FileAccess.ModeFlags.Write))
                        f?.StoreBuffer(ico);
                    DisplayServer.SetNativeIcon(path);
                    return;
                }
            }
            Texture2D icon = GD.Load<Texture2D>("res://Assets/Brand/app_icon.png");
            if (icon != null) DisplayServer.SetIcon(icon.GetImage());
        }
        catch (System.Exception e) { GD.PushWarning("Window icon: " + e.Message); }
    }

    public void ApplyWindowSettings()
    {
        // Falls back to this node's viewport when the tree is not reachable.
        Viewport root = GetTree()?.Root ?? GetViewport();
        if (root == null) return;

        root.Msaa3D = Settings.Quality switch
        {
            "Performance" => Viewport.Msaa.Disabled,
            "Ultra" => Viewport.Msaa.Msaa4X,
            _ => Viewport.Msaa.Msaa2X,
        };

        // Quality decides how the 3D pass is built; the smooth-image guard lowers the scale
        // further on its own when it has to.
        root.ScreenSpaceAA = Settings.Quality == "Performance" ? Viewport.ScreenSpaceAAEnum.Fxaa : Viewport.ScreenSpaceAAEnum.Disabled;
        root.Scaling3DMode = Settings.Quality == "Performance" ? Viewport.Scaling3DModeEnum.Fsr : Viewport.Scaling3DModeEnum.Bilinear;
        root.Scaling3DScale = Settings.Quality == "Performance" ? 0.75f : 1f;

        // Fresh session — nothing has been verified on this window or screen yet.
        _ceiling = 1f; _lastRaise = -1f; _calm = 0;
        // SetScale rewrites both Scaling3DMode and Scaling3DScale from its clamped value, so
        // Performance ends at Fsr 0.75 and the other qualities at Bilinear 1.
        SetScale(StartScale);
    }

    // ---- keep-it-smooth guard -------------------------------------------
    // Lowers the 3D render scale when frames fall short of the screen's refresh rate and
    // raises it again once they stay fast. Main thread only.

    private double _fpsClock;
    private double _calm;
    private int _fpsFrames;
    private float _scale = 1f;
    private float _ceiling = 1f;
    private float _lastRaise = -1f;

    /// <summary>
    /// Lowest scale the guard may reach for each quality; StartScale is where every session begins.
    /// </summary>
    private float MinScale => Settings.Quality switch { "Performance" => 0.5f, "Ultra" => 0.75f, _ => 0.58f };
    private float StartScale => Settings.Quality == "Performance" ? 0.75f : 1f;

    /// <summary>
    /// Clamps to the range MinScale to 1 and uses FSR whenever the scale is below full, e.g. 1.2
    /// becomes 1 with Bilinear, and 0.4 under a quality other than Performance or Ultra becomes
    /// 0.58 with Fsr.
    /// </summary>
    private void SetScale(float s)
    {
        Window root = GetTree()?.Root;
        if (root == null) return;
        _scale = Math.Clamp(s, MinScale, 1f);
        root.Scaling3DMode = _scale < 0.999f ? Viewport.Scaling3DModeEnum.Fsr : Viewport.Scaling3DModeEnum.Bilinear;
        root.Scaling3DScale = _scale;
    }

    private void KeepSmooth(double delta)
    {
        // Only measured while the window is focused and not throttled; a frame outside that
        // restarts the sample.
        if (!DisplayServer.WindowIsFocused() || Godot.Engine.MaxFps > 0) { _fpsClock = 0; _fpsFrames = 0; _calm = 0; return; }
        _fpsClock += delta; _fpsFrames++;
        // Frames are counted until at least a second has passed, so each decision uses an average
        // over roughly one second.
        if (_fpsClock < 1.0) return;
        double fps = _fpsFrames / _fpsClock;
        _fpsClock = 0; _fpsFrames = 0;

        double refresh = DisplayServer.ScreenGetRefreshRate();
        // The target is capped at 60: a 144 Hz screen gives 60 × 0.92 = 55.2 fps, a 50 Hz screen
        // 46, and a reported rate of 20 or less falls back to 55.2.
        double target = Math.Min(60, refresh > 20 ? refresh : 60) * 0.92;   // goal, and the line that counts as fast

        // Already at MinScale, a slow sample falls through to the final else and only resets the
        // calm count.
        if (fps < target && _scale > MinScale)
        {
            // A drop straight after raising failed here: raising was what pushed the frame over.
            if (_lastRaise > 0 && Math.Abs(_scale - _lastRaise) < 0.001f)
                _ceiling = Math.Max(MinScale, _scale - 0.05f);
            // Big shortfalls drop faster: with target 55.2, 30 fps (below 35.88) cuts 0.15 while
            // 50 fps cuts 0.07.
            SetScale(_scale - (fps < target * 0.65 ? 0.15f : 0.07f));
            _calm = 0; _lastRaise = -1;
        }
        else if (fps >= target)
        {
            _calm++;
            // Raising waits for six fast samples in a row and never passes _ceiling. For example,
            // a raise to 0.9 followed by a drop sets the ceiling to 0.85 and the scale to 0.83.
            // The next raise then stops at 0.85, after which this test stays false.
            if (_calm >= 6 && _scale < Math.Min(_ceiling, 1f) - 0.001f)
            {
                SetScale(Math.Min(_scale + 0.05f, _ceiling));
                // Remembering the raised scale lets the next slow sample tell whether this raise
                // caused it.
                _lastRaise = _scale; _calm = 0;
            }
        }
        else _calm = 0;
    }

    /// <summary>
    /// The 20 fps cap while unfocused also makes KeepSmooth skip its samples; 0 removes the cap
    /// again.
    /// </summary>
    public override void _Notification(int what)
    {
        // Out of focus — settle the game instead of burning the GPU beside it.
        if (what == MainLoop.NotificationApplicationFocusOut) Godot.Engine.MaxFps = 20;
        else if (what == MainLoop.NotificationApplicationFocusIn) Godot.Engine.MaxFps = 0;
    }

    /// <summary>Run code on the main thread during the next _Process.</summary>
    public static void Post(Action a) => I._main.Enqueue(a);

    /// <summary>
    /// The guard runs before callbacks. At most 256 queued actions run per frame and the rest wait
    /// for later frames. A throwing action is logged without stopping the others.
    /// </summary>
    public override void _Process(double delta)
    {
        KeepSmooth(delta);
        // Bounded per frame — a burst of callbacks must not stall the frame that is rendering.
        for (int n = 0; n < 256 && _main.TryDequeue(out Action a); n++)
        {
            try { a(); }
            catch (System.Exception e) { GD.PushError(e); }
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e.IsActionPressed("ui_toggle_fullscreen"))
        {
            Settings.Fullscreen = !Settings.Fullscreen;
            // Leaving fullscreen returns to a maximized window, not a plain windowed one, and the
            // choice is saved at once.
            DisplayServer.WindowSetMode(Settings.Fullscreen ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Maximized);
            SaveSettings();
        }
    }

    public void LoadSettings()
    {
        try
        {
            // A missing file keeps the default Settings; a JSON null gives fresh defaults, and
            // unreadable JSON is reported and replaced by defaults.
            if (!FileAccess.FileExists(SettingsPath)) return;
            using var f = FileAccess.Open(SettingsPath, FileAccess.ModeFlags.Read);
            Settings = JsonSerializer.Deserialize<Settings>(f.GetAsText()) ?? new Settings();
        }
        catch (System.Exception e) { GD.PushWarning("Settings reset: " + e.Message); Settings = new Settings(); }
    }

    public void SaveSettings()
    {
        // Overwrites the whole file with indented JSON of the current Settings.
        using var f = FileAccess.Open(SettingsPath, FileAccess.ModeFlags.Write);
        f.StoreString(JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    public override void _ExitTree()
    {
        // Disposal is started but not awaited, so tree exit does not wait for the client.
        _ = Client.DisposeAsync().AsTask();
        try
        {
            // A release error is logged as a warning so tree exit still completes.
            LivingData.ReleaseAll();
            Tex.Release();
            PieceFactory.ReleaseCaches();
            EntranceScreen.ReleaseCaches();
            SplashScreen.ReleaseCaches();
        }
        catch (System.Exception e) { GD.PushWarning("Cache release: " + e.Message); }
    }
}
