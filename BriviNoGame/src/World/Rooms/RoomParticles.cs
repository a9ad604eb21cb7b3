/*
 * Lists the kinds of ambient particles a room can show.
 */
namespace BriviNo.Game.World.Rooms;

public enum RoomParticles { Dust, Drift, Motes, Embers, Bubbles, Spores, Wisps, Snow, Leaves }
