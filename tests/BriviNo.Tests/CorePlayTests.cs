// Core beyond the rules: four-player chess, learning, legends, matchmaking, Elo, clocks and time controls.
using BriviNo.Core.Four;
using BriviNo.Core.Learning;
using BriviNo.Core.Legends;
using BriviNo.Core.Matchmaking;
using BriviNo.Core.Rating;
using BriviNo.Core.Rules;
using BriviNo.Core.Time;
using Xunit;

namespace BriviNo.Tests;

public class CorePlayTests
{
    /// <summary>
    /// Four bots with distinct seeds (seed 1 gives 11 to 14) play until the game ends or 5000 moves
    /// are made, and the game must have ended within that cap.
    /// </summary>
    [Theory]
    [InlineData(FourMode.FreeForAll, FourBotLevel.Hard, 1)]
    [InlineData(FourMode.FreeForAll, FourBotLevel.Easy, 2)]
    [InlineData(FourMode.Teams, FourBotLevel.Normal, 3)]
    [InlineData(FourMode.Teams, FourBotLevel.Hard, 4)]
    public void FourBotsPlayToTheEnd(FourMode mode, FourBotLevel level, int seed)
    {
        var g = new FourGame(mode);
        var bots = Enumerable.Range(0, 4).Select(i => new FourBot(level, seed * 10 + i + 1)).ToArray();
        while (!g.IsOver && g.Moves.Count < 5000)
        {
            // A player in check with no legal move must never be the one to move; the game has to
            // deal with such a player before their turn comes round.
            Assert.False(g.InCheck(g.Turn) && g.LegalMoves(g.Turn).Count == 0);
            // Choose returns a nullable move, and the test expects a value whenever the game is
            // still running.
            g.Play(bots[g.Turn].Choose(g)!.Value);
        }
        Assert.True(g.IsOver);
        // Teams mode numbers the two teams 0 and 1, while free-for-all numbers the four players 0
        // to 3.
        Assert.InRange(g.Winner!.Value, 0, mode == FourMode.Teams ? 1 : 3);
        Assert.NotEmpty(g.Events);
        // In Teams mode indices 0 and 2 are partners (Red and Yellow, as the next test shows), and
        // an ended game must have at least one player out.
        if (mode == FourMode.Teams) Assert.False(g.Alive[0] && g.Alive[2] && g.Alive[1] && g.Alive[3]);
    }

    [Fact]
    public void FourAttackSeesOnlyEnemies()
    {
        var g = new FourGame(FourMode.Teams);
        int f = FourGame.Sq(8, 11); // in front of Red's pawns, attacked by Red's own pawns only
        // The second argument is the side asking, and only its enemies count: Red's own pawns
        // don't make the square attacked for Red (0), but they do for player 1.
        Assert.False(g.Attacked(f, 0));
        Assert.True(g.Attacked(f, 1));
        Assert.False(g.Attacked(f, 2)); // Yellow is Red's teammate
        // A game built with no mode makes Yellow (2) an enemy of Red, so the same square counts as
        // attacked for Yellow there.
        Assert.True(new FourGame().Attacked(f, 2));
    }

    [Fact]
    public void MateSolverSolvesShippedPuzzles()
    {
        // Takes every pattern puzzle plus every 25th puzzle of the full list (indices 0, 25, 50,
        // ...), and the next line makes sure the sample holds at least one mate in two or more.
        var some = Puzzles.Patterns.Concat(Puzzles.All.Where((_, i) => i % 25 == 0)).ToList();
        Assert.Contains(some, p => p.MateIn >= 2);
        foreach (var pz in some)
        {
            var p = Position.FromFen(pz.Fen);
            // MateLength must find exactly the stated length, neither a shorter nor a longer mate.
            Assert.Equal(pz.MateIn, MateSolver.MateLength(p, pz.MateIn));
            var first = MateSolver.FirstForcingMove(p, pz.MateIn);
            Assert.NotNull(first);
            // Only mate-in-one puzzles can be checked by playing the single move; longer ones rest
            // on MateLength above.
            if (pz.MateIn == 1) Assert.True(MateSolver.IsMate(p.Play(first.Value)), pz.Id);
        }
        // Find must return the very same instance, not an equal copy.
        Assert.Same(Puzzles.Patterns[0], Puzzles.Find(Puzzles.Patterns[0].Id));
    }

    [Fact]
    public void AcademyLevels()
    {
        var rook = Academy.FindCourse("steps")!.Levels[0];
        Assert.Equal(3, Academy.StarPar(rook)); // a1-a6, a6-f6, f6-f2
        // At par 3, passing 3 as the second argument earns 3 stars, and passing 6 earns 1.
        Assert.Equal(3, Academy.Rate(rook, 3, 3, 0));
        Assert.Equal(1, Academy.Rate(rook, 6, 3, 0));

        var castle = Academy.FindCourse("special")!.Levels.Single(l => l.Id == "castle-k");
        var p = Position.FromFen(castle.Fen);
        // Single fails the test if no legal move, or more than one, matches the castling special.
        Assert.Equal("e1g1", MoveGenerator.Legal(p).Single(m => Academy.MatchesSpecial(castle.Special, m, p)).ToUci());

        // A banquet level passes if some order of captures ends in a cleared board; Cleared tries
        // every capture depth first and hands the move back to the player after each one through
        // PlayerToMove.
        Assert.All(Academy.FindCourse("banquet")!.Levels, l => Assert.True(Cleared(Position.FromFen(l.Fen)), l.Id));
        static bool Cleared(Position p) => Academy.BanquetCleared(p)
            || Academy.Captures(p).Any(m => Cleared(Academy.PlayerToMove(p.Play(m))));

        var mates = Academy.FindCourse("mates")!.Levels;
        // The mates course has one level per pattern puzzle, in the same order, each with N equal
        // to that puzzle's MateIn.
        Assert.Equal(Puzzles.Patterns.Select(z => z.MateIn), mates.Select(l => l.N));
    }

    [Fact]
    public void LegendaryGamesReplayToTheirResult()
    {
        foreach (var lg in LegendaryGames.All)
        {
            var g = Pgn.Replay(lg.Moves);
            // Replay must accept every move, so the replayed count equals the length of the game's
            // SAN list.
            Assert.Equal(lg.Sans().Count, g.Moves.Count);
            // Only games whose movetext ends in '#' (trailing spaces ignored) are checked for
            // checkmate, with the winner read from the Result string.
            if (lg.Moves.TrimEnd().EndsWith('#'))
                Assert.Equal((lg.Result == "1-0" ? GameResult.WhiteWins : GameResult.BlackWins, Termination.Checkmate), (g.Result, g.Termination));
        }
        var immortal = LegendaryGames.Find("immortal")!;
        Assert.Equal(Termination.Checkmate, Pgn.Replay(immortal.Moves).Termination);
        // Plies count from 1, so White's 22nd move is ply 2 × 22 − 1 = 43, which is the key "22w";
        // ply 0 has no moment.
        Assert.Equal(immortal.Moments["22w"], immortal.MomentAt(43));
        Assert.Null(immortal.MomentAt(0));
    }

    [Fact]
    public void MatchmakingPairsTwoTickets()
    {
        var t0 = DateTimeOffset.UnixEpoch;
        var pool = new MatchmakingPool();
        pool.Enqueue(new MatchTicket("a", 1500, TimeControl.Blitz3, true, t0));
        pool.Enqueue(new MatchTicket("far", 1700, TimeControl.Blitz3, true, t0));
        pool.Enqueue(new MatchTicket("casual", 1510, TimeControl.Blitz3, false, t0));
        pool.Enqueue(new MatchTicket("b", 1540, TimeControl.Blitz3, true, t0.AddSeconds(1)));
        // Traced: a (1500, rated) pairs with b (1540, rated, queued a second later). far is 200
        // away from a, and casual is only 10 away but unrated, so the two of them stay queued and
        // Count is 2.
        var pair = Assert.Single(pool.TakePairs(t0.AddSeconds(2)));
        Assert.Equal(("a", "b"), (pair.First.PlayerId, pair.Second.PlayerId));
        Assert.Equal(2, pool.Count);
        // After a one-minute wait the allowed rating gap is 400.
        Assert.Equal(400, MatchmakingPool.WindowFor(TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public void FideEloAppliesAGame()
    {
        // Two new 1500 players each expect 0.5, so with K 40 a White win moves each of them by 40
        // × 0.5 = 20.
        var (w, b, nw, nb) = FideElo.ApplyGame(PlayerRating.New(), PlayerRating.New(), 1.0, 2026);
        Assert.Equal((40, 20.0, -20.0), (w.K, w.Change, b.Change));
        Assert.Equal((1520.0, 1480.0, 1, 1), (nw.Rating, nb.Rating, nw.GamesPlayed, nb.GamesPlayed));
        var master = new PlayerRating(2390, 100, false);
        // A 2390 player with 100 games has K 20. A win against an equal 2390 gives 20 × 0.5 = 10,
        // which reaches 2400 and sets HasReached2400.
        var (up, after) = FideElo.Apply(master, 2390, 1.0, 2026);
        Assert.Equal((20, 2400.0, true), (up.K, after.Rating, after.HasReached2400));
        // Once 2400 has been reached, K drops to 10.
        Assert.Equal(10, FideElo.KFactor(after, 2026));
        // The 1600-point gap counts as 400, so the expected score is 1 / (1 + 10^(400/400)) =
        // 1/11, checked to 9 decimal places.
        Assert.Equal(1 / 11.0, FideElo.ExpectedScore(1000, 2600), 9);
    }

    /// <summary>
    /// A clock the test moves by hand: timestamps count TimeSpan ticks (ten million per second), so
    /// Advance(12) adds 120,000,000.
    /// </summary>
    sealed class FakeTime : TimeProvider
    {
        public long Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Ticks;
        public void Advance(double s) => Ticks += (long)(s * TimeSpan.TicksPerSecond);
    }

    [Fact]
    public void ChessClockIncrementAndFlag()
    {
        var t = new FakeTime();
        // 3+2 gives each side 180 s and a 2 s increment.
        var c = new ChessClock(TimeControl.Parse("3+2"), t);
        c.Press(PieceColor.Black); // first press only starts White
        Assert.Equal(PieceColor.White, c.Running);
        t.Advance(12);
        c.Press(PieceColor.White);
        // White's 12 s are taken and the increment added: 180 − 12 + 2 = 170.
        Assert.Equal(TimeSpan.FromSeconds(170), c.Remaining(PieceColor.White));
        t.Advance(100);
        Assert.Null(c.CheckFlag());
        // Black has run 100 s of its 180, leaving 80 s, shown as minutes and seconds.
        Assert.Equal("1:20", ChessClock.Format(c.Remaining(PieceColor.Black)));
        t.Advance(79.5);
        // After 79.5 more seconds Black has 0.5 s left, which Format shows as seconds with one
        // decimal.
        Assert.Equal("0.5", ChessClock.Format(c.Remaining(PieceColor.Black)));
        t.Advance(1);
        // One more second puts Black 0.5 s past zero: the flag falls, the clock stops and
        // Remaining reports zero rather than a negative time.
        Assert.Equal(PieceColor.Black, c.CheckFlag());
        Assert.True(c.Flagged);
        Assert.Null(c.Running);
        Assert.Equal(TimeSpan.Zero, c.Remaining(PieceColor.Black));
    }

    [Theory]
    [InlineData("1+0", 60, 0, RatingCategory.Bullet)]
    [InlineData("0.5+0", 30, 0, RatingCategory.Bullet)]
    [InlineData("3+2", 180, 2, RatingCategory.Blitz)]
    [InlineData("10", 600, 0, RatingCategory.Blitz)]
    [InlineData("15+10", 900, 10, RatingCategory.Rapid)]
    [InlineData("60+0", 3600, 0, RatingCategory.Classical)]
    public void TimeControlParses(string text, int baseSeconds, int inc, RatingCategory category)
    {
        // "10" has no increment part and parses as 10 minutes with no increment; "0.5" parses as
        // 30 s.
        var tc = TimeControl.Parse(text);
        Assert.Equal((baseSeconds, inc, category), (tc.BaseSeconds, tc.IncrementSeconds, tc.Category));
        // ToString must give text that parses back to an equal time control.
        Assert.Equal(tc, TimeControl.Parse(tc.ToString()));
    }
}
