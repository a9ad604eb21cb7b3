namespace BriviNo.Game.Gameplay;

/// <summary>How a chosen move compared with the engine's top choice.</summary>
public enum MoveClass { Best, Good, Inaccuracy, Mistake, Blunder }
