/*
 * Declares the kinds of lesson level and the special goals a lesson may set.
 */
namespace BriviNo.Core.Learning;

public enum LevelKind { Stars, Banquet, Special, Mate, PawnWars }
public enum SpecialGoal { None, CastleShort, CastleLong, EnPassant, Promote, Escape }
