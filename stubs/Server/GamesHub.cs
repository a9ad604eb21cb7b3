// Stand-in for the game's server: hub methods of online two-player games (quick match, moves, resign, draw,
// emotes, spectating, resume, connection notices) and challenges, on the Store's live games.
using BriviNo.Core.Matchmaking;
using BriviNo.Core.Rules;
using BriviNo.Core.Time;
using BriviNo.Shared;
using Microsoft.AspNetCore.SignalR;

namespace BriviNo.Server;

public sealed partial class RealmsHub
{
    public QueueStatusDto QueueForMatch(MatchRequestDto req)
    {
        var tc = TimeControl.Parse(req.TimeControl);
        lock (Store.Gate)
        {
            if (Store.Playing.Contains(Me)) throw Fail("Finish your current game first.");
            CheckRatedLimit(Me, req.Rated);
            Store.Queue.Enqueue(new MatchTicket(Me, Store.Rating(Me, tc.Category).Rating, tc, req.Rated, DateTimeOffset.UtcNow));
            Store.QueueRealm[Me] = req.PreferredRealmId;
            return new QueueStatusDto(true, MatchmakingPool.WindowFor(TimeSpan.Zero), 0, Store.Queue.Count);
        }
    }

    /// <summary>The free plan's limit on rated games a day stays in force on every way a rated game starts.</summary>
    private void CheckRatedLimit(string id, bool rated)
    {
        if (rated && !PlanRules.IsPaid(Store.Players[id].SubscriptionTier) && Store.Finished.Count(f => f.Rated
                && f.EndedAt.UtcDateTime.Date == DateTime.UtcNow.Date && Store.ScoreOf(f, id) is not null) >= PlanRules.FreeRatedGamesPerDay)
            throw Fail(id == Me
                ? "Free accounts play 10 rated games a day — you've played them all today. Play a casual game, or become a Champion for unlimited rated games."
                : $"{Store.Name(id)} has played all of today's rated games on the free plan. Make it a casual game.");
    }

    public void CancelQueue() { lock (Store.Gate) Store.Queue.Remove(Me); }

    public MatchFoundDto? GetCurrentGame() { lock (Store.Gate) return Store.GameOf(Me) is { } g ? Store.MatchFor(g, Me) : null; }

    /// <summary>Players and spectators join the game group; a spectator also updates SpectatorCount.</summary>
    public async Task<GameStateDto> WatchGame(Guid id)
    {
        LiveGame g;
        lock (Store.Gate) g = Store.Live.GetValueOrDefault(id) ?? throw Fail("Game not found.");
        await Enter(g.Group);
        GameStateDto s;
        lock (Store.Gate) { s = Store.State(g); g.Peak = Math.Max(g.Peak, s.Spectators); }
        if (g.ColorOf(Me) is null) await Clients.Group(g.Group).SendAsync("SpectatorCount", id, s.Spectators);
        return s;
    }

    /// <summary>False unless the caller is on move in a live game and the UCI move is legal.</summary>
    public async Task<bool> MakeMove(MoveDto m)
    {
        var o = new List<Push>();
        bool ok = false;
        lock (Store.Gate)
        {
            if (Store.Live.GetValueOrDefault(m.GameId) is not { } g) return false;
            var side = g.Game.Position.SideToMove;
            if (g.IdOf(side) != Me) return false;
            if (g.Clock.CheckFlag() is { } flag) g.Game.Timeout(flag);
            else
            {
                try { g.Game.Play(m.Uci); } catch (Exception) { return false; }
                g.Clock.Press(side);
                if (g.Clock.Flagged) g.Game.Timeout(side);
                g.ClockAfter.Add((int)g.Clock.Remaining(side).TotalMilliseconds);
                g.DrawOffer = null;
                g.MovedAt = DateTimeOffset.UtcNow;
                ok = true;
            }
            Store.Updated(g, o);
        }
        await Push.Send(Clients, o);
        return ok;
    }

    public Task Resign(Guid id) => Act(id, (g, c, o) => g.Game.Resign(c));

    /// <summary>Accepts the opponent's pending offer, else offers a draw.</summary>
    public Task OfferDraw(Guid id) => Act(id, (g, c, o) =>
    {
        if (g.DrawOffer is { } by && by != Me) g.Game.AgreeDraw();
        else { g.DrawOffer = Me; o.AddRange(new[] { g.WhiteId, g.BlackId }.Select(p => new Push(p, null, "DrawOffered", id, Me))); }
    });

    public Task SendEmote(Guid id, string emote) => Act(id, (g, c, o) =>
    {
        if (Emotes.All.Contains(emote)) o.Add(new Push(null, g.Group, "Emote", new EmoteDto(id, Me, emote)));
    });

    public void WindowLeft(Guid id) { }

    private async Task Act(Guid id, Action<LiveGame, PieceColor, List<Push>> act)
    {
        var o = new List<Push>();
        lock (Store.Gate)
        {
            if (Store.Live.GetValueOrDefault(id) is not { } g || g.ColorOf(Me) is not { } c) throw Fail("Game not found.");
            act(g, c, o);
            if (g.Game.IsOver) Store.Updated(g, o);
        }
        await Push.Send(Clients, o);
    }

    partial void Connected() => Notice(true);
    partial void Disconnected(bool last)
    {
        if (!last) return;
        lock (Store.Gate)
        {
            Store.Queue.Remove(Me); Store.FourWaiting.Remove(Me);
            // SignalR drops the connection from its groups; the members go too, and a spectator's game hears the new count.
            foreach (var (group, set) in Store.Members)
                if (set.Remove(Me) && Store.Live.Values.FirstOrDefault(g => g.Group == group) is { } g && g.ColorOf(Me) is null)
                    Store.Outbox.Add(new Push(null, group, "SpectatorCount", g.Id, Store.Spectators(g)));
        }
        Notice(false);
    }

    /// <summary>A player of a live game lost their last connection, or came back: OpponentConnection to the game.</summary>
    private void Notice(bool back)
    {
        lock (Store.Gate)
        {
            if (Store.GameOf(Me) is not { } g || (back ? !g.Away.Remove(Me) : !g.Away.TryAdd(Me, DateTimeOffset.UtcNow))) return;
            Store.Outbox.Add(new Push(null, g.Group, "OpponentConnection", new ConnectionNoticeDto(g.Id, Me, back, back ? 0 : Store.AbandonSeconds)));
        }
    }

    /// <summary>A named player gets ChallengeReceived; no name makes a 6-letter invite code, for paid plans only.</summary>
    public async Task<ChallengeDto> CreateChallenge(ChallengeRequestDto r)
    {
        ChallengeDto ch;
        string? to = null;
        lock (Store.Gate)
        {
            var tc = TimeControl.Parse(r.TimeControl);
            CheckRatedLimit(Me, r.Rated);
            if (r.ToDisplayName is { } name)
            {
                to = (Store.ByName(name) ?? throw Fail("Player not found.")).PlayerId;
                if (to == Me) throw Fail("That's you!");
            }
            else if (!PlanRules.IsPaid(Store.Players[Me].SubscriptionTier))
                throw Fail("Invite codes are part of Champion and Family. You can still challenge a friend who is online.");
            var code = new string(Enumerable.Range(0, 6).Select(_ => (char)('A' + Random.Shared.Next(26))).ToArray());
            ch = new ChallengeDto(code, Me, MyName, Store.RatingInt(Me, tc.Category), to is null ? null! : Store.Name(to), tc.ToString(),
                r.Rated, r.RealmId, r.Color, DateTimeOffset.UtcNow.AddMinutes(15));
            Store.Challenges[code] = ch;
        }
        if (to is not null) await Player(to).SendAsync("ChallengeReceived", ch);
        return ch;
    }

    /// <summary>Starts the game; MatchFound and ChallengeClosed(code, "accepted") follow after this call returns.</summary>
    public void AcceptChallenge(string code)
    {
        lock (Store.Gate)
        {
            if (!Store.Challenges.TryGetValue(code, out var ch)) throw Fail("This challenge has expired or was cancelled.");
            if (ch is null) throw Fail("This challenge was just taken.");
            if (ch.ExpiresAt < DateTimeOffset.UtcNow) throw Fail("This challenge has expired or was cancelled.");
            if (ch.FromId == Me) throw Fail("You can't accept your own challenge — share the code with a friend.");
            if (ch.ToName is not null && ch.ToName != MyName) throw Fail("This challenge was sent to someone else.");
            if (Store.Playing.Contains(Me) || Store.Playing.Contains(ch.FromId)) throw Fail("One of you is already playing a game.");
            CheckRatedLimit(Me, ch.Rated);
            CheckRatedLimit(ch.FromId, ch.Rated);
            Store.Challenges[code] = null;
            bool fromWhite = ch.Color == "white" || ch.Color != "black" && Random.Shared.Next(2) == 0;
            Store.StartGame(fromWhite ? ch.FromId : Me, fromWhite ? Me : ch.FromId, ch.TimeControl, ch.Rated, ch.RealmId);
            Store.Outbox.Add(new Push(ch.FromId, null, "ChallengeClosed", code, "accepted"));
        }
    }

    public Task DeclineChallenge(string code) => Close(code, "declined");
    public Task CancelChallenge(string code) => Close(code, "cancelled");

    /// <summary>Drops an open challenge and tells the other side: the challenger on a decline, the target on a cancel.</summary>
    private async Task Close(string code, string why)
    {
        string? to;
        lock (Store.Gate)
        {
            if (Store.Challenges.GetValueOrDefault(code) is not { } ch) return;
            Store.Challenges.Remove(code);
            to = why == "declined" ? ch.FromId : ch.ToName is { } n ? Store.ByName(n)?.PlayerId : null;
        }
        if (to is not null) await Player(to).SendAsync("ChallengeClosed", code, why);
    }
}
