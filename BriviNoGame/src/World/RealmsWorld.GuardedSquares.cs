/*
 * Lists, in square order, every square that is empty or holds a white piece and that Black
 * attacks, as the rules Position reports it.
 */
using Godot;
using System.Collections.Generic;
using BriviNo.Core.Rules;
using BriviNo.Game.Characters;
using BriviNo.Game.Core;
using BriviNo.Game.World.Rooms;

namespace BriviNo.Game.World;

public partial class RealmsWorld : Node3D
{
    public static IEnumerable<int> GuardedSquares(Position p)
    {
        for (int sq = 0; sq < 64; sq++)
            if ((p[sq].IsEmpty || p[sq].Color == PieceColor.White) && p.IsAttacked(sq, PieceColor.Black))
                yield return sq;
    }
}
