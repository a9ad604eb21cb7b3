// Stand-in for the game's server: online four-player chess — queue per mode, games on Core's FourGame with
// FourBots in empty seats, actions as the client replays them ("m:from:to", "r:seat"), a clock per seat.
using BriviNo.Core.Four;
using BriviNo.Shared;

namespace BriviNo.Server;

public sealed class FourLive(string mode, string?[] seats, string[] names)
{
    public const int BaseSeconds = 300, Increment = 2;
    public readonly Guid Id = Guid.NewGuid();
    public readonly string Mode = mode;
    public readonly FourGame Game = new(mode == "Teams" ? FourMode.Teams : FourMode.FreeForAll);
    public readonly string?[] Seats = seats;                                   // player id per seat; null = bot
    public readonly string[] Names = names;
    public readonly FourBot Bot = new(FourBotLevel.Hard);
    public readonly List<string> Actions = new();
    public readonly long[] ClockMs = Enumerable.Repeat(BaseSeconds * 1000L, 4).ToArray();
    public DateTimeOffset TurnAt = DateTimeOffset.UtcNow;
    /// <summary>Time left to the seat on turn.</summary>
    public long Left(DateTimeOffset now) => ClockMs[Game.Turn] - (long)(now - TurnAt).TotalMilliseconds;
}

public sealed partial class Store
{
    public const int FourBotWait = 25;                                         // seconds before bots fill the seats
    public static readonly TimeSpan BotDelay = TimeSpan.FromMilliseconds(600);
    public readonly Dictionary<string, (string Mode, DateTimeOffset At)> FourWaiting = new();
    public readonly List<FourLive> Fours = new();

    public FourLive? FourOf(string id) => Fours.LastOrDefault(g => g.Seats.Contains(id));

    public FourQueueDto FourStatus(string mode, DateTimeOffset now)
    {
        var w = FourWaiting.Values.Where(x => x.Mode == mode).Select(x => x.At).ToList();
        return new(mode, w.Count, Math.Max(0, FourBotWait - (w.Count == 0 ? 0 : (int)(now - w.Min()).TotalSeconds)));
    }

    public FourStateDto FourState(FourLive g) => new(g.Id, g.Actions.ToList(), (long[])g.ClockMs.Clone(), g.Game.IsOver);

    /// <summary>Charges the seat on turn (a move earns the increment), plays the action, sends FourState to every human seat.</summary>
    public void FourAct(FourLive g, string action, Action play, List<Push> o)
    {
        var now = DateTimeOffset.UtcNow;
        g.ClockMs[g.Game.Turn] = Math.Max(0, g.Left(now)) + (action[0] == 'm' ? FourLive.Increment * 1000 : 0);
        play();
        g.Actions.Add(action);
        g.TurnAt = now;
        foreach (var id in g.Seats.OfType<string>()) o.Add(new Push(id, null, "FourState", FourState(g)));
    }

    /// <summary>Ticker step: a game per mode at four players or after the bot wait, bot turns, flag fall
    /// (the seat resigns), and once a second FourQueueStatus to those still waiting.</summary>
    public void TickFour(DateTimeOffset now, bool second, List<Push> o)
    {
        foreach (var mode in new[] { "FreeForAll", "Teams" })
        {
            var w = FourWaiting.Where(x => x.Value.Mode == mode).OrderBy(x => x.Value.At).Select(x => x.Key).Take(4).ToList();
            if (w.Count == 4 || w.Count > 0 && now - FourWaiting[w[0]].At >= TimeSpan.FromSeconds(FourBotWait)) FourStart(mode, w, o);
        }
        foreach (var g in Fours.Where(g => !g.Game.IsOver))
        {
            int t = g.Game.Turn;
            if (g.Left(now) <= 0) FourAct(g, $"r:{t}", () => g.Game.Resign(t), o);
            else if (g.Seats[t] is null && now - g.TurnAt >= BotDelay && g.Bot.Choose(g.Game) is { } m)
                FourAct(g, $"m:{m.From}:{m.To}", () => g.Game.Play(m), o);
        }
        if (second) foreach (var (id, q) in FourWaiting) o.Add(new Push(id, null, "FourQueueStatus", FourStatus(q.Mode, now)));
    }

    /// <summary>Humans take the first seats, bots the rest; the game exists before FourMatchFound goes out.</summary>
    private void FourStart(string mode, List<string> humans, List<Push> o)
    {
        var seats = Enumerable.Range(0, 4).Select(i => humans.ElementAtOrDefault(i)).ToArray();
        var g = new FourLive(mode, seats, seats.Select(id => id is null ? "Computer" : Name(id)).ToArray());
        Fours.Add(g);
        foreach (var (id, seat) in humans.Select((id, i) => (id, i)))
        {
            FourWaiting.Remove(id);
            o.Add(new Push(id, null, "FourMatchFound", new FourMatchDto(g.Id, mode, seat, g.Names, seats.Select(s => s is null).ToArray(),
                "goldleaf", FourLive.BaseSeconds, FourLive.Increment)));
        }
    }
}
