// The online jobs: stubs/Run started as users start it (RunTests.RunGameIn), signed in with the debug
// box, against the server stand-in in this process. The other players are bare hub connections (ServerFixture.Dev),
// and games played before the test are recorded through the server's Store.
using BriviNo.Server;
using BriviNo.Shared;
using BriviNo.Shared.Client;
using BriviNo.Shared.Storage;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using RatingPool = BriviNo.Core.Rating.RatingCategory;

namespace BriviNo.Tests;

/// <summary>
/// Every test here shares one in-process server, so games recorded by one test stay in its Store
/// for the others. Each test therefore uses player names of its own. The "game runs" collection
/// keeps these tests from running in parallel with the other game-run classes.
/// </summary>
[Collection("game runs")]
public class JobsOnlineTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Resolved from the server's service container on each access. Tests write finished games
    /// through it and read its shared collections only under Store.Gate.
    /// </summary>
    Store Store => server.App.Services.GetRequiredService<Store>();

    /// <summary>The game signed in as NAME (past the tour), then COMMANDS; everything it printed.</summary>
    Task<string> Play(string name, string commands) =>
        RunTests.RunGameIn(null, server.Url, $"wait 1.5\nfill 3 {name}\nclick Enter\nwait 3\nclick Skip\n{commands}quit\n", "--nosplash");

    /// <summary>Waits until the player of that name is connected (the game has signed in).</summary>
    async Task Online(string name)
    {
        // Polls every 100 ms, up to 300 times (about 30 seconds), for the id Store.DevPlayer gives
        // this name.
        var id = Store.DevPlayer(name);
        // The lock is held only for the check, so the delay runs outside it.
        for (int i = 0; i < 300; i++) { lock (Store.Gate) if (Store.Online.ContainsKey(id)) return; await Task.Delay(100); }
        throw new TimeoutException(name + " never came online");
    }

    /// <summary>A rated 3+2 game the server records as finished now, won by White ("1-0") or Black ("0-1").</summary>
    void Finished(string white, string black, string result)
    {
        // Records a game, with its rating changes, straight into the Store, without playing it.
        // The PGN and the single stored move are the same whatever the result; only the result
        // string and the ratings depend on it.
        var (w, b) = (Store.DevPlayer(white), Store.DevPlayer(black));
        // Worked example: "1-0" gives d = 20, so White goes 1500 → 1520 with score 1 and Black
        // 1500 → 1480 with score 0. Any other result gives d = -20, which swaps both.
        int d = result == "1-0" ? 20 : -20;
        var now = DateTimeOffset.UtcNow;
        // The game ends now and started three minutes before, so it counts as played today and
        // this week.
        Store.Finish(new FinishedGame(Guid.NewGuid(), null, w, b, "goldleaf", "3+2", RatingPool.Blitz, true, result, "Checkmate",
            "1. f3 e5 2. g4 Qh4# 0-1", [new StoredMove(1, "f2f3", "f3", "", 0, 0)], 0, now.AddMinutes(-3), now,
            new StoredRatingChange(w, RatingPool.Blitz, 1500, 1500 + d, 40, 0.5, d > 0 ? 1 : 0, false),
            new StoredRatingChange(b, RatingPool.Blitz, 1500, 1500 - d, 40, 0.5, d > 0 ? 0 : 1, false), 0, 0, 0));
    }

    /// <summary>
    /// Awaits the hub's bool reply to MakeMove but does not check it.
    /// </summary>
    static Task Move(RealmsConnection c, Guid game, string uci) => c.InvokeAsync<bool>("MakeMove", new MoveDto(game, uci));

    [Fact]
    public async Task QuickMatchIsPlayedToMateAndTheResultShowsTheRatingChange()
    {
        // Rex plays his half of the fool's mate whenever it is his turn, whichever colour the pairing gives him;
        // the game clicks both halves, and only the moves of its own colour are played.
        await using var rex = await server.Dev("rex");
        // Indexed by the number of plies already played, so each update picks the next ply of the
        // mate.
        string[] mate = ["f2f3", "e7e5", "g2g4", "d8h4"];
        var white = false;
        // The handler returns at once and does the work on Task.Run. Rex learns his colour, then
        // watches the game to get its updates. As White he plays the first ply straight away.
        rex.On<MatchFoundDto>("MatchFound", m => _ = Task.Run(async () =>
        {
            white = m.WhiteName == "rex";
            await rex.InvokeAsync<GameStateDto>("WatchGame", m.GameId);
            if (white) await Move(rex, m.GameId, mate[0]);
        }));
        rex.On<GameStateDto>("GameUpdated", s =>
        {
            // Plays only while the mate is unfinished and the side to move is his. Example: as
            // Black, after f3 the history holds 1 ply, so he plays mate[1] = e7e5.
            if (s.SanHistory.Count < 4 && (s.SideToMove == "white") == white) _ = Move(rex, s.GameId, mate[s.SanHistory.Count]);
        });
        // Rex is already queued at 10+5 rated, so the game's Find opponent has someone to pair
        // with.
        await rex.InvokeAsync<QueueStatusDto>("QueueForMatch", new MatchRequestDto("10+5", true));
        var text = await Play("quinn", "click Play Online\nwait 2\nclick Find opponent\nwait 0.3\nclick I agree\nwait 4\n"
            + "square f2\nsquare f3\nwait 1.5\nsquare e7\nsquare e5\nwait 1.5\nsquare g2\nsquare g4\nwait 1.5\nsquare d8\nsquare h4\nwait 3\nscreen\n");
        Assert.Matches(@"(quinn|rex) wins by checkmate", text);
        // The colour is chosen by the pairing, so either outcome is accepted. Quinn winning shows
        // 1520 (+20); losing shows 1480 (-20).
        Assert.Matches(@"Rating 1500 → 1(520 \(\+|480 \(-)20\)", text);
    }

    [Fact]
    public async Task ARoomIsCreatedAndJoinedItsChatIsCleanedAndTheLeaderboardShowsRatedPlayers()
    {
        // Sid's recorded win over tom puts both on the leaderboard, at 1520 and 1480.
        Finished("sid", "tom", "1-0");
        await using var sid = await server.Dev("sid");
        // Sid joins the new room as soon as the lobby lists it, and greets it.
        sid.On("RoomsChanged", () => _ = Task.Run(async () =>
        {
            // Runs each time the room list changes. It does nothing until a room is listed, then
            // joins the first room returned.
            var page = await sid.InvokeAsync<RoomPageDto>("GetRooms", new RoomQuery(null, 1500, "Quill"));
            if (page.Rooms.FirstOrDefault() is not { } room) return;
            await sid.InvokeAsync<RoomDetailDto>("JoinRoom", room.RoomId);
            await sid.InvokeAsync("SendChat", room.RoomId, null, "welcome to the den");
        }));
        var text = await Play("quill", "click Play Online\nwait 2\nclick Create room\nwait 0.5\nfill 3 Quill's den\nclick Create\nwait 2\n"
            + "click Quill's den\nwait 2\nfill 2 see www.example.com\nenter 2\nwait 1\nscreen\nclick Leaderboard\nwait 1\nscreen\n");
        // Only the text after the click on the room card is checked.
        var room = text[text.IndexOf("> clicked the card showing Quill's den", StringComparison.Ordinal)..];
        Assert.Contains("sid 1500  welcome to the den", room);
        // Quill's message carried a web address, and it comes back with the address replaced.
        Assert.Contains("quill 1500  see [link removed]", room);
        Assert.Matches(@"\d\.  sid   1520   1 games", room);   // other tests' players may rank on the same board
        Assert.Matches(@"\d\.  tom   1480   1 games", room);
    }

    [Fact]
    public async Task ASpectatorWatchesAGameSeesThePlayersChatUntaggedAndNoDrawOffer()
    {
        await using var uma = await server.Dev("uma");
        await using var vic = await server.Dev("vic");
        // The MatchFound waiter is registered before vic accepts, so the event cannot be missed.
        var ch = await uma.InvokeAsync<ChallengeDto>("CreateChallenge", new ChallengeRequestDto("vic", "10+5", false, "goldleaf", "white"));
        var found = uma.Next<MatchFoundDto>("MatchFound");
        await vic.InvokeAsync("AcceptChallenge", ch.Code);
        var id = (await found).GameId;
        // Both players watch the game so they get its updates before moving.
        foreach (var c in new[] { uma, vic }) await c.InvokeAsync<GameStateDto>("WatchGame", id);
        await Move(uma, id, "e2e4");
        await Move(vic, id, "e7e5");
        // Once the spectator is counted, Uma talks to the game and offers Vic a draw.
        uma.On<Guid, int>("SpectatorCount", (game, n) => _ = Task.Run(async () =>
        {
            // Acts only on a count of exactly 1, which is the game's spectator arriving.
            if (n != 1) return;
            await uma.InvokeAsync("SendChat", null, id, "thanks for watching");
            await uma.InvokeAsync("OfferDraw", id);
        }));
        var text = await Play("wes", "click Play Online\nwait 2\nclick Walnut Library\nwait 2\nclick Watch\nwait 3\nscreen\n"
            + "click Spectators\nfill 1 go uma\nenter 1\nwait 1\nscreen\n");
        // The last screen comes after the spectator's own chat message, so the draw offer would
        // have been shown by then.
        var watching = JobsPlayTests.Screens(text)[^1];
        Assert.Contains("1.  e4    e5", text);
        Assert.Contains("◉ 1 watching", watching);
        Assert.Contains("uma  thanks for watching", watching);
        Assert.Contains("wes (spectator)  go uma", watching);
        Assert.DoesNotContain("offers a draw", watching);
    }

    [Fact]
    public async Task AChallengeIsDeclinedThenAcceptedAndAnInviteCodeShowsTheUpgradePrompt()
    {
        await using var xan = await server.Dev("xan");
        // Registered before any challenge is sent, so the reply to the first one is caught; its
        // second item is the reason.
        var declined = xan.Next<string, string>("ChallengeClosed");
        // Not awaited, so the game runs alongside the test. The script's waits line up with the
        // test's: the first challenge arrives in time to be declined, and the second in time to be
        // accepted.
        var text = Play("yara", "click My profile\nwait 2\nclick Friends\nclick Create invite code\nwait 0.5\nscreen\nclick Close\n"
            + "wait 6\nscreen\nclick Decline\nwait 4\nclick Accept\nwait 3\nscreen\n");
        await Online("yara");
        await Task.Delay(4000);
        await xan.InvokeAsync<ChallengeDto>("CreateChallenge", new ChallengeRequestDto("yara", "5+0", false, "goldleaf", "white"));
        // The second challenge is sent only after the decline is seen. Otherwise the game's Accept
        // click could meet the first challenge.
        Assert.Equal("declined", (await declined).Item2);
        var found = xan.Next<MatchFoundDto>("MatchFound");
        await xan.InvokeAsync<ChallengeDto>("CreateChallenge", new ChallengeRequestDto("yara", "5+0", false, "goldleaf", "white"));
        // Xan asked for White, so yara is Black.
        Assert.Equal("yara", (await found).BlackName);
        var shown = await text;
        Assert.Contains("Private games with an invite code", shown);
        Assert.Contains("xan (1500) challenges you", shown);
        Assert.Contains("xan vs yara", JobsPlayTests.Screens(shown)[^1]);
    }

    [Fact]
    public async Task TheProfileShowsRatingsAndMyGamesAndAGameIsReplayed()
    {
        // Zed's recorded win gives the profile one win and the +20 Blitz change checked below.
        Finished("zed", "abe", "1-0");
        var text = await Play("zed", "click My profile\nwait 2\nscreen\nclick My games\nwait 1\nscreen\nclick Replay\nwait 2\nscreen\n");
        Assert.Contains("1 wins · 0 draws · 0 losses", text);
        Assert.Contains("[Blitz / 1520?", text);
        Assert.Contains("♔ vs abe", text);
        Assert.Contains("1520  (+20)", text);
        Assert.Contains("zed vs abe", JobsPlayTests.Screens(text)[^1]);
    }

    [Fact]
    public async Task FromAChatNameAPlayerIsBefriendedBlockedAndReported()
    {
        await using var cid = await server.Dev("cid");
        // The first room returned by this query is taken as the hall the game's script clicks.
        var hall = (await cid.InvokeAsync<RoomPageDto>("GetRooms", new RoomQuery(null, 1500, "Goldleaf"))).Rooms[0];
        await cid.InvokeAsync<RoomDetailDto>("JoinRoom", hall.RoomId);
        await cid.InvokeAsync("SendChat", hall.RoomId, null, "anyone for a game?");
        var text = await Play("bea", "click Play Online\nwait 2\nclick Goldleaf Hall\nwait 2\nclick cid\nwait 0.5\nclick Add friend\nwait 1\nscreen\n"
            + "click Block\nwait 1\nscreen\nclick Cheating\nclick Send report\nwait 1\nscreen\nclick Friends\nwait 2\nscreen\n");
        Assert.Contains("Added to your friends.", text);
        Assert.Contains("Blocked: you won't see their messages or challenges.", text);
        Assert.Contains("Thank you. A moderator will look at it.", text);
        var friends = JobsPlayTests.Screens(text)[^1];
        Assert.Contains("cid  (1500)", friends);
        Assert.Contains("[Unblock]", friends);
        // Read under the Gate lock, like every other read of the Store's shared state. The reason
        // is stored in lower case.
        lock (Store.Gate) Assert.Contains(Store.Reports, r => r.Report.Reason == "cheating" && r.Report.PlayerName == "cid");
    }

    [Fact]
    public async Task RealmWarsIsJoinedAndTheArenaScoresTheWeeksRatedWin()
    {
        // The recorded win is dated now, so it falls in this week's arena.
        Finished("dee", "eli", "1-0");
        var text = await Play("dee", "click More ways\nwait 1\nclick Realm Wars\nwait 2\nclick Orrery\nwait 1.5\nscreen\nclick Close\n"
            + "click More ways\nwait 1\nclick Weekly Arena\nwait 2\nscreen\n");
        Assert.Contains("You fight for Orrery — 3 territory conquered by you this season.", text);
        Assert.Contains("[Orrery  ·  3] (on)", text);
        // Only text after the last "Weekly Arena" is searched, so dee must appear in the arena's
        // own listing.
        Assert.Contains("dee", text[text.LastIndexOf("Weekly Arena", StringComparison.Ordinal)..]);
    }

    [Fact]
    public async Task FourRealmsOnlineFillsWithComputersAndAfterResigningThePlayerMayQueueAgain()
    {
        // Waits past FourBotWait so computers fill the empty seats before g2g4. Resign is clicked
        // twice, the second time to confirm. After leaving, queueing again must work.
        var text = await Play("fey", "click More ways\nwait 1\nclick Four Realms online\nwait 1\nclick Find a game\n"
            + $"wait {Store.FourBotWait + 3}\nsquare g2\nsquare g4\nwait 1.5\nclick Resign\nwait 0.3\nclick Resign\nwait 1.5\nscreen\n"
            + "click Leave\nwait 1\nclick More ways\nwait 1\nclick Four Realms online\nwait 1\nclick Find a game\nwait 1\nscreen\n");
        Assert.Contains("FOUR REALMS · FREE-FOR-ALL", text);
        Assert.Contains("[R] ♟ g2–g4", text);
        Assert.Contains("Red resigns", text);
        Assert.Contains("Searching… 1 waiting", JobsPlayTests.Screens(text)[^1]);
    }

    [Fact]
    public async Task AGameWithNoFirstMoveIsAbortedWithoutRatingAndThePlayerMayPlayAgain()
    {
        await using var gil = await server.Dev("gil");
        // Gil watches the game as soon as it is found, so its GameEnded event reaches him. That
        // waiter allows 60 seconds.
        gil.On<MatchFoundDto>("MatchFound", m => _ = gil.InvokeAsync<GameStateDto>("WatchGame", m.GameId));
        var ended = gil.Next<GameEndDto>("GameEnded", seconds: 60);
        // Started before the challenge exists. Hal accepts after 4 s, then waits past
        // FirstMoveSeconds. Gil asked for White and never moves, so the first move is never
        // played.
        var text = Play("hal", $"wait 4\nclick Accept\nwait {Store.FirstMoveSeconds + 3}\nscreen\n"
            + "click Back to the Hall\nwait 2\nclick Find opponent\nwait 0.3\nclick I agree\nwait 1\nscreen\n");
        await Online("hal");
        await gil.InvokeAsync<ChallengeDto>("CreateChallenge", new ChallengeRequestDto("hal", "10+5", true, "goldleaf", "white"));
        // Both fields come from the same awaited task.
        Assert.Equal(("*", "Aborted"), ((await ended).Result, (await ended).Termination));
        var shown = await text;
        Assert.Contains("Game aborted — a first move wasn't played in time. No rating change.", shown);
        Assert.Contains("Searching 10+5", JobsPlayTests.Screens(shown)[^1]);
        // Every rating of gil must still be 1500 with no games counted.
        Assert.All((await gil.InvokeAsync<PlayerProfileDto>("GetProfile")).Ratings, r => Assert.Equal((1500, 0), (r.Rating, r.GamesPlayed)));
    }

    [Fact]
    public async Task AfterTenRatedGamesTodayARatedChallengeIsRefusedToAcceptAndToSend()
    {
        // Records exactly the free daily number of rated wins for ivo, all dated now, so the limit
        // is reached.
        for (int i = 0; i < PlanRules.FreeRatedGamesPerDay; i++) Finished("ivo", "jan", "1-0");
        await using var kim = await server.Dev("kim");
        var text = Play("ivo", "wait 4\nclick Accept\nwait 1\nscreen\nclick Decline\nclick My profile\nwait 2\nclick Friends\n"
            + "fill 1 kim\nclick Add friend\nwait 1\nclick Challenge\nwait 0.5\nclick Rated game\nclick Send challenge\nwait 0.3\nclick I agree\n"
            + "click Send challenge\nwait 1\nscreen\n");
        await Online("ivo");
        await kim.InvokeAsync<ChallengeDto>("CreateChallenge", new ChallengeRequestDto("ivo", "10+5", true, "goldleaf", "white"));
        var shown = await text;
        var limit = "Free accounts play 10 rated games a day — you've played them all today.";
        // The notice is checked twice: before the Decline click, for the refused accept, and on
        // the last screen, for the refused send.
        Assert.Contains(limit, shown[..shown.IndexOf("> clicked [Decline]", StringComparison.Ordinal)]);
        Assert.Contains(limit, JobsPlayTests.Screens(shown)[^1]);
        // Neither refusal started a game, so ivo is not among the players in a game.
        lock (Store.Gate) Assert.DoesNotContain(Store.DevPlayer("ivo"), Store.Playing);
    }
}
