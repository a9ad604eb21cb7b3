// UciEngine against the real engine: Debian's stockfish, which setup.sh links at BriviNoGame/Assets/Engines/stockfish.
using BriviNo.Core.Rules;
using BriviNo.Engine;
using Xunit;

namespace BriviNo.Tests;

public class EngineTests
{
    /// <summary>
    /// Walks up from the test's output folder to the folder holding BriviNo.sln, then points at the
    /// engine under the game's Assets; if no such folder exists, dir ends as null and the !
    /// dereference throws.
    /// </summary>
    static string EnginePath()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "BriviNo.sln"))) dir = dir.Parent;
        return Path.Combine(dir!.FullName, "BriviNoGame", "Assets", "Engines", "stockfish");
    }

    /// <summary>
    /// Sets the difficulty with one search thread and a 16 MB hash, then starts a new game before
    /// any search.
    /// </summary>
    static async Task<UciEngine> Start(EngineDifficulty d)
    {
        var e = await UciEngine.StartAsync(EnginePath());
        await e.ConfigureAsync(d, threads: 1, hashMb: 16);
        await e.NewGameAsync();
        return e;
    }

    /// <summary>
    /// Replays the UCI moves from the start position or from the FEN, then checks that the engine's
    /// answer is a legal UCI move there.
    /// </summary>
    static bool Legal(string fen, IEnumerable<string> moves, string uci)
    {
        var g = new ChessGame(fen == "startpos" ? null : fen);
        foreach (var m in moves) g.Play(m);
        return Notation.TryParseUci(g.Position, uci, out _);
    }

    [Fact]
    public async Task PresetSearchReturnsLegalMove()
    {
        var d = EngineDifficulty.Beginner;
        await using var e = await Start(d);
        Assert.Contains("Stockfish", e.Name);
        string[] moves = { "e2e4", "c7c5", "g1f3" };
        // Searches for Black after 1.e4 c5 2.Nf3, using the preset's move time.
        var r = await e.SearchAsync("startpos", moves, d.MoveTimeMs);
        Assert.True(Legal("startpos", moves, r.BestMove), r.BestMove);
    }

    [Fact]
    public async Task FindsMateInOne()
    {
        await using var e = await Start(EngineDifficulty.Maximum);
        // A back-rank mate: Rd8 mates because the black king on g8 is boxed in by its own f7, g7
        // and h7 pawns; the search is limited by depth 8 instead of a move time.
        var r = await e.SearchAsync("6k1/5ppp/8/8/8/8/5PPP/3R2K1 w - - 0 1", [], depth: 8);
        Assert.Equal("d1d8", r.BestMove);
        Assert.Equal(1, r.Score.Mate);
    }

    [Fact]
    public async Task CancelledSearchLeavesNoStaleBestMove()
    {
        await using var e = await Start(EngineDifficulty.Maximum);
        // The token cancels 200 ms into a 5000 ms search, so SearchAsync must end with
        // OperationCanceledException or a subclass of it.
        using var cts = new CancellationTokenSource(200);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => e.SearchAsync("startpos", [], 5000, ct: cts.Token));
        string[] moves = { "e2e4", "e7e5", "g1f3" };
        // This search is for a new position where e2e4 is no longer possible, and its answer must
        // be a legal move in that new position.
        var r = await e.SearchAsync("startpos", moves, 300);
        Assert.True(Legal("startpos", moves, r.BestMove), r.BestMove);
    }

    [Fact]
    public async Task EngineThatExitsMidSearchFailsTheSearch()
    {
        var path = Path.Combine(Path.GetTempPath(), $"exits-on-go-{Guid.NewGuid():N}.sh");
        // A fake engine script: it answers uci and isready, then exits as soon as it receives a go
        // command.
        File.WriteAllText(path, "#!/bin/sh\nwhile read l; do case $l in uci) echo uciok;; isready) echo readyok;; go*) exit;; esac; done\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await using var e = await UciEngine.StartAsync(path);
        // WaitAsync caps the wait at 10 s, so a search that hangs instead of failing ends the test
        // with a TimeoutException rather than stalling it.
        await Assert.ThrowsAsync<EndOfStreamException>(() => e.SearchAsync("startpos", [], 300).WaitAsync(TimeSpan.FromSeconds(10)));
        File.Delete(path);
    }
}
