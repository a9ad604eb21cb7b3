// Stand-in for the Godot engine: the namespace Godot.Bridge (the engine's script glue). The game only names the
// namespace in a using (LocalGameSession.cs), so the stand-in gives it one empty type and nothing more.
namespace Godot.Bridge;

public static class ScriptManagerBridge { }
