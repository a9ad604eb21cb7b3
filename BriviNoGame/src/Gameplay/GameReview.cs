/*
 * Replays a game's UCI moves to collect every position, asks a UCI engine for a score and best
 * move in each, then grades each played move by how much win chance the mover lost between
 * consecutive positions. Scores are kept from White's point of view, so the loss is flipped for
 * Black. The engine lives for the whole call and is disposed on return; ReviewResult then carries
 * the graded moves and a per-side accuracy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BriviNo.Game.Gameplay;
using Core = BriviNo.Core; // not BriviNo.Game.Core

public sealed record ReviewedMove(int Ply, Core.Rules.PieceColor Side, string San,
    double EvalBefore, double EvalAfter, string BestSan, double WinLoss, MoveClass Class)
{
    /// <summary>
    /// Any class not listed, Good included, reads "Good".
    /// </summary>
    public string Verdict => Class switch
    {
        MoveClass.Blunder => "Blunder",
        MoveClass.Mistake => "Mistake",
        MoveClass.Inaccuracy => "Inaccuracy",
        MoveClass.Best => "Best move",
        _ => "Good",
    };
}

public sealed record ReviewResult(IReadOnlyList<ReviewedMove> Moves, double WhiteAccuracy, double BlackAccuracy)
{
    /// <summary>Number of moves by one side with the given classification, e.g. Count(White, MoveClass.Blunder).</summary>
    public int Count(Core.Rules.PieceColor side, MoveClass c) => Moves.Count(m => m.Side == side && m.Class == c);
}

/// <summary>Game review: score every position of the game through the UCI engine at a fixed time per
/// position, then classify each played move by its win% loss against the engine's best.</summary>
public static class GameReview
{
    /// <summary>Win chances from a centipawn eval, 0–100: 50 + 50·(2/(1+e^(−0.00368208·cp)) − 1).</summary>
    public static double WinChance(double cp) => 50.0 + 50.0 * (2.0 / (1.0 + Math.Exp(-0.00368208 * cp)) - 1.0);

    // Mate score, side-to-move POV in centipawns (magnitude keeps all mates strongest, ordered by distance).
    private static double Cp(Engine.EngineScore s)
        => s.Mate is { } m ? Math.Sign(m) * (10_000 - Math.Abs(m) * 10) : s.Centipawns ?? 0.0;

    /// <summary>
    /// Progress is reported once per position, so a game of N moves yields N+1 calls ending at
    /// exactly 1.
    /// </summary>
    public static async Task<ReviewResult> AnalyzeAsync(string enginePath, string startFen,
        IReadOnlyList<string> uciMoves, Action<double>? progress = null,
        int msPerPosition = 140, CancellationToken ct = default)
    {
        await using var engine = await Engine.UciEngine.StartAsync(enginePath, ct);
        await engine.ConfigureAsync(Engine.EngineDifficulty.Maximum,
            threads: Math.Max(1, Environment.ProcessorCount / 2), hashMb: 128, ct: ct);
        await engine.NewGameAsync(ct);

        // Replay to build the positions before and after each played move.
        var game = new Core.Rules.ChessGame(startFen);
        // Holds N+1 entries: position i is the one before move i and position i+1 the one after
        // it.
        var positions = new List<Core.Rules.Position> { game.Position };
        var annotated = new List<string>();
        foreach (var uci in uciMoves)
        {
            var pm = game.Play(uci);
            positions.Add(game.Position);
            annotated.Add(pm.San);
        }

        // The standard start is sent under the UCI keyword "startpos"; any other FEN is passed as
        // given.
        var startForSearch = startFen == BriviNo.Core.Rules.Position.StartFen ? "startpos" : startFen;
        var cp = new double[positions.Count];     // best-line eval per position
        var best = new string?[positions.Count];  // engine best move, SAN
        for (var i = 0; i < positions.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var pos = positions[i];
            if (!Core.Rules.MoveGenerator.HasLegalMove(pos))
            {   // terminal — no search; mate = losing.
                // Side to move is mated, so White to move scores -10000 and Black +10000;
                // stalemate scores 0 and best[i] stays null.
                cp[i] = pos.InCheck() ? (pos.SideToMove == Core.Rules.PieceColor.White ? -10_000 : 10_000) : 0;
            }
            else
            {
                // The engine rebuilds position i from the start plus the first i moves rather than
                // from pos itself.
                var r = await engine.SearchAsync(startForSearch, uciMoves.Take(i), moveTimeMs: msPerPosition, ct: ct);
                // Engine scores are for the side to move, so Black's are negated: Black to move at
                // +50 becomes -50 for White.
                cp[i] = Cp(r.Score) * (pos.SideToMove == Core.Rules.PieceColor.White ? 1 : -1);
                // If the engine's move does not parse here, best stays null and no played move can
                // then count as Best.
                best[i] = Core.Rules.Notation.TryParseUci(pos, r.BestMove, out var bm)
                    ? Core.Rules.Notation.ToSan(pos, bm) : null;
            }
            progress?.Invoke((i + 1) / (double)positions.Count);
        }

        var moves = new List<ReviewedMove>();
        for (var i = 0; i < annotated.Count; i++)
        {
            var side = positions[i].SideToMove;
            var before = WinChance(cp[i]);
            var after = WinChance(cp[i + 1]);
            // Example: White at 0 cp (50%) dropping to -200 cp (about 32.4%) loses about 17.6, an
            // Inaccuracy; gains clamp to 0.
            var loss = Math.Max(0, side == Core.Rules.PieceColor.White ? before - after : after - before);
            // Matching the engine's best move wins over every loss threshold, even a large loss.
            var cls = annotated[i] == best[i] ? MoveClass.Best
                : loss >= 30 ? MoveClass.Blunder
                : loss >= 20 ? MoveClass.Mistake
                : loss >= 10 ? MoveClass.Inaccuracy
                : MoveClass.Good;
            // Plies count from 1, and evals are converted from centipawns to pawns.
            moves.Add(new ReviewedMove(i + 1, side, annotated[i],
                cp[i] / 100.0, cp[i + 1] / 100.0, best[i], loss, cls));
        }

        double Acc(Core.Rules.PieceColor c)
        {
            var mine = moves.Where(m => m.Side == c).ToList();
            // A side with no moves scores 100; a loss of 0 maps to about 100, and large losses
            // clamp at 0.
            return mine.Count == 0 ? 100.0
                : mine.Average(m => Math.Clamp(103.1668 * Math.Exp(-0.04354 * m.WinLoss) - 3.1669, 0, 100));
        }
        return new ReviewResult(moves, Acc(Core.Rules.PieceColor.White), Acc(Core.Rules.PieceColor.Black));
    }
}

/// <summary>Think time and eval for one played ply.</summary>
public sealed record MoveStat(int Ply, Core.Rules.PieceColor Side, string San, double ThinkSeconds, double? EvalPawns);
