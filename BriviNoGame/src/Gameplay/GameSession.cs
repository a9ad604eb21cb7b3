/*
 * Drives one chess match on the 3D board. Board clicks first select a piece and then a target, and
 * the pair is matched against the game's legal moves, with a picker for promotions and king-square
 * clicks for castling. The chosen move goes to the subclass through SubmitLocalMove. ApplyMove,
 * for subclasses, plays an accepted move, records its thinking time, animates it and raises the
 * events. When the game ends, Finish settles the result text once, plays the end sound and grants
 * rewards and campaign progress. Attach must run before any click, since it sets World, subscribes
 * to clicks and starts the first turn's timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BriviNo.Core;
using BriviNo.Core.Rules;
using BriviNo.Core.Time;
using BriviNo.Shared;
using BriviNo.Game.Core;
using BriviNo.Game.World;

namespace BriviNo.Game.Gameplay;

/// <summary>Everything needed to drive a single game, regardless of how the moves arrive.</summary>
public abstract partial class GameSession : Node
{
    public ChessGame Game { get; protected set; } = new();
    public string WhiteName { get; protected set; } = "White";
    public string BlackName { get; protected set; } = "Black";
    public int? WhiteRating { get; protected set; }
    public int? BlackRating { get; protected set; }
    public TimeControl TimeControl { get; protected set; } = TimeControl.Rapid10;
    /// <summary>Which colour the local player is, or null for a hot-seat game or spectating.</summary>
    public PieceColor? LocalSide { get; protected set; }
    public bool Spectating { get; protected set; }
    public int Spectators { get; protected set; }
    public double? Eval { get; protected set; }
    /// <summary>
    /// One entry per move applied through ApplyMove, holding its number, side, SAN, seconds spent
    /// and the Eval at that moment.
    /// </summary>
    public List<MoveStat> Stats { get; } = new();
    /// <summary>Raised whenever anything the user would need to redisplay changes.</summary>
    public event Action? Changed;
    public event Action<PlayedMove>? Moved;
    public event Action<string>? Ended;
    /// <summary>Shows the promotion picker; calls back with the chosen type.</summary>
    public event Action<PieceColor, Action<PieceType>>? PromotionNeeded;
    public string? ResultText { get; protected set; }
    public virtual bool CanTakeBack => false;
    /// <summary>
    /// Stays null until Attach runs, which is why _ExitTree checks it.
    /// </summary>
    protected RealmsWorld World = null!;

    /// <summary>
    /// Square index of the piece picked by the first click, or null when nothing is selected.
    /// </summary>
    private int? _selected;
    /// <summary>
    /// Value of Now when the current turn began; Attach sets it and each ApplyMove resets it.
    /// </summary>
    private double _turnStarted;
    public abstract TimeSpan Remaining(PieceColor side);
    public virtual string Title => $"{WhiteName} vs {BlackName}";
    public virtual void Attach(RealmsWorld world)
    {
        World = world;
        World.SquareClicked += OnSquare;
        World.LocalSide = Spectating ? null : LocalSide;
        World.ApplyCosmetics();
        World.Interactive = true;
        World.ShowPosition(Game.Position);
        World.Camera.Mode = CameraMode.Game;
        World.Camera.FlipForBlack = LocalSide == PieceColor.Black;
        // The opponent is the side other than LocalSide, so with no local side (hot seat) Black's
        // name and rating are shown.
        World.SetOpponent(LocalSide == PieceColor.Black ? WhiteName : BlackName,
            LocalSide == PieceColor.Black ? WhiteRating : BlackRating);
        _turnStarted = Now;
        App.I.Sound.Play(Sfx.GameStart);
    }

    public override void _ExitTree()
    {
        // Unsubscribing keeps a session that has left the tree from handling board clicks.
        if (World != null) { World.SquareClicked -= OnSquare; World.Interactive = false; }
    }

    /// <summary>
    /// Engine uptime in seconds; for example, 2500 ms gives 2.5.
    /// </summary>
    protected static double Now => Time.GetTicksMsec() / 1000.0;
    /// <summary>
    /// A null LocalSide lets either colour move, which is how hot-seat play works.
    /// </summary>
    protected bool MyTurn => !Game.IsOver && !Spectating && (LocalSide == null || LocalSide == Game.Position.SideToMove);

    private void OnSquare(int sq)
    {
        // Clicks made during an animation are dropped, so the position can't change while pieces
        // are still moving.
        if (!MyTurn || World.Animating) return;
        var pos = Game.Position;
        if (_selected is int from)
        {
            // More than one move matches the same from and to only for a promotion, one move per
            // piece type.
            var legal = Game.LegalMoves().Where(m => m.From == from && m.To == sq).ToList();
            // Castling can also be entered by clicking the king's castling square.
            if (legal.Count == 0)
                legal = Game.LegalMoves().Where(m => m.IsCastle && m.From == from &&
                    (m.CastleSquares().KingTo == sq) && sq != from).ToList();
            if (legal.Count > 0)
            {
                // The selection is cleared before the picker opens, so the next click starts
                // fresh.
                _selected = null;
                World.Highlight(null);
                // With no picker subscribed, the first matching promotion in legal[0] is played
                // without asking.
                if (legal.Any(m => m.IsPromotion) && PromotionNeeded != null)
                {
                    var color = pos.SideToMove;
                    // The move count is saved so that a late pick can be spotted: the callback
                    // ignores it if a move was played or the game ended while the picker was open.
                    var before = Game.Moves.Count;
                    PromotionNeeded(color, pt =>
                    {
                        if (Game.Moves.Count != before || Game.IsOver) return;
                        SubmitLocalMove(legal.First(m => m.Promotion == pt));
                    });
                }
                else SubmitLocalMove(legal[0]);
                return;
            }
        }
        // A click on one of the side-to-move's own pieces reselects. Reaching here also means the
        // earlier selection had no legal move to this square.
        var piece = pos[sq];
        if (!piece.IsEmpty && piece.Color == pos.SideToMove)
        {
            _selected = sq;
            App.I.Sound.Play(Sfx.Select);
            // Each target is a (square, isCapture) pair. A castling move whose king square differs
            // from both m.To and the clicked square also marks the king square, so both ways of
            // entering castling are shown.
            World.Highlight(sq, App.I.Settings.ShowLegalMoves
                ? Game.LegalMoves().Where(m => m.From == sq)
                    .SelectMany<Move, (int, bool)>(m => m.IsCastle && m.CastleSquares().KingTo != m.To && m.CastleSquares().KingTo != sq
                        ? new[] { (m.To, false), (m.CastleSquares().KingTo, false) }
                        : new[] { (m.To, m.IsCapture) }) : Array.Empty<(int, bool)>());
        }
        else
        {
            // The illegal sound plays only when a selection is dropped; a stray click with nothing
            // selected is silent.
            if (_selected.HasValue) App.I.Sound.Play(Sfx.Illegal);
            _selected = null;
            World.Highlight(null);
        }
    }

    protected abstract void SubmitLocalMove(Move move);

    protected PlayedMove ApplyMove(Move move, Action? afterAnimation = null)
    {
        var played = Game.Play(move);
        var now = Now;
        // The count is taken after Play, so the first move is numbered 1. The time is now minus
        // _turnStarted, for example 15.5 − 12.0 = 3.5 seconds.
        Stats.Add(new MoveStat(Game.Moves.Count, played.Moved.Color, played.San, now - _turnStarted, Eval));
        _turnStarted = now;
        // Changed is raised at once and again after the animation, so views can refresh both
        // before and after the pieces settle.
        World.AnimateMove(played, Game.Position, () => { afterAnimation?.Invoke(); RaiseChanged(); });
        Moved?.Invoke(played);
        RaiseChanged();
        // Finish comes after Moved and Changed, so listeners see the final move before the
        // game-ended handling. An online game is refereed by the server: its GameEnded, with the
        // rating change, finishes it.
        if (Game.IsOver && this is not OnlineGameSession) Finish(DescribeResult());
        return played;
    }

    protected string DescribeResult()
    {
        string who = Game.Result switch
        {
            GameResult.WhiteWins => Lang.F("{0} wins", WhiteName),
            GameResult.BlackWins => Lang.F("{0} wins", BlackName),
            _ => Lang.T("Draw")
        };
        string how = Game.Termination switch
        {
            Termination.Checkmate => "by checkmate",
            Termination.Resignation => "by resignation",
            Termination.Timeout => "on time",
            Termination.Stalemate => "by stalemate",
            Termination.ThreefoldRepetition => "by threefold repetition",
            Termination.FiftyMoveRule => "by the 50-move rule",
            Termination.InsufficientMaterial => "by insufficient material",
            Termination.Agreement => "by agreement",
            Termination.TimeoutVsInsufficientMaterial => "— time out, but no mating material",
            Termination.Abandoned => "— the opponent left the game",
            Termination.Aborted => "— game aborted",
            Termination.KingOfTheHill => "— the king reached the hill",
            Termination.ThreeChecks => "with a third check",
            _ => ""
        };
        // Trim removes the trailing space when no termination text matches, so an unlisted draw
        // reads just "Draw". A white checkmate with default names gives "White wins by checkmate".
        return (who + " " + Lang.T(how)).Trim();
    }

    /// <summary>
    /// Virtual so that a subclass can report a result that differs from Game.Result.
    /// </summary>
    public virtual GameResult FinalResult => Game.Result;
    /// <summary>True if the local player won, false if they lost, null for a draw or a game they weren't in.</summary>
    public bool? LocalWon => Spectating ? null : FinalResult is GameResult.Draw or GameResult.Ongoing ? null
        : LocalSide.HasValue && this is not LocalGameSession { Mode: LocalMode.PassAndPlay }
        ? (FinalResult == GameResult.WhiteWins) == (LocalSide.Value == PieceColor.White) : true;

    protected void Finish(string text)
    {
        // Only the first call takes effect; later calls, even with a different text, do nothing.
        if (ResultText != null) return;
        ResultText = text;
        World.Interactive = false;
        App.I.Sound.Play(LocalWon switch { true => Sfx.Win, false => Sfx.Defeat, null => Sfx.Draw });
        // After checkmate the side to move is the mated side, so its king is the one that falls.
        if (Game.Termination == Termination.Checkmate) World.KingFalls(Game.Position.SideToMove, Game.Position);
        GiveRewards();
        Ended?.Invoke(text);
        RaiseChanged();
    }
    protected void RaiseChanged() => Changed?.Invoke();

    /// <summary>A tag saying what the game was, for the rewards.</summary>
    public string? Tag { get; set; }

    private void GiveRewards()
    {
        // Rewards go only to a real local player; spectators, hot-seat games and pass-and-play get
        // nothing.
        if (Spectating || LocalSide is not { } me || this is LocalGameSession { Mode: LocalMode.PassAndPlay })
            return;
        // An aborted game, or one with fewer than two moves, grants nothing.
        if (Game.Termination == Termination.Aborted || Game.Moves.Count < 2) return;
        var mine = Game.Moves.Where(m => m.Moved.Color == me).ToList();
        // Checks are counted from the SAN check and mate marks on the player's own moves.
        int checks = mine.Count(m => m.San.Contains('+') || m.San.Contains('#'));
        bool online = this is OnlineGameSession;
        bool rated = this is OnlineGameSession o && o.Match is { Rated: true };
        Rewards.GameFinished(LocalWon, online, rated, Game.Variant != ChessVariant.Standard,
            TimeControlSeconds, checks, mine.Any(m => m.Move.IsCastle), mine.Any(m => m.Move.IsPromotion), Tag);
        // "campaign:" is nine characters, so a tag of "campaign:4" gives stage 4. The stage is
        // added, saved and pushed only on a win, and only if it isn't already recorded.
        if (LocalWon == true && Tag?.StartsWith("campaign:") == true &&
            int.TryParse(Tag[9..], out int stage) && !App.I.Settings.Extras.Campaign.Contains(stage))
        {
            App.I.Settings.Extras.Campaign.Add(stage);
            App.I.SaveSettings();
            App.I.Client.PushProgress();
        }
    }

    /// <summary>
    /// Only the base time is passed; any per-move increment is not included.
    /// </summary>
    protected int TimeControlSeconds => TimeControl.BaseSeconds;

    /// <summary>Abandon the game in whatever way this kind of game allows.</summary>
    public virtual void Resign() { }
    /// <summary>
    /// No-op by default; subclasses that support the action override it.
    /// </summary>
    public virtual void OfferDraw() { }
    public virtual void SendChat(string text) { }

    public virtual void Hint() { }
    public virtual void TakeBack() { }

    /// <summary>White's material balance against Black.</summary>
    public int Material()
    {
        // Positive means White is ahead. For example, White up a rook and Black up a knight gives
        // 5 − 3 = 2.
        int score = 0;
        for (int i = 0; i < 64; i++)
        {
            var p = Game.Position[i];
            // Kings and any other type score 0, so an empty square adds nothing whatever its
            // colour.
            int v = p.Type switch
            {
                PieceType.Pawn => 1, PieceType.Knight => 3, PieceType.Bishop => 3,
                PieceType.Rook => 5, PieceType.Queen => 9, _ => 0
            };
            score += p.Color == PieceColor.White ? v : -v;
        }
        return score;
    }
}
