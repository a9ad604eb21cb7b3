/*
 * Follows one server-run game for a player or a spectator. Attach subscribes to the client's game
 * events and pulls the current state, and _ExitTree removes the same handlers. Each handler first
 * ignores events for other games, then updates clocks, moves, chat, draw offers or opponent
 * absence, and calls RaiseChanged so the view redraws. Clocks are stored as the server's
 * milliseconds plus the local time they arrived, and Remaining subtracts the time elapsed since
 * then for the side to move. Local moves are shown at once and sent in the background, and a
 * refused or failed send triggers a fresh sync, as does a reconnect while the game is unfinished.
 */
using Godot;
using BriviNo.Core.Rules;
using BriviNo.Core.Time;
using BriviNo.Game.Core;
using BriviNo.Game.World;
using BriviNo.Shared;

namespace BriviNo.Game.Gameplay;

/// <summary>A game against another person (or watching one), synced with the server.
/// The server owns the clock and the referee — this just follows along.</summary>
public partial class OnlineGameSession : GameSession
{
    public Guid GameId { get; }
    public MatchFoundDto? Match { get; }
    /// <summary>White's player id for a spectator, whose session has no Match.</summary>
    public string WhiteId { get; init; } = "";

    /// <summary>
    /// Last known milliseconds for each side, set by the server or charged locally by
    /// SubmitLocalMove; the spectator constructor leaves them at zero until the first state
    /// arrives.
    /// </summary>
    private long _whiteMs, _blackMs;
    /// <summary>
    /// Remaining measures elapsed time from this value, so every write to a clock above also resets
    /// it here.
    /// </summary>
    private double _syncedAt;     // local time of the last clock update

    /// <summary>Who offered a draw in this game, if anyone.</summary>
    public string? DrawOfferFrom { get; private set; }
    public GameEndDto? End { get; private set; }

    /// <summary>
    /// The server's end result takes priority. Before any end arrives, the local game's own result
    /// is used, and a result string outside the three listed, including the one OnEnded treats as
    /// an abort, yields the enum's default value.
    /// </summary>
    public override GameResult FinalResult => End?.Result switch
    {
        "1-0" => GameResult.WhiteWins,
        "0-1" => GameResult.BlackWins,
        "1/2-1/2" => GameResult.Draw,
        null => Game.Result,
        _ => default,
    };

    /// <summary>When a left opponent must be back by — null when they're here (or it's us).</summary>
    public double? OpponentAwayUntil { get; private set; }
    /// <summary>
    /// Empty for a spectator session, because only the player constructor sets Match.
    /// </summary>
    public string OpponentId =>
        Match != null ? (LocalSide == PieceColor.White ? Match.BlackId : Match.WhiteId) : "";
    public string OpponentName => LocalSide == PieceColor.White ? BlackName : WhiteName;
    public List<ChatMessageDto> Chat { get; } = [];

    /// <summary>
    /// Taken once at construction, so every handler is subscribed to and removed from this same
    /// client instance.
    /// </summary>
    private readonly RealmsClient _client = App.I.Client;

    /// <summary>
    /// Player constructor. The local side is White only when myId equals the match's White id, and
    /// Black otherwise. Both clocks start at BaseSeconds × 1000 milliseconds.
    /// </summary>
    public OnlineGameSession(MatchFoundDto match, string myId)
    {
        Match = match;
        GameId = match.GameId;
        WhiteName = match.WhiteName; BlackName = match.BlackName;
        WhiteRating = match.WhiteRating; BlackRating = match.BlackRating;
        TimeControl = TimeControl.Parse(match.TimeControl);
        LocalSide = match.WhiteId == myId ? PieceColor.White : PieceColor.Black;
        _whiteMs = _blackMs = TimeControl.BaseSeconds * 1000L;
    }

    /// <summary>
    /// Spectator constructor. It sets no Match, so OpponentId is empty and the connection notices
    /// below are ignored.
    /// </summary>
    public OnlineGameSession(Guid gameId, string white, string black, int whiteRating,
                             int blackRating, string timeControl)
    {
        GameId = gameId;
        Spectating = true;
        LocalSide = PieceColor.White;   // shown from White's side
        WhiteName = white; BlackName = black;
        WhiteRating = whiteRating; BlackRating = blackRating;
        TimeControl = TimeControl.Parse(timeControl);
    }

    public override void Attach(RealmsWorld world)
    {
        base.Attach(world);
        _client.GameUpdated += OnUpdate;
        _client.GameEnded += OnEnded;
        _client.Spectators += OnSpectators;
        _client.Chat += OnChat;
        _client.DrawOffered += OnDrawOffered;
        _client.OpponentConnection += OnConnection;
        _client.Reconnected += OnReconnected;
        // Started without awaiting. The state comes back through App.Post, and SyncAsync catches
        // its own errors.
        SyncAsync();
    }

    /// <summary>The link came back and the game may have carried on without us.</summary>
    private void OnReconnected()
    {
        // Resyncs only while ResultText is still null, so a finished game is not reloaded.
        if (ResultText == null) SyncAsync();   // pick up everything that happened meanwhile
    }

    private void OnConnection(ConnectionNoticeDto n)
    {
        // Ignores other games, spectator sessions and notices about the local player's own link,
        // so only the opponent's absence is tracked.
        if (n.GameId != GameId || Spectating || n.PlayerId == _client.Profile?.PlayerId) return;
        // A disconnect stores an absolute deadline, e.g. Now 100 and 30 seconds to return gives
        // 130; a reconnect clears it.
        OpponentAwayUntil = n.Connected ? null : Now + n.SecondsToReturn;
        App.I.Sound.Play(Sfx.Notify);
        RaiseChanged();
    }

    public override void _ExitTree()
    {
        // Must mirror the subscriptions in Attach one for one, or the client keeps calling into a
        // session that has left the tree.
        base._ExitTree();
        _client.GameUpdated -= OnUpdate;
        _client.GameEnded -= OnEnded;
        _client.Spectators -= OnSpectators;
        _client.Chat -= OnChat;
        _client.DrawOffered -= OnDrawOffered;
        _client.OpponentConnection -= OnConnection;
        _client.Reconnected -= OnReconnected;
    }

    /// <summary>(Load the current state — for a spectator, or a game that's already in progress.)</summary>
    private async Task SyncAsync()
    {
        try
        {
            // Players use the same watch call as spectators to fetch the full state, which is then
            // handed to OnUpdate on the main thread.
            var s = await _client.WatchAsync(GameId);
            App.Post(() => OnUpdate(s));
        }
        catch (Exception e)
        {
            // The error is handled inside a posted callback so that the ResultText check and
            // Finish run on the main thread.
            App.Post(() =>
            {
                // Offline while the game still runs: the reconnect syncs again.
                if (ResultText == null && !_client.Connected) return;
                // Any other failure ends the session, showing the exception's message passed
                // through translation.
                Finish(Lang.T("Connection problem:") + " " + Lang.T(e.Message));
            });
        }
    }

    private void OnUpdate(GameStateDto s)
    {
        if (s.GameId != GameId) return;
        // The server's clocks replace the local ones, and the receive time restarts Remaining's
        // countdown.
        _whiteMs = s.WhiteMs; _blackMs = s.BlackMs; _syncedAt = Now;
        Spectators = s.Spectators;

        // Bring the local game up to date with the server's move list. If only one move
        // is new, apply it; only rebuild if we're out of step (a spectator joining, or a
        // missed update).
        int have = Game.Moves.Count;
        // The game is out of step when the server has fewer moves than the local game or a
        // different move at the local last index. E.g. with 10 local moves, a server list of 10
        // with a different tenth move rebuilds the game, and 11 with the same tenth move takes the
        // single-move branch.
        bool outOfStep = s.SanHistory.Count < have
            || (have > 0 && s.SanHistory[have - 1] != Game.Moves[have - 1].San);
        // A move played after an offer lets it lapse.
        if (s.SanHistory.Count != have) DrawOfferFrom = null;
        if (outOfStep)
        {
            // Replays the whole server history into a fresh game and redraws the board position
            // directly, without playing each move through ApplyMove.
            var rebuilt = new ChessGame();
            foreach (var san in s.SanHistory) rebuilt.Play(san);
            Game = rebuilt;
            World.ShowPosition(Game.Position);
        }
        else if (s.SanHistory.Count == have + 1)
        {
            // The common case: one new move — the opponent's, usually.
            var move = Notation.ParseSan(Game.Position, s.SanHistory[^1]);
            // Goes through ApplyMove, the same path a local move takes.
            ApplyMove(move);
        }
        else if (s.SanHistory.Count > have)
        {
            // Several at once (we reconnected) — catch up without rebuilding the list.
            foreach (var san in s.SanHistory.Skip(have)) Game.Play(san);
            // Plays only the missing tail, e.g. 10 local and 13 on the server plays moves 11 to
            // 13, then redraws once.
            World.ShowPosition(Game.Position);
        }
        // (else: nothing new — only clocks/spectators changed; nothing to rebuild)
        RaiseChanged();
    }

    private void OnEnded(GameEndDto e)
    {
        if (e.GameId != GameId) return;
        if (End != null) return;   // a reconnect or a repeated broadcast can carry it twice —
                                   // the dialog after a game must appear once, not stacked.
        End = e;
        // The game is over, so any pending absence deadline and draw offer are dropped.
        OpponentAwayUntil = null;
        DrawOfferFrom = null;

        string ratingLine = "";
        // Only a player gets a rating line, taken from their own side's rating change, which may
        // be absent.
        if (!Spectating && LocalSide is { } side)
        {
            var rc = side == PieceColor.White ? e.White : e.Black;
            // E.g. Before 1500 and After 1488 gives (-12), while After 1512 gives (+12); the plus
            // is added by hand because only negatives carry a sign.
            if (rc != null) ratingLine = $"  ·  {Lang.F("Rating {0} → {1}", rc.Before, rc.After)} ({(rc.After - rc.Before >= 0 ? "+" : "")}{rc.After - rc.Before})";
        }
        // The abort marker finishes before any headline is built, so the rating line computed
        // above is not shown.
        if (e.Result == "*")
        {
            Finish(Lang.T("Game aborted — a first move wasn't played in time. No rating change."));
            _client.RefreshProfileAsync();
            return;
        }
        var headline = e.Result switch
        {
            "1-0" => Lang.F("{0} wins", WhiteName),
            "0-1" => Lang.F("{0} wins", BlackName),
            _ => Lang.T("Draw"),
        };
        // A termination code not listed here is shown as the raw code.
        var how = e.Termination switch
        {
            "Checkmate" => Lang.T("by checkmate"),
            "Resignation" => Lang.T("by resignation"),
            "Timeout" => Lang.T("on time"),
            "Stalemate" => Lang.T("by stalemate"),
            "ThreefoldRepetition" => Lang.T("by threefold repetition"),
            "FiftyMoveRule" => Lang.T("by the 50-move rule"),
            "InsufficientMaterial" => Lang.T("by insufficient material"),
            "Agreement" => Lang.T("by agreement"),
            "TimeoutVsInsufficientMaterial" => Lang.T("— time out, but no mating material"),
            "Abandoned" => Lang.T("— the opponent left the game"),
            _ => e.Termination,
        };
        Finish(headline + " " + how + ratingLine);
        _client.RefreshProfileAsync();     // the new rating, wherever we look at it later
    }

    private void OnSpectators(Guid id, int n)
    {
        if (id == GameId) { Spectators = n; RaiseChanged(); }
    }

    private void OnChat(ChatMessageDto m)
    {
        // Messages from blocked players never reach Chat, and the sound plays only for messages
        // from someone else.
        if (m.GameId == GameId && !_client.Blocked.Contains(m.PlayerId))
        {
            Chat.Add(m);
            if (m.PlayerId != _client.Profile?.PlayerId) App.I.Sound.Play(Sfx.Chat);
            RaiseChanged();
        }
    }

    private void OnDrawOffered(Guid id, string by)
    {
        if (id != GameId) return;
        // Holds the offerer's id as sent, and RaiseChanged lets the view show the offer.
        DrawOfferFrom = by;
        App.I.Sound.Play(Sfx.Notify);
        RaiseChanged();
    }

    /// <summary>
    /// SideToMove is read before ApplyMove, so it is still the mover's side. Remaining for that
    /// side already subtracts the thinking time since the last sync, and this freezes that value
    /// into the stored clock.
    /// </summary>
    protected override void SubmitLocalMove(Move move)
    {
        // Clock bookkeeping: we know how long we thought, so charge ourselves locally
        // (the server is authoritative and will correct us on the next update anyway).
        if (Game.Position.SideToMove == PieceColor.White)
            _whiteMs = (long)Remaining(PieceColor.White).TotalMilliseconds;
        else
            _blackMs = (long)Remaining(PieceColor.Black).TotalMilliseconds;
        // Restarting the sync point keeps the opponent's countdown from including the local
        // player's thinking time.
        _syncedAt = Now;

        ApplyMove(move);   // optimistically — the board shows it at once
        DrawOfferFrom = null;
        var uci = move.ToUci();
        // Sent off the main thread, with only the resync posted back. A false reply and any
        // exception both count as a refusal.
        _ = Task.Run(async () =>
        {
            bool accepted;
            try { accepted = await _client.MoveAsync(GameId, uci); }
            catch { accepted = false; }
            if (!accepted) App.Post(() => SyncAsync());    // didn't take: re-read the truth
        });
    }

    public override TimeSpan Remaining(PieceColor side)
    {
        var ms = side == PieceColor.White ? _whiteMs : _blackMs;
        // Only the side to move ticks, only after the first move, and not once the game is over.
        // E.g. 60000 stored and synced 2.5 s ago gives 57500; the result never goes below zero.
        if (!Game.IsOver && ResultText == null && Game.Position.SideToMove == side && Game.Moves.Count > 0)
            ms -= (long)((Now - _syncedAt) * 1000);   // tick between server syncs
        return TimeSpan.FromMilliseconds(Math.Max(0, ms));
    }

    // ----- user actions, sent to the server -----
    public override void Resign() { if (!Spectating) _ = _client.ResignAsync(GameId); }
    /// <summary>
    /// Resigning and offering a draw do nothing for spectators, while chat is sent either way; none
    /// of these calls is awaited.
    /// </summary>
    public override void OfferDraw() { if (!Spectating) _ = _client.OfferDrawAsync(GameId); }
    public override void SendChat(string text) => _ = _client.SendChatAsync(null, GameId, text);
}
