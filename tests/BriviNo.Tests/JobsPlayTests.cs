// Playing chess locally with no server: the computer (setup, moves, take back, draw, resign, new game,
// copy PGN, result panel, VictoryScreen on a win), Training with its hint, Pass & Play, the three variants, the story
// campaign and the Legends Duel. Each test starts stubs/Run as a user would (RunTests.RunGame), clicks on its text
// screen and reads the screens the game printed, in order.
using System.Text.Json.Nodes;
using BriviNo.Core.Rules;
using BriviNo.Game.Gameplay;
using Xunit;

namespace BriviNo.Tests;

[Collection("game runs")]
public class JobsPlayTests
{
    /// <summary>The `screen` dumps in the order they were printed.</summary>
    internal static string[] Screens(string text) =>
        text.Split("--- screen ---").Skip(1).Select(s => s.Split("--- end ---")[0]).ToArray();

    static void NoErrors(string text) => Assert.DoesNotContain("Exception", text);

    [Fact]
    public async Task PlayTheComputerFromSetupStockfishAnswersTakeBackCopyPgnAndResign()
    {
        var user = Directory.CreateTempSubdirectory("brivino-play-").FullName;
        var text = await RunTests.RunGameIn(user, null,
            "wait 1.5\nclick Close\nclick Play the Computer\nwait 0.3\nclick Expert\nwait 0.3\nscreen\nclick Close\n" +
            "click Black\nclick Beginner\nclick 3+2\nclick Begin\n" +
            "wait 3\nscreen\nsquare e7\nsquare e5\nwait 3\nscreen\nclick Take back\nwait 1\nscreen\nclick Copy PGN\n" +
            "click Take back\nwait 3\nscreen\nclick Resign\nwait 0.3\nscreen\nclick Resign\nwait 1\nscreen\nquit\n",
            "--screen=modes");
        var s = Screens(text);
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(user, "settings.json")))!;
        Directory.Delete(user, true);
        NoErrors(text);
        Assert.Equal(("Beginner", "3+2"), ((string)saved["EngineDifficulty"]!, (string)saved["TimeControl"]!));
        // Above Club the free plan gets the upgrade prompt.
        Assert.Contains("Stockfish · Expert", s[0]);
        Assert.Contains("[See the plans]", s[0]);
        s = s[1..];
        // The engine has White and opens; our e5 gets its answer; Take back removes both.
        Assert.Contains("Stockfish · Beginner (1350) vs You", s[0]);
        Assert.Contains("3+2 · Blitz", s[0]);
        Assert.Matches(@"1\.  \S+\n", s[0]);
        Assert.Matches(@"1\.  \S+\s+e5\s+2\.  \S+", s[1]);
        Assert.DoesNotContain("e5", s[2]);
        Assert.Matches(@"1\.  \S+\n", s[2]);
        Assert.Contains("> clicked [Copy PGN]", text);
        // Taking back the engine's lone opening move hands the move back to the engine, which plays again.
        Assert.Matches(@"1\.  \S+\n", s[3]);
        Assert.Contains("Resign this game?", s[4]);
        Assert.Contains("Stockfish · Beginner (1350) wins by resignation", s[5]);
        Assert.Contains("[Play again]", s[5]);
    }

    [Fact]
    public async Task DrawIsAgreedInALevelPositionThenPlayAgainSwapsColoursAndNewGameSwapsBack()
    {
        var text = await RunTests.RunGame(
            "wait 1.5\nclick Offer draw\nwait 0.5\nscreen\nclick Play again\nwait 1\nscreen\nclick New game\nwait 0.5\nscreen\nquit\n",
            "--screen=game");
        var s = Screens(text);
        NoErrors(text);
        Assert.Contains("Draw by agreement", s[0]);
        Assert.Contains("Stockfish · Club (1800) vs You", s[1]);
        Assert.Contains("You vs Stockfish · Club (1800)", s[2]);
    }

    [Fact]
    public async Task AWinOverTheComputerShowsTheVictoryScreenThenTheResultPanel()
    {
        // Légal's Trap one move before the mate, played from there against the computer: 7.Nd5#.
        var text = await RunTests.RunGame(
            "wait 1.5\nclick ►|\nwait 0.5\nclick ◀\nwait 0.5\nclick Play from here\nwait 1.5\nsquare c3\nsquare d5\n" +
            "wait 2\nscreen\nwait 7\nscreen\nquit\n",
            "--screen=legend:legall");
        var s = Screens(text);
        NoErrors(text);
        Assert.Contains("Nd5#", s[0]);
        Assert.Contains("You wins by checkmate", s[0]);
        Assert.DoesNotContain("[Play again]", s[0]);
        Assert.Contains("[Play again]", s[1]);
        Assert.Contains("[Look at the board]", s[1]);
    }

    [Fact]
    public void WithoutStockfishTheBuiltInEngineFindsTheMate()
    {
        // What the computer plays when the engine cannot start (LocalGameSession's fallback), at the depths it uses.
        var pos = Position.FromFen("6k1/5ppp/8/8/8/8/8/R5K1 w - - 0 1");
        foreach (var depth in new[] { 2, 3, 4 })
            Assert.Equal("a1a8", FallbackEngine.BestMove(pos, depth).ToUci());
    }

    [Fact]
    public async Task TrainingOffersAHintAndPassAndPlayEndsInAVictoryScreen()
    {
        var training = await RunTests.RunGame(
            "wait 1.5\nclick Training\nwait 0.3\nscreen\nclick Begin\nwait 2.5\nscreen\nclick Hint\nwait 2\nscreen\nquit\n",
            "--screen=modes");
        var t = Screens(training);
        NoErrors(training);
        Assert.DoesNotContain("STRENGTH", t[0]);
        // Nothing has been searched before the hint; the hint's Stockfish search fills in the evaluation.
        Assert.Contains("You vs Stockfish", t[1]);
        Assert.Contains("Evaluation —", t[1]);
        Assert.Contains("> clicked [✦ Hint]", training);
        Assert.Matches(@"Evaluation [+-]\d", t[2]);

        // Fool's mate at one board: the winner gets the VictoryScreen, then the result panel.
        var pass = await RunTests.RunGame(
            "wait 1.5\nclick Pass & Play\nwait 0.3\nclick Begin\nwait 1.5\nsquare f2\nsquare f3\nwait 1.5\nsquare e7\nsquare e5\n" +
            "wait 1.5\nsquare g2\nsquare g4\nwait 1.5\nsquare d8\nsquare h4\nwait 2\nscreen\nwait 7\nscreen\nquit\n",
            "--screen=modes");
        var p = Screens(pass);
        NoErrors(pass);
        Assert.Contains("White vs Black", p[0]);
        Assert.Contains("Qh4#", p[0]);
        Assert.Contains("Black wins by checkmate", p[0]);
        Assert.DoesNotContain("[Play again]", p[0]);
        Assert.Contains("[Play again]", p[1]);
    }

    [Theory]
    [InlineData("Chess960", "Fischer random")]
    [InlineData("King of the Hill", "centre squares")]
    [InlineData("Three-check", "give check three times")]
    public async Task VariantsFromModesDialogShowTheirRuleAndTheComputerAnswers(string variant, string rule)
    {
        var text = await RunTests.RunGame(
            $"wait 1.5\nclick {variant}\nwait 0.3\nscreen\nclick Begin\nwait 1.5\nsquare e2\nsquare e4\nwait 3\nscreen\nquit\n",
            "--screen=modes");
        var s = Screens(text);
        NoErrors(text);
        Assert.Contains(variant, s[0]);
        Assert.Contains(rule, s[0]);
        Assert.Matches(@"1\.  e4\s+\S+", s[1]);
    }

    [Fact]
    public async Task StoryCampaignDialogStartsTheFirstChapter()
    {
        var text = await RunTests.RunGame(
            "wait 1.5\nclick Story campaign\nwait 0.3\nscreen\nclick Fight\nwait 1\nscreen\nquit\n",
            "--screen=modes");
        var s = Screens(text);
        NoErrors(text);
        Assert.Contains("The Seventeen Realms", s[0]);
        Assert.Contains("0 of 17 realms conquered", s[0]);
        Assert.Contains("The Gilded Gate — Sir Aurum", s[0]);
        Assert.Contains("You vs Sir Aurum", s[1]);
        Assert.Contains("White +9", s[1]);
        Assert.Contains("Chapter 1: The Gilded Gate", s[1]);
    }

    [Fact]
    public async Task LegendsDuelPutsYouOnTheLosingSideAgainstTheLegend()
    {
        var text = await RunTests.RunGame(
            "wait 1.5\nclick Legends Duel\nwait 1\nclick Legends Duel\nwait 1\nscreen\nsquare g7\nsquare g6\nwait 4\nscreen\nquit\n",
            "--screen=modes");
        var s = Screens(text);
        NoErrors(text);
        Assert.Contains("Kermur de Légal (Stockfish) vs You", s[0]);
        Assert.Contains("15+10 · Rapid", s[0]);
        Assert.Contains("can you beat Kermur de Légal from here?", s[0]);
        Assert.Matches(@"g6\s+\S+", s[1]);
    }
}
