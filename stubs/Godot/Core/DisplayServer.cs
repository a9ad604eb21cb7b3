// Stand-in for the Godot engine: DisplayServer (no window or speech here: the clipboard is kept in memory, the
// window mode is remembered, text-to-speech has no voices) and ThemeDB (the fallback font).
namespace Godot;

public static class DisplayServer
{
    public enum WindowMode : long { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }

    static string _clipboard = "";
    static WindowMode _mode = WindowMode.Windowed;

    public static void ClipboardSet(string clipboard) => _clipboard = clipboard;
    public static string ClipboardGet() => _clipboard;
    public static bool ClipboardHas() => _clipboard.Length > 0;

    public static Collections.Array<Collections.Dictionary> TtsGetVoices() => new();
    public static string[] TtsGetVoicesForLanguage(string language) => [];
    public static void TtsSpeak(string text, string voice, int volume = 50, float pitch = 1f, float rate = 1f, int utteranceId = 0, bool interrupt = false) { }
    public static void TtsStop() { }
    public static bool TtsIsSpeaking() => false;

    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;
    public static WindowMode WindowGetMode(int windowId = 0) => _mode;
    public static bool WindowIsFocused(int windowId = 0) => true;
    public static float ScreenGetRefreshRate(int screen = -1) => 60f;
    public static void SetIcon(Image image) { }
    public static void SetNativeIcon(string filename) { }
}

public static class ThemeDB
{
    static Font? _fallback;

    /// <summary>The font used when no theme gives one.</summary>
    public static Font FallbackFont
    {
        get => _fallback ??= new SystemFont();
        set => _fallback = value;
    }
}
