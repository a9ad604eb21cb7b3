using Xunit;
using BriviNo.Core.Four;
using BriviNo.Shared;

namespace BriviNo.Tests;

public sealed class ServerFourTests(ServerFixture s) : IClassFixture<ServerFixture>
{
    /// <summary>Alone in the queue: after the 25 s wait the server's bots take three seats.</summary>
    [Fact]
    public async Task QueuedAloneGetsBotsAndOwnMoveComesBackInState()
    {
        await using var gus = await s.Dev("gus");
        var found = gus.Next<FourMatchDto>("FourMatchFound", seconds: 40);
        await gus.InvokeAsync<FourQueueDto>("FourQueue", "FreeForAll");
        var m = await found;
        Assert.Equal([false, true, true, true], m.Bots);
        var mv = new FourGame().LegalMoves(m.YourSeat)[0];
        var state = gus.Next<FourStateDto>("FourState");
        Assert.True(await gus.InvokeAsync<bool>("FourMove", m.GameId, mv.From, mv.To));
        Assert.Equal([$"m:{mv.From}:{mv.To}"], (await state).Actions);
        Assert.False(await gus.InvokeAsync<bool>("FourMove", m.GameId, mv.From, mv.To));
    }
}
