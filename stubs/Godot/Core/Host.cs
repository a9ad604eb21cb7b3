// Stand-in for the Godot engine: the host hook of the stand-in. Not a Godot API: the starter (stubs/Run) sets
// these before the game starts; the game itself never touches them.
namespace Godot.StandIn;

public static class Host
{
    /// <summary>The user arguments (those after "--"), returned by OS.GetCmdlineUserArgs. Set by stubs/Run.</summary>
    public static string[] UserArgs { get; set; } = [];

    /// <summary>All command-line arguments, returned by OS.GetCmdlineArgs. Set by stubs/Run.</summary>
    public static string[] AllArgs { get; set; } = [];

    static string? _gameDir;

    /// <summary>
    /// The game folder (res://), BriviNoGame/. Found by walking up from the current directory, then from
    /// the program's folder, to the folder that contains BriviNoGame/project.godot; stubs/Run may set it.
    /// </summary>
    public static string GameDir
    {
        get => _gameDir ??= FindGameDir();
        set => _gameDir = Path.GetFullPath(value);
    }

    static string FindGameDir()
    {
        foreach (var marker in new[] { "project.godot", "BriviNoGame.csproj" })
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                {
                    var game = Path.Combine(d.FullName, "BriviNoGame");
                    if (File.Exists(Path.Combine(game, marker))) return game;
                    if (d.Name == "BriviNoGame" && File.Exists(Path.Combine(d.FullName, marker))) return d.FullName;
                }
        return Path.Combine(Directory.GetCurrentDirectory(), "BriviNoGame");
    }
}
