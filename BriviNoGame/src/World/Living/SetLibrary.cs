/*
 * Holds the fixed catalogue of living sets and decides which of them a plan tier may use. Each
 * entry's id builds its thumbnail path. The unlock check combines PlanRules with the rooms in
 * RoomLibrary, so a set can become unlocked when a room is added, without any change to this list.
 * A paid tier unlocks everything. Otherwise a set is unlocked only when some room whose Set equals
 * the id exactly sits on a board listed in PlanRules.FreeRealms, so an unknown id, or one that no
 * such room uses, stays locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriviNo.Game.World.Rooms;
using BriviNo.Shared;

namespace BriviNo.Game.World.Living;

/// <summary>
/// The living sets a room can be dressed in, with their display names and
/// places, the rule that unlocks them, and their thumbnail paths.
/// </summary>
public static class SetLibrary
{
	/// <summary>
	/// Id is also the value that Unlocked compares with each room's Set, so it must match that
	/// value exactly, and it must match the thumbnail file name as well; Name and Place are only
	/// display text.
	/// </summary>
	public sealed record SetDef(string Id, string Name, string Place)
	{
		// Card thumbnail for the set.
		public string ThumbPath => "res://Assets/Living/Thumbs/set-" + Id + ".jpg";
	}
	// Ordered by id.
	public static readonly SetDef[] All = new[] {
		new SetDef("abyss",      "Abyss",         "The lightless trench"),
		new SetDef("atoll",      "Atoll",         "The coral lagoon"),
		new SetDef("cinder",     "Cinder",        "The crater floor"),
		new SetDef("eldorado",   "Eldorado",      "The lost temple of gold"),
		new SetDef("erosion",    "Erosion",       "The desert in a night storm"),
		new SetDef("glitch",     "Glitch",        "A dead broadcast station"),
		new SetDef("grove",      "Grove",         "The clearing at midnight"),
		new SetDef("helix",      "Helix",         "Inside a living cell"),
		new SetDef("kintsugi",   "Kintsugi",      "The broken sky"),
		new SetDef("magnetar",   "Magnetar",      "The magnet chamber"),
		new SetDef("metropolis", "Metropolis",    "The city at midnight"),
		new SetDef("orrery",     "Orrery",        "The observatory"),
		new SetDef("ossuary",    "Ossuary",       "The catacomb of souls"),
		new SetDef("paper",      "Paper Kingdom", "The lantern garden at dusk"),
		new SetDef("phantom",    "Phantom",       "The churchyard under the moon"),
		new SetDef("resonance",  "Resonance",     "The silent concert hall"),
		new SetDef("rime",       "Rime",          "A frozen lake in a blizzard"),
		new SetDef("singularity","Singularity",   "The edge of a black hole"),
		new SetDef("sky",        "Shattered Sky", "Islands above the clouds"),
		new SetDef("storm",      "Stormglass",    "Inside the thunderhead"),
		new SetDef("tesseract",  "Tesseract",     "The fourth dimension"),
		new SetDef("titan",      "Titan",         "The launch deck in orbit"),
	};
	// Paid tiers get every set; otherwise a set is unlocked when a room on a free
	// board uses it.
	public static bool Unlocked(string tier, string setId) =>
		PlanRules.IsPaid(tier) || ((IEnumerable<RoomDef>)RoomLibrary.All).Any(r => r.Set == setId && PlanRules.FreeRealms.Contains(r.Board));
	// Card thumbnail for a board.
	public static string BoardThumb(string boardId) => "res://Assets/Living/Thumbs/board-" + boardId + ".jpg";
}
