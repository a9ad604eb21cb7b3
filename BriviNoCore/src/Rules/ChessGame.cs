/*
 * Tracks one game from a start position, which is standard, a given position, or a random Chess960
 * setup, through to its result. Play validates each move against MoveGenerator.Legal, records its
 * SAN and the resulting position, counts repetitions, raises MovePlayed, and then runs
 * EvaluateEnd. Manual endings such as resignation, draw, abort, abandonment and timeout go through
 * the same End gate as board endings, so only the first result sticks. ToPgn replays the recorded
 * SAN into tags and numbered movetext.
 */
namespace BriviNo.Core.Rules;
using System.Text;

/// <summary>
/// A full game controller: keeps the current Position, validates moves, knows when the game
/// is over.
/// </summary>
public sealed class ChessGame {
    /// <summary>
    /// Counts how often each RepetitionKey has occurred; EvaluateEnd reads this count to detect
    /// threefold repetition.
    /// </summary>
    private readonly List<PlayedMove> _moves = new();
    private readonly Dictionary<string, int> _repetitions = new();

    public string StartFen { get; }
    public Position Position { get; private set; }
    public IReadOnlyList<PlayedMove> Moves => _moves;
    public GameResult Result { get; private set; } = GameResult.Ongoing;
    public Termination Termination { get; private set; } = Termination.None;
    public bool IsOver => Result != GameResult.Ongoing;
    public ChessVariant Variant { get; }
    /// <summary>
    /// Indexed by (int)PieceColor and incremented only in EvaluateEnd when the side to move is in
    /// check.
    /// </summary>
    public int[] ChecksGiven { get; } = new int[2]; // three-check

    /// <summary>Fires after a move is played.</summary>
    public event Action<PlayedMove>? MovePlayed;
    public event Action<GameResult, Termination>? GameEnded;

    public ChessGame(string? fen = null, ChessVariant variant = ChessVariant.Standard) {
        Variant = variant;
        StartFen = fen ?? (variant == ChessVariant.Chess960 ? Chess960.RandomFen() : Position.StartFen);
        Position = Position.FromFen(StartFen);
        // The start position counts as its first occurrence, so returning to it twice more makes a
        // threefold repetition.
        _repetitions[Position.RepetitionKey()] = 1;
    }

    public IReadOnlyList<Move> LegalMoves() => IsOver ? Array.Empty<Move>() : MoveGenerator.Legal(Position);

    /// <summary>Play a move given as UCI ("e2e4") or SAN ("Nf3"). Throws if illegal.</summary>
    public PlayedMove Play(string uciOrSan) {
        // Input is treated as UCI only when characters 1 and 3 are digits, as in "e2e4". If UCI
        // parsing fails, the same text is retried as SAN, so castling such as "O-O" always goes
        // through SAN.
        Move move = uciOrSan.Length >= 4 && char.IsDigit(uciOrSan[1]) && char.IsDigit(uciOrSan[3])
            ? (Notation.TryParseUci(Position, uciOrSan, out var m) ? m : Notation.ParseSan(Position, uciOrSan))
            : Notation.ParseSan(Position, uciOrSan);
        return Play(move);
    }

    public PlayedMove Play(Move m) {
        if (IsOver) throw new InvalidOperationException("The game is over.");
        var legal = MoveGenerator.Legal(Position);
        if (!legal.Contains(m)) throw new InvalidOperationException($"Illegal move {m.ToUci()}.");

        var moving = Position[m.From];
        // An en passant capture removes a pawn one rank behind the destination, which is To-8 for
        // White and To+8 for Black, not a pawn on To.
        int capSq = m.IsEnPassant ? (Position.SideToMove == PieceColor.White ? m.To - 8 : m.To + 8) : m.To;
        var captured = m.IsCapture ? Position[capSq] : Piece.Empty;
        // SAN is computed before the move is played, because ToSan needs the pre-move position for
        // disambiguation and its check suffix.
        string san = Notation.ToSan(Position, m);

        Position = Position.Play(m);
        var played = new PlayedMove(m, san, Position.ToFen(), moving, captured, capSq);
        _moves.Add(played);

        var key = Position.RepetitionKey();
        // The key is counted after the move, so EvaluateEnd sees the count that includes this
        // move.
        _repetitions[key] = _repetitions.TryGetValue(key, out var c) ? c + 1 : 1;

        MovePlayed?.Invoke(played);
        EvaluateEnd();
        return played;
    }

    private void EvaluateEnd() {
        // After Position.Play the side to move has switched, so its opponent is the side that just
        // moved.
        var mover = Position.SideToMove.Opponent(); // the one who just moved

        if (Variant == ChessVariant.KingOfTheHill) {
            // A king of the side that just moved standing on a centre square wins at once, before
            // any mate or draw checks.
            foreach (var center in new[] { Square.Parse("d4"), Square.Parse("e4"), Square.Parse("d5"), Square.Parse("e5") }) {
                var p = Position[center];
                if (p.Type == PieceType.King && p.Color == mover) {
                    End(mover == PieceColor.White ? GameResult.WhiteWins : GameResult.BlackWins, Termination.KingOfTheHill);
                    return;
                }
            }
        }
        if (Variant == ChessVariant.ThreeCheck && Position.InCheck()) {
            // Every check the mover gives counts. On the third check the game ends as ThreeChecks
            // if the checked side has a reply, and as Checkmate otherwise.
            if (++ChecksGiven[(int)mover] >= 3 && MoveGenerator.HasLegalMove(Position)) {
                End(mover == PieceColor.White ? GameResult.WhiteWins : GameResult.BlackWins, Termination.ThreeChecks);
                return;
            }
            if (ChecksGiven[(int)mover] >= 3) { End(mover == PieceColor.White ? GameResult.WhiteWins : GameResult.BlackWins, Termination.Checkmate); return; }
        }

        // Mate and stalemate are tested first, then insufficient material, repetition and the
        // fifty-move rule, so a mating move that also repeats a position is scored as mate.
        if (!MoveGenerator.HasLegalMove(Position)) {
            if (Position.InCheck())
                End(Position.SideToMove == PieceColor.White ? GameResult.BlackWins : GameResult.WhiteWins, Termination.Checkmate);
            else
                End(GameResult.Draw, Termination.Stalemate);
        } else if (InsufficientMaterial(Position)) {
            End(GameResult.Draw, Termination.InsufficientMaterial);
        } else if (_repetitions[Position.RepetitionKey()] >= 3) {
            End(GameResult.Draw, Termination.ThreefoldRepetition);
        } else if (Position.HalfmoveClock >= 100) {
            // A halfmove clock of 100 means fifty moves by each side.
            End(GameResult.Draw, Termination.FiftyMoveRule);
        }
    }

    public void Resign(PieceColor who) => End(who == PieceColor.White ? GameResult.BlackWins : GameResult.WhiteWins, Termination.Resignation);
    public void AgreeDraw() => End(GameResult.Draw, Termination.Agreement);
    public void Abort() => End(GameResult.Draw, Termination.Aborted);
    public void Abandon(PieceColor who) => End(who == PieceColor.White ? GameResult.BlackWins : GameResult.WhiteWins, Termination.Abandoned);
    /// <summary>The side who ran out of time loses — unless the other side can't mate anyway.</summary>
    public void Timeout(PieceColor flagged) {
        // A flagged player draws instead of losing when the opponent has too little material to
        // ever mate.
        if (!CanEverMate(Position, flagged.Opponent())) End(GameResult.Draw, Termination.TimeoutVsInsufficientMaterial);
        else End(flagged == PieceColor.White ? GameResult.BlackWins : GameResult.WhiteWins, Termination.Timeout);
    }

    private void End(GameResult r, Termination t) {
        // Only the first ending is kept. Later calls such as Resign after checkmate do nothing and
        // raise no event.
        if (IsOver) return;
        Result = r; Termination = t;
        GameEnded?.Invoke(r, t);
    }

    /// <summary>A dead draw: neither side can ever deliver mate.</summary>
    public static bool InsufficientMaterial(Position p) => !CanEverMate(p, PieceColor.White) && !CanEverMate(p, PieceColor.Black);

    /// <summary>
    /// Counts the side's non-king pieces by type and bishop square colour, and counts opposing
    /// non-king pieces in opp. For example, K+N vs bare K gives minor=1, opp=0 and returns false,
    /// while K+N vs K+P returns true because the opponent's pawn can block its own king.
    /// </summary>
    public static bool CanEverMate(Position p, PieceColor side) {
        int knights = 0, lightBishops = 0, darkBishops = 0, heavy = 0, opp = 0;
        for (int s = 0; s < 64; s++) {
            var piece = p[s];
            if (piece.IsEmpty || piece.Type == PieceType.King) continue;
            if (piece.Color != side) { opp++; continue; }
            switch (piece.Type) {
                case PieceType.Knight: knights++; break;
                case PieceType.Bishop: if (Square.IsLight(s)) lightBishops++; else darkBishops++; break;
                // Pawns count as heavy because they can promote.
                default: heavy++; break; // pawn, rook, queen
            }
        }
        if (heavy > 0) return true;
        int minor = knights + lightBishops + darkBishops;
        if (minor == 0) return false;             // K vs K*
        if (minor == 1) return opp > 0;            // K+minor vs K* can mate
        if (knights == 0 && (lightBishops == 0 || darkBishops == 0))
            return opp > 0;                        // only same-colored bishops
        return true;                               // B+N, two knights... can mate
    }

    /// <summary>PGN movetext + tags.</summary>
    public string ToPgn(string white = "White", string black = "Black", string eventName = "BriviNo") {
        var sb = new StringBuilder();
        string resultToken = Result switch {
            GameResult.WhiteWins => "1-0",
            GameResult.BlackWins => "0-1",
            GameResult.Draw => "1/2-1/2",
            _ => "*",
        };
        sb.AppendLine($"[Event \"{eventName}\"]")
          .AppendLine($"[White \"{white}\"]")
          .AppendLine($"[Black \"{black}\"]")
          .AppendLine($"[Result \"{resultToken}\"]");
        // Non-standard starts get SetUp and FEN tags so the movetext can be replayed from the
        // right position.
        if (StartFen != Position.StartFen) sb.AppendLine("[SetUp \"1\"]").AppendLine($"[FEN \"{StartFen}\"]");
        sb.AppendLine();

        var baseline = Position.FromFen(StartFen);
        // Numbering continues from the start FEN's fullmove number.
        int moveNo = baseline.FullmoveNumber;
        bool blackFirst = baseline.SideToMove == PieceColor.Black;
        for (int i = 0; i < _moves.Count; i++) {
            // With White first, i=0 gives false, which prints "1. ". With Black first, i=0 gives
            // true, which prints "N... ".
            // Each Black move advances the number.
            bool blackMove = (i % 2 == 1) ^ blackFirst;
            if (!blackMove) sb.Append(moveNo).Append(". ");
            else if (i == 0) sb.Append(moveNo).Append("... ");
            sb.Append(_moves[i].San).Append(' ');
            if (blackMove) moveNo++;
        }
        sb.Append(resultToken);
        return sb.ToString();
    }
}
