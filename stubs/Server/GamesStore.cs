// Stand-in for the game's server: live two-player games — quick-match queue, challenges, moves, clocks,
// flag fall, abandonment and game end with ratings — on Core's MatchmakingPool, ChessGame, ChessClock and FideElo.
using BriviNo.Core.Matchmaking;
using BriviNo.Core.Rating;
using BriviNo.Core.Rules;
using BriviNo.Core.Time;
using BriviNo.Shared;
using BriviNo.Shared.Storage;
using Microsoft.AspNetCore.SignalR;

namespace BriviNo.Server;

/// <summary>A push to one player (all their connections) or to a hub group, sent after the Store's lock is released.</summary>
public sealed record Push(string? User, string? Group, string Method, params object?[] Args)
{
    public static async Task Send(IHubClients<IClientProxy> c, List<Push> pushes)
    {
        foreach (var p in pushes) await (p.User is { } u ? c.User(u) : c.Group(p.Group!)).SendCoreAsync(p.Method, p.Args);
    }
}

public sealed class LiveGame(string whiteId, string blackId, string tc, bool rated, string realm)
{
    public readonly Guid Id = Guid.NewGuid();
    public readonly string WhiteId = whiteId, BlackId = blackId, Tc = tc, Realm = realm;
    public readonly bool Rated = rated;
    public readonly ChessGame Game = new();
    public readonly ChessClock Clock = new(TimeControl.Parse(tc));
    public readonly List<int> ClockAfter = new();                              // mover's clock after each ply
    public readonly Dictionary<string, DateTimeOffset> Away = new();           // player → lost connection at
    public readonly DateTimeOffset Started = DateTimeOffset.UtcNow;
    public DateTimeOffset MovedAt = DateTimeOffset.UtcNow;                     // start, or the last move
    public string? DrawOffer;
    public int Peak;
    public RatingPool Pool => Clock.Control.Category;
    public string Group => "game:" + Id;
    public string IdOf(PieceColor c) => c == PieceColor.White ? WhiteId : BlackId;
    public PieceColor? ColorOf(string id) => id == WhiteId ? PieceColor.White : id == BlackId ? PieceColor.Black : null;
}

public sealed partial class Store
{
    public const int AbandonSeconds = 30;
    public const int FirstMoveSeconds = 20;                                    // each side's first move, else the game is aborted
    public readonly MatchmakingPool Queue = new();
    public readonly Dictionary<string, string?> QueueRealm = new();
    public readonly Dictionary<Guid, LiveGame> Live = new();
    public readonly Dictionary<string, ChallengeDto?> Challenges = new();      // by code; null once taken
    public readonly List<Push> Outbox = new();                                 // sent by the ticker, after the hub call returned

    public LiveGame? GameOf(string id) => Live.Values.FirstOrDefault(g => g.ColorOf(id) is not null);

    /// <summary>Starts a game and queues a personal MatchFound for each player.</summary>
    public LiveGame StartGame(string white, string black, string tc, bool rated, string? realm)
    {
        var g = new LiveGame(white, black, tc, rated, PlanRules.AllRealms.Contains(realm) ? realm! : "goldleaf");
        Live[g.Id] = g;
        Playing.Add(white); Playing.Add(black);
        foreach (var id in new[] { white, black }) Outbox.Add(new Push(id, null, "MatchFound", MatchFor(g, id)));
        return g;
    }

    public MatchFoundDto MatchFor(LiveGame g, string id)
    {
        var (me, opp) = (Rating(id, g.Pool), Rating(id == g.WhiteId ? g.BlackId : g.WhiteId, g.Pool));
        var (win, draw, loss) = FideElo.Preview(me, opp.Rating, DateTime.UtcNow.Year);
        return new MatchFoundDto(g.Id, g.WhiteId, Name(g.WhiteId), RatingInt(g.WhiteId, g.Pool), g.BlackId, Name(g.BlackId),
            RatingInt(g.BlackId, g.Pool), g.Tc, g.Rated, g.Realm, FideElo.ExpectedScore(me.Rating, opp.Rating), win, draw, loss);
    }

    public int Spectators(LiveGame g) => Members.TryGetValue(g.Group, out var s) ? s.Count(p => g.ColorOf(p) is null) : 0;

    public GameStateDto State(LiveGame g)
    {
        var m = g.Game.Moves;
        string Taken(PieceColor by) => string.Concat(m.Where(x => !x.Captured.IsEmpty && x.Captured.Color != by).Select(x => x.Captured));
        long Ms(PieceColor c) => (long)g.Clock.Remaining(c).TotalMilliseconds;
        return new GameStateDto(g.Id, g.Game.Position.ToFen(), m.Count > 0 ? m[^1].Move.ToUci() : null, m.Count > 0 ? m[^1].San : null,
            m.Select(x => x.San).ToList(), Ms(PieceColor.White), Ms(PieceColor.Black), g.Game.Position.SideToMove.ToString().ToLowerInvariant(),
            g.Game.IsOver ? g.Game.Result.ToString() : "Playing", Spectators(g), Taken(PieceColor.White), Taken(PieceColor.Black));
    }

    /// <summary>GameUpdated to the game group; when the game is over, it is finished too.</summary>
    public void Updated(LiveGame g, List<Push> o)
    {
        o.Add(new Push(null, g.Group, "GameUpdated", State(g)));
        if (g.Game.IsOver) End(g, o);
    }

    /// <summary>Rates (when rated) and records the finished game, then pushes GameEnded.</summary>
    private void End(LiveGame g, List<Push> o)
    {
        g.Clock.Stop();
        Live.Remove(g.Id);
        var game = g.Game;
        var result = game.Termination == Termination.Aborted ? "*"
            : game.Result switch { GameResult.WhiteWins => "1-0", GameResult.BlackWins => "0-1", _ => "1/2-1/2" };
        var rated = g.Rated && result != "*";
        var (w, b) = (Rating(g.WhiteId, g.Pool), Rating(g.BlackId, g.Pool));
        var (wu, bu, nw, nb) = FideElo.ApplyGame(w, b, result == "1-0" ? 1 : result == "0-1" ? 0 : 0.5, DateTime.UtcNow.Year);
        StoredRatingChange Change(string id, RatingUpdate u, PlayerRating n) =>
            new(id, g.Pool, u.OldRating, rated ? u.NewRating : u.OldRating, rated ? u.K : 0, u.Expected, u.Score, rated && n.HasReached2400);
        var (wc, bc) = (Change(g.WhiteId, wu, nw), Change(g.BlackId, bu, nb));
        var pgn = game.ToPgn(Name(g.WhiteId), Name(g.BlackId));
        var moves = game.Moves.Select((m, i) => new StoredMove(i + 1, m.Move.ToUci(), m.San, m.FenAfter, g.ClockAfter[i], 0)).ToList();
        Finish(new FinishedGame(g.Id, null, g.WhiteId, g.BlackId, g.Realm, g.Tc, g.Pool, rated, result, game.Termination.ToString(), pgn,
            moves, g.Peak, g.Started, DateTimeOffset.UtcNow, wc, bc, (int)Math.Abs(w.Rating - b.Rating), 0, 0));
        RatingChangeDto Dto(StoredRatingChange c) => new(c.PlayerId, (int)Math.Round(c.Before), (int)Math.Round(c.After), c.K);
        o.Add(new Push(null, g.Group, "GameEnded", new GameEndDto(g.Id, result, game.Termination.ToString(), pgn, Dto(wc), Dto(bc))));
    }

    /// <summary>Ticker step: flag fall, abandonment, abort without a first move, and once a second the queue (pairs start games; the rest get QueueStatus).</summary>
    public void TickGames(DateTimeOffset now, bool second, List<Push> o)
    {
        foreach (var g in Live.Values.ToList())
        {
            if (g.Clock.CheckFlag() is { } flag) g.Game.Timeout(flag);
            foreach (var (id, at) in g.Away) if (now - at > TimeSpan.FromSeconds(AbandonSeconds)) g.Game.Abandon(g.ColorOf(id)!.Value);
            if (g.Game.Moves.Count < 2 && now - g.MovedAt > TimeSpan.FromSeconds(FirstMoveSeconds)) g.Game.Abort();
            if (g.Game.IsOver) Updated(g, o);
        }
        if (!second) return;
        foreach (var (a, b) in Queue.TakePairs(now).Select(p => Random.Shared.Next(2) == 0 ? (p.First, p.Second) : (p.Second, p.First)))
            StartGame(a.PlayerId, b.PlayerId, a.TimeControl.ToString(), a.Rated, QueueRealm.GetValueOrDefault(a.PlayerId));
        foreach (var t in Queue.Tickets)
            o.Add(new Push(t.PlayerId, null, "QueueStatus", new QueueStatusDto(true, MatchmakingPool.WindowFor(now - t.EnqueuedAt),
                (int)(now - t.EnqueuedAt).TotalSeconds, Queue.Count)));
    }

    /// <summary>Running games as tables of the rooms with their time control or realm.</summary>
    partial void AddTables(StoredRoom room, List<TableDto> tables)
    {
        lock (Gate)
            foreach (var g in Live.Values.Where(g => g.Tc == room.TimeControl || g.Realm == room.RealmId))
                tables.Add(new TableDto(tables.Count + 1, new PlayerSeatDto(g.WhiteId, Name(g.WhiteId), RatingInt(g.WhiteId, g.Pool)),
                    new PlayerSeatDto(g.BlackId, Name(g.BlackId), RatingInt(g.BlackId, g.Pool)), g.Id, "playing", Spectators(g)));
    }
}
