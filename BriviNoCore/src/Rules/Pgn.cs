/*
 * Turns PGN movetext into a SAN token list by removing brace and semicolon comments, then
 * variations, then move numbers, NAGs and result tokens. Replay feeds those tokens through
 * ParseSan into a new ChessGame, which throws on the first illegal move.
 */
namespace BriviNo.Core.Rules;
using System.Text.RegularExpressions;

/// <summary>Minimal PGN movetext reader: extracts the SAN token list, skipping comments and variations.</summary>
public static partial class Pgn {
    public static List<string> SanTokens(string movetext) {
        string text = Comments().Replace(movetext, " ");
        // Each pass removes only innermost parentheses, so nested variations need repeated passes
        // until none remain.
        for (; Variations().IsMatch(text);) text = Variations().Replace(text, " ");
        var tokens = new List<string>();
        foreach (var raw in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) {
            // Strips a leading "12." or "12..." so that tokens written as "12.e4" still give "e4".
            var t = MoveNumber().Replace(raw, "");
            if (t.Length == 0 || t.StartsWith('$') || t is "1-0" or "0-1" or "1/2-1/2" or "*") continue;
            tokens.Add(t.TrimEnd('!', '?'));
        }
        return tokens;
    }

    public static ChessGame Replay(string movetext, string? fen = null) {
        var game = new ChessGame(fen);
        foreach (var san in SanTokens(movetext)) game.Play(Notation.ParseSan(game.Position, san));
        return game;
    }

    [GeneratedRegex(@"\{[^}]*\}|;[^\n]*")] private static partial Regex Comments();
    [GeneratedRegex(@"\([^()]*\)")] private static partial Regex Variations();
    [GeneratedRegex(@"^\d+\.(\.\.)?")] private static partial Regex MoveNumber();
}
