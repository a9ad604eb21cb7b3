/*
 * Declares the one-method interface through which a board director is told to redraw.
 */
using Godot;
using BriviNo.Game.World;
using BriviNo.Game.Characters;
using BriviNo.Game.UI;
using BriviNo.Game.World.Rooms;
using BriviNo.Game.World.Rooms.Halls;

namespace BriviNo.Game.Gameplay;

public interface IBoardDirector { void Redraw(); }
