// The extras that need no server: quests and shop, settings, room/board/piece-set choices, tour, credits,
// music player, fullscreen, and the developer runs. Each test starts stubs/Run as a user would (RunTests.RunGame / RunGameIn),
// types on its text screen and reads what the game printed and wrote to user://settings.json.
using System.Text.Json.Nodes;
using Xunit;

namespace BriviNo.Tests;

[Collection("game runs")]
public class JobsExtrasTests(ServerFixture server) : IClassFixture<ServerFixture>, IDisposable
{
    readonly List<string> _dirs = new();

    public void Dispose() => _dirs.ForEach(d => Directory.Delete(d, true));

    string NewUserDir(string? settings = null)
    {
        var dir = Directory.CreateTempSubdirectory("brivino-extras-").FullName;
        _dirs.Add(dir);
        if (settings != null) File.WriteAllText(Path.Combine(dir, "settings.json"), settings);
        return dir;
    }

    static JsonNode Saved(string user) => JsonNode.Parse(File.ReadAllText(Path.Combine(user, "settings.json")))!;

    [Fact]
    public async Task QuestsAreClaimedAndShopItemsBoughtAndEquippedWithCoins()
    {
        // Every daily quest of the pool already done today, so whichever three are drawn can be claimed.
        var today = "d:" + DateTime.Now.ToString("yyyy-MM-dd") + ":";
        var quests = new JsonObject();
        foreach (var id in "play3 win1 winonline fork puzzle rush10 castle2 four variant blitz3 checks5 promote".Split(' '))
            quests[today + id] = 99;
        var user = NewUserDir(new JsonObject { ["Extras"] = new JsonObject { ["Quests"] = quests } }.ToJsonString());
        var text = await RunTests.RunGameIn(user, null,
            "wait 1.5\nclick Claim\nwait 0.2\nclick Gold gloves\nwait 0.2\nclick Default\nwait 0.2\nclick Gold gloves\nwait 0.2\nscreen\nquit\n",
            "--screen=quests");
        var x = Saved(user)["Extras"]!;
        Assert.Contains("Claimed ✓", text);
        Assert.Contains("[Gold gloves] (on)", text);
        // The entrance behind the dialog shows the same balance.
        Assert.Contains($"Quests & shop · {(int)x["CoinsEarned"]! - 300}]", text);
        Assert.Single(x["QuestsClaimed"]!.AsArray());
        Assert.True((int)x["CoinsEarned"]! > 700);
        Assert.Equal(300, (int)x["CoinsSpent"]!);
        Assert.Equal("glove-gold", (string)x["Owned"]![0]!);
        Assert.Equal("glove-gold", (string)x["Equipped"]!["gloves"]!);
    }

    [Fact]
    public async Task SettingsAreSavedAndAppliedAndTheFullscreenKeyIsRemembered()
    {
        var user = NewUserDir();
        var text = await RunTests.RunGameIn(user, null,
            "wait 1.5\nclick Français\nclick Ultra\nclick Cinematic\nclick Save\nwait 0.5\nscreen\nkey F11\nwait 0.2\nquit\n",
            "--screen=settings");
        // The entrance is built again in French.
        Assert.Contains("Jouer contre l'ordinateur]", text);
        Assert.Contains("[Réglages]", text);
        var s = Saved(user);
        Assert.Equal(("fr", "Ultra", "Cinematic", true),
            ((string)s["Language"]!, (string)s["Quality"]!, (string)s["AnimationSpeed"]!, (bool)s["Fullscreen"]!));
    }

    [Fact]
    public async Task RoomBoardAndPieceSetChoicesAreSaved()
    {
        var user = NewUserDir();
        await RunTests.RunGameIn(user, null,
            "wait 1.5\nclick Skip\nclick Dance of Worlds\nclick Board\nwait 0.2\nclick Orrery\nclick Pieces\nwait 0.2\nclick Grove\nwait 0.2\nquit\n",
            "--screen=tour", "--tab=room");
        var s = Saved(user);
        Assert.Equal(("dance-of-worlds", "walnut", "grove"), ((string)s["RoomId"]!, (string)s["ThemeId"]!, (string)s["SetId"]!));
    }

    [Fact]
    public async Task ALockedRoomShowsTheUpgradePromptOnTheFreePlan()
    {
        var user = NewUserDir();
        var text = await RunTests.RunGameIn(user, server.Url,
            "wait 1.5\nfill 3 Extras\nclick Enter\nwait 3\nclick Skip\nclick Golden Abyss\nwait 0.3\nscreen\nquit\n", "--nosplash");
        Assert.Contains("Free", text);
        Assert.Contains("The Golden Abyss room", text);
        Assert.Contains("[See the plans]", text);
        Assert.Null(Saved(user)["RoomId"]);
    }

    [Fact]
    public async Task TheTourEndsOnLetsPlayAndTheCreditsOpenFromTheEntrance()
    {
        var user = NewUserDir();
        var text = await RunTests.RunGameIn(user, null,
            "wait 1.5\nclick Next\nclick Next\nclick Next\nclick Next\nscreen\nclick Let's play\nwait 0.2\nclick Credits\nwait 0.2\nscreen\nclick Close\nquit\n",
            "--screen=tour");
        Assert.Contains("Collections and legends", text);
        Assert.Contains("Stockfish — chess engine", text);
        Assert.True((bool)Saved(user)["TourDone"]!);
    }

    [Fact]
    public async Task MusicPlayerButtonsWorkWithoutSongsAndMuteIsSaved()
    {
        var user = NewUserDir();
        var text = await RunTests.RunGameIn(user, null,
            "wait 1.5\nclick Play / pause\nclick Next song\nclick Previous song\nclick Stop\nclick All songs\nclick Mute\nwait 0.2\nscreen\nquit\n");
        Assert.Contains("No music", text);
        Assert.DoesNotContain("! click", text);
        Assert.True((bool)Saved(user)["MusicMuted"]!);
    }

    [Fact]
    public async Task FilmPiecesVictoryAndCleanRuns()
    {
        var runs = await Task.WhenAll(
            RunTests.RunGame("wait 2\nscreen\nquit\n", "--screen=film"),
            RunTests.RunGame("wait 2\nscreen\nquit\n", "--screen=pieces"),
            RunTests.RunGame("wait 1.5\nscreen\nwait 5\nscreen\nquit\n", "--screen=victory"),
            RunTests.RunGame("wait 2\nscreen\nquit\n", "--clean"));
        var (film, pieces, victory, clean) = (runs[0], runs[1], runs[2], runs[3]);
        // The film and the lineup show no menu, only the music player; --clean hides that too.
        foreach (var t in new[] { film, pieces })
        {
            Assert.DoesNotContain("ENTER THE REALM", t);
            Assert.Contains("[Play / pause]", t);
        }
        Assert.Contains("--- screen ---\n--- end ---", clean);
        // The sample victory card lies over a game against the computer and leaves after 5 s.
        var shots = victory.Split("--- screen ---");
        Assert.Contains("EvleNix wins by checkmate", shots[1]);
        Assert.DoesNotContain("EvleNix", shots[2]);
        Assert.Contains("[Resign]", shots[2]);
        Assert.All(runs, t => Assert.DoesNotContain("Exception", t));
    }

    [Fact]
    public async Task FourPreviewWritesPngsAndMakeThumbsWritesJpegs()
    {
        var previews = Directory.CreateTempSubdirectory("brivino-four-").FullName;
        // The thumbnails go to res://Assets/Living/Thumbs, the folder the game ships. Where the art's own thumbnails
        // are there, the run would overwrite them, so it is left out; else the pictures it writes are removed after it.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "BriviNo.sln"))) root = root.Parent!;
        var thumbs = Path.Combine(root.FullName, "BriviNoGame", "Assets", "Living", "Thumbs");
        var first = Path.Combine(thumbs, "board-goldleaf.jpg");
        bool art = File.Exists(first);
        try
        {
            var runs = await Task.WhenAll(
                RunTests.RunGame("wait 4\nquit\n", "--four-preview=" + previews),
                art ? Task.FromResult("") : RunTests.RunGame("wait 4\nquit\n", "--make-thumbs"));
            Assert.Contains("FOUR goldleaf-start", runs[0]);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(previews, "goldleaf-start.png"))[..4]);
            if (art) return;
            Assert.Contains("thumb: " + first, runs[1]);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(first)[..2]);
        }
        finally
        {
            Directory.Delete(previews, true);
            if (!art) foreach (var f in Directory.GetFiles(thumbs, "*.jpg")) File.Delete(f);
        }
    }
}
