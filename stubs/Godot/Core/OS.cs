// Stand-in for the Godot engine: OS, Time and Engine, the process-wide services.
// User arguments come from the host (Godot.StandIn.Host, set by stubs/Run); the frame counter is advanced by the
// frame loop.
using System.Diagnostics;
using System.Globalization;

namespace Godot;

public static class OS
{
    public static string[] GetCmdlineUserArgs() => (string[])StandIn.Host.UserArgs.Clone();
    public static string[] GetCmdlineArgs() => (string[])StandIn.Host.AllArgs.Clone();
    public static string GetExecutablePath() => System.Environment.ProcessPath ?? "";

    /// <summary>True in a Debug build (like running from Godot's editor), false in Release.</summary>
    public static bool IsDebugBuild()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }

    /// <summary>"language_COUNTRY" of the user's culture, e.g. "fr_FR"; "en" when none is set.</summary>
    public static string GetLocale()
    {
        var c = CultureInfo.CurrentUICulture;
        return c.Name.Length == 0 ? "en" : c.Name.Replace('-', '_');
    }

    public static string GetLocaleLanguage() => GetLocale().Split('_')[0];

    public static bool HasFeature(string tagName) => tagName switch
    {
        "windows" => OperatingSystem.IsWindows(),
        "linux" => OperatingSystem.IsLinux(),
        "macos" => OperatingSystem.IsMacOS(),
        "pc" => true,
        "64" => System.Environment.Is64BitProcess,
        "debug" => IsDebugBuild(),
        "release" => !IsDebugBuild(),
        "template" => true,
        _ => false,
    };

    /// <summary>No desktop here: the request is printed instead of opening a browser.</summary>
    public static Error ShellOpen(string uri)
    {
        GD.Print("OS.ShellOpen: " + uri);
        return Error.Ok;
    }
}

public static class Time
{
    static readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>Milliseconds since the engine started.</summary>
    public static ulong GetTicksMsec() => (ulong)_clock.ElapsedMilliseconds;
    public static ulong GetTicksUsec() => (ulong)(_clock.ElapsedTicks * 1_000_000 / Stopwatch.Frequency);
    public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
}

public static class Engine
{
    /// <summary>Frame-rate cap (0 = none); the frame loop reads it.</summary>
    public static int MaxFps { get; set; }

    /// <summary>Speed of game time; timers and tweens follow it.</summary>
    public static double TimeScale { get; set; } = 1.0;

    /// <summary>Stand-in internals: frames processed so far, advanced by the frame loop.</summary>
    internal static ulong ProcessFrames;

    public static ulong GetProcessFrames() => ProcessFrames;
}
