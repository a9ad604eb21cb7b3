/*
 * Builds the spoken review summary from a finished ReviewResult and turns move notation into
 * words, then hands text to the engine's text-to-speech. Summary picks the reviewed side's moves,
 * chooses one turning point and one best moment, and reads each one through Speak. Say and Stop
 * share the engine's single speech queue, so each new utterance cancels the one before it.
 */
using BriviNo.Core.Rules;
using BriviNo.Game.Gameplay;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriviNo.Game.Core;

/// <summary>
/// Talks back. It reads the finished review and says what mattered: where the
/// game turned and where the player was brilliant. It can also read text aloud.
///
/// Everything here goes through the player's own language.
/// </summary>
public static class Coach
{
    /// <summary>
    /// Two or three sentences about one player's game. <paramref name="you"/> decides
    /// whose game: null reviews White's game under White's name.
    /// </summary>
    public static string Summary(ReviewResult r, PieceColor? you, string whiteName, string blackName)
    {
        // With no player given, the review is of White, and the name on the next line follows that
        // side.
        var side = you ?? PieceColor.White;
        var who = you is null ? (side == PieceColor.White ? whiteName : blackName) : Lang.T("you");
        // Only the reviewed side's moves feed the turning point, the best moment and the blunder
        // count below.
        var mine = r.Moves.Where(m => m.Side == side).ToList();
        var accuracy = side == PieceColor.White ? r.WhiteAccuracy : r.BlackAccuracy;

        var lines = new List<string>
        {
            you is null
                ? Lang.F("{0} played with {1} percent accuracy.", who, (int)Math.Round(accuracy))
                : Lang.F("You played with {0} percent accuracy.", (int)Math.Round(accuracy))
        };

        // The turning point — usually the single most informative sentence in the review.
        var turn = mine.Where(m => m.Class is MoveClass.Mistake or MoveClass.Blunder)
                       .OrderByDescending(m => m.WinLoss).FirstOrDefault();
        // Among mistakes and blunders, the one with the largest WinLoss is chosen. (Ply + 1) / 2
        // turns the ply into a move number, so plies 3 and 4 both read as move 2.
        if (turn is not null)
        {
            lines.Add(Lang.F("The turning point was move {0}, {1}.", (turn.Ply + 1) / 2, Speak(turn.San))
                + (turn.BestSan is { } best ? " " + Lang.F("{0} was stronger.", Speak(best)) : ""));
        }

        // The brightest move in the game, if there was one.
        var brightest = mine.Where(m => m.Class == MoveClass.Best)
                        .OrderByDescending(m => m.EvalBefore * (side == PieceColor.White ? -1 : 1)
                                             + m.EvalAfter * (side == PieceColor.White ? 1 : -1)).FirstOrDefault();
        // Best moves are ranked by evaluation gain from the reviewed side's view: for White,
        // before 0.5 and after 2.0 scores 1.5, and for Black the signs flip.
        if (brightest is not null)
            lines.Add(you is null
                ? Lang.F("{0}'s best moment was move {1}, {2}.", who, (brightest.Ply + 1) / 2, Speak(brightest.San))
                : Lang.F("Your best moment was move {0}, {1}.", (brightest.Ply + 1) / 2, Speak(brightest.San)));

        var blunders = mine.Count(m => m.Class == MoveClass.Blunder);
        // The advice gets firmer with the count: zero gets praise, one gets a tip about captures,
        // and two or more quotes the number.
        lines.Add(blunders switch
        {
            0 => Lang.T("No blunders at all — well played."),
            1 => Lang.T("Only one blunder. Check every capture your opponent can make before you move."),
            _ => Lang.F("{0} blunders. Slow down on the critical moves.", blunders)
        });

        return string.Join(" ", lines);
    }

    /// <summary>"Nf3" becomes "knight f3" — move notation read as a chess player, not a GPS.</summary>
    public static string Speak(string san)
    {
        // Check and mate marks are stripped first so they stay out of the piece and capture
        // wording. They return as words at the end, read from the untouched san.
        var s = san.Replace("+", "").Replace("#", "");
        var piece = s.Length > 0 ? s[0] switch
        {
            'N' => Lang.T("knight"), 'B' => Lang.T("bishop"), 'R' => Lang.T("rook"),
            'Q' => Lang.T("queen"), 'K' => Lang.T("king"), _ => ""
        } : "";
        // Long castling is tested first because "O-O" is also a prefix of "O-O-O".
        if (s.StartsWith("O-O-O")) return Lang.T("long castling");
        if (s.StartsWith("O-O")) return Lang.T("castling");

        // For example, "exd8=Q#" has no piece letter, so rest stays "exd8=Q", becomes "e takes d8
        // promotes to queen", and ends with ", checkmate".
        var rest = piece.Length > 0 ? s[1..] : s;
        foreach (var (code, word) in new[] { ('Q', "queen"), ('R', "rook"), ('B', "bishop"), ('N', "knight") })
            rest = rest.Replace("=" + code, " " + Lang.T("promotes to") + " " + Lang.T(word));
        rest = rest.Replace("x", " " + Lang.T("takes") + " ");

        var speak = (piece + " " + rest).Trim();
        if (san.Contains('#')) speak += ", " + Lang.T("checkmate");
        else if (san.Contains('+')) speak += ", " + Lang.T("check");
        return speak;
    }

    // -------------------- speaking --------------------

    /// <summary>At least one text-to-speech voice is installed.</summary>
    public static bool CanSpeak => DisplayServer.TtsGetVoices().Count > 0;

    /// <summary>
    /// Reads <paramref name="text"/> aloud with the engine's own text-to-speech, in the
    /// player's language or English when no such voice exists.
    ///
    /// One utterance at a time: arrowing through a review should interrupt, not pile up.
    /// </summary>
    public static void Say(string text)
    {
        try
        {
            var voices = DisplayServer.TtsGetVoicesForLanguage(Lang.Current);
            if (voices.Length == 0)
                voices = DisplayServer.TtsGetVoicesForLanguage("en");      // no local voice → English is better than silence
            if (voices.Length == 0) return;
            DisplayServer.TtsStop();
            // SoundVolume is scaled by 100 for the engine's volume, so 0.8 becomes 80, and the
            // first voice in the list is used.
            DisplayServer.TtsSpeak(text, voices[0],
                (int)(App.I.Settings.SoundVolume * 100), 1.0f, 1.0f);
        }
        catch (Exception e) { GD.PushWarning("Coach voice: " + e.Message); }
    }

    /// <summary>
    /// Cancels speech and swallows any engine error, so stopping never throws.
    /// </summary>
    public static void Stop()
    {
        try { DisplayServer.TtsStop(); } catch { }
    }
}
