/*
 * Enumerates the selectable piece sets; Classic comes first, so it is the enum's default value.
 */
namespace BriviNo.Game.World;

/// <summary>Which piece set to render on the 3D board. Orthogonal to board Scenery presets.</summary>
public enum PieceStyle
{
    Classic,
    Crystal,
    Orbital,
    Wire,
    Enamel,
    Renaissance,
    Soldier,
    BrassWood
}
