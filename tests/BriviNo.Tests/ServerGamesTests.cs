using Xunit;
using BriviNo.Server;
using BriviNo.Shared;
using BriviNo.Shared.Client;
using BriviNo.Shared.Storage;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using RatingPool = BriviNo.Core.Rating.RatingCategory;

namespace BriviNo.Tests;

public static class Pushes
{
    /// <summary>The next push of that name matching the filter.</summary>
    public static Task<T> Next<T>(this RealmsConnection c, string method, Func<T, bool>? where = null, int seconds = 10)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        c.On<T>(method, x => { if (where?.Invoke(x) ?? true) tcs.TrySetResult(x); });
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
    }

    public static Task<(T1, T2)> Next<T1, T2>(this RealmsConnection c, string method)
    {
        var tcs = new TaskCompletionSource<(T1, T2)>(TaskCreationOptions.RunContinuationsAsynchronously);
        c.On<T1, T2>(method, (a, b) => tcs.TrySetResult((a, b)));
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}

public sealed class ServerGamesTests(ServerFixture s) : IClassFixture<ServerFixture>
{
    private static Task<bool> Move(RealmsConnection c, Guid game, string uci) => c.InvokeAsync<bool>("MakeMove", new MoveDto(game, uci));

    [Fact]
    public async Task RatedQuickMatchPlayedToMateMovesBothRatings()
    {
        await using var ann = await s.Dev("ann");
        await using var bob = await s.Dev("bob");
        var (fa, fb) = (ann.Next<MatchFoundDto>("MatchFound"), bob.Next<MatchFoundDto>("MatchFound"));
        await ann.InvokeAsync<QueueStatusDto>("QueueForMatch", new MatchRequestDto("1+0", true));
        await bob.InvokeAsync<QueueStatusDto>("QueueForMatch", new MatchRequestDto("1+0", true));
        var m = await fa;
        Assert.Equal(m.GameId, (await fb).GameId);
        var (w, b) = m.WhiteName == "ann" ? (ann, bob) : (bob, ann);
        foreach (var c in new[] { w, b }) await c.InvokeAsync<GameStateDto>("WatchGame", m.GameId);
        var ended = w.Next<GameEndDto>("GameEnded");
        var last = w.Next<GameStateDto>("GameUpdated", s => s.SanHistory.Count == 4);
        foreach (var (c, uci) in new[] { (w, "f2f3"), (b, "e7e5"), (w, "g2g4"), (b, "d8h4") }) Assert.True(await Move(c, m.GameId, uci));
        Assert.Equal(["f3", "e5", "g4", "Qh4#"], (await last).SanHistory);
        var e = await ended;
        Assert.Equal(("0-1", "Checkmate"), (e.Result, e.Termination));
        Assert.True(e.Black.After > e.Black.Before && e.White.After < e.White.Before);
        var profile = await b.InvokeAsync<PlayerProfileDto>("GetProfile");
        Assert.Equal(e.Black.After, profile.Ratings.Single(r => r.Pool == BriviNo.Core.Rating.RatingCategory.Bullet).Rating);
        Assert.Null(await w.InvokeAsync<MatchFoundDto?>("GetCurrentGame"));
    }

    /// <summary>One player challenges the other by name, to play White; the other accepts.</summary>
    private static async Task<MatchFoundDto> Challenge(RealmsConnection from, string fromName, RealmsConnection to, string toName)
    {
        var got = to.Next<ChallengeDto>("ChallengeReceived");
        var ch = await from.InvokeAsync<ChallengeDto>("CreateChallenge", new ChallengeRequestDto(toName, "5+0", false, "emerald", "white"));
        Assert.Equal(ch.Code, (await got).Code);
        var (fc, fd, closed) = (from.Next<MatchFoundDto>("MatchFound"), to.Next<MatchFoundDto>("MatchFound"), from.Next<string, string>("ChallengeClosed"));
        await to.InvokeAsync("AcceptChallenge", ch.Code);
        var m = await fd;
        Assert.Equal((m.GameId, fromName, "emerald"), ((await fc).GameId, m.WhiteName, m.RealmId));
        Assert.Equal((ch.Code, "accepted"), await closed);
        var again = await Assert.ThrowsAsync<HubException>(() => to.InvokeAsync("AcceptChallenge", ch.Code));
        Assert.Equal("This challenge was just taken.", again.Message);
        return m;
    }

    [Fact]
    public async Task AcceptedChallengeBecomesMatchAndFreePlanGetsNoInviteCode()
    {
        await using var cara = await s.Dev("cara");
        await using var dan = await s.Dev("dan");
        var code = await Assert.ThrowsAsync<HubException>(() => cara.InvokeAsync<ChallengeDto>("CreateChallenge", new ChallengeRequestDto(null!, "5+0", false, "goldleaf")));
        Assert.StartsWith("Invite codes are part of Champion and Family.", code.Message);
        await Challenge(cara, "cara", dan, "dan");
    }

    [Fact]
    public async Task ASpectatorWhoDisconnectsIsNoLongerCounted()
    {
        await using var gil = await s.Dev("gil");
        await using var hob = await s.Dev("hob");
        var m = await Challenge(gil, "gil", hob, "hob");
        await gil.InvokeAsync<GameStateDto>("WatchGame", m.GameId);
        var (watcher, count) = (await s.Dev("ida"), gil.Next<Guid, int>("SpectatorCount"));
        await watcher.InvokeAsync<GameStateDto>("WatchGame", m.GameId);
        Assert.Equal((m.GameId, 1), await count);
        count = gil.Next<Guid, int>("SpectatorCount");
        await watcher.DisposeAsync();
        Assert.Equal((m.GameId, 0), await count);
    }

    [Fact]
    public async Task AFreePlayerWithTenRatedGamesTodayMayOnlyQueueCasual()
    {
        await using var c = await s.Dev("lee");
        await using var o = await s.Dev("mo");
        var lee = (await c.InvokeAsync<PlayerProfileDto>("GetProfile")).PlayerId;
        var mo = (await o.InvokeAsync<PlayerProfileDto>("GetProfile")).PlayerId;
        var store = s.App.Services.GetRequiredService<Store>();
        var now = DateTimeOffset.UtcNow;
        var change = new StoredRatingChange(lee, RatingPool.Bullet, 1500, 1500, 40, 0.5, 0.5, false);
        for (int i = 0; i < PlanRules.FreeRatedGamesPerDay; i++)
            store.Finish(new FinishedGame(Guid.NewGuid(), null, lee, mo, "goldleaf", "1+0", RatingPool.Bullet, true, "1/2-1/2",
                "Agreement", "1/2-1/2", [], 0, now, now, change, change with { PlayerId = mo }, 0, 0, 0));
        var ex = await Assert.ThrowsAsync<HubException>(() => c.InvokeAsync<QueueStatusDto>("QueueForMatch", new MatchRequestDto("1+0", true)));
        Assert.StartsWith("Free accounts play 10 rated games a day", ex.Message);
        Assert.True((await c.InvokeAsync<QueueStatusDto>("QueueForMatch", new MatchRequestDto("1+0", false))).Searching);
        await c.InvokeAsync("CancelQueue");
    }

    [Fact]
    public async Task MoveOutOfTurnOrIllegalIsRefused()
    {
        await using var eve = await s.Dev("eve");
        await using var fay = await s.Dev("fay");
        var m = await Challenge(eve, "eve", fay, "fay");
        Assert.False(await Move(fay, m.GameId, "e7e5"));
        Assert.False(await Move(eve, m.GameId, "e2e5"));
        Assert.True(await Move(eve, m.GameId, "e2e4"));
    }
}
