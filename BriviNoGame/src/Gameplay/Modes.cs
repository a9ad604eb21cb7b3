/*
 * Holds the story campaign as an ordered array of chapter records, from easy to hard. Each chapter
 * pairs a realm, a boss and story text with an engine strength and, optionally, a starting FEN,
 * variant, clock string and player colour. Any field a chapter leaves unset keeps the record
 * default: the standard start, standard chess, "10+5" and the player on White. The handicap
 * chapters reuse shared FEN constants that each take one piece or pawn off the board. Variant rule
 * text is written in English and passed through Lang.T for the menu. Duel replays a decisive
 * legend game's SAN moves on a fresh ChessGame to a point past its middle and returns that
 * position with the loser to move.
 */
using BriviNo.Core.Legends;
using BriviNo.Core.Rules;
using BriviNo.Engine;
using BriviNo.Game.Core;
using PieceColor = BriviNo.Core.Rules.PieceColor;

namespace BriviNo.Game.Gameplay;

/// <summary>Extra game modes built on the chess variants from the core.</summary>
public static class Modes
{
    /// <summary>
    /// This is the standard start with Black's d8 queen removed. All four castling rights stay
    /// because no king or rook has moved or gone.
    /// </summary>
    private const string NoQueen = "rnb1kbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";
    /// <summary>
    /// Black's a8 rook is removed, so the castling field drops Black's queenside right and reads
    /// KQk. Keeping q would claim castling with a rook that is not on the board.
    /// </summary>
    private const string NoRook = "1nbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQk - 0 1";
    /// <summary>
    /// Black's b8 knight is removed, and castling rights stay unchanged because both kings and all
    /// four rooks are home.
    /// </summary>
    private const string NoKnight = "r1bqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";
    /// <summary>
    /// Here the missing pawn is White's e2 pawn, not Black's, and all castling rights are kept.
    /// White still has the first move.
    /// </summary>
    private const string ExtraPawnBoss = "rnbqkbnr/pppppppp/8/8/8/8/PPPP1PPP/RNBQKBNR w KQkq - 0 1";

    // === Story campaign — each chapter is a gimmick realm with its own boss and rules ===
    // Ordered easy → hard: the early lords are kind, the Iron King is merciless.
    public static readonly Chapter[] Campaign =
    {
        // 1. Goldleaf — the boss starts without a queen.
        new(1, "goldleaf", "Sir Aurum", "The Gilded Gate",
            "The gatekeeper of the realms is proud but rusty. He even left his queen at home.",
            "The boss starts without a queen.", EngineDifficulty.Beginner, NoQueen),

        // 2. Walnut — the boss starts without a rook.
        new(2, "walnut", "The Alley Cat", "Midnight Alley",
            "In the rain-soaked alley, the Cat bets a rook you can't beat him.",
            "The boss starts without a rook.", EngineDifficulty.Beginner, NoRook),

        // 3. Emerald — the boss starts without a knight.
        new(3, "emerald", "Lady Verdant", "The Emerald Garden",
            "She tends her garden with patience — and a missing knight.",
            "The boss starts without a knight.", EngineDifficulty.Casual, NoKnight),

        // 4. Silverleaf — a plain fair game (breather before the mirrors).
        new(4, "silverleaf", "The Silver Twins", "Mirror Hall",
            "They mirror every move… until they don't.",
            "Fair game — no handicap.", EngineDifficulty.Casual),

        // 5. Roseleaf — the boss plays blitz.
        new(5, "roseleaf", "Countess Rosalind", "The Rose Court",
            "The Countess plays fast and expects you to keep up.",
            "Blitz: 3 minutes + 2 seconds.", EngineDifficulty.Casual, TimeControl: "3+2"),

        // 6. Sapphire — the player plays Black.
        new(6, "sapphire", "Admiral Cobalt", "The Sapphire Fleet",
            "The Admiral commands the black fleet. You sail second.",
            "You play Black.", EngineDifficulty.Casual, PlayerBlack: true),

        // 7. Neon — Chess960: the back rank is shuffled.
        new(7, "neon", "Professor Lumen", "The Neon Study",
            "The Professor tore up the opening books. Every back rank is shuffled.",
            "Chess960 — shuffled back rank.", EngineDifficulty.Club, Variant: ChessVariant.Chess960),

        // 8. Nebula — King of the Hill: reach the centre to win.
        new(8, "nebula", "The Star-Eater", "Nebula Drift",
            "Out here, whoever reaches the core first rules the void.",
            "King of the Hill — reach the centre to win.", EngineDifficulty.Club, Variant: ChessVariant.KingOfTheHill),

        // 9. Synth — three-check: give check 3 times and you win.
        new(9, "synth", "DJ Gridrunner", "Synthwave Grid",
            "Three hits and you're out — the Gridrunner's favourite beat.",
            "Three-check.", EngineDifficulty.Club, Variant: ChessVariant.ThreeCheck),

        // 10. Ocean — the position starts with White missing its e-pawn.
        new(10, "ocean", "The Leviathan", "Deep Ocean",
            "The Leviathan is patient. It starts a pawn down — and doesn't care.",
            "The boss is a pawn down, but stronger.", EngineDifficulty.Club, ExtraPawnBoss, PlayerBlack: true),

        // 11. Forge — bullet chess: 1+1.
        new(11, "forge", "Ignis the Smith", "Molten Forge",
            "Ignis hammers fast. Bullet chess at the anvil.",
            "Bullet: 1 minute + 1 second.", EngineDifficulty.Club, TimeControl: "1+1"),

        // 12. Aurora — the player plays Black (tougher engine).
        new(12, "aurora", "The Frost Queen", "Aurora Tundra",
            "Cold, precise, merciless. You play Black on her ice.",
            "You play Black.", EngineDifficulty.Expert, PlayerBlack: true),

        // 13. Matrix — rapid time control, stronger engine.
        new(13, "matrix", "Agent Zero", "Digital Rain",
            "The program runs at full speed.",
            "Rapid: 10 + 5, a stronger engine.", EngineDifficulty.Expert, TimeControl: "10+5"),

        // 14. Imperial — King of the Hill again, on a harder realm.
        new(14, "imperial", "Pharaoh Khaset", "The Imperial Tomb",
            "The Pharaoh's king wants the throne at the centre of the tomb.",
            "King of the Hill.", EngineDifficulty.Expert, Variant: ChessVariant.KingOfTheHill),

        // 15. Porcelain — three-check again, on a harder realm.
        new(15, "porcelain", "Madame Faïence", "Porcelain Baroque",
            "Delicate pieces, deadly checks.",
            "Three-check.", EngineDifficulty.Expert, Variant: ChessVariant.ThreeCheck),

        // 16. Renaissance — classical time control: 30 minutes a side.
        new(16, "renaissance", "Maestro Leonardo", "Renaissance Court",
            "The Maestro paints with the pieces. Classical time — think deeply.",
            "Classical: 30 minutes.", EngineDifficulty.Master, TimeControl: "30+0"),

        // 17. Fortress — the final boss: the strongest engine, 15+10 clock.
        new(17, "fortress", "The Iron King", "The Last Fortress",
            "The final wall. The Iron King has never lost.",
            "The strongest engine. Good luck.", EngineDifficulty.Master, TimeControl: "15+10"),
    };

    /// <summary>The rules of a variant, for the menu — matches what the engine enforces.</summary>
    public static string Rule(ChessVariant v) => Lang.T(RuleEn(v));

    /// <summary>
    /// Only the three listed variants have rule text. Standard and any other value fall through to
    /// the empty string, so the menu gets empty text for plain chess.
    /// </summary>
    private static string RuleEn(ChessVariant v) => v switch
    {
        ChessVariant.Chess960 => "Fischer random: the back-rank pieces start in one of 960 shuffled orders "
                               + "(bishops on opposite colours, the king between the rooks). Opening theory "
                               + "is useless — pure chess. Castling works as in Chess960: the king lands on "
                               + "g or c and the rook next to it, as in normal chess.",
        ChessVariant.KingOfTheHill => "Normal chess, plus: walk your king onto one of the four centre squares "
                               + "(d4, e4, d5, e5) and you win on the spot.",
        ChessVariant.ThreeCheck => "Normal chess, plus: give check three times and you win. Every check counts, "
                               + "so keep your king safe!",
        _ => "",
    };

    /// <summary>Builds the final duel of a legend game — the position, the loser's colour, the winner's name and the ply.</summary>
    public static (string Fen, PieceColor Winner, string Label, int Ply)? Duel(LegendGame g)
    {
        // Index i of this list is the (i+1)th half-move, and the replay below plays the moves in
        // that order on a fresh ChessGame.
        var sans = g.Sans();
        var result = g.Result.Trim();
        // Only a decisive result carries on. A draw, an unfinished "*" or any other text returns
        // null, and the Trim above lets a result with stray spaces still match.
        if (result is not ("1-0" or "0-1")) return null;
        var winner = result == "1-0" ? PieceColor.White : PieceColor.Black;

        // Replay to about 60% of the game; if the winner is to move, play one more move.
        int target = Math.Clamp((int)(sans.Count * 0.6), 6, Math.Max(6, sans.Count - 4));
        // For 40 plies, 40 * 0.6 = 24 and the upper bound is max(6, 36) = 36, so 24 plies are
        // replayed. For 9 plies, the 5 is raised to the floor of 6. Math.Max keeps the upper bound
        // at least 6, so Clamp never gets a minimum above its maximum.
        var board = new ChessGame();
        for (int i = 0; i < target; i++)
            board.Play(Notation.ParseSan(board.Position, sans[i]));
        // If the winner would move next, one extra ply is played so the returned position gives
        // the move to the loser. The target + 1 < sans.Count guard leaves at least one more move
        // in the game after that ply. For example, with 40 plies and White winning, White is to
        // move after 24 plies, so ply 25 is played and Ply becomes 25.
        if (board.Position.SideToMove == winner && target + 1 < sans.Count)
        {
            // sans[target] is the next unplayed ply, because the loop stopped after index target -
            // 1.
            board.Play(Notation.ParseSan(board.Position, sans[target])); // play the winner's move
            target++;
        }

        // The label is the winner's name, taken from the game's White or Black field to match the
        // decisive result.
        var who = winner == PieceColor.White ? g.White : g.Black;
        // The second element is named Winner but holds the loser's colour through Opponent. Ply
        // counts the half-moves actually played, including the extra one.
        return (board.Position.ToFen(), winner.Opponent(), who, target);
    }

    /// <summary>One chapter of the story campaign.</summary>
    public sealed record Chapter(
        int Number,
        string Realm,
        string Boss,
        string Title,
        string Story,
        string Twist,
        EngineDifficulty Strength,
        string? Fen = null,
        ChessVariant Variant = ChessVariant.Standard,
        string TimeControl = "10+5",
        bool PlayerBlack = false);
}
