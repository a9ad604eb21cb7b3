/*
 * Drives a UCI chess engine child process over redirected standard input and output. Every stdout
 * line is pushed into one unbounded channel, and StartAsync, IsReadyAsync and SearchAsync each
 * read that channel until they see the reply they wait for, so their calls must not overlap.
 * StartAsync performs the uci handshake, ConfigureAsync and NewGameAsync send options or a new
 * game and then sync with isready, and SearchAsync sends the position and go, raises Info on
 * progress and returns at bestmove.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace BriviNo.Engine;

/// <summary>
/// Minimal async UCI client over a child process.
/// Assumptions: engine binary is at the provided path (for example Assets/Engines/stockfish or stockfish.exe).
/// One engine instance serves one game at a time; create a new instance per concurrent search.
/// </summary>
public sealed class UciEngine : IAsyncDisposable
{
    private readonly Process _proc;
    /// <summary>
    /// Lines not consumed by the read that awaits them stay queued and are seen by the next read.
    /// </summary>
    private readonly Channel<string> _lines = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Lets only one SearchAsync run at a time; the other commands do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Last value sent for UCI_Chess960, so the option is only sent when positions switch between
    /// standard and Chess960.
    /// </summary>
    private bool _chess960;
    public string Name { get; private set; } = "engine";
    public event Action<EngineInfo>? Info;

    private UciEngine(Process p) => _proc = p;

    public static async Task<UciEngine> StartAsync(string executablePath, CancellationToken ct = default)
    {
        if (!File.Exists(executablePath))
            throw new FileNotFoundException("UCI engine not found. Place stockfish next to the game (see Assets/Engines/README.md).", executablePath);
        var psi = new ProcessStartInfo(executablePath)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? ""
        };
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var e = new UciEngine(p);
        // Null Data arrives when the stream closes and is not queued: it completes the channel with
        // an error, so a read still waiting for a reply throws instead of waiting forever.
        p.OutputDataReceived += (_, a) =>
        {
            if (a.Data is not null) e._lines.Writer.TryWrite(a.Data);
            else e._lines.Writer.TryComplete(new EndOfStreamException("The UCI engine closed its output."));
        };
        p.Start();
        // Stderr is read asynchronously with no handler, so its pipe is drained rather than left
        // to fill.
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        await e.SendAsync("uci");
        await foreach (var line in e._lines.Reader.ReadAllAsync(ct))
        {
            // The prefix is eight characters, so the rest of the line is the engine's name.
            if (line.StartsWith("id name ", StringComparison.Ordinal)) e.Name = line[8..];
            if (line == "uciok") break;
        }
        await e.IsReadyAsync(ct);
        return e;
    }

    public Task SendAsync(string cmd) => _proc.StandardInput.WriteLineAsync(cmd);

    public async Task IsReadyAsync(CancellationToken ct = default)
    {
        await SendAsync("isready");
        await foreach (var line in _lines.Reader.ReadAllAsync(ct)) if (line == "readyok") return;
    }

    public async Task SetOptionAsync(string name, string value) =>
        await SendAsync($"setoption name {name} value {value}");

    public async Task ConfigureAsync(EngineDifficulty d, int threads = 2, int hashMb = 128, CancellationToken ct = default)
    {
        await SetOptionAsync("Threads", threads.ToString(CultureInfo.InvariantCulture));
        await SetOptionAsync("Hash", hashMb.ToString(CultureInfo.InvariantCulture));
        if (d.Elo is { } elo)
        {
            await SetOptionAsync("UCI_LimitStrength", "true");
            await SetOptionAsync("UCI_Elo", elo.ToString(CultureInfo.InvariantCulture));
        }
        else await SetOptionAsync("UCI_LimitStrength", "false");
        // Returns only after the engine answers isready, by which point the options above have
        // been applied.
        await IsReadyAsync(ct);
    }

    public async Task NewGameAsync(CancellationToken ct = default)
    {
        await SendAsync("ucinewgame");
        await IsReadyAsync(ct);
    }

    /// <summary>startFen = "startpos" or a full FEN. moves = UCI move strings.</summary>
    public async Task<EngineResult> SearchAsync(string startFen, IEnumerable<string> uciMoves,
        int? moveTimeMs = 1000, int? depth = null, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var moves = string.Join(' ', uciMoves);
            var fields = startFen.Split(' ');
            // Chess960: only when using X-FEN rights; standard FEN uses KQkq.
            bool c960 = fields.Length > 2 && fields[2].Any(ch => (ch >= 'a' && ch <= 'h') || (ch >= 'A' && ch <= 'H'));
            if (c960 != _chess960) { _chess960 = c960; await SetOptionAsync("UCI_Chess960", c960 ? "true" : "false"); }
            await SendAsync(startFen == "startpos"
                ? $"position startpos{(moves.Length > 0 ? " moves " + moves : "")}"
                : $"position fen {startFen}{(moves.Length > 0 ? " moves " + moves : "")}");
            // A depth limit takes precedence over move time; with neither given, the search runs
            // for 1000 ms.
            await SendAsync(depth is { } dp ? $"go depth {dp}" : $"go movetime {moveTimeMs ?? 1000}");

            var score = new EngineScore(null, null); int lastDepth = 0; IReadOnlyList<string> pv = Array.Empty<string>();
            // When ct fires, the engine is told to stop; disposing the registration at method end
            // detaches this.
            using var reg = ct.Register(() => SendAsync("stop"));
            // Not cancelled by ct: a stopped search's bestmove is read here, never by the next search.
            await foreach (var line in _lines.Reader.ReadAllAsync())
            {
                // Info lines without a pv, such as currmove reports, are skipped; each parsed one
                // overwrites the previous, so the result carries the latest report.
                if (line.StartsWith("info ", StringComparison.Ordinal) && line.Contains(" pv ", StringComparison.Ordinal))
                {
                    var info = ParseInfo(line);
                    if (info is not null) { score = info.Score; lastDepth = info.Depth; pv = info.Pv; Info?.Invoke(info); }
                }
                else if (line.StartsWith("bestmove ", StringComparison.Ordinal))
                {
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // For "bestmove e2e4 ponder e7e5", parts[1] is e2e4 and ponder is e7e5; a bare
                    // bestmove gives a null ponder.
                    string? ponder = parts.Length >= 4 && parts[2] == "ponder" ? parts[3] : null;
                    ct.ThrowIfCancellationRequested();
                    return new EngineResult(parts[1], ponder, score, lastDepth, pv);
                }
            }
            // Not reached: the channel is only completed with an error, which the read loop throws.
            throw new OperationCanceledException(ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Example: "info depth 12 score cp 35 nodes 900 pv e2e4 e7e5" yields depth 12, 35 cp, 900
    /// nodes and pv [e2e4, e7e5]; unrecognised tokens are skipped one at a time.
    /// </summary>
    public static EngineInfo? ParseInfo(string line)
    {
        var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int depth = 0; int? cp = null, mate = null; long nodes = 0;
        var pv = new List<string>();
        for (int i = 1; i < t.Length; i++)
        {
            switch (t[i])
            {
                case "depth" when i + 1 < t.Length: int.TryParse(t[++i], out depth); break;
                case "nodes" when i + 1 < t.Length: long.TryParse(t[++i], out nodes); break;
                case "score" when i + 2 < t.Length:
                    if (t[i + 1] == "cp" && int.TryParse(t[i + 2], out var c)) cp = c;
                    else if (t[i + 1] == "mate" && int.TryParse(t[i + 2], out var m)) mate = m;
                    // Skips the score kind and its value; a trailing bound token such as
                    // lowerbound falls through as unrecognised.
                    i += 2; break;
                case "pv":
                    // Every remaining token is taken as a move and the loop ends.
                    pv.AddRange(t[(i + 1)..]); i = t.Length;
                    break;
            }
        }
        // A missing or zero depth yields null, which SearchAsync ignores.
        return depth == 0 ? null : new EngineInfo(depth, new EngineScore(cp, mate), pv, nodes);
    }

    public async ValueTask DisposeAsync()
    {
        // Asks the engine to quit, waits up to one second, then kills the whole process tree; any
        // error is swallowed so that the process and gate are still disposed.
        try { if (!_proc.HasExited) { await SendAsync("quit"); if (!_proc.WaitForExit(1000)) _proc.Kill(true); } }
        catch { }
        _proc.Dispose(); _gate.Dispose();
    }
}
