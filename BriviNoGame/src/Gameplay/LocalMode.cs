namespace BriviNo.Game.Gameplay;

/// <summary>Single-device play: VS the computer, hot-seat with a friend, or a solo training round.</summary>
public enum LocalMode { VsComputer, PassAndPlay, Training }
