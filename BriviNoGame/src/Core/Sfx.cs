/*
 * Declares the Sfx enum of sound effects, with the opponent's moves and captures kept apart from
 * the player's own.
 */
using Godot;

namespace BriviNo.Game.Core;

/// <summary>Every sound effect in the game.</summary>
public enum Sfx
{
    Move, Capture, Check, Castle, GameEnd, LowTime, Click, Notify, OpponentMove,
    OpponentCapture, Pickup, Promote, Illegal, GameStart, Win, Lose, Draw, Hover,
    MatchFound, Chat, ThemeSwitch, Select, Star, Caught, Solved, Wrong, Page,
    Swell, Reveal, Applause, Defeat, Ding
}
