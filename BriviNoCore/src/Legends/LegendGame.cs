/*
 * Describes a historical game with its metadata, move text and sparse per-ply cues, and converts a
 * 1-based ply index into the move-and-side key used by Moments.
 */
using BriviNo.Core.Rules;

namespace BriviNo.Core.Legends;

/// <summary>
/// A historical game of the Legends theater. Moments are sparse cues at chosen
/// moves, not commentary on every move; they are keyed by move number and side
/// ("1w", "1b", "2w", …). A game may also carry an Ending text.
/// </summary>
public sealed record LegendGame(
    string Id,
    string Title,
    string White,
    string Black,
    int Year,
    string Event,
    string Era,
    string Result,
    string Story,
    string Moves,
    IReadOnlyDictionary<string, string> Moments,
    string Ending = null)
{
    /// <summary>The cue for a 1-based ply, or null when that ply has no text.</summary>
    public string MomentAt(int ply)
    {
        // Zero and negative plies have no cue.
        if (ply < 1)
            return null;
        // Ply 3 gives (3+1)/2=2 and is odd, so "2w"; ply 4 gives 5/2=2, so "2b".
        var key = $"{(ply + 1) / 2}{(ply % 2 == 1 ? 'w' : 'b')}";
        // Plies without an entry return null rather than throwing.
        return Moments.TryGetValue(key, out var text) ? text : null;
    }

    /// <summary>Moves, numbers stripped.</summary>
    public List<string> Sans() => Pgn.SanTokens(Moves);
}
