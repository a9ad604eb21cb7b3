// The game's own RealmsClient (and an OnlineGameSession on it) against the server stand-in on 127.0.0.1: the game's
// App runs in the Godot stand-in's tree in this process, its frames run by the test, its server set by DevServerUrl.
using BriviNo.Game.Core;
using BriviNo.Game.Gameplay;
using BriviNo.Game.World;
using BriviNo.Shared;
using Godot;
using Godot.StandIn;
using Xunit;

namespace BriviNo.Tests;

public sealed class GameClientFixture : IAsyncLifetime
{
    public readonly ServerFixture Server = new();
    public SceneTree Tree = null!;
    readonly string _user = Directory.CreateTempSubdirectory("brivino-client-").FullName;

    public async Task InitializeAsync()
    {
        await Server.InitializeAsync();
        System.Environment.SetEnvironmentVariable("BRIVINO_USER_DIR", _user);
        var context = SynchronizationContext.Current;
        Tree = Loop.Start();
        SynchronizationContext.SetSynchronizationContext(context);
        Tree.Root.AddChild(new App());
        App.I.Settings.DevServerUrl = Server.Url;
    }

    public async Task DisposeAsync() { await Server.DisposeAsync(); Directory.Delete(_user, true); }

    /// <summary>Runs the game's frames (its App.Post queue among them) until done, for at most 10 s.</summary>
    public async Task Until(Func<bool> done)
    {
        var context = SynchronizationContext.Current;
        for (var end = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < end; await Task.Delay(10))
        {
            Loop.Frame(0.016);
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }
}

public class ServerClientTests(GameClientFixture fx) : IClassFixture<GameClientFixture>
{
    [Fact]
    public async Task SignInRefusesAWrongPasswordThenConnectsTheAccount()
    {
        var client = App.I.Client;
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SignInAsync("alice@brivino.test", "nope"));
        Assert.Equal("Wrong email or password.", wrong.Message);
        Assert.False(client.SignedIn);
        await client.SignInAsync("alice@brivino.test", "alice-plays-chess");
        Assert.Equal(("Alice", "Free", false), (client.Profile!.DisplayName, client.Tier, client.Paid));
        Assert.All(client.Profile.Ratings, r => Assert.Equal(1500, r.Rating));
        Assert.True(client.Connected);
    }

    [Fact]
    public async Task AMateOnTheBoardEndsWithTheServersResultAndRatingChange()
    {
        var client = App.I.Client;
        await client.DevSignInAsync("erin");
        await using var fred = await fx.Server.Dev("fred");
        var ch = await fred.InvokeAsync<ChallengeDto>("CreateChallenge", new ChallengeRequestDto("erin", "10+5", true, "goldleaf", "black"));
        await client.AcceptChallengeAsync(ch.Code);
        var session = new OnlineGameSession((await client.GetCurrentGameAsync())!, client.Profile!.PlayerId);
        var world = new RealmsWorld();
        fx.Tree.Root.AddChild(world);
        world.ApplyTheme(App.I.Settings.ThemeId);
        fx.Tree.Root.AddChild(session);
        session.Attach(world);
        foreach (var (mine, uci) in new[] { (true, "f2f3"), (false, "e7e5"), (true, "g2g4"), (false, "d8h4") })
            Assert.True(mine ? await client.MoveAsync(session.GameId, uci) : await fred.InvokeAsync<bool>("MakeMove", new MoveDto(session.GameId, uci)));
        await fx.Until(() => session.ResultText != null && session.End != null);
        Assert.Equal("Qh4#", session.Game.Moves[^1].San);
        Assert.Matches(@"^fred wins by checkmate  ·  Rating 1500 → 14\d\d \(-\d+\)$", session.ResultText);
    }
}
