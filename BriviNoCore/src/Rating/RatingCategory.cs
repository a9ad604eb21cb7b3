/*
 * Declares byte-sized rating categories, one per time-control class, Bullet through Classical.
 */
namespace BriviNo.Core.Rating;

public enum RatingCategory : byte { Bullet, Blitz, Rapid, Classical }
