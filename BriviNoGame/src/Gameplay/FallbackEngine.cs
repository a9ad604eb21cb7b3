/*
 * Picks a move for the side to move with a fixed-depth negamax search that scores leaf positions
 * by material plus per-square bonuses. BestMove scores each root move through Search. Search
 * recurses via Position.Play and MoveGenerator.Legal until depth runs out, then calls Evaluate.
 * Random root order and a small random bonus make near-equal choices vary between calls.
 */
using System;
using System.Linq;
using BriviNo.Core.Rules;

namespace BriviNo.Game.Gameplay;

/// <summary>
/// Tiny built-in engine (negamax α-β + piece–square tables).
/// </summary>
public static class FallbackEngine
{
    private static readonly int[] Value = { 0, 100, 320, 330, 500, 900, 0 };
    private static readonly int[] PawnPst =
    {
         0,  0,  0,  0,  0,  0,  0,  0,  5, 10, 10, -20, -20, 10, 10,  5,
         5, -5,-10,  0,  0,-10, -5,  5,  0,  0,  0, 20,  20,  0,  0,  0,
         5,  5, 10, 25,  25, 10,  5,  5, 10, 10, 20, 30,  30, 20, 10, 10,
        50, 50, 50, 50, 50, 50, 50, 50,  0,  0,  0,  0,  0,  0,  0,  0,
    };
    private static readonly int[] KnightPst =
    {
        -50,-40,-30,-30,-30,-30,-40,-50, -40,-20,  0,  5,  5,  0,-20,-40,
        -30,  5, 10, 15, 15, 10,  5,-30, -30,  0, 15, 20, 20, 15,  0,-30,
        -30,  5, 15, 20, 20, 15,  5,-30, -30,  0, 10, 15, 15, 10,  0,-30,
        -40,-20,  0,  0,  0,  0,-20,-40, -50,-40,-30,-30,-30,-30,-40,-50,
    };

    private static int Pst(Piece p, int sq)
    {
        // Black pieces read the tables with the rank flipped, so both colours use the same tables
        // from their own side of the board.
        int idx = p.Color == PieceColor.White ? sq : (7 - Square.Rank(sq)) * 8 + Square.File(sq);
        // Gives a ring score of 3 on the four central squares down to 0 on the edge. For example,
        // file 0 and rank 0 give max(7,7)/2 = 3, so centre is 0.
        int centre = 3 - Math.Max(Math.Abs(Square.File(idx) * 2 - 7), Math.Abs(Square.Rank(idx) * 2 - 7)) / 2;
        return p.Type switch
        {
            PieceType.Pawn => PawnPst[idx],
            PieceType.Knight => KnightPst[idx],
            PieceType.Bishop => centre * 5,
            PieceType.Queen => centre * 2,
            PieceType.King => Square.Rank(idx) == 0 && (Square.File(idx) is 1 or 2 or 6) ? 20 : -centre * 5,
            _ => 0,
        };
    }

    private static int Evaluate(Position pos)
    {
        int s = 0;
        for (int sq = 0; sq < 64; sq++)
        {
            var p = pos[sq];
            if (p.IsEmpty) continue;
            int v = Value[(int)p.Type] + Pst(p, sq);
            s += p.Color == PieceColor.White ? v : -v;
        }
        // The sum is from White's view up to here; negating it for Black puts the score on the
        // side to move, as negamax needs.
        return pos.SideToMove == PieceColor.White ? s : -s;
    }

    private static int Search(Position pos, int depth, int alpha, int beta)
    {
        var moves = MoveGenerator.Legal(pos);
        // With no legal moves, a checkmate scores lower the more depth remains, so faster mates
        // are preferred by the mating side; stalemate scores 0.
        if (moves.Count == 0) return pos.InCheck() ? -100_000 - depth : 0;
        if (depth == 0) return Evaluate(pos);
        // Captures of valuable pieces by cheap ones are searched first so cutoffs come sooner;
        // quiet moves all sort as 0.
        foreach (var m in moves.OrderByDescending(m => m.IsCapture ? Value[(int)pos[m.To].Type] * 10 - Value[(int)pos[m.From].Type] : 0))
        {
            int sc = -Search(pos.Play(m), depth - 1, -beta, -alpha);
            // This is a fail-hard cutoff, so results stay inside the alpha-beta window.
            if (sc >= beta) return beta;
            if (sc > alpha) alpha = sc;
        }
        return alpha;
    }

    public static Move BestMove(Position pos, int depth = 3)
    {
        var moves = MoveGenerator.Legal(pos);
        Move best = moves[0];
        int bestSc = int.MinValue;
        var rnd = new Random();
        foreach (var m in moves.OrderBy(_ => rnd.Next()))
        {
            // Each root move is searched with the full window, and a random 0 to 7 is added so
            // near-equal moves are chosen differently between calls.
            int sc = -Search(pos.Play(m), depth - 1, -1_000_000, 1_000_000) + rnd.Next(0, 8);
            if (sc > bestSc) { bestSc = sc; best = m; }
        }
        return best;
    }
}
