using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

namespace BriviNo.Shared.Client;

/// <summary>
/// Thin wrapper over a SignalR <see cref="HubConnection"/> (default JSON protocol) with automatic
/// reconnect. StateChanged raises the words the UI translates: connecting, connected, reconnecting,
/// reconnected, offline. Hub errors reach the caller as the server's plain message.
/// </summary>
public sealed class RealmsConnection : IAsyncDisposable
{
    private const string HubPrefix = "HubException: ";
    private readonly HubConnection _hub;

    public event Action<string>? StateChanged;

    public RealmsConnection(string url, Func<Task<string?>> accessToken)
    {
        _hub = new HubConnectionBuilder()
            .WithUrl(url, o => o.AccessTokenProvider = accessToken)
            .WithAutomaticReconnect()
            .Build();
        _hub.Reconnecting += _ => Raise("reconnecting");
        _hub.Reconnected += _ => Raise("reconnected");
        _hub.Closed += _ => Raise("offline");
    }

    public bool IsConnected => _hub.State == HubConnectionState.Connected;

    public async Task StartAsync()
    {
        StateChanged?.Invoke("connecting");
        await _hub.StartAsync();
        StateChanged?.Invoke("connected");
    }

    public async Task<T> InvokeAsync<T>(string method, params object?[] args)
    {
        try { return (T)(await _hub.InvokeCoreAsync(method, typeof(T), args))!; }
        catch (HubException ex) { throw Plain(ex); }
    }

    public async Task InvokeAsync(string method, params object?[] args)
    {
        try { await _hub.InvokeCoreAsync(method, args); }
        catch (HubException ex) { throw Plain(ex); }
    }

    public IDisposable On(string method, Action handler) => _hub.On(method, handler);
    public IDisposable On<T1>(string method, Action<T1> handler) => _hub.On(method, handler);
    public IDisposable On<T1, T2>(string method, Action<T1, T2> handler) => _hub.On(method, handler);

    public ValueTask DisposeAsync() => _hub.DisposeAsync();

    private Task Raise(string state)
    {
        StateChanged?.Invoke(state);
        return Task.CompletedTask;
    }

    // "An unexpected error occurred invoking 'X' on the server. HubException: Room not found." → "Room not found."
    private static HubException Plain(HubException ex)
    {
        var i = ex.Message.IndexOf(HubPrefix, StringComparison.Ordinal);
        return i < 0 ? ex : new HubException(ex.Message[(i + HubPrefix.Length)..], ex);
    }
}
