// Stand-in for the Godot engine's runtime start (what `godot --path BriviNoGame -- ARGS` does): reads
// project.godot, puts the autoloads (App) and then Main under the root, passes the arguments after "--" as the
// user arguments and runs frames in real time until the game quits. It also stands in for the display and the
// mouse/keyboard: the text commands of ../shared/DESIGN.md, read from standard input (TextScreen.cs).
// Only the host's part: no game logic.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using BriviNo.Game.Core;
using Godot;
using Godot.StandIn;

namespace BriviNo.Run;

public static class Program
{
    public static int Main(string[] args)
    {
        // `dotnet run --project stubs/Run -- ARGS` passes ARGS; `dotnet BriviNo.Run.dll -- ARGS` keeps the "--".
        int sep = Array.IndexOf(args, "--");
        Host.AllArgs = args;
        Host.UserArgs = sep >= 0 ? args[(sep + 1)..] : args;
        if (!File.Exists(Path.Combine(Host.GameDir, "project.godot")))
        {
            Console.Error.WriteLine($"project.godot not found (looked in {Host.GameDir}); run from the repository.");
            return 1;
        }

        var tree = Loop.Start();
        // The engine adds the autoloads to the root first, in the order project.godot lists them, then the main scene.
        foreach (var (name, path) in Autoloads())
        {
            var node = CreateScriptNode(path);
            if (node is null) { Console.Error.WriteLine($"autoload {name}: cannot load {path}"); continue; }
            node.Name = name;
            tree.Root.AddChild(node);
        }
        tree.Root.AddChild(new Main());   // Main names itself "Main" in _Ready.

        var screen = new TextScreen(tree);
        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            try { for (string? line; (line = Console.In.ReadLine()) != null;) commands.Add(line); }
            catch (IOException) { }
        }) { IsBackground = true, Name = "stdin" }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0, waitUntil = 0;
        while (!Loop.QuitRequested)
        {
            double now = clock.Elapsed.TotalSeconds;
            // Commands run between frames, one after another; `wait S` holds the later ones for S seconds.
            while (now >= waitUntil && !Loop.QuitRequested && commands.TryTake(out var cmd))
            {
                try { waitUntil = now + screen.Run(cmd); }
                catch (Exception e) { Console.WriteLine($"! {cmd}: {e.Message}"); }
            }
            if (Loop.QuitRequested) break;

            // The frame's delta is the one taken before its commands ran, as Godot takes it before the
            // frame's input: time the commands spend falls into the next frame.
            Loop.Frame(now - last);
            last = now;

            // Real time, about 60 frames a second (or Engine.MaxFps when the game sets a lower cap).
            int fps = Godot.Engine.MaxFps > 0 ? Math.Min(Godot.Engine.MaxFps, 60) : 60;
            double sleep = last + 1.0 / fps - clock.Elapsed.TotalSeconds;
            if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
        }

        // As the engine does on quit: the root's children leave the tree (last first), so _ExitTree runs.
        for (int i = tree.Root.GetChildCount() - 1; i >= 0; i--)
        {
            try { tree.Root.RemoveChild(tree.Root.GetChild(i)); }
            catch (Exception e) { GD.PushError(e.ToString()); }
        }
        Console.Out.Flush();
        return Loop.ExitCode;
    }

    /// <summary>The [autoload] entries of project.godot (name → "*res://…" path), read through ProjectSettings.</summary>
    static IEnumerable<(string Name, string Path)> Autoloads()
    {
        bool inSection = false;
        foreach (var raw in File.ReadLines(Path.Combine(Host.GameDir, "project.godot")))
        {
            var line = raw.Trim();
            if (line.StartsWith('[')) { inSection = line == "[autoload]"; continue; }
            int eq = line.IndexOf('=');
            if (!inSection || eq <= 0) continue;
            var name = line[..eq].Trim();
            var path = ProjectSettings.GetSetting("autoload/" + name).ToString().TrimStart('*');
            yield return (name, path);
        }
    }

    /// <summary>A node for a C# script path: Godot requires the class to carry the file's name.</summary>
    static Node? CreateScriptNode(string path)
    {
        if (!path.EndsWith(".cs", StringComparison.Ordinal)) return null;
        var cls = System.IO.Path.GetFileNameWithoutExtension(path);
        var type = Assembly.GetExecutingAssembly().GetTypes()
            .FirstOrDefault(t => t.Name == cls && typeof(Node).IsAssignableFrom(t) && !t.IsAbstract);
        return type is null ? null : (Node?)Activator.CreateInstance(type);
    }
}
