/*
 * Plain data carried out of a UCI search: the chosen move, a score holding either centipawns or a
 * mate distance, per-depth progress reports, and named strength presets pairing an Elo cap with a
 * move time.
 */
using System.Collections.Generic;

namespace BriviNo.Engine;

public sealed record EngineResult(
    string BestMove,
    string? Ponder,
    EngineScore Score,
    int Depth,
    IReadOnlyList<string> PrincipalVariation);

public readonly record struct EngineScore(int? Centipawns, int? Mate)
{
    /// <summary>
    /// Any mate maps to plus or minus 100 pawns so it outranks centipawn scores; otherwise 150 cp
    /// gives 1.5 and no score at all gives 0.
    /// </summary>
    public double Pawns => Mate is { } m ? (m > 0 ? 100 : -100) : Centipawns.GetValueOrDefault() / 100.0;
    /// <summary>
    /// Mate 3 prints as M3 and mate -2 as M-2, while 150 cp prints +1.5.
    /// </summary>
    public override string ToString() => Mate is { } m ? $"M{m}" : $"{Pawns:+0.0;-0.0;0.0}";
}

public sealed record EngineInfo(int Depth, EngineScore Score, IReadOnlyList<string> Pv, long Nodes);

public sealed record EngineDifficulty(string Name, int? Elo, int MoveTimeMs)
{
    public static readonly EngineDifficulty Beginner = new("Beginner", 1350, 300);
    public static readonly EngineDifficulty Casual = new("Casual", 1500, 400);
    public static readonly EngineDifficulty Club = new("Club", 1800, 600);
    public static readonly EngineDifficulty Expert = new("Expert", 2100, 900);
    public static readonly EngineDifficulty Master = new("Master", 2500, 1200);
    /// <summary>
    /// A null Elo makes ConfigureAsync turn strength limiting off.
    /// </summary>
    public static readonly EngineDifficulty Maximum = new("Maximum", null, 2000);
    public static readonly EngineDifficulty[] All = { Beginner, Casual, Club, Expert, Master, Maximum };
}
