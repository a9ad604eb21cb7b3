// The learning and four-player jobs that need no server: the Hall of Legends, Chess University (a
// course level, the daily puzzle), Puzzle Rush, and local Four Realms. Each test starts stubs/Run as a user
// would (RunTests.RunGame), with the game's own --screen= argument, types on its text screen and reads what the
// game printed and wrote to user://settings.json.
using System.Text.Json.Nodes;
using BriviNo.Core.Learning;
using BriviNo.Core.Rules;
using Xunit;

namespace BriviNo.Tests;

[Collection("game runs")]
public class JobsLearnFourTests
{
    static async Task<(string Text, JsonNode? Saved)> Run(string commands, params string[] args)
    {
        var user = Directory.CreateTempSubdirectory("brivino-learn-").FullName;
        try
        {
            var text = await RunTests.RunGameIn(user, null, commands, args);
            var file = Path.Combine(user, "settings.json");
            return (text, File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null);
        }
        finally { Directory.Delete(user, true); }
    }

    [Fact]
    public async Task HallOfLegendsListsReplaysWithItsControlsAndPlaysFromHere()
    {
        // Légal's Trap (first in the list, free): the next collection while the first move is on its way, then
        // jump to the end, step back, play the last move to the end panel; back to the start and play from there.
        var (text, saved) = await Run(
            "wait 1.5\nscreen\nclick Watch the replay\nwait 2.1\nclick Collection ›\nwait 4\nscreen\n"
            + "click ►|\nclick ◀\nclick Play\nwait 4\nscreen\n"
            + "click |◄\nclick Play from here\nwait 1.5\nsquare d2\nsquare d4\nwait 6\nscreen\nquit\n",
            "--screen=legends");
        Assert.Contains("[1851   The Immortal Game]", text);
        var afterCollection = text[text.IndexOf("> clicked [Collection ›]", StringComparison.Ordinal)..];
        Assert.DoesNotContain("Move 1 of 7  ·  White played e4", afterCollection[..afterCollection.IndexOf("--- end ---")]);
        Assert.Contains("Move 7 of 7  ·  White played Nd5#", text);
        Assert.Contains("1-0  ·  Kermur de Légal wins by checkmate", text);
        Assert.Contains("[↺ Watch again]", text);
        Assert.Contains("You vs Stockfish · Club", text);
        Assert.Contains("· 2 plies", text);   // d4 and the computer's answer
        Assert.Contains("legall", saved!["LegendsWatched"]!.AsArray().Select(x => (string)x!));
    }

    [Fact]
    public async Task ChessUniversityLevelEarnsItsStarsAndTheDailyPuzzleIsSolved()
    {
        // Today's puzzle, solved as the lesson checks it: a forcing move, the solver's defence, and so on.
        var puzzle = Puzzles.Daily(DateOnly.FromDateTime(DateTime.Now));
        var pos = Position.FromFen(puzzle.Fen);
        var daily = "";
        for (int left = puzzle.MateIn; left > 0; left--)
        {
            var m = MateSolver.FirstForcingMove(pos, left)!.Value;
            daily += $"square {Square.Name(m.From)}\nsquare {Square.Name(m.To)}\nwait 3\n";
            pos = pos.Play(m);
            if (left > 1) pos = pos.Play(MateSolver.BestDefence(pos, left - 1)!.Value);
        }
        // First Steps, level 1 "The Rook Rolls": stars on a6, f6 and f2.
        var (text, saved) = await Run(
            "wait 1.5\nclick Start\nclick Play\nwait 1.5\nsquare a1\nsquare a6\nwait 1.5\nsquare a6\nsquare f6\nwait 1.5\n"
            + "square f6\nsquare f2\nwait 2.5\nscreen\nclick Done\nwait 1\nclick Solve today's puzzle\nwait 1.5\n"
            + daily + "screen\nquit\n",
            "--screen=university");
        Assert.Contains("★ 3 / 3 stars   ·   moves 3", text);
        Assert.Contains("Perfect — three stars!", text);
        Assert.Contains("Daily puzzle solved!", text);
        Assert.Equal(3, (int)saved!["LevelStars"]!["rook-1"]!);
        Assert.NotNull(saved["LevelStars"]!["daily:" + puzzle.Id]);
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)saved["DailySolved"]!);
    }

    [Fact]
    public async Task PuzzleRushEndsOnTheThirdStrikeWithItsNotice()
    {
        // The rush deals its mate-in-one puzzles at random and the text screen shows no pieces, so the test
        // plays moves that are legal but not mate in every mate-in-one puzzle of the game: three wrong moves
        // end the run whichever puzzle comes up.
        var mateInOne = Puzzles.All.Where(p => p.MateIn == 1).Select(p => Position.FromFen(p.Fen)).ToList();
        var wrong = mateInOne.Select(p => MoveGenerator.Legal(p)
            .Where(m => !MateSolver.IsMate(p.Play(m))).Select(m => (m.From, m.To)).ToHashSet()).ToList();
        var mates = mateInOne.SelectMany(p => MoveGenerator.Legal(p)
            .Where(m => MateSolver.IsMate(p.Play(m))).Select(m => (m.From, m.To))).ToHashSet();
        var need = wrong.Select(_ => 3).ToArray();
        var clicks = "";
        while (need.Any(n => n > 0))
        {
            var pick = wrong.SelectMany(w => w).Where(x => !mates.Contains(x)).Distinct()
                .MaxBy(x => Enumerable.Range(0, wrong.Count).Count(i => need[i] > 0 && wrong[i].Contains(x)));
            for (int i = 0; i < wrong.Count; i++) if (wrong[i].Contains(pick)) need[i]--;
            clicks += $"square {Square.Name(pick.From)}\nsquare {Square.Name(pick.To)}\nwait 0.1\n";
        }
        var (text, _) = await Run("wait 1.5\nscreen\n" + clicks + "wait 0.5\nscreen\nquit\n", "--screen=rush");
        Assert.Contains("⚡ PUZZLE RUSH", text);
        Assert.Contains("— mate in 1", text);
        Assert.Contains("You solved 0 puzzles.", text);   // the end notice, over the main menu
        Assert.Contains("[♛  Four Realms", text);
    }

    [Fact]
    public async Task FourRealmsSetupThenFreeForAllAndTeamsWithBotsByClicksAndPlayAgain()
    {
        var ffa = Run("wait 1.5\nscreen\nclick Start the game\nwait 1.5\nsquare g2\nsquare g4\nwait 6\nscreen\nquit\n",
            "--screen=foursetup");
        var teams = Run("wait 1.5\nclick 2 v 2 Teams\nclick Start the game\nwait 1.5\nsquare h2\nsquare h3\nwait 6\n"
            + "click Resign\nwait 0.3\nclick Resign\nwait 1.5\nscreen\nclick Play again\nwait 1\nscreen\nquit\n",
            "--screen=foursetup");
        var two = Run("wait 1.5\nclick 2 at this PC\nclick Start the game\nwait 1.5\nsquare g2\nsquare g4\nwait 0.2\n"
            + "click Resign\nwait 0.1\nclick Resign\nwait 3\nscreen\nquit\n", "--screen=foursetup");
        var (f, _) = await ffa;
        Assert.Contains("[You vs 3 computers] (on)", f);
        // The setup opens alone: no game has started behind it.
        Assert.DoesNotContain("FOUR REALMS", JobsPlayTests.Screens(f)[0]);
        Assert.Contains("FOUR REALMS · FREE-FOR-ALL", f);
        Assert.Contains("[R] ♟ g2–g4", f);
        Assert.Contains("[G] ", f);           // the three computers answered
        var (t, _) = await teams;
        Assert.Contains("[R] ♟ h2–h3", t);
        Assert.Contains("[G] ", t);
        Assert.Contains("Blue & Green win", t);
        var again = t[t.LastIndexOf("> clicked [Play again]", StringComparison.Ordinal)..];
        Assert.Contains("FOUR REALMS · 2 V 2 TEAMS", again);
        Assert.Contains("Your move", again);
        Assert.DoesNotContain("[R] ♟", again);   // a fresh game
        // With two players at this PC, Resign on a computer's turn resigns no one, and the computer plays on.
        var (w, _) = await two;
        Assert.DoesNotContain("Blue resigns", w);
        Assert.Contains("[B] ♟", w);
    }
}
