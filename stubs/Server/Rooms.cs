// Stand-in for the game's server: lobby rooms and chat (GetRooms, JoinRoom, LeaveRoom, CreateRoom, SendChat).
using BriviNo.Core.Time;
using BriviNo.Shared;
using BriviNo.Shared.Storage;
using Microsoft.AspNetCore.SignalR;

namespace BriviNo.Server;

public sealed partial class Store
{
    public readonly List<StoredRoom> Rooms = new();
    public readonly Dictionary<Guid, List<ChatMessageDto>> RoomChat = new();   // recent lines per room

    private void SeedRooms()
    {
        foreach (var (name, realm, tc) in new[] { ("Goldleaf Hall", "goldleaf", "3+2"), ("Walnut Library", "walnut", "10+5"),
                                                  ("Emerald Garden", "emerald", "5+0"), ("Neon Bullet Club", "neon", "1+0") })
            AddRoom(name, realm, tc, 0, 3500, 64, true, false, true, "server");
    }

    public StoredRoom AddRoom(string name, string realm, string tc, int min, int max, int capacity, bool rated, bool subscribersOnly, bool official, string by)
    {
        var room = new StoredRoom(Guid.NewGuid(), name, realm, tc, TimeControl.Parse(tc).Category, min, max, capacity,
                                  rated, subscribersOnly, official, by, DateTimeOffset.UtcNow);
        lock (Gate) { Rooms.Add(room); RoomChat[room.RoomId] = new(); }
        return room;
    }

    /// <summary>Running games shown as a room's tables; part 2 fills them in.</summary>
    partial void AddTables(StoredRoom room, List<TableDto> tables);

    public List<TableDto> Tables(StoredRoom room)
    {
        var tables = new List<TableDto>();
        AddTables(room, tables);
        return tables;
    }

    public RoomSummaryDto Summary(StoredRoom r)
    {
        lock (Gate)
            return new RoomSummaryDto(r.RoomId, r.Name, r.RealmId, r.TimeControl, r.Pool, r.MinRating, r.MaxRating,
                Members.GetValueOrDefault("room:" + r.RoomId)?.Count ?? 0, r.Capacity, Tables(r).Sum(t => t.Spectators),
                r.Rated, r.SubscribersOnly, r.CreatedAt);
    }
}

public sealed partial class RealmsHub
{
    public RoomPageDto GetRooms(RoomQuery q)
    {
        List<RoomSummaryDto> all;
        lock (Store.Gate) all = Store.Rooms.Select(Store.Summary).ToList();
        var found = all.Where(r => (q.Pool is null || r.Pool == q.Pool)
                                && (q.NearRating is not { } n || (r.MinRating <= n && n <= r.MaxRating))
                                && (string.IsNullOrWhiteSpace(q.Search) || r.Name.Contains(q.Search.Trim(), StringComparison.OrdinalIgnoreCase)
                                    || r.RealmId.Contains(q.Search.Trim(), StringComparison.OrdinalIgnoreCase)))
                       .ToList();
        var sorted = q.Sort switch
        {
            "watched" => found.OrderByDescending(r => r.Spectators),
            "new" => found.OrderByDescending(r => r.CreatedAt),
            _ => found.OrderByDescending(r => r.Seated),
        };
        return new RoomPageDto(sorted.Skip(q.Skip).Take(q.Take).ToList(), found.Count, all.Sum(r => r.Seated));
    }

    public async Task<RoomDetailDto> JoinRoom(Guid id)
    {
        var room = FindRoom(id);
        var summary = Store.Summary(room);
        if (room.SubscribersOnly && !Shared.PlanRules.IsPaid(Tier)) throw Fail("This room is for Champion and Family members.");
        if (summary.Seated >= room.Capacity && !IsMember(RoomGroup(id))) throw Fail("Room is full.");
        await Enter(RoomGroup(id));
        lock (Store.Gate) return new RoomDetailDto(Store.Summary(room), Store.Tables(room), Store.RoomChat[id].TakeLast(30).ToList());
    }

    public Task LeaveRoom(Guid id) => Exit(RoomGroup(id));

    public async Task<RoomSummaryDto> CreateRoom(CreateRoomDto d)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) throw Fail("Room name is required.");
        if (d.SubscribersOnly && !Shared.PlanRules.IsPaid(Tier)) throw Fail("Subscriber rooms can be created by Champion and Family members.");
        var room = Store.AddRoom(d.Name.Trim(), d.RealmId, d.TimeControl, d.MinRating, d.MaxRating, d.Capacity, d.Rated, d.SubscribersOnly, false, Me);
        await Clients.All.SendAsync("RoomsChanged");
        return Store.Summary(room);
    }

    /// <summary>Pushed as ChatMessage to the whole room or game group, the sender included.</summary>
    public async Task SendChat(Guid? room, Guid? game, string text)
    {
        var group = room is { } r ? RoomGroup(r) : game is { } g ? GameGroup(g) : null;
        if (group is null || !IsMember(group)) throw Fail("Join the room or game first.");
        var body = ChatFilter.Clean(text ?? "").Cleaned.Trim();
        if (body.Length == 0) return;
        var pool = room is { } id ? FindRoom(id).Pool : RatingPool.Blitz;
        var msg = new ChatMessageDto(Guid.NewGuid(), room, room is null ? game : null, Me, MyName, Store.RatingInt(Me, pool), body, false, DateTimeOffset.UtcNow);
        if (room is { } rid) lock (Store.Gate) Store.RoomChat[rid].Add(msg);
        await Clients.Group(group).SendAsync("ChatMessage", msg);
    }

    private StoredRoom FindRoom(Guid id)
    {
        lock (Store.Gate) return Store.Rooms.FirstOrDefault(r => r.RoomId == id) ?? throw Fail("Room not found.");
    }
}
