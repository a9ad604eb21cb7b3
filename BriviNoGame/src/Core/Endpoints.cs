/*
 * Decides which server the game connects to and builds website page addresses. Release builds are
 * pinned to production. Debug builds check a command-line switch, then the dev-server setting. The
 * Pages paths are joined onto the website through WebPage.
 */
using Godot;

namespace BriviNo.Game.Core;

/// <summary>
/// Where the game talks, and where it sends people to read about things.
/// </summary>
public static class Endpoints
{
    /// <summary>The live server. Every release build talks here and only here — see <see cref="Server"/>.</summary>
    public const string Production = "https://play.boardgame.example";

    /// <summary>The website, for the pages the game sends a player out to read.</summary>
    public const string Website = "https://boardgame.example";

    /// <summary>
    /// The server the game talks to.
    ///
    /// <para><b>Release builds always use production.</b> That's not a default you can override — a build that
    /// should be talking to the live service has to be able to do that whatever has been left behind in
    /// the settings by somebody testing.</para>
    ///
    /// <para>In a debug build the order is: <c>--server=</c> command-line switch, then the dev-server setting,
    /// then production.</para>
    /// </summary>
    public static string Server
    {
        get
        {
            if (!OS.IsDebugBuild()) return Production;
            // The prefix "--server=" is nine characters, so a[9..] keeps only the value, with
            // trailing slashes dropped.
            foreach (var a in OS.GetCmdlineUserArgs())
                if (a.StartsWith("--server=")) return a[9..].TrimEnd('/');
            // The null-conditional lets this run while App.I is unset, and an empty or blank
            // setting falls back to production.
            var dev = App.I?.Settings.DevServerUrl;
            return string.IsNullOrWhiteSpace(dev) ? Production : dev.Trim().TrimEnd('/');
        }
    }

    /// <summary>
    /// A page on the website, reached at <c>/page</c>.
    /// </summary>
    public static string WebPage(string path) => Website.TrimEnd('/') + "/" + path.TrimStart('/');

    /// <summary>
    /// Paths are relative with no leading slash. WebPage trims slashes on both sides, so "support"
    /// and "/support" both join with exactly one slash.
    /// </summary>
    public static class Pages
    {
        public const string SignUp           = "account/signup";
        public const string ForgotPassword   = "account/forgotpassword";
        public const string Account          = "account";
        public const string Plans            = "account/subscribe";
        public const string Family           = "account/family";
        public const string Download         = "download";
        public const string Support          = "support";
        public const string Privacy          = "legal/privacy";
        public const string Terms            = "legal/terms";
    }
}
