// Stand-in for the game's server: hub methods of online four-player chess (FourQueue, FourLeaveQueue,
// FourCurrent, FourMove, FourResign) on the Store's four-player games.
using BriviNo.Shared;

namespace BriviNo.Server;

public sealed partial class RealmsHub
{
    public FourQueueDto FourQueue(string mode)
    {
        mode = mode == "Teams" ? mode : "FreeForAll";
        var now = DateTimeOffset.UtcNow;
        lock (Store.Gate)
        {
            // A player whose seat is out (resigned, or turned to stone) may queue again while the others play on.
            if (Store.FourOf(Me) is { Game.IsOver: false } g && g.Game.Alive[Array.IndexOf(g.Seats, Me)]) throw Fail("Finish your current game first.");
            Store.FourWaiting[Me] = (mode, now);
            return Store.FourStatus(mode, now);
        }
    }

    public void FourLeaveQueue() { lock (Store.Gate) Store.FourWaiting.Remove(Me); }

    public FourStateDto? FourCurrent() { lock (Store.Gate) return Store.FourOf(Me) is { } g ? Store.FourState(g) : null; }

    /// <summary>False unless it is the caller's seat's turn and from→to is one of FourGame's legal moves.</summary>
    public async Task<bool> FourMove(Guid id, int from, int to)
    {
        var o = new List<Push>();
        lock (Store.Gate)
        {
            if (Store.Fours.FirstOrDefault(x => x.Id == id) is not { Game.IsOver: false } g || g.Seats[g.Game.Turn] != Me) return false;
            var m = g.Game.LegalMoves(g.Game.Turn).FirstOrDefault(x => x.From == from && x.To == to);
            if (m.From == m.To) return false;
            Store.FourAct(g, $"m:{from}:{to}", () => g.Game.Play(m), o);
        }
        await Push.Send(Clients, o);
        return true;
    }

    public async Task FourResign(Guid id)
    {
        var o = new List<Push>();
        lock (Store.Gate)
        {
            if (Store.Fours.FirstOrDefault(x => x.Id == id) is not { } g || Array.IndexOf(g.Seats, Me) is var seat && (seat < 0 || !g.Game.Alive[seat])) return;
            Store.FourAct(g, $"r:{seat}", () => g.Game.Resign(seat), o);
        }
        await Push.Send(Clients, o);
    }
}
