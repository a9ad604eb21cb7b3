// Stand-in for the game's server: ASP.NET Core on loopback with the SignalR hub at /hubs/realms,
// POST /api/auth/game-token (accounts from accounts.json beside it) and GET /health.
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.SignalR;

namespace BriviNo.Server
{
    public static partial class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        /// <summary>Builds the server; <c>--urls</c> is honoured, loopback port 5080 otherwise.
        /// Tests call this with <c>--urls http://127.0.0.1:PORT</c>, then StartAsync/StopAsync.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:5080");
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.Services.AddDataProtection();
            builder.Services.AddSingleton<Store>();
            builder.Services.AddSingleton<IUserIdProvider, PlayerIdProvider>();
            builder.Services.AddSignalR();
            AddServices(builder.Services);
            var app = builder.Build();
            app.UseWebSockets();
            app.MapGet("/health", () => Results.Ok("ok"));
            app.MapPost("/api/auth/game-token", (SignIn req, Store store, IDataProtectionProvider dp) =>
                store.SignIn(req.Email, req.Password) is { } id
                    ? Results.Ok(new { token = dp.CreateProtector(PlayerIdProvider.Purpose).Protect(id) })
                    : Results.Unauthorized());
            app.MapHub<RealmsHub>("/hubs/realms");
            return app;
        }

        /// <summary>Other parts of the stand-in register their services (timers…) here.</summary>
        static partial void AddServices(IServiceCollection services);

        private sealed record SignIn(string Email, string Password, string? Client);
    }

    /// <summary>The user of a connection is its PlayerId: from the bearer token of game-token,
    /// else from the debug query <c>?dev_user=&amp;dev_name=</c> (a name maps to a stable id).
    /// So <c>Clients.User(playerId)</c> reaches every connection of a player.</summary>
    public sealed class PlayerIdProvider(Store store, IDataProtectionProvider dp) : IUserIdProvider
    {
        public const string Purpose = "brivino-game-token";

        public string? GetUserId(HubConnectionContext connection)
        {
            var http = connection.GetHttpContext();
            if (http is null) return null;
            var auth = http.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Bearer ", StringComparison.Ordinal))
            {
                try { return store.Known(dp.CreateProtector(Purpose).Unprotect(auth[7..])); }
                catch (System.Security.Cryptography.CryptographicException) { return null; }
            }
            var name = http.Request.Query["dev_name"].ToString().Trim();
            if (name.Length == 0) name = http.Request.Query["dev_user"].ToString().Trim();
            return name.Length == 0 ? null : store.DevPlayer(name);
        }
    }
}
