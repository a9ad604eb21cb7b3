namespace BriviNo.Game.World.Rooms.Halls;

/// <summary>The kind of floor a theme uses; Void is none.</summary>
public enum WorldFloor { Void, Glass, Lava, Water, Salt, Obsidian, Moss, Deco }

/// <summary>An optional far-off skyline model.</summary>
public enum Skyline { None, Mountains, Spires, Crystals, Arches, Fungi, Ribs, Dunes }
