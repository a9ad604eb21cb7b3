// Stand-in for the Godot engine: the input actions of project.godot's [input] section (keys by keycode or
// physical keycode, mouse buttons by index). Internal to the stand-in.
using System.Text.RegularExpressions;

namespace Godot.StandIn;

internal static class InputMap
{
    static Dictionary<string, List<(string type, long code)>>? _actions;

    internal static bool Matches(string action, InputEvent e)
    {
        if (!Load().TryGetValue(action, out var events)) return false;
        foreach (var (type, code) in events)
        {
            if (code == 0) continue;
            // Both the keycode and the physical_keycode entries are compared with the event's
            // Keycode, and modifier keys are not checked. Godot matches a physical binding against
            // the event's physical keycode and does check modifiers.
            if (e is InputEventKey k && type == "key" && (long)k.Keycode == code) return true;
            if (e is InputEventMouseButton mb && type == "mouse" && (long)mb.ButtonIndex == code) return true;
        }
        return false;
    }

    static Dictionary<string, List<(string, long)>> Load()
    {
        if (_actions is not null) return _actions;
        _actions = new();
        var path = ProjectSettings.GlobalizePath("res://project.godot");
        if (!File.Exists(path)) return _actions;
        var text = File.ReadAllText(path);
        var section = Regex.Match(text, @"^\[input\]\s*$(.*?)(?=^\[|\z)", RegexOptions.Multiline | RegexOptions.Singleline);
        if (!section.Success) return _actions;
        foreach (Match a in Regex.Matches(section.Groups[1].Value, @"^([A-Za-z0-9_./-]+)\s*=\s*(\{.*?^\})", RegexOptions.Multiline | RegexOptions.Singleline))
        {
            var list = new List<(string, long)>();
            foreach (Match ev in Regex.Matches(a.Groups[2].Value, @"Object\((InputEvent\w+),(.*?)\)", RegexOptions.Singleline))
            {
                var body = ev.Groups[2].Value;
                long Num(string key) { var m = Regex.Match(body, "\"" + key + "\":(\\d+)"); return m.Success ? long.Parse(m.Groups[1].Value) : 0; }
                if (ev.Groups[1].Value == "InputEventKey")
                {
                    list.Add(("key", Num("keycode")));
                    list.Add(("key", Num("physical_keycode")));
                }
                else if (ev.Groups[1].Value == "InputEventMouseButton") list.Add(("mouse", Num("button_index")));
            }
            _actions[a.Groups[1].Value] = list;
        }
        return _actions;
    }
}
