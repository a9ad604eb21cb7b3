// The game's own RealmsClient against the server stand-in on 127.0.0.1: the game's App runs in the Godot stand-in's
// tree in this process, its server set by DevServerUrl. Also the server fixture and the other players' bare connections.
using System.Net;
using System.Net.Sockets;
using BriviNo.Game.Core;
using BriviNo.Server;
using BriviNo.Shared.Client;
using Godot;
using Godot.StandIn;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace BriviNo.Tests;

/// <summary>The server stand-in (stubs/Server) started in this process on 127.0.0.1 at a free port.</summary>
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

    /// <summary>Another player: a bare hub connection signed in with the debug name.</summary>
    public async Task<RealmsConnection> Dev(string name)
    {
        var c = new RealmsConnection($"{Url}/hubs/realms?dev_user={name}&dev_name={name}", () => Task.FromResult<string?>(null));
        await c.StartAsync();
        return c;
    }
}

public static class Pushes
{
    /// <summary>The next push of that name matching the filter.</summary>
    public static Task<T> Next<T>(this RealmsConnection c, string method, Func<T, bool>? where = null, int seconds = 10)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        c.On<T>(method, x => { if (where?.Invoke(x) ?? true) tcs.TrySetResult(x); });
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
    }

    public static Task<(T1, T2)> Next<T1, T2>(this RealmsConnection c, string method, int seconds = 30)
    {
        var tcs = new TaskCompletionSource<(T1, T2)>(TaskCreationOptions.RunContinuationsAsynchronously);
        c.On<T1, T2>(method, (a, b) => tcs.TrySetResult((a, b)));
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
    }
}

public sealed class GameClientFixture : IAsyncLifetime
{
    public readonly ServerFixture Server = new();
    readonly string _user = Directory.CreateTempSubdirectory("brivino-client-").FullName;

    public async Task InitializeAsync()
    {
        await Server.InitializeAsync();
        System.Environment.SetEnvironmentVariable("BRIVINO_USER_DIR", _user);
        var context = SynchronizationContext.Current;
        var tree = Loop.Start();
        SynchronizationContext.SetSynchronizationContext(context);
        tree.Root.AddChild(new App());
        App.I.Settings.DevServerUrl = Server.Url;
    }

    public async Task DisposeAsync() { await Server.DisposeAsync(); Directory.Delete(_user, true); }
}

public class ServerClientTests : IClassFixture<GameClientFixture>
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
}
