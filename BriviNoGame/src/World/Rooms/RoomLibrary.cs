/*
 * Holds the fixed list of built-in rooms and turns a requested id into one of them. Find tries
 * current ids first, then one retired id that maps to the first room, then legacy ids matched by
 * position. ById wraps Find with the first room as the fallback. Unlocked lets paid tiers use any
 * room, while free tiers get only rooms whose Board is in the free set.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BriviNo.Game.World.Rooms.Halls;
using BriviNo.Shared;
using Godot;

namespace BriviNo.Game.World.Rooms;

public static class RoomLibrary
{
    public const float WallHalf = 64f;

    /// <summary>
    /// True when the room has any generated scenery source: a World, a Procedural name or a SkyRoom
    /// above zero. Every built-in room sets SkyRoom from 1 to 20, so all of them count.
    /// </summary>
    public static bool Computed(RoomDef r) => r.World != null || r.Procedural != null || r.SkyRoom > 0;

    /// <summary>
    /// Checks only that wall 1's image exists as a Godot resource; the other wall numbers are never
    /// checked.
    /// </summary>
    public static bool HasWalls(RoomDef r) => ResourceLoader.Exists(r.WallPath(1));

    public static RoomDef? Find(string? id)
    {
        // A null id gives null here, and ById turns that into the first room.
        if (id == null)
            return null;

        // Current ids are matched exactly and case-sensitively.
        var room = All.FirstOrDefault(r => r.Id == id);
        if (room != null)
            return room;

        // This retired id has no slot in FormerIds, so it maps straight to the first room.
        if (id == "cosmic-void")
            return All[0];

        // Legacy ids resolve by position, so FormerIds[i] names the same room as All[i]. For
        // example, "alien-data-vault" is at index 1 and returns Blue World. Reordering one array
        // without the other sends old ids to the wrong room.
        int index = Array.IndexOf(FormerIds, id);
        if (index < 0 || index >= All.Length)
            return null;
        return All[index];
    }

    public static bool Unlocked(string tier, string? roomId)
    {
        // Paid tiers skip the lookup, so they pass even with a null or unknown room id.
        if (PlanRules.IsPaid(tier))
            return true;

        // For free tiers the check uses the room's Board, not its Id. Star Wreck, for example, is
        // open exactly when FreeRealms contains "goldleaf". Unknown ids stay locked.
        var room = Find(roomId);
        return room != null && PlanRules.FreeRealms.Contains(room.Board);
    }

    /// <summary>
    /// Never returns null: null, unknown and unmatched legacy ids all fall back to Golden Abyss.
    /// </summary>
    public static RoomDef ById(string? id) => Find(id) ?? All[0];

    /// <summary>
    /// Order matters here, because index 0 is the fallback and FormerIds is matched by position.
    /// Fields left unset, such as Fire, Floor, Hall and World, take RoomDef's defaults.
    /// </summary>
    public static readonly RoomDef[] All =
    [
        new RoomDef { Id = "golden-abyss", Name = "Golden Abyss", Board = "porcelain", Set = "phantom", Particles = RoomParticles.Dust, Color = "#ffd9a0", Key = "#ffe6c7", SkyRoom = 1, SkyTilt = 0.2f },
        new RoomDef { Id = "blue-world", Name = "Blue World", Board = "synth", Set = "resonance", Particles = RoomParticles.Motes, Color = "#8fc0ff", Key = "#d9edff", SkyRoom = 2, SkyTilt = 0.28f },
        new RoomDef { Id = "heart-of-the-nebula", Name = "Heart of the Nebula", Board = "chronograph", Set = "orrery", Particles = RoomParticles.Dust, Color = "#ffc080", Key = "#ffe6c7", SkyRoom = 3, SkyTilt = 0.1f },
        new RoomDef { Id = "hourglass-nebula", Name = "Hourglass Nebula", Board = "roseleaf", Set = "erosion", Particles = RoomParticles.Drift, Color = "#c0a0ff", Key = "#ebdbff", SkyRoom = 4, SkyTilt = 0.2f },
        new RoomDef { Id = "dying-sun", Name = "Dying Sun", Board = "ocean", Set = "abyss", Particles = RoomParticles.Bubbles, Color = "#ff8a40", Key = "#ffc785", SkyRoom = 5, SkyTilt = 0.2f },
        new RoomDef { Id = "great-comet", Name = "Great Comet", Board = "forge", Set = "cinder", Particles = RoomParticles.Embers, Color = "#80e0d0", Key = "#d1f2ff", SkyRoom = 6, SkyTilt = 0.2f },
        new RoomDef { Id = "sapphire-abyss", Name = "Sapphire Abyss", Board = "renaissance", Set = "ossuary", Particles = RoomParticles.Wisps, Color = "#6090ff", Key = "#cce0ff", SkyRoom = 7, SkyTilt = 0.2f },
        new RoomDef { Id = "living-deep", Name = "The Living Deep", Board = "matrix", Set = "helix", Particles = RoomParticles.Wisps, Color = "#40e0d0", Key = "#b3fff2", SkyRoom = 8, SkyTilt = 0f },
        new RoomDef { Id = "total-eclipse", Name = "Total Eclipse", Board = "deep-field", Set = "singularity", Particles = RoomParticles.Embers, Color = "#c0c8ff", Key = "#f2f2ff", SkyRoom = 9, SkyTilt = 0.2f },
        new RoomDef { Id = "golden-whirlpool", Name = "Golden Whirlpool", Board = "zero-point", Set = "titan", Particles = RoomParticles.Motes, Color = "#ffc070", Key = "#ffe6bf", SkyRoom = 10, SkyTilt = 0.22f },
        new RoomDef { Id = "star-wreck", Name = "Star Wreck", Board = "goldleaf", Set = "kintsugi", Particles = RoomParticles.Dust, Color = "#ff8070", Key = "#ffe0db", SkyRoom = 11, SkyTilt = 0.2f },
        new RoomDef { Id = "twin-abyss", Name = "Twin Abyss", Board = "silverleaf", Set = "sky", Particles = RoomParticles.Drift, Color = "#b090ff", Key = "#f2e6ff", SkyRoom = 12, SkyTilt = 0.2f },
        new RoomDef { Id = "frozen-moon", Name = "Frozen Moon", Board = "aurora", Set = "rime", Particles = RoomParticles.Motes, Color = "#80b0ff", Key = "#d1ebff", SkyRoom = 13, SkyTilt = 0f },
        new RoomDef { Id = "river-of-stars", Name = "River of Stars", Board = "neon", Set = "glitch", Particles = RoomParticles.Dust, Color = "#c0c0ff", Key = "#f2edff", SkyRoom = 14, SkyTilt = 0.1f },
        new RoomDef { Id = "pulsar", Name = "Pulsar", Board = "fortress", Set = "paper", Particles = RoomParticles.Leaves, Color = "#7090ff", Key = "#d1e0ff", SkyRoom = 15, SkyTilt = 0.2f },
        new RoomDef { Id = "galaxies-colliding", Name = "Galaxies Colliding", Board = "sapphire", Set = "metropolis", Particles = RoomParticles.Motes, Color = "#9090ff", Key = "#e0e6ff", SkyRoom = 16, SkyTilt = 0.2f },
        new RoomDef { Id = "molten-world", Name = "Molten World", Board = "nebula", Set = "storm", Particles = RoomParticles.Motes, Color = "#ff7030", Key = "#ffd19e", SkyRoom = 17, SkyTilt = 0.28f },
        new RoomDef { Id = "star-cluster", Name = "Star Cluster", Board = "emerald", Set = "grove", Particles = RoomParticles.Spores, Color = "#c0d0ff", Key = "#f2f0ff", SkyRoom = 18, SkyTilt = 0.2f },
        new RoomDef { Id = "rose-nebula", Name = "Rose Nebula", Board = "imperial", Set = "tesseract", Particles = RoomParticles.Motes, Color = "#ff7090", Key = "#ffdbe6", SkyRoom = 19, SkyTilt = 0.2f },
        new RoomDef { Id = "dance-of-worlds", Name = "Dance of Worlds", Board = "walnut", Set = "magnetar", Particles = RoomParticles.Embers, Color = "#ffd090", Key = "#ffedd1", SkyRoom = 20, SkyTilt = 0.2f },
    ];

    // Ids the rooms had before they were renamed, in the same order as All.
    private static readonly string[] FormerIds =
    [
        "obsidian-necropolis",
        "alien-data-vault",
        "shattered-celestial-orrery",
        "petrified-crimson-grove",
        "abyssal-relic-colonnade",
        "obsidian-machine-sanctum",
        "leviathan-fossil-colonnade",
        "abandoned-transit-necropolis",
        "crimson-moon-bastion",
        "abyssal-signal-engine",
        "abandoned-art-deco-theatre",
        "alien-salt-labyrinth",
        "petrified-black-coral-labyrinth",
        "derelict-orbital-engine-vault",
        "petrified-thorn-labyrinth",
        "alien-astronomical-arcade",
        "fossil-honeycomb-basalt",
        "abandoned-fungal-biodome",
        "void-prism-concourse",
        "clockwork-astral-engine",
    ];
}
