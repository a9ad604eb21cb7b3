/*
 * Declares the camera modes and the set of scenery environments that can be built.
 */
using BriviNo.Shared;
using Godot;

namespace BriviNo.Game.World;

public enum CameraMode { Entrance, Lobby, Game, FourPlayer, Builder, BuilderRoom }

/// <summary>Which of the environments to build.</summary>
public enum Scenery { NeonRoom, Nebula, Synth, Ocean, Forge, Aurora, Matrix, Pyramid, Throne, Roman, MoonFog, Alley, GoldArc }
