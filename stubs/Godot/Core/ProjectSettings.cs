// Stand-in for the Godot engine: ProjectSettings, read from BriviNoGame/project.godot; maps res:// and user://
// to folders (res:// = the game folder, user:// = $BRIVINO_USER_DIR, else ~/.local/share/brivino).
using System.Globalization;
using System.Text;

namespace Godot;

public static class ProjectSettings
{
    static Dictionary<string, Variant>? _settings;
    static readonly object _gate = new();

    /// <summary>The setting "section/key" of project.godot, or <paramref name="defaultValue"/>.</summary>
    public static Variant GetSetting(string name, Variant defaultValue = default)
    {
        lock (_gate) return Settings.TryGetValue(name, out var v) ? v : defaultValue;
    }

    public static bool HasSetting(string name)
    {
        lock (_gate) return Settings.ContainsKey(name);
    }

    public static void SetSetting(string name, Variant value)
    {
        lock (_gate) Settings[name] = value;
    }

    /// <summary>The absolute file-system path of a res:// or user:// path; other paths come back unchanged.</summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://", StringComparison.Ordinal))
            return Path.Combine(StandIn.Host.GameDir, path["res://".Length..]);
        if (path.StartsWith("user://", StringComparison.Ordinal))
            return Path.Combine(UserDir, path["user://".Length..]);
        return path;
    }

    static string UserDir
    {
        get
        {
            var dir = System.Environment.GetEnvironmentVariable("BRIVINO_USER_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share", "brivino");
            Directory.CreateDirectory(dir);   // the engine makes user:// at start
            return dir;
        }
    }

    static Dictionary<string, Variant> Settings => _settings ??= Read(Path.Combine(StandIn.Host.GameDir, "project.godot"));

    /// <summary>
    /// Parses project.godot: "[section]" headers and "key=value" lines (values may run over several lines while
    /// brackets are open). Quoted strings, numbers and booleans become typed values; anything else stays text.
    /// </summary>
    static Dictionary<string, Variant> Read(string file)
    {
        var result = new Dictionary<string, Variant>();
        if (!File.Exists(file)) return result;
        string section = "";
        string? key = null;
        var value = new StringBuilder();
        int depth = 0;
        foreach (var raw in File.ReadAllLines(file))
        {
            if (key != null)
            {
                value.Append('\n').Append(raw);
                depth += Depth(raw);
                if (depth <= 0) { result[Full(section, key)] = Parse(value.ToString()); key = null; }
                continue;
            }
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            if (line[0] == '[' && line[^1] == ']') { section = line[1..^1]; continue; }
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            var k = line[..eq].Trim();
            var v = line[(eq + 1)..].Trim();
            depth = Depth(v);
            if (depth > 0) { key = k; value.Clear().Append(v); continue; }
            result[Full(section, k)] = Parse(v);
        }
        return result;
    }

    static string Full(string section, string key) => section.Length == 0 ? key : section + "/" + key;

    static int Depth(string s)
    {
        int d = 0;
        bool quoted = false;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\\' && quoted) { i++; continue; }
            if (c == '"') quoted = !quoted;
            else if (!quoted && c is '{' or '[' or '(') d++;
            else if (!quoted && c is '}' or ']' or ')') d--;
        }
        return d;
    }

    static Variant Parse(string v)
    {
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"')
            return v[1..^1].Replace("\\\"", "\"").Replace("\\n", "\n").Replace("\\\\", "\\");
        if (v == "true") return true;
        if (v == "false") return false;
        if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        return v;
    }
}
