/*
 * Keeps a fixed, in-memory catalogue of historical chess games and returns one game by its string
 * identifier. The whole catalogue is a single static array built the first time the class is used.
 * Each entry passes its per-move notes through a small helper that turns (key, text) pairs into a
 * dictionary. After that nothing is changed, so callers need no setup and can look games up in any
 * order. Commentary keys pair a move number with "w" or "b", so "5w" marks White's fifth move and
 * "17b" marks Black's reply in move 17.
 */
namespace BriviNo.Core.Legends;

/// <summary>
/// The class is static, so one copy of the catalogue is shared by every caller in the process. The
/// first access to any member runs the initializer for All, which builds every entry and every
/// commentary dictionary at once.
/// </summary>
public static class LegendaryGames
{
    /// <summary>
    /// Turns (key, text) tuples into a dictionary with LINQ ToDictionary, using Item1 as the key
    /// and Item2 as the value; with no tuples it returns an empty dictionary. A repeated key makes
    /// ToDictionary throw ArgumentException. Because this helper runs inside the static initializer
    /// of All, that exception would surface as a TypeInitializationException on first use, and
    /// every member of the class would then be unusable. Keys use the default string comparer,
    /// which is ordinal and case-sensitive, so "5w" and "5W" would be separate keys.
    /// </summary>
    private static Dictionary<string, string> M(params (string, string)[] m) =>
        m.ToDictionary(x => x.Item1, x => x.Item2);

    /// <summary>
    /// Each entry is built from positional arguments in this order: identifier, title, White
    /// player, Black player, year, venue, era label, result, story, move list and commentary. The
    /// first player is White: in "paulsen-morphy" the result is "0-1" and note "17b" credits
    /// Morphy, the second player, with 17...Qxf3. Results are written from White's side, "1-0" or
    /// "0-1". Several move lists stop at the resigning move rather than at mate, for example
    /// "deepblue-kasparov" ends with 19.c4. The array is not sorted by year (the 1858 Opera Game
    /// comes before the 1857 Paulsen game), so anyone iterating All gets the order written here.
    /// </summary>
    public static readonly LegendGame[] All =
    {
        new("legall", "Légal's Trap", "Kermur de Légal", "Saint Brie", 1750, "Café de la Régence, Paris",
            "Romantic", "1-0",
            "The oldest trick in the café: Légal lets his queen be taken — and mates seven moves in.",
            "1.e4 e5 2.Bc4 d6 3.Nf3 Bg4 4.Nc3 g6 5.Nxe5 Bxd1 6.Bxf7+ Ke7 7.Nd5#",
            M(("5w", "Nxe5! Légal walks into the pin and offers his queen."),
              ("5b", "Saint Brie grabs the queen…"),
              ("6w", "…and the minor pieces take over the king."),
              ("7w", "Checkmate with three minor pieces. The famous Légal's Mate."))),
        new("immortal", "The Immortal Game", "Adolf Anderssen", "Lionel Kieseritzky", 1851, "Casual game, London",
            "Romantic", "1-0",
            "Anderssen gives away a bishop, both rooks and finally his queen — then mates with his three remaining minor pieces.",
            "1.e4 e5 2.f4 exf4 3.Bc4 Qh4+ 4.Kf1 b5 5.Bxb5 Nf6 6.Nf3 Qh6 7.d3 Nh5 8.Nh4 Qg5 9.Nf5 c6 10.g4 Nf6 11.Rg1 cxb5 12.h4 Qg6 13.h5 Qg5 14.Qf3 Ng8 15.Bxf4 Qf6 16.Nc3 Bc5 17.Nd5 Qxb2 18.Bd6 Bxg1 19.e5 Qxa1+ 20.Ke2 Na6 21.Nxg7+ Kd8 22.Qf6+ Nxf6 23.Be7#",
            M(("2w", "The King's Gambit — the favourite opening of the Romantic era."),
              ("11w", "Rg1: Anderssen leaves his bishop hanging. Development matters more."),
              ("18w", "Bd6!! — both rooks are now offered."),
              ("18b", "Black has taken a rook and threatens to take the other with check."),
              ("22w", "Qf6+!! The queen sacrifice."),
              ("23w", "Be7# — mate with only bishop and two knights left."))),
        new("evergreen", "The Evergreen Game", "Adolf Anderssen", "Jean Dufresne", 1852, "Casual game, Berlin",
            "Romantic", "1-0",
            "A shower of sacrifices in the Evans Gambit ends in one of the most beautiful mating finishes ever played.",
            "1.e4 e5 2.Nf3 Nc6 3.Bc4 Bc5 4.b4 Bxb4 5.c3 Ba5 6.d4 exd4 7.O-O d3 8.Qb3 Qf6 9.e5 Qg6 10.Re1 Nge7 11.Ba3 b5 12.Qxb5 Rb8 13.Qa4 Bb6 14.Nbd2 Bb7 15.Ne4 Qf5 16.Bxd3 Qh5 17.Nf6+ gxf6 18.exf6 Rg8 19.Rad1 Qxf3 20.Rxe7+ Nxe7 21.Qxd7+ Kxd7 22.Bf5+ Ke8 23.Bd7+ Kf8 24.Bxe7#",
            M(("4w", "The Evans Gambit: a pawn for rapid development."),
              ("17w", "Nf6+! opens the e-file."),
              ("19b", "Black takes the knight and threatens mate on g2 — Anderssen ignores it."),
              ("20w", "Rxe7+! The rook sacrifice clears the way."),
              ("21w", "Qxd7+!! The queen is given to drag the king out."),
              ("24w", "Bxe7# — the Evergreen finish."))),
        new("opera", "The Opera Game", "Paul Morphy", "Duke Karl & Count Isouard", 1858, "Paris Opera House",
            "Romantic", "1-0",
            "Played in a box at the opera during The Barber of Seville. A perfect lesson in development and open lines.",
            "1.e4 e5 2.Nf3 d6 3.d4 Bg4 4.dxe5 Bxf3 5.Qxf3 dxe5 6.Bc4 Nf6 7.Qb3 Qe7 8.Nc3 c6 9.Bg5 b5 10.Nxb5 cxb5 11.Bxb5+ Nbd7 12.O-O-O Rd8 13.Rxd7 Rxd7 14.Rd1 Qe6 15.Bxd7+ Nxd7 16.Qb8+ Nxb8 17.Rd8#",
            M(("7w", "Qb3 hits b7 and f7 at once."),
              ("10w", "Nxb5! Morphy trades a knight for open lines against the king."),
              ("12w", "Long castling brings the last piece into the attack."),
              ("16w", "Qb8+!! The queen sacrifice."),
              ("17w", "Rd8# — Morphy never stopped developing."))),
        new("paulsen-morphy", "Morphy's Queen Sacrifice", "Louis Paulsen", "Paul Morphy", 1857,
            "First American Chess Congress, New York", "Romantic", "0-1",
            "Morphy gives his queen for a bishop on move 17 — and the bishops and rooks hunt down White's king.",
            "1.e4 e5 2.Nf3 Nc6 3.Nc3 Nf6 4.Bb5 Bc5 5.O-O O-O 6.Nxe5 Re8 7.Nxc6 dxc6 8.Bc4 b5 9.Be2 Nxe4 10.Nxe4 Rxe4 11.Bf3 Re6 12.c3 Qd3 13.b4 Bb6 14.a4 bxa4 15.Qxa4 Bd7 16.Ra2 Rae8 17.Qa6 Qxf3 18.gxf3 Rg6+ 19.Kh1 Bh3 20.Rd1 Bg2+ 21.Kg1 Bxf3+ 22.Kf1 Bg2+ 23.Kg1 Bh3+ 24.Kh1 Bxf2 25.Qf1 Bxf1 26.Rxf1 Re2 27.Ra1 Rh6 28.d4 Be3",
            M(("12b", "Qd3! The queen lands deep in White's camp."),
              ("17b", "Qxf3!! Morphy gives his queen."),
              ("18b", "Rg6+ — the rooks and bishops take over."),
              ("25b", "Black wins back far more than the queen."),
              ("28b", "Black's threats are decisive. White resigned."))),
        new("steinitz-bardeleben", "Steinitz's Rook Dance", "Wilhelm Steinitz", "Curt von Bardeleben", 1895,
            "Hastings", "Classical", "1-0",
            "The first world champion's rook checks on the seventh rank. Von Bardeleben left the hall rather than resign; Steinitz then showed the mate to the spectators.",
            "1.e4 e5 2.Nf3 Nc6 3.Bc4 Bc5 4.c3 Nf6 5.d4 exd4 6.cxd4 Bb4+ 7.Nc3 d5 8.exd5 Nxd5 9.O-O Be6 10.Bg5 Be7 11.Bxd5 Bxd5 12.Nxd5 Qxd5 13.Bxe7 Nxe7 14.Re1 f6 15.Qe2 Qd7 16.Rac1 c6 17.d5 cxd5 18.Nd4 Kf7 19.Ne6 Rhc8 20.Qg4 g6 21.Ng5+ Ke8 22.Rxe7+ Kf8 23.Rf7+ Kg8 24.Rg7+ Kh8 25.Rxh7+",
            M(("17w", "d5! Steinitz gives a pawn to open lines."),
              ("22w", "Rxe7+!! The rook can't be taken — every capture loses."),
              ("23w", "The rook keeps checking on the seventh rank."),
              ("25w", "Von Bardeleben left the hall. Steinitz showed a forced mate in ten."))),
        new("lasker-bauer", "The Double Bishop Sacrifice", "Emanuel Lasker", "Johann Bauer", 1889, "Amsterdam",
            "Classical", "1-0",
            "The future world champion sacrifices both bishops to strip the king. The idea has been copied ever since.",
            "1.f4 d5 2.e3 Nf6 3.b3 e6 4.Bb2 Be7 5.Bd3 b6 6.Nc3 Bb7 7.Nf3 Nbd7 8.O-O O-O 9.Ne2 c5 10.Ng3 Qc7 11.Ne5 Nxe5 12.Bxe5 Qc6 13.Qe2 a6 14.Nh5 Nxh5 15.Bxh7+ Kxh7 16.Qxh5+ Kg8 17.Bxg7 Kxg7 18.Qg4+ Kh7 19.Rf3 e5 20.Rh3+ Qh6 21.Rxh6+ Kxh6 22.Qd7 Bf6 23.Qxb7",
            M(("15w", "Bxh7+! The first bishop."),
              ("17w", "Bxg7!! The second bishop — the king is stripped bare."),
              ("19w", "Rf3: the rook joins the attack."),
              ("22w", "Qd7! The fork wins a bishop and decides the game."),
              ("23w", "Lasker is a piece up and went on to win."))),
        new("rotlewi-rubinstein", "Rubinstein's Immortal", "Georg Rotlewi", "Akiba Rubinstein", 1907, "Łódź",
            "Classical", "0-1",
            "Two bishops aimed at the king, and a cascade of sacrifices: queen, rook, rook.",
            "1.d4 d5 2.Nf3 e6 3.e3 c5 4.c4 Nc6 5.Nc3 Nf6 6.dxc5 Bxc5 7.a3 a6 8.b4 Bd6 9.Bb2 O-O 10.Qd2 Qe7 11.Bd3 dxc4 12.Bxc4 b5 13.Bd3 Rd8 14.Qe2 Bb7 15.O-O Ne5 16.Nxe5 Bxe5 17.f4 Bc7 18.e4 Rac8 19.e5 Bb6+ 20.Kh1 Ng4 21.Be4 Qh4 22.g3 Rxc3 23.gxh4 Rd2 24.Qxd2 Bxe4+ 25.Qg2 Rh3",
            M(("19b", "Bb6+: both bishops now rake the white king."),
              ("21b", "Qh4!! The queen is offered."),
              ("22b", "Rxc3! A rook joins the sacrifice."),
              ("23b", "Rd2!! And another rook."),
              ("25b", "Rh3 — mate on h2 cannot be stopped."))),
        new("reti-tartakower", "Réti's Ten-Move Miracle", "Richard Réti", "Savielly Tartakower", 1910,
            "Vienna (casual)", "Classical", "1-0",
            "A queen sacrifice on d8 and a discovered double check. One of the shortest brilliancies ever played.",
            "1.e4 c6 2.d4 d5 3.Nc3 dxe4 4.Nxe4 Nf6 5.Qd3 e5 6.dxe5 Qa5+ 7.Bd2 Qxe5 8.O-O-O Nxe4 9.Qd8+ Kxd8 10.Bg5+ Kc7 11.Bd8#",
            M(("8b", "Black grabs the knight — but the d-file is open."),
              ("9w", "Qd8+!! The queen is given away."),
              ("10w", "Bg5+ — double check from the bishop and the rook."),
              ("11w", "Bd8#: mate on the square the queen was taken on."))),
        new("ed-lasker-thomas", "The Great King Hunt", "Edward Lasker", "George Thomas", 1912, "London (casual)",
            "Classical", "1-0",
            "A queen sacrifice drags the black king from g8 all the way to g1, where it is mated.",
            "1.d4 e6 2.Nf3 f5 3.Nc3 Nf6 4.Bg5 Be7 5.Bxf6 Bxf6 6.e4 fxe4 7.Nxe4 b6 8.Ne5 O-O 9.Bd3 Bb7 10.Qh5 Qe7 11.Qxh7+ Kxh7 12.Nxf6+ Kh6 13.Neg4+ Kg5 14.h4+ Kf4 15.g3+ Kf3 16.Be2+ Kg2 17.Rh2+ Kg1 18.Kd2#",
            M(("11w", "Qxh7+!! The queen is sacrificed."),
              ("12w", "Double check: the king has to walk."),
              ("14b", "The king is dragged up the board…"),
              ("17b", "…all the way to g1."),
              ("18w", "Kd2#! Mate by a quiet king move."))),
        new("levitsky-marshall", "The Gold Coins Game", "Stepan Levitsky", "Frank Marshall", 1912, "Breslau",
            "Classical", "0-1",
            "Legend says spectators showered the board with gold coins after Marshall's final move.",
            "1.d4 e6 2.e4 d5 3.Nc3 c5 4.Nf3 Nc6 5.exd5 exd5 6.Be2 Nf6 7.O-O Be7 8.Bg5 O-O 9.dxc5 Be6 10.Nd4 Bxc5 11.Nxe6 fxe6 12.Bg4 Qd6 13.Bh3 Rae8 14.Qd2 Bb4 15.Bxf6 Rxf6 16.Rad1 Qc5 17.Qe2 Bxc3 18.bxc3 Qxc3 19.Rxd5 Nd4 20.Qh5 Ref8 21.Re5 Rh6 22.Qg5 Rxh3 23.Rc5 Qg3",
            M(("22b", "Rxh3! Black opens the white king."),
              ("23b", "Qg3!!! The queen is attacked three times and can be taken three ways — every capture loses. Levitsky resigned. And the gold coins rained down."))),
        new("adams-torre", "The Back-Rank Queen Dance", "Edwin Adams", "Carlos Torre", 1920, "New Orleans",
            "Classical", "1-0",
            "White's queen offers itself again and again; Black cannot take it without being mated on the back rank.",
            "1.e4 e5 2.Nf3 d6 3.d4 exd4 4.Qxd4 Nc6 5.Bb5 Bd7 6.Bxc6 Bxc6 7.Nc3 Nf6 8.O-O Be7 9.Nd5 Bxd5 10.exd5 O-O 11.Bg5 c6 12.c4 cxd5 13.cxd5 Re8 14.Rfe1 a5 15.Re2 Rc8 16.Rae1 Qd7 17.Bxf6 Bxf6 18.Qg4 Qb5 19.Qc4 Qd7 20.Qc7 Qb5 21.a4 Qxa4 22.Re4 Qb5 23.Qxb7",
            M(("18w", "Qg4! The queen can't be taken: Rxe8+ would mate."),
              ("19w", "Qc4!! Offered again."),
              ("20w", "Qc7!! And again."),
              ("23w", "Qxb7: Black's queen can no longer guard e8."))),
        new("samisch-nimzowitsch", "The Immortal Zugzwang", "Friedrich Sämisch", "Aron Nimzowitsch", 1923,
            "Copenhagen", "Hypermodern", "0-1",
            "With plenty of pieces still on the board, White has no move that doesn't lose.",
            "1.d4 Nf6 2.c4 e6 3.Nf3 b6 4.g3 Bb7 5.Bg2 Be7 6.Nc3 O-O 7.O-O d5 8.Ne5 c6 9.cxd5 cxd5 10.Bf4 a6 11.Rc1 b5 12.Qb3 Nc6 13.Nxc6 Bxc6 14.h3 Qd7 15.Kh2 Nh5 16.Bd2 f5 17.Qd1 b4 18.Nb1 Bb5 19.Rg1 Bd6 20.e4 fxe4 21.Qxh5 Rxf2 22.Qg5 Raf8 23.Kh1 R8f5 24.Qe3 Bd3 25.Rce1 h6",
            M(("20b", "fxe4! Nimzowitsch gives a knight for total control."),
              ("21b", "Rxf2: the rook takes the seventh rank."),
              ("25b", "h6!! A waiting move. White has no good move left: zugzwang."))),
        new("botvinnik-capablanca", "Botvinnik's AVRO Masterpiece", "Mikhail Botvinnik", "José Raúl Capablanca",
            1938, "AVRO, Netherlands", "Soviet School", "1-0",
            "A slow buildup in the centre, then Ba3!! and Nh5+!! against a former world champion.",
            "1.d4 Nf6 2.c4 e6 3.Nc3 Bb4 4.e3 d5 5.a3 Bxc3+ 6.bxc3 c5 7.cxd5 exd5 8.Bd3 O-O 9.Ne2 b6 10.O-O Ba6 11.Bxa6 Nxa6 12.Bb2 Qd7 13.a4 Rfe8 14.Qd3 c4 15.Qc2 Nb8 16.Rae1 Nc6 17.Ng3 Na5 18.f3 Nb3 19.e4 Qxa4 20.e5 Nd7 21.Qf2 g6 22.f4 f5 23.exf6 Nxf6 24.f5 Rxe1 25.Rxe1 Re8 26.Re6 Rxe6 27.fxe6 Kg7 28.Qf4 Qe8 29.Qe5 Qe7 30.Ba3 Qxa3 31.Nh5+ gxh5 32.Qg5+ Kf8 33.Qxf6+ Kg8 34.e7 Qc1+ 35.Kf2 Qc2+ 36.Kg3 Qd3+ 37.Kh4 Qe4+ 38.Kxh5 Qe2+ 39.Kh4 Qe4+ 40.g4 Qe1+ 41.Kh5",
            M(("19w", "e4: White gives up a pawn on the queenside to attack in the centre."),
              ("27w", "The e6 pawn is now a monster."),
              ("30w", "Ba3!! The bishop is given to deflect the queen."),
              ("31w", "Nh5+!! And the knight too."),
              ("34w", "e7: the pawn will queen."),
              ("41w", "The checks run out. Capablanca resigned."))),
        new("byrne-fischer", "The Game of the Century", "Donald Byrne", "Bobby Fischer", 1956,
            "Rosenwald Memorial, New York", "Modern", "0-1",
            "A 13-year-old Fischer sacrifices his queen and conducts his pieces like an orchestra.",
            "1.Nf3 Nf6 2.c4 g6 3.Nc3 Bg7 4.d4 O-O 5.Bf4 d5 6.Qb3 dxc4 7.Qxc4 c6 8.e4 Nbd7 9.Rd1 Nb6 10.Qc5 Bg4 11.Bg5 Na4 12.Qa3 Nxc3 13.bxc3 Nxe4 14.Bxe7 Qb6 15.Bc4 Nxc3 16.Bc5 Rfe8+ 17.Kf1 Be6 18.Bxb6 Bxc4+ 19.Kg1 Ne2+ 20.Kf1 Nxd4+ 21.Kg1 Ne2+ 22.Kf1 Nc3+ 23.Kg1 axb6 24.Qb4 Ra4 25.Qxb6 Nxd1 26.h3 Rxa2 27.Kh2 Nxf2 28.Re1 Rxe1 29.Qd8+ Bf8 30.Nxe1 Bd5 31.Nf3 Ne4 32.Qb8 b5 33.h4 h5 34.Ne5 Kg7 35.Kg1 Bc5+ 36.Kf1 Ng3+ 37.Ke1 Bb4+ 38.Kd1 Bb3+ 39.Kc1 Ne2+ 40.Kb1 Nc3+ 41.Kc1 Rc2#",
            M(("11b", "Na4!! The knight leaps into a crowded square."),
              ("17b", "Be6!!! Fischer leaves his queen to be taken."),
              ("19b", "The windmill begins: knight checks pick up material."),
              ("25b", "Black has rook, two bishops and a knight for the queen."),
              ("36b", "The minor pieces close the net."),
              ("41b", "Rc2# — the Game of the Century."))),
        new("spassky-bronstein", "From Russia with Love", "Boris Spassky", "David Bronstein", 1960,
            "USSR Championship, Leningrad", "Soviet School", "1-0",
            "A wild King's Gambit with a knight raid on f7. The final position appears in the James Bond film From Russia with Love.",
            "1.e4 e5 2.f4 exf4 3.Nf3 d5 4.exd5 Bd6 5.Nc3 Ne7 6.d4 O-O 7.Bd3 Nd7 8.O-O h6 9.Ne4 Nxd5 10.c4 Ne3 11.Bxe3 fxe3 12.c5 Be7 13.Bc2 Re8 14.Qd3 e2 15.Nd6 Nf8 16.Nxf7 exf1=Q+ 17.Rxf1 Bf5 18.Qxf5 Qd7 19.Qf4 Bf6 20.N3e5 Qe7 21.Bb3 Bxe5 22.Nxe5+ Kh7 23.Qe4+",
            M(("14b", "e2: Black's pawn is about to queen with check."),
              ("15w", "Nd6!! Spassky ignores it."),
              ("16w", "Nxf7! The knight raid."),
              ("16b", "Black gets a new queen — and loses it at once."),
              ("23w", "Mate follows. The Bond film borrowed this position."))),
        new("rbyrne-fischer", "Fischer's 21-Move Shock", "Robert Byrne", "Bobby Fischer", 1963,
            "US Championship, New York", "Modern", "0-1",
            "Fischer's knight sacrifice on f2 was so deep that grandmasters commenting live thought White was winning when Byrne resigned.",
            "1.d4 Nf6 2.c4 g6 3.g3 c6 4.Bg2 d5 5.cxd5 cxd5 6.Nc3 Bg7 7.e3 O-O 8.Nge2 Nc6 9.O-O b6 10.b3 Ba6 11.Ba3 Re8 12.Qd2 e5 13.dxe5 Nxe5 14.Rfd1 Nd3 15.Qc2 Nxf2 16.Kxf2 Ng4+ 17.Kg1 Nxe3 18.Qd2 Nxg2 19.Kxg2 d4 20.Nxd4 Bb7+ 21.Kf1 Qd7",
            M(("15b", "Nxf2!! The fireworks begin."),
              ("17b", "Nxe3: the knight eats the shelter."),
              ("19b", "d4! Every black piece points at the king."),
              ("21b", "Qd7 — Byrne resigned. Fischer's attack is unstoppable."))),
        new("fischer-spassky-6", "Fischer's Symphony", "Bobby Fischer", "Boris Spassky", 1972,
            "World Championship, Reykjavík — Game 6", "Modern", "1-0",
            "Fischer surprises with 1.c4 and plays a game so perfect that Spassky applauded.",
            "1.c4 e6 2.Nf3 d5 3.d4 Nf6 4.Nc3 Be7 5.Bg5 O-O 6.e3 h6 7.Bh4 b6 8.cxd5 Nxd5 9.Bxe7 Qxe7 10.Nxd5 exd5 11.Rc1 Be6 12.Qa4 c5 13.Qa3 Rc8 14.Bb5 a6 15.dxc5 bxc5 16.O-O Ra7 17.Be2 Nd7 18.Nd4 Qf8 19.Nxe6 fxe6 20.e4 d4 21.f4 Qe7 22.e5 Rb8 23.Bc4 Kh8 24.Qh3 Nf8 25.b3 a5 26.f5 exf5 27.Rxf5 Nh7 28.Rcf1 Qd8 29.Qg3 Re7 30.h4 Rbb7 31.e6 Rbc7 32.Qe5 Qe8 33.a4 Qd8 34.R1f2 Qe8 35.R2f3 Qd8 36.Bd3 Qe8 37.Qe4 Nf6 38.Rxf6 gxf6 39.Rxf6 Kg8 40.Bc4 Kh8 41.Qf4",
            M(("1w", "1.c4 — a rare surprise from a lifelong 1.e4 player."),
              ("20w", "e4! Fischer breaks open the centre."),
              ("26w", "f5: the kingside attack starts."),
              ("31w", "e6: the passed pawn cramps Black completely."),
              ("38w", "Rxf6! The final breakthrough."),
              ("41w", "Spassky resigned and joined the audience in applauding."))),
        new("karpov-kasparov-16", "The Octopus Knight", "Anatoly Karpov", "Garry Kasparov", 1985,
            "World Championship, Moscow — Game 16", "Modern", "0-1",
            "A knight planted on d3 paralyses all of White's pieces. Kasparov became world champion weeks later.",
            "1.e4 c5 2.Nf3 e6 3.d4 cxd4 4.Nxd4 Nc6 5.Nb5 d6 6.c4 Nf6 7.N1c3 a6 8.Na3 d5 9.cxd5 exd5 10.exd5 Nb4 11.Be2 Bc5 12.O-O O-O 13.Bf3 Bf5 14.Bg5 Re8 15.Qd2 b5 16.Rad1 Nd3 17.Nab1 h6 18.Bh4 b4 19.Na4 Bd6 20.Bg3 Rc8 21.b3 g5 22.Bxd6 Qxd6 23.g3 Nd7 24.Bg2 Qf6 25.a3 a5 26.axb4 axb4 27.Qa2 Bg6 28.d6 g4 29.Qd2 Kg7 30.f3 Qxd6 31.fxg4 Qd4+ 32.Kh1 Nf6 33.Rf4 Ne4 34.Qxd3 Nf2+ 35.Rxf2 Bxd3 36.Rfd2 Qe3 37.Rxd3 Rc1 38.Nb2 Qf2 39.Nd2 Rxd1+ 40.Nxd1 Re1+",
            M(("8b", "d5!? A pawn sacrifice prepared at home."),
              ("16b", "Nd3! The 'octopus' knight lands."),
              ("17w", "Nab1: White's knights are stuck on the edge."),
              ("34b", "Nf2+! The second knight finishes the job."),
              ("40b", "Re1+ — mate follows. Karpov resigned."))),
        new("short-timman", "The King Walk", "Nigel Short", "Jan Timman", 1991, "Tilburg",
            "Modern", "1-0",
            "With queens on the board, White's king marches from g1 to g5 to help deliver mate.",
            "1.e4 Nf6 2.e5 Nd5 3.d4 d6 4.Nf3 g6 5.Bc4 Nb6 6.Bb3 Bg7 7.Qe2 Nc6 8.O-O O-O 9.h3 a5 10.a4 dxe5 11.dxe5 Nd4 12.Nxd4 Qxd4 13.Re1 e6 14.Nd2 Nd5 15.Nf3 Qc5 16.Qe4 Qb4 17.Bc4 Nb6 18.b3 Nxc4 19.bxc4 Re8 20.Rd1 Qc5 21.Qh4 b6 22.Be3 Qc6 23.Bh6 Bh8 24.Rd8 Bb7 25.Rad1 Bg7 26.R8d7 Rf8 27.Bxg7 Kxg7 28.R1d4 Rae8 29.Qf6+ Kg8 30.h4 h5 31.Kh2 Rc8 32.Kg3 Rce8 33.Kf4 Bc8 34.Kg5",
            M(("29w", "Qf6+: the queen sits on the dark squares."),
              ("31w", "Kh2! The king starts to walk."),
              ("33w", "Kf4 — no black piece can stop it."),
              ("34w", "Kg5!! Kh6 and Qg7# can't be stopped. Timman resigned."))),
        new("deepblue-kasparov", "Deep Blue Defeats Kasparov", "Deep Blue", "Garry Kasparov", 1997,
            "Rematch, New York — Game 6", "Machine Age", "1-0",
            "The deciding game of the match: for the first time a computer wins a match against the reigning world champion.",
            "1.e4 c6 2.d4 d5 3.Nc3 dxe4 4.Nxe4 Nd7 5.Ng5 Ngf6 6.Bd3 e6 7.N1f3 h6 8.Nxe6 Qe7 9.O-O fxe6 10.Bg6+ Kd8 11.Bf4 b5 12.a4 Bb7 13.Re1 Nd5 14.Bg3 Kc8 15.axb5 cxb5 16.Qd3 Bc6 17.Bf5 exf5 18.Rxe7 Bxe7 19.c4",
            M(("7b", "h6? A known mistake in this line."),
              ("8w", "Nxe6! Deep Blue sacrifices the knight at once."),
              ("10w", "The black king can never castle now."),
              ("19w", "c4 — Kasparov resigned after only 19 moves. Machines had arrived."))),
        new("kasparov-topalov", "Kasparov's Immortal", "Garry Kasparov", "Veselin Topalov", 1999,
            "Hoogovens, Wijk aan Zee", "Machine Age", "1-0",
            "A rook sacrifice on d4 starts a king hunt across the whole board.",
            "1.e4 d6 2.d4 Nf6 3.Nc3 g6 4.Be3 Bg7 5.Qd2 c6 6.f3 b5 7.Nge2 Nbd7 8.Bh6 Bxh6 9.Qxh6 Bb7 10.a3 e5 11.O-O-O Qe7 12.Kb1 a6 13.Nc1 O-O-O 14.Nb3 exd4 15.Rxd4 c5 16.Rd1 Nb6 17.g3 Kb8 18.Na5 Ba8 19.Bh3 d5 20.Qf4+ Ka7 21.Rhe1 d4 22.Nd5 Nbxd5 23.exd5 Qd6 24.Rxd4 cxd4 25.Re7+ Kb6 26.Qxd4+ Kxa5 27.b4+ Ka4 28.Qc3 Qxd5 29.Ra7 Bb7 30.Rxb7 Qc4 31.Qxf6 Kxa3 32.Qxa6+ Kxb4 33.c3+ Kxc3 34.Qa1+ Kd2 35.Qb2+ Kd1 36.Bf1 Rd2 37.Rd7 Rxd7 38.Bxc4 bxc4 39.Qxh8 Rd3 40.Qa8 c3 41.Qa4+ Ke1 42.f4 f5 43.Kc1 Rd2 44.Qa7",
            M(("24w", "Rxd4!! The rook sacrifice."),
              ("26b", "The black king starts a forced march…"),
              ("27w", "b4+ — every check drives it further."),
              ("33b", "…all the way to c3, deep in White's camp."),
              ("37w", "Rd7! White wins the material back with interest."),
              ("44w", "Topalov resigned. Many call it the greatest game ever played."))),
        new("aronian-anand", "Anand's Wijk Brilliancy", "Levon Aronian", "Viswanathan Anand", 2013,
            "Tata Steel, Wijk aan Zee", "Modern", "0-1",
            "Anand leaves pieces hanging all over the board and attacks the white king.",
            "1.d4 d5 2.c4 c6 3.Nf3 Nf6 4.Nc3 e6 5.e3 Nbd7 6.Bd3 dxc4 7.Bxc4 b5 8.Bd3 Bb7 9.O-O a6 10.e4 c5 11.d5 c4 12.Bc2 Qc7 13.Nd4 Nc5 14.b4 cxb3 15.axb3 b4 16.Na4 Ncxe4 17.Bxe4 Nxe4 18.dxe6 Bd6 19.exf7+ Qxf7 20.f3 Qh5 21.g3 O-O 22.fxe4 Qh3 23.Nf3 Bxg3 24.Nc5 Rxf3 25.Rxf3 Qxh2+ 26.Kf1 Bc6 27.Bg5 Bb5+ 28.Nd3 Re8 29.Ra2 Qh1+",
            M(("18b", "Bd6! Anand leaves his knight hanging."),
              ("22b", "Qh3! Black's whole army swings to the king."),
              ("24b", "Rxf3! The rook sacrifice."),
              ("27b", "Bb5+: the last piece joins."),
              ("29b", "Aronian resigned: mate or ruin.")))
    };

    /// <summary>
    /// Scans All from the start with string ==, which is ordinal and case-sensitive, and returns
    /// the first game whose Id matches. If no Id matches it returns null, so callers must handle
    /// that case. For example, Find("opera") returns the Opera Game entry, while Find("Opera")
    /// returns null because the case differs. Since the first match wins, two entries with the same
    /// Id would leave the later one unreachable through this method. The cost grows with the length
    /// of the array, and no index is kept between calls.
    /// </summary>
    public static LegendGame? Find(string id) => All.FirstOrDefault(g => g.Id == id);
}
