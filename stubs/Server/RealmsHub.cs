// Stand-in for the game's server: the SignalR hub at /hubs/realms. Its methods are spread over
// partial files (Social, Rooms, Part1Standings here; Games/Four in part 2).
using Microsoft.AspNetCore.SignalR;

namespace BriviNo.Server;

/// <summary>Each connection's user is its PlayerId (PlayerIdProvider), so <c>Clients.User(id)</c>
/// reaches all of a player's connections. Hub errors are <see cref="HubException"/> with the plain text.</summary>
public sealed partial class RealmsHub(Store store) : Hub
{
    private Store Store => store;
    private string Me => Context.UserIdentifier!;
    private string MyName => Store.Name(Me);
    private string Tier { get { lock (Store.Gate) return Store.Players[Me].SubscriptionTier; } }

    private static string RoomGroup(Guid id) => "room:" + id;
    private static string GameGroup(Guid id) => "game:" + id;

    /// <summary>Adds this connection to a hub group and records the player as a member of it.</summary>
    private async Task Enter(string group)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, group);
        lock (Store.Gate)
        {
            if (!Store.Members.TryGetValue(group, out var set)) Store.Members[group] = set = new();
            set.Add(Me);
        }
    }

    private async Task Exit(string group)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, group);
        lock (Store.Gate) if (Store.Members.TryGetValue(group, out var set)) set.Remove(Me);
    }

    private bool IsMember(string group) { lock (Store.Gate) return Store.Members.TryGetValue(group, out var s) && s.Contains(Me); }

    private IClientProxy Player(string id) => Clients.User(id);

    private static HubException Fail(string message) => new(message);

    public override async Task OnConnectedAsync()
    {
        if (Context.UserIdentifier is null) { Context.Abort(); return; }
        lock (Store.Gate) Store.Online[Me] = Store.Online.GetValueOrDefault(Me) + 1;
        Connected();
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.UserIdentifier is null) return;
        bool last;
        lock (Store.Gate)
        {
            var n = Store.Online.GetValueOrDefault(Me) - 1;
            if (last = n <= 0) Store.Online.Remove(Me); else Store.Online[Me] = n;
        }
        Disconnected(last);
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>Hooks for other parts: a connection of <see cref="Me"/> came or went (last = no other left).</summary>
    partial void Connected();
    partial void Disconnected(bool last);
}
