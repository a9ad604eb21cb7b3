namespace Godot.Bridge { internal static class RunTmpPlaceholder { } }
