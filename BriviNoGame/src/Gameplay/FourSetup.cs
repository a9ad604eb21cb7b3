using BriviNo.Core.Four;
using BriviNo.Core.Rules;
using BriviNo.Engine;
using BriviNo.Game.World;
using Godot;

namespace BriviNo.Game.Gameplay;

/// <summary>Setup for a FourMode match.</summary>
public sealed record FourSetup(FourMode Mode, bool[] Human, FourBotLevel Level, string Theme, bool RealmClash, string[] Names);
