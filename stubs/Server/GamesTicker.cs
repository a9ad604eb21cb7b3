// Stand-in for the game's server: its game timer — matchmaking, flag fall, abandonment, four-player queue
// and bot turns — and the pushes that follow a hub call after it has returned.
using Microsoft.AspNetCore.SignalR;

namespace BriviNo.Server;

public sealed class GamesTicker(Store store, IHubContext<RealmsHub> hub) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
        for (int n = 0; await timer.WaitForNextTickAsync(stop); n++)
        {
            var o = new List<Push>();
            try
            {
                lock (store.Gate)
                {
                    var now = DateTimeOffset.UtcNow;
                    store.TickGames(now, n % 5 == 0, o);
                    store.TickFour(now, n % 5 == 0, o);
                    o.AddRange(store.Outbox);
                    store.Outbox.Clear();
                }
                await Push.Send(hub.Clients, o);
            }
            catch (Exception e) { Console.Error.WriteLine(e); }
        }
    }
}

public static partial class Program
{
    static partial void AddServices(IServiceCollection services) => services.AddHostedService<GamesTicker>();
}
