/*
 * Describes one themed room as an immutable record. Every look setting has an init-only property
 * with a default, so a room needs only Id and Name. The asset paths for its picture, thumbnail and
 * walls are all built from Id.
 */
using System.Diagnostics.CodeAnalysis;
using BriviNo.Game.World.Rooms.Halls;

namespace BriviNo.Game.World.Rooms;

// FireDef is tiny enough to live here rather than get its own file. Kept with
// RoomDef because the room's data is what fills it in.
public sealed record FireDef(int Torches, string Color, int FarFires);

public sealed record RoomDef
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Board { get; init; } = "goldleaf";
    public string Set { get; init; } = "kintsugi";
    public RoomParticles Particles { get; init; }
    public string Color { get; init; } = "#ffffff";
    public float Fog { get; init; } = 0.5f;

    public float Sky { get; init; } = 0.4f;

    public float Water { get; init; } = 0.3f;

    public bool Rays { get; init; }

    public bool Cool { get; init; }

    public float Haze { get; init; } = 0.4f;
    public FireDef? Fire { get; init; }

    /// <summary>
    /// These default to empty arrays rather than null, so readers can loop over them without a null
    /// check. Because they are arrays, record equality compares them by reference, not by content.
    /// </summary>
    public float[] Warm { get; init; } = [];
    public float[] CoolSpots { get; init; } = [];
    public string? Floor { get; init; }
    public string? Hall { get; init; }
    public string? Procedural { get; init; }

    public WorldDef? World { get; init; }
    public string ImagePath => $"res://Assets/Rooms/{Id}.jpg";
    public string ThumbPath => $"res://Assets/RoomSkies/Thumbs/{Id}.jpg";

    public int SkyRoom { get; init; }

    public string Key { get; init; } = "#ffffff";
    public float SkyTilt { get; init; } = 0.2f;

    public string WallPath(int wall) => $"res://Assets/RoomWalls/{Id}-{wall}.jpg";

    public int FloorKind { get; init; }
    public string? FloorA { get; init; } = "#030305";
    public string? FloorB { get; init; } = "#4d4d59";

    public string? FloorGlow { get; init; } = "#6699ff";
    public float FloorMirror { get; init; } = 0.85f;
    public string? Ceiling { get; init; } = "#0a0a0c";

    public float WallSink { get; init; }
}
