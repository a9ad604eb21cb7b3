// Stand-in for Godot's C# source generator: in a Godot build it writes, for every partial Node class, a nested
// MethodName class naming the class's methods. The game uses one such name, FourSession.MethodName.NextTurn
// (FourSession.cs:197, CallDeferred), so this file supplies that one member as the generator would.
using Godot;

namespace BriviNo.Game.Gameplay;

public partial class FourSession
{
    public new class MethodName : Node.MethodName
    {
        public static readonly StringName NextTurn = "NextTurn";
    }
}
