// The server stand-in (stubs/Server) started in-process on 127.0.0.1 at a free port, reached through
// Shared's RealmsConnection and DTOs as the game's RealmsClient reaches it.
using System.Net;
using System.Net.Sockets;
using BriviNo.Server;
using BriviNo.Shared;
using BriviNo.Shared.Client;
using BriviNo.Shared.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using RatingPool = BriviNo.Core.Rating.RatingCategory;

namespace BriviNo.Tests;

public sealed class ServerFixture : IAsyncLifetime
{
    public WebApplication App = null!;
    public string Url = "";

    public async Task InitializeAsync()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
        l.Stop();
        App = Program.Build(["--urls", Url]);
        await App.StartAsync();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    public async Task<RealmsConnection> Dev(string name)
    {
        var c = new RealmsConnection($"{Url}/hubs/realms?dev_user={name}&dev_name={name}", () => Task.FromResult<string?>(null));
        await c.StartAsync();
        return c;
    }
}

public class ServerTests(ServerFixture s) : IClassFixture<ServerFixture>
{
    static async Task<T> Within<T>(TaskCompletionSource<T> t) => await t.Task.WaitAsync(TimeSpan.FromSeconds(5));

    [Fact]
    public async Task ProgressIsMergedPerPlayerAndTheNameKeepsItsId()
    {
        await using (var a = await s.Dev("carol"))
            await a.InvokeAsync<ProgressDto>("SaveProgress", new ProgressDto(new() { ["l1"] = 3 }, "2026-05-02", 4, ["fischer"]));
        await using var b = await s.Dev("carol");
        var merged = await b.InvokeAsync<ProgressDto>("SaveProgress", new ProgressDto(new() { ["l1"] = 1, ["l2"] = 2 }, "2026-05-01", 9, ["tal"]));
        Assert.Equal(new Dictionary<string, int> { ["l1"] = 3, ["l2"] = 2 }, merged.LevelStars);
        Assert.Equal(("2026-05-02", 4), (merged.DailySolved, merged.DailyStreak));
        Assert.Equal(["fischer", "tal"], merged.LegendsWatched);
    }

    [Fact]
    public async Task ARoomIsCreatedJoinedAndItsChatReachesEveryMemberCleaned()
    {
        await using var a = await s.Dev("dora");
        await using var b = await s.Dev("ed");
        var changed = new TaskCompletionSource<bool>();
        var heard = new TaskCompletionSource<ChatMessageDto>();
        var echoed = new TaskCompletionSource<ChatMessageDto>();
        b.On("RoomsChanged", () => changed.TrySetResult(true));
        b.On<ChatMessageDto>("ChatMessage", m => heard.TrySetResult(m));
        a.On<ChatMessageDto>("ChatMessage", m => echoed.TrySetResult(m));

        var room = await a.InvokeAsync<RoomSummaryDto>("CreateRoom", new CreateRoomDto("Dora's den", "walnut", "15+10", 0, 3500, 64, false, false));
        Assert.True(await Within(changed));
        Assert.Equal(RatingPool.Rapid, room.Pool);
        var page = await b.InvokeAsync<RoomPageDto>("GetRooms", new RoomQuery(RatingPool.Rapid, 1500, "den"));
        Assert.Equal(room.RoomId, Assert.Single(page.Rooms).RoomId);
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => a.InvokeAsync("SendChat", room.RoomId, null, "hi"));
        Assert.Equal("Join the room or game first.", ex.Message);
        ex = await Assert.ThrowsAnyAsync<Exception>(() => a.InvokeAsync<RoomDetailDto>("JoinRoom", Guid.NewGuid()));
        Assert.Equal("Room not found.", ex.Message);

        await a.InvokeAsync<RoomDetailDto>("JoinRoom", room.RoomId);
        await b.InvokeAsync<RoomDetailDto>("JoinRoom", room.RoomId);
        await a.InvokeAsync("SendChat", room.RoomId, null, "see www.example.com");
        var m = await Within(heard);
        Assert.Equal(("dora", "see [link removed]", room.RoomId), (m.DisplayName, m.Body, m.RoomId));
        Assert.Equal(m.Id, (await Within(echoed)).Id);
        var detail = await b.InvokeAsync<RoomDetailDto>("JoinRoom", room.RoomId);
        Assert.Equal((2, m.Id), (detail.Summary.Seated, Assert.Single(detail.RecentChat).Id));
    }

    [Fact]
    public async Task FriendsAreAddedByNameAndPlayersBlocked()
    {
        await using var a = await s.Dev("fay");
        await using var b = await s.Dev("gus");
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => a.InvokeAsync<FriendDto?>("AddFriend", "Fay"));
        Assert.Equal("That's you!", ex.Message);
        var gus = await a.InvokeAsync<FriendDto?>("AddFriend", "GUS");
        Assert.Equal(("gus", true, false), (gus!.DisplayName, gus.Online, gus.Playing));
        Assert.Equal(gus, Assert.Single(await a.InvokeAsync<List<FriendDto>>("GetFriends")));
        await a.InvokeAsync("BlockPlayer", "gus");
        Assert.Equal(gus.PlayerId, Assert.Single(await a.InvokeAsync<List<FriendDto>>("GetBlocked")).PlayerId);
        await a.InvokeAsync("UnblockPlayer", gus.PlayerId);
        await a.InvokeAsync("RemoveFriend", gus.PlayerId);
        Assert.Empty(await a.InvokeAsync<List<FriendDto>>("GetBlocked"));
        Assert.Empty(await a.InvokeAsync<List<FriendDto>>("GetFriends"));
    }

    [Fact]
    public async Task AFinishedRatedGameFeedsProfileHistoryLeaderboardGamesAndArena()
    {
        await using var a = await s.Dev("hal");
        await using var b = await s.Dev("ivy");
        var hal = (await a.InvokeAsync<PlayerProfileDto>("GetProfile")).PlayerId;
        var ivy = (await b.InvokeAsync<PlayerProfileDto>("GetProfile")).PlayerId;
        var now = DateTimeOffset.UtcNow;
        var id = Guid.NewGuid();
        s.App.Services.GetRequiredService<Store>().Finish(new FinishedGame(id, null, hal, ivy, "goldleaf", "1+0", RatingPool.Bullet, true,
            "1-0", "Checkmate", "1. f3 e5 2. g4 Qh4# 1-0", [new StoredMove(1, "f2f3", "f3", "", 0, 0)], 0, now.AddMinutes(-1), now,
            new StoredRatingChange(hal, RatingPool.Bullet, 1500, 1520, 40, 0.5, 1, false),
            new StoredRatingChange(ivy, RatingPool.Bullet, 1500, 1480, 40, 0.5, 0, false), 0, 0, 0));

        var p = await a.InvokeAsync<PlayerProfileDto>("GetProfile");
        Assert.Equal((1, 0, 0), (p.Wins, p.Draws, p.Losses));
        Assert.Equal((1520, 1), (p.Ratings[0].Rating, p.Ratings[0].GamesPlayed));
        Assert.Equal([1500, 1480], (await b.InvokeAsync<List<RatingPointDto>>("GetRatingHistory", RatingPool.Bullet, 200)).Select(x => x.Rating));
        var board = await a.InvokeAsync<List<LeaderboardEntryDto>>("GetLeaderboard", RatingPool.Bullet, 50);
        Assert.True(board.FindIndex(e => e.PlayerId == hal) < board.FindIndex(e => e.PlayerId == ivy));
        var mine = Assert.Single(await b.InvokeAsync<List<GameSummaryDto>>("GetMyGames", 0, 25), g => g.GameId == id);
        Assert.Equal(("hal", false, 1500, 1480), (mine.WhiteName, mine.YouWereWhite, mine.RatingBefore, mine.RatingAfter));
        Assert.Equal(["f3"], (await b.InvokeAsync<GameRecordDto?>("GetGame", id))!.SanMoves);
        Assert.Equal(2, (await a.InvokeAsync<ArenaDto>("GetArena")).You.Points);
    }
}
