// The game started as users start it here: stubs/Run's built program (`dotnet BriviNo.Run.dll -- ARGS`), with
// its text screen on standard input, user:// in a temp folder and the server on a closed loopback port.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace BriviNo.Tests;

// Game runs share the machine's cores: one at a time, so none of them starves on a small CI machine.
[Collection("game runs")]
public class RunTests
{
    static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "BriviNo.sln"))) dir = dir.Parent;
        return dir!.FullName;
    }

    /// <summary>Runs the game with ARGS, sends the commands, and returns everything it printed once it quits.</summary>
    internal static Task<string> RunGame(string commands, params string[] args) => RunGameIn(null, null, commands, args);

    /// <summary>The same with user:// in USER (kept for the caller to read; a fresh temp folder, deleted, when null)
    /// and the game server at SERVER (a closed loopback port when null). Named apart from RunGame, so that
    /// RunGame("", "--a", "--b") still means the commands and two arguments.</summary>
    internal static async Task<string> RunGameIn(string? user, string? server, string commands, params string[] args)
    {
        var root = RepoRoot();
#if DEBUG
        const string config = "Debug";
#else
        const string config = "Release";
#endif
        var dll = Path.Combine(root, "stubs", "Run", "bin", config, "net10.0", "BriviNo.Run.dll");
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var serverArg = "--server=" + (server ?? $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}");
        l.Stop();
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--", serverArg }.Concat(args)) psi.ArgumentList.Add(a);
        bool own = user is null;
        user ??= Directory.CreateTempSubdirectory("brivino-run-").FullName;
        psi.Environment["BRIVINO_USER_DIR"] = user;
        psi.Environment["LC_ALL"] = psi.Environment["LANG"] = "en_US.UTF-8";
        // The code's own website (update check, avatars) is sent to a closed port on this machine, never out.
        psi.Environment["HTTPS_PROXY"] = "http://127.0.0.1:9"; psi.Environment["NO_PROXY"] = "127.0.0.1";
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        await p.StandardInput.WriteAsync(commands);
        p.StandardInput.Close();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { p.Kill(true); }
        if (own) Directory.Delete(user, true);
        return await output + await errors;
    }

    [Fact]
    public async Task StartShowsSignInCardAndMusicPlayer()
    {
        var text = await RunGame("wait 2\nscreen\nquit\n");
        Assert.Contains("[Sign in]", text);
        Assert.Contains("(Email)", text);
        Assert.Contains("[Play / pause]", text);
    }

    [Fact]
    public async Task PassAndPlayAutotestPlaysE4()
    {
        var text = await RunGame("", "--screen=game", "--autotest");
        Assert.Contains("AUTOTEST click e2", text);
        Assert.Contains("moves=1", text);
        Assert.Contains("AUTOTEST fen rnbqkbnr/pppppppp/8/8/4P3/8/PPPP1PPP/RNBQKBNR b", text);
    }
}
