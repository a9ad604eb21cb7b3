/*
 * Signs the player in over HTTP to get a token, or connects under a dev user name, then keeps one
 * hub connection whose server pushes are re-raised as C# events on the main thread through
 * App.Post. ConnectAsync is the shared path for every sign-in: it disposes any old connection,
 * wires the handlers, starts the new one, fetches the profile, then starts a progress sync and a
 * blocked-list load without awaiting them. Remembered state (token, dev user, progress owner)
 * lives in app.Settings and is saved after each change. Every request method goes through Conn,
 * which throws when no connection exists.
 */
using BriviNo.Shared;
using BriviNo.Shared.Client;
using Godot;
using System.Net.Http.Json;

namespace BriviNo.Game.Core;

/// <summary>Sign-in (plus the dev-login shortcut for local testing) and the one
/// realms hub connection every multiplayer screen uses.</summary>
public sealed class RealmsClient : IAsyncDisposable
{
    private readonly App app;
    /// <summary>
    /// Assigned only after StartAsync succeeds, and set to null on sign-out, so a null value means
    /// there is no usable connection.
    /// </summary>
    private RealmsConnection? _conn;
    /// <summary>
    /// Null for dev-user connections. The token provider lambda reads this field each time it runs,
    /// so later changes to it are seen.
    /// </summary>
    private string? _token;

    public RealmsClient(App app)
    {
        this.app = app;
        Status = "offline";
    }

    public bool Connected => _conn?.IsConnected ?? false;
    public PlayerProfileDto? Profile { get; private set; }
    public string Status { get; private set; }

    public event Action<string>? StatusChanged;
    public event Action? RoomsChanged;
    public event Action<RoomSummaryDto>? RoomUpdated;
    public event Action<ChatMessageDto>? Chat;
    public event Action<QueueStatusDto>? Queue;
    public event Action<MatchFoundDto>? MatchFound;
    public event Action<GameStateDto>? GameUpdated;
    public event Action<GameEndDto>? GameEnded;
    public event Action<Guid, int>? Spectators;
    public event Action<Guid, string>? DrawOffered;
    public event Action<ConnectionNoticeDto>? OpponentConnection;
    public event Action<ChallengeDto>? ChallengeReceived;
    public event Action<string, string>? ChallengeClosed;
    public event Action<EmoteDto>? Emote;
    public event Action<FourMatchDto>? FourMatchFound;
    public event Action<FourStateDto>? FourState;
    public event Action<FourQueueDto>? FourQueueStatus;
    public event Action? Reconnected;
    public event Action? ProfileChanged;
    /// <summary>Fires after a progress sync has adopted the merged copy the
    /// server sent back.</summary>
    public event Action? ProgressSynced;

    /// <summary>
    /// Falls back to "Free" when there is no profile or the profile has no tier.
    /// </summary>
    public string Tier => Profile?.SubscriptionTier ?? "Free";
    public bool Paid => PlanRules.IsPaid(Tier);

    /// <summary>Local cache of the blocked players' ids. Loaded on connect.</summary>
    public HashSet<string> Blocked { get; } = new();

    /// <summary>Signs in with the realms account (email + password), stores
    /// the signed token, and connects. Throws InvalidOperationException with
    /// a plain message when the account is wrong.</summary>
    public async Task SignInAsync(string email, string password)
    {
        using var http = new System.Net.Http.HttpClient
        {
            BaseAddress = new Uri(Endpoints.Server),
            Timeout = TimeSpan.FromSeconds(15),
        };
        var response = await http.PostAsJsonAsync("/api/auth/game-token",
            new { email, password, client = "brivino-windows" });
        if (!response.IsSuccessStatusCode)
        {
            // A 401 gives the wrong-account message; any other failure shows the numeric status,
            // e.g. a 500 becomes "Sign-in failed (500).".
            throw new InvalidOperationException(response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                ? "Wrong email or password."
                : $"Sign-in failed ({(int)response.StatusCode}).");
        }
        // A body that deserializes to null also counts as a failed sign-in.
        var body = await response.Content.ReadFromJsonAsync<TokenResponse>()
            ?? throw new InvalidOperationException("Sign-in failed.");
        _token = body.Token;
        // Clearing the dev user means a later resume uses the token path rather than the dev
        // shortcut.
        app.Settings.DevUser = null;
        await ConnectAsync();
        // the token only outlives this run if the player asked to be remembered
        app.Settings.SavedToken = app.Settings.RememberMe ? _token : null;
        app.SaveSettings();
    }

    public bool SignedIn => Profile is not null;

    /// <summary>On startup: reconnect with the remembered token (or a remembered
    /// dev user) without making the player log in again. False if there's
    /// nothing remembered or the token has gone stale.</summary>
    public async Task<bool> TryResumeAsync()
    {
        var settings = app.Settings;
        // Resuming needs RememberMe plus at least one remembered credential, either a token or a
        // dev user.
        if (!settings.RememberMe || (settings.SavedToken is null && settings.DevUser is null))
        {
            return false;
        }
        try
        {
            // With only a dev user remembered, SavedToken is null, so ConnectAsync builds the
            // dev-user URL instead.
            _token = settings.SavedToken;
            await ConnectAsync();
            return Profile is not null;
        }
        catch
        {
            // Any failure forgets the saved token, but a remembered dev user is kept.
            settings.SavedToken = null;
            app.SaveSettings();
            Profile = null;
            return false;
        }
    }

    /// <summary>Drops the player back to the sign-in screen, forgetting the
    /// remembered session and disconnecting.</summary>
    public async Task SignOutAsync()
    {
        // The session is cleared and saved before disconnecting, so it is already forgotten even
        // if disposal throws.
        Profile = null;
        _token = null;
        app.Settings.SavedToken = null;
        app.Settings.DevUser = null;
        app.SaveSettings();
        if (_conn is not null)
        {
            // _conn is cleared before the await, so Connected and Conn report no connection while
            // disposal runs.
            var conn = _conn;
            _conn = null;
            await conn.DisposeAsync();
        }
        SetStatus("signed out");
    }

    /// <summary>Connects as a dev user without a token; the dev user is only
    /// remembered when the player asked to be remembered.</summary>
    public async Task DevSignInAsync(string user)
    {
        // A null token makes ConnectAsync take the dev-user path.
        _token = null;
        app.Settings.DevUser = user;
        app.Settings.SavedToken = null;
        await ConnectAsync();
        // forget the shortcut if login wasn't actually remembered
        if (!app.Settings.RememberMe)
        {
            app.Settings.DevUser = null;
        }
        app.SaveSettings();
    }

    private async Task ConnectAsync()
    {
        // Disposing the previous connection stops its handlers from raising events alongside the
        // new one.
        if (_conn is not null)
        {
            var old = _conn;
            _conn = null;
            await old.DisposeAsync();
        }
        var url = Endpoints.Server.TrimEnd('/') + "/hubs/realms";
        // The dev query is added only when there is no token, and the same name serves as both
        // user and display name, e.g. "alice" gives "?dev_user=alice&dev_name=alice".
        if (_token is null && app.Settings.DevUser is { } dev)
        {
            url += "?dev_user=" + Uri.EscapeDataString(dev) + "&dev_name=" + Uri.EscapeDataString(dev);
        }
        var conn = new RealmsConnection(url, () => Task.FromResult(_token));
        // State changes are marshalled to the main thread. A "reconnected" state also reloads the
        // profile, because it may have changed while the connection was down.
        conn.StateChanged += s => App.Post(() =>
        {
            Status = s;
            StatusChanged?.Invoke(s);
            // after a reconnect, reload the profile
            if (s == "reconnected")
            {
                Reconnected?.Invoke();
                _ = RefreshProfileAsync().ContinueWith(
                    t => GD.PushWarning("Profile refresh: " + t.Exception?.GetBaseException().Message),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        });
        // Handlers are registered before the connection starts, so pushes that arrive as soon as
        // it is up already have a handler.
        Wire(conn);
        SetStatus("connecting");
        try
        {
            await conn.StartAsync();
        }
        catch
        {
            await conn.DisposeAsync();
            throw;
        }
        _conn = conn;
        SetStatus("connected");
        // Profile is assigned on the continuation thread; only the ProfileChanged notification is
        // posted to the main thread.
        Profile = await conn.InvokeAsync<PlayerProfileDto>("GetProfile");
        App.Post(() => ProfileChanged?.Invoke());
        // Both calls are fire-and-forget; each one catches its own exceptions and logs a warning.
        _ = SyncProgressAsync(); // push local → adopt the merged copy back (async)
        _ = LoadBlockedAsync();
    }

    /// <summary>Pushes the local progress of the signed-in account and adopts
    /// the merged result the server sends back.</summary>
    public async Task SyncProgressAsync()
    {
        try
        {
            // The player id is captured before the await, so the merged copy is tagged with the
            // account whose progress was pushed.
            var me = Profile?.PlayerId;
            if (me is null || _conn is null) return;
            var s = app.Settings;
            // If a different account last owned the local progress, it is reset to empty before
            // pushing. A null owner, meaning no sync has happened on this device yet, pushes local
            // progress as it stands.
            if (s.ProgressOwner is not null && s.ProgressOwner != me)
            {
                // a different account signed in: don't carry the previous
                // account's progress over
                s.SetProgress(new ProgressDto(new(), null, 0, new(), null));
            }
            var merged = await _conn.InvokeAsync<ProgressDto>("SaveProgress", s.Progress());
            // The merged copy is adopted on the main thread; a null reply leaves local progress
            // and its owner unchanged.
            App.Post(() =>
            {
                if (merged is null) return;
                s.SetProgress(merged);
                s.ProgressOwner = me;
                app.SaveSettings();
                ProgressSynced?.Invoke();
            });
        }
        catch (Exception ex)
        {
            // A failed sync only logs a warning; local progress stays as it was for the next
            // attempt.
            GD.PushWarning("Progress sync: " + ex.Message);
        }
    }

    /// <summary>Best-effort push after local progress changed while online.</summary>
    public void PushProgress()
    {
        // Does nothing while offline; the next successful connect syncs whatever changed in the
        // meantime.
        if (Connected) _ = SyncProgressAsync();
    }

    private async Task LoadBlockedAsync()
    {
        try
        {
            // Goes through Conn, so a missing connection throws here and is caught by the handler
            // below as a warning.
            var list = await Conn.InvokeAsync<List<FriendDto>>("GetBlocked");
            App.Post(() =>
            {
                // The set is replaced wholesale on the main thread; a null reply leaves it empty.
                Blocked.Clear();
                foreach (var b in list ?? new List<FriendDto>()) Blocked.Add(b.PlayerId);
            });
        }
        catch (Exception ex) { GD.PushWarning("Blocked list: " + ex.Message); }
    }

    /// <summary>
    /// Status and StatusChanged are always updated on the main thread, including when the caller is
    /// on another thread.
    /// </summary>
    private void SetStatus(string s) => App.Post(() => { Status = s; StatusChanged?.Invoke(s); });

    /// <summary>Probes the server's health endpoint and, while not connected,
    /// reports it as online or offline.</summary>
    public async Task CheckServerAsync()
    {
        // Skipped while connected, so the probe cannot overwrite the hub's own status.
        if (Connected) return;
        bool up = false;
        try
        {
            using var http = new System.Net.Http.HttpClient
                { BaseAddress = new Uri(Endpoints.Server), Timeout = TimeSpan.FromSeconds(8) };
            using var r = await http.GetAsync("/health");
            up = r.IsSuccessStatusCode;
            if (!up) GD.PushWarning($"Server check: {(int)r.StatusCode} from {Endpoints.Server}/health");
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one, falling back to the
            // outer message.
            GD.PushWarning($"Server check: can't reach {Endpoints.Server} ({ex.InnerException?.Message ?? ex.Message})");
        }
        App.Post(() =>
        {
            // Re-checked on the main thread after the probe: only the idle statuses are replaced,
            // so "connecting", "connected" or "reconnected" set in the meantime survive.
            if (!Connected && Status is "offline" or "online" or "signed out")
            {
                Status = up ? "online" : "offline";
                StatusChanged?.Invoke(Status);
            }
        });
    }

    /// <summary>
    /// Each hub method name must match the server's name exactly; every handler posts to the main
    /// thread before raising its event.
    /// </summary>
    private void Wire(RealmsConnection c)
    {
        c.On("RoomsChanged", () => App.Post(() => RoomsChanged?.Invoke()));
        c.On<RoomSummaryDto>("RoomUpdated", r => App.Post(() => RoomUpdated?.Invoke(r)));
        c.On<ChatMessageDto>("ChatMessage", m => App.Post(() => Chat?.Invoke(m)));
        c.On<QueueStatusDto>("QueueStatus", q => App.Post(() => Queue?.Invoke(q)));
        c.On<MatchFoundDto>("MatchFound", m => App.Post(() => MatchFound?.Invoke(m)));
        c.On<GameStateDto>("GameUpdated", g => App.Post(() => GameUpdated?.Invoke(g)));
        c.On<GameEndDto>("GameEnded", e => App.Post(() => GameEnded?.Invoke(e)));
        c.On<Guid, int>("SpectatorCount", (g, n) => App.Post(() => Spectators?.Invoke(g, n)));
        c.On<Guid, string>("DrawOffered", (g, p) => App.Post(() => DrawOffered?.Invoke(g, p)));
        c.On<ConnectionNoticeDto>("OpponentConnection", n => App.Post(() => OpponentConnection?.Invoke(n)));
        c.On<ChallengeDto>("ChallengeReceived", ch => App.Post(() => ChallengeReceived?.Invoke(ch)));
        c.On<string, string>("ChallengeClosed", (code, why) => App.Post(() => ChallengeClosed?.Invoke(code, why)));
        c.On<EmoteDto>("Emote", e => App.Post(() => Emote?.Invoke(e)));
        c.On<FourMatchDto>("FourMatchFound", m => App.Post(() => FourMatchFound?.Invoke(m)));
        c.On<FourStateDto>("FourState", s => App.Post(() => FourState?.Invoke(s)));
        c.On<FourQueueDto>("FourQueueStatus", q => App.Post(() => FourQueueStatus?.Invoke(q)));
    }

    /// <summary>
    /// Because the methods below are not async, a missing connection throws at the call itself
    /// rather than inside a returned task.
    /// </summary>
    private RealmsConnection Conn => _conn ?? throw new InvalidOperationException("Not signed in.");

    public Task<RoomPageDto> GetRoomsAsync(RoomQuery q) => Conn.InvokeAsync<RoomPageDto>("GetRooms", q);
    public Task<RoomDetailDto> JoinRoomAsync(Guid id) => Conn.InvokeAsync<RoomDetailDto>("JoinRoom", id);
    public Task LeaveRoomAsync(Guid id) => Conn.InvokeAsync("LeaveRoom", id);
    public Task<RoomSummaryDto> CreateRoomAsync(CreateRoomDto dto) => Conn.InvokeAsync<RoomSummaryDto>("CreateRoom", dto);
    public Task SendChatAsync(Guid? room, Guid? game, string text) => Conn.InvokeAsync("SendChat", room, game, text);
    public Task<QueueStatusDto> QueueAsync(MatchRequestDto req) => Conn.InvokeAsync<QueueStatusDto>("QueueForMatch", req);
    public Task CancelQueueAsync() => Conn.InvokeAsync("CancelQueue");
    public Task<GameStateDto> WatchAsync(Guid game) => Conn.InvokeAsync<GameStateDto>("WatchGame", game);
    public Task<bool> MoveAsync(Guid game, string uci) => Conn.InvokeAsync<bool>("MakeMove", new MoveDto(game, uci));
    public Task ResignAsync(Guid game) => Conn.InvokeAsync("Resign", game);
    public Task OfferDrawAsync(Guid game) => Conn.InvokeAsync("OfferDraw", game);
    public Task<List<LeaderboardEntryDto>> GetLeaderboardAsync(RatingPool pool, int take = 50)
        => Conn.InvokeAsync<List<LeaderboardEntryDto>>("GetLeaderboard", pool, take);
    /// <summary>
    /// Profile is replaced with the server's copy, and listeners are notified on the main thread.
    /// </summary>
    public async Task RefreshProfileAsync()
    {
        Profile = await Conn.InvokeAsync<PlayerProfileDto>("GetProfile");
        App.Post(() => ProfileChanged?.Invoke());
    }
    public Task<MatchFoundDto?> GetCurrentGameAsync() => Conn.InvokeAsync<MatchFoundDto?>("GetCurrentGame");
    public Task<List<GameSummaryDto>> GetMyGamesAsync(int skip, int take)
        => Conn.InvokeAsync<List<GameSummaryDto>>("GetMyGames", skip, take);
    public Task<GameRecordDto?> GetGameAsync(Guid id) => Conn.InvokeAsync<GameRecordDto?>("GetGame", id);
    public Task<List<RatingPointDto>> GetRatingHistoryAsync(RatingPool pool, int take = 200)
        => Conn.InvokeAsync<List<RatingPointDto>>("GetRatingHistory", pool, take);
    public Task<List<FriendDto>> GetFriendsAsync() => Conn.InvokeAsync<List<FriendDto>>("GetFriends");
    public Task<List<FriendDto>> GetBlockedAsync() => Conn.InvokeAsync<List<FriendDto>>("GetBlocked");
    public Task<FriendDto?> AddFriendAsync(string name) => Conn.InvokeAsync<FriendDto?>("AddFriend", name);
    public Task RemoveFriendAsync(string id) => Conn.InvokeAsync("RemoveFriend", id);
    /// <summary>
    /// Blocking reloads the whole list from the server, whereas unblocking only removes the id
    /// locally, on the main thread where the set is otherwise changed.
    /// </summary>
    public async Task BlockAsync(string name) { await Conn.InvokeAsync("BlockPlayer", name); await LoadBlockedAsync(); }
    public async Task UnblockAsync(string id) { await Conn.InvokeAsync("UnblockPlayer", id); App.Post(() => Blocked.Remove(id)); }
    /// <summary>Sends an in-game emote when online; a no-op offline (vs-AI).</summary>
    public Task SendEmoteAsync(Guid gameId, string emote)
        => Connected ? Conn.InvokeAsync("SendEmote", gameId, emote) : Task.CompletedTask;

    public Task<RealmWarsDto> GetRealmWarsAsync() => Conn.InvokeAsync<RealmWarsDto>("GetRealmWars");
    public Task<RealmWarsDto> JoinRealmAsync(string realm) => Conn.InvokeAsync<RealmWarsDto>("JoinRealm", realm);
    public Task<ArenaDto> GetArenaAsync() => Conn.InvokeAsync<ArenaDto>("GetArena");
    public Task<FourQueueDto> FourQueueAsync(string mode) => Conn.InvokeAsync<FourQueueDto>("FourQueue", mode);
    /// <summary>
    /// Leaving the queue and resigning are no-ops offline instead of throwing "Not signed in.".
    /// </summary>
    public Task FourLeaveQueueAsync() => Connected ? Conn.InvokeAsync("FourLeaveQueue") : Task.CompletedTask;
    public Task<bool> FourMoveAsync(Guid gameId, int from, int to) => Conn.InvokeAsync<bool>("FourMove", gameId, from, to);
    public Task FourResignAsync(Guid gameId) => Connected ? Conn.InvokeAsync("FourResign", gameId) : Task.CompletedTask;
    public Task<FourStateDto?> FourCurrentAsync() => Conn.InvokeAsync<FourStateDto?>("FourCurrent");
    public Task ReportAsync(ReportDto r) => Conn.InvokeAsync("ReportPlayer", r);

    /// <summary>Tells the server the game window is going away during the
    /// given game; a no-op when offline.</summary>
    public Task WindowLeftAsync(Guid gameId) =>
        Connected ? Conn.InvokeAsync("WindowLeft", gameId) : Task.CompletedTask;

    public Task<ChallengeDto> CreateChallengeAsync(ChallengeRequestDto r) => Conn.InvokeAsync<ChallengeDto>("CreateChallenge", r);
    /// <summary>
    /// Only accepting normalizes the code, e.g. " ab12 " becomes "AB12"; declining and cancelling
    /// send the code exactly as given.
    /// </summary>
    public Task AcceptChallengeAsync(string code) => Conn.InvokeAsync("AcceptChallenge", code.Trim().ToUpperInvariant());
    public Task DeclineChallengeAsync(string code) => Conn.InvokeAsync("DeclineChallenge", code);
    public Task CancelChallengeAsync(string code) => Conn.InvokeAsync("CancelChallenge", code);

    /// <summary>
    /// Only the connection is disposed; the profile, token and saved settings are left as they are.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_conn is not null)
        {
            await _conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Shape of the token endpoint's JSON reply; ReadFromJsonAsync matches the property name
    /// without regard to case.
    /// </summary>
    private sealed record TokenResponse(string Token);
}
