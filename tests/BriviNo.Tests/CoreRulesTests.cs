// Core rules: legal moves, notation, PGN, Chess960 and how a ChessGame ends.
using BriviNo.Core.Rules;
using Xunit;

namespace BriviNo.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// Keeps what follows the last ']' of the PGN, that is the movetext after the tag pairs; this
    /// works only while the movetext itself holds no ']'.
    /// </summary>
    static string Movetext(string pgn) => pgn[(pgn.LastIndexOf(']') + 1)..];

    /// <summary>
    /// A crowded middlegame position with all four castling rights, used for perft.
    /// </summary>
    const string Kiwipete = "r3k2r/p1ppqpb1/bn2pnp1/3PN3/1p2P3/2N2Q1p/PPPBBPPP/R3K2R w KQkq - 0 1";

    /// <summary>
    /// Perft counts the leaf positions of the legal move tree down to the given depth, so a missing
    /// or extra move at any level changes these totals.
    /// </summary>
    [Theory]
    [InlineData(Position.StartFen, 4, 197281)]
    [InlineData(Kiwipete, 3, 97862)]
    public void Perft(string fen, int depth, long nodes) =>
        Assert.Equal(nodes, MoveGenerator.Perft(Position.FromFen(fen), depth));

    [Fact]
    public void SanRoundTrips()
    {
        var p = Position.Start();
        var nf3 = Notation.ParseSan(p, "Nf3");
        Assert.Equal("g1f3", nf3.ToUci());
        Assert.Equal("e4", Notation.ToSan(p, Notation.ParseUci(p, "e2e4")));
        // Rooks on a1 and h1 both reach d1: file disambiguation; a capture with check.
        var q = Position.FromFen("4k3/8/8/8/8/8/8/R6R w - - 0 1");
        // Both rooks reach d1, so the SAN names the a-file rook.
        Assert.Equal("Rad1", Notation.ToSan(q, Notation.ParseUci(q, "a1d1")));
        // h8 is empty; the rook gives check to the king on e8 along the eighth rank.
        Assert.Equal("Rh8+", Notation.ToSan(q, Notation.ParseUci(q, "h1h8")));
        var r = Position.FromFen("k7/4P3/8/8/8/8/8/4K3 w - - 0 1");
        // A promotion to a queen that checks the king on a8 along the eighth rank, written with =
        // before the piece and + after it.
        Assert.Equal("e8=Q+", Notation.ToSan(r, Notation.ParseUci(r, "e7e8q")));
        // e2e5 is not a legal move, so TryParseUci returns false.
        Assert.False(Notation.TryParseUci(p, "e2e5", out _));
    }

    /// <summary>
    /// Each case gives the king's destination square and the king-takes-rook form, and both must
    /// parse to the same castling move that the SAN also gives; the last two cases use file-letter
    /// castling rights, as in Chess960 FEN.
    /// </summary>
    [Theory]
    [InlineData("r3k2r/8/8/8/8/8/8/R3K2R w KQkq - 0 1", "e1g1", "e1h1", "O-O")]
    [InlineData("r3k2r/8/8/8/8/8/8/R3K2R w KQkq - 0 1", "e1c1", "e1a1", "O-O-O")]
    [InlineData("r3k2r/8/8/8/8/8/8/R3K2R b KQkq - 0 1", "e8g8", "e8h8", "O-O")]
    [InlineData("rnbqk2r/pppppppp/8/8/8/8/PPPPPPPP/RNBQK2R w HAha - 0 1", "e1g1", "e1h1", "O-O")] // Chess960 rights
    [InlineData("1r2k1r1/pppppppp/8/8/8/8/PPPPPPPP/1R2K1R1 w GBgb - 0 1", "e1c1", "e1b1", "O-O-O")]
    public void CastleParsesInBothForms(string fen, string kingTo, string kingTakesRook, string san)
    {
        var p = Position.FromFen(fen);
        var a = Notation.ParseUci(p, kingTo);
        Assert.True(a.IsCastle);
        Assert.Equal(a, Notation.ParseUci(p, kingTakesRook));
        Assert.Equal(a, Notation.ParseSan(p, san));
        Assert.Equal(san, Notation.ToSan(p, a));
        var after = p.Play(a);
        var (k, rookFrom, rookTo) = a.CastleSquares();
        // k is the king's landing square; after castling it holds the king, and rookTo holds the
        // rook.
        Assert.Equal(PieceType.King, after[k].Type);
        Assert.Equal(PieceType.Rook, after[rookTo].Type);
        // rookFrom must be empty unless the rook started on the square the king lands on, which
        // Chess960 allows.
        Assert.True(after[rookFrom].IsEmpty || rookFrom == k);
    }

    [Fact]
    public void PgnExportReplays()
    {
        var g = new ChessGame();
        // White castles as its ninth move, after Black's eighth move Nb4.
        foreach (var m in "e4 e5 Nf3 Nc6 Bc4 Nf6 Ng5 d5 exd5 Nxd5 Nxf7 Kxf7 Qf3+ Ke6 Nc3 Nb4 O-O".Split(' ')) g.Play(m);
        // Black's resignation sets the result to 1-0, which is written at the end of the movetext.
        g.Resign(PieceColor.Black);
        var pgn = g.ToPgn("Ann", "Bob");
        Assert.Contains("[Result \"1-0\"]", pgn);
        Assert.Contains("6. Nxf7 Kxf7 7. Qf3+ Ke6", pgn);
        Assert.EndsWith("9. O-O 1-0", pgn);
        // Replaying the exported movetext must reach the same final position as the game itself.
        Assert.Equal(g.Position.ToFen(), Pgn.Replay(Movetext(pgn)).Position.ToFen());
        // SanTokens drops brace comments, nested parenthesised variations, move numbers, the !?
        // and $1 annotations, the ; line comment and the result.
        Assert.Equal(new[] { "e4", "e5", "Nf3", "Nc6" },
            Pgn.SanTokens("1.e4 {best by test} e5 (1...c5 2.Nf3 (2.c3)) 2.Nf3!? $1 Nc6 ; note\n 1-0"));
    }

    [Fact]
    public void Chess960Starts()
    {
        // Start number 518 is the standard setup, with its castling rights written by rook file.
        Assert.Equal("rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w HAha - 0 1", Chess960.Fen(518));
        var ranks = Enumerable.Range(0, 960).Select(Chess960.BackRank).ToList();
        // All 960 numbers give different back ranks. Each has the king between the rooks and the
        // bishops on squares of opposite colour, so the bishops' indexes differ in parity.
        Assert.Equal(960, ranks.Distinct().Count());
        foreach (var r in ranks)
        {
            Assert.True(r.IndexOf('R') < r.IndexOf('K') && r.IndexOf('K') < r.LastIndexOf('R'), r);
            Assert.NotEqual(r.IndexOf('B') % 2, r.LastIndexOf('B') % 2);
        }
        var g = new ChessGame(null, ChessVariant.Chess960);
        Assert.True(g.Position.IsChess960);
        // The standard start has 20 legal moves, as in ordinary chess.
        Assert.Equal(20, MoveGenerator.Legal(Position.FromFen(Chess960.Fen(518))).Count);
        g.Play(g.LegalMoves()[0]);
        var pgn = g.ToPgn();
        // A Chess960 game's PGN carries its start FEN, and the replay needs that FEN passed in to
        // reach the same position.
        Assert.Contains($"[FEN \"{g.StartFen}\"]", pgn);
        Assert.Equal(g.Position.ToFen(), Pgn.Replay(Movetext(pgn), g.StartFen).Position.ToFen());
    }

    /// <summary>
    /// Cases: the fool's mate; a queen move that leaves the lone black king on h8 with no move and
    /// not in check; knights moved out and back twice, so the start position occurs a third time
    /// after ply 8; and king and knight against a lone king after Kxd2.
    /// </summary>
    [Theory]
    [InlineData(null, "f3 e5 g4 Qh4#", GameResult.BlackWins, Termination.Checkmate)]
    [InlineData("7k/8/5K2/8/8/8/8/6Q1 w - - 0 1", "Qg6", GameResult.Draw, Termination.Stalemate)]
    [InlineData(null, "Nf3 Nf6 Ng1 Ng8 Nf3 Nf6 Ng1 Ng8", GameResult.Draw, Termination.ThreefoldRepetition)]
    [InlineData("8/8/8/4k3/8/8/3p4/4K1N1 w - - 0 1", "Kxd2", GameResult.Draw, Termination.InsufficientMaterial)]
    public void GameEnds(string? fen, string moves, GameResult result, Termination how)
    {
        var g = new ChessGame(fen);
        (GameResult, Termination)? ended = null;
        // The GameEnded event must report the same result and termination as the game's
        // properties.
        g.GameEnded += (r, t) => ended = (r, t);
        foreach (var m in moves.Split(' ')) g.Play(m);
        Assert.Equal((result, how), (g.Result, g.Termination));
        Assert.Equal((result, how), ended);
        Assert.Empty(g.LegalMoves());
        // An ended game rejects any further move with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => g.Play("a2a3"));
    }

    /// <summary>
    /// If the side that flags faces only a king and knight, or a lone king, no mate is possible and
    /// the game is drawn; against a king and queen, or a full army, the flag loses.
    /// </summary>
    [Theory]
    [InlineData("8/8/8/4k3/8/8/8/4K1N1 w - - 0 1", PieceColor.White, GameResult.Draw, Termination.TimeoutVsInsufficientMaterial)]
    [InlineData("8/8/8/4k3/8/8/8/4K1N1 w - - 0 1", PieceColor.Black, GameResult.Draw, Termination.TimeoutVsInsufficientMaterial)]
    [InlineData("8/8/8/4k3/8/8/8/4KQ2 w - - 0 1", PieceColor.Black, GameResult.WhiteWins, Termination.Timeout)]
    [InlineData(Position.StartFen, PieceColor.White, GameResult.BlackWins, Termination.Timeout)]
    public void Timeout(string fen, PieceColor flagged, GameResult result, Termination how)
    {
        var g = new ChessGame(fen);
        g.Timeout(flagged);
        // The resignation comes after the timeout and must leave the timeout's result and
        // termination in place.
        g.Resign(PieceColor.White); // only the first ending counts
        Assert.Equal((result, how), (g.Result, g.Termination));
    }
}
