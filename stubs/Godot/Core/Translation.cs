// Stand-in for the Godot engine: Translation (a table of messages for one locale) and TranslationServer (the
// current locale and the lookup through every added table). Lookups are real.
namespace Godot;

public partial class Translation : Resource
{
    readonly Dictionary<(string, string), string> _messages = new();

    public string Locale { get; set; } = "en";

    public void AddMessage(StringName srcMessage, StringName xlatedMessage, StringName? context = null)
    {
        lock (_messages) _messages[(srcMessage.ToString(), context?.ToString() ?? "")] = xlatedMessage.ToString();
    }

    /// <summary>The translated message, or an empty StringName when there is none.</summary>
    public StringName GetMessage(StringName srcMessage, StringName? context = null)
    {
        lock (_messages)
            return _messages.TryGetValue((srcMessage.ToString(), context?.ToString() ?? ""), out var m) ? m : new StringName();
    }

    public int GetMessageCount() { lock (_messages) return _messages.Count; }
}

public static class TranslationServer
{
    static readonly List<Translation> _translations = new();
    static string? _locale;

    public static void AddTranslation(Translation translation)
    {
        lock (_translations) if (!_translations.Contains(translation)) _translations.Add(translation);
    }

    public static void RemoveTranslation(Translation translation)
    {
        lock (_translations) _translations.Remove(translation);
    }

    /// <summary>The current locale; at start the OS locale (e.g. "en_US").</summary>
    public static string GetLocale() => _locale ??= OS.GetLocale();

    public static void SetLocale(string locale) => _locale = locale.Replace('-', '_');

    /// <summary>
    /// The message in the current locale: a table of exactly that locale first, then one of the same language;
    /// the message itself when no table has it.
    /// </summary>
    public static StringName Translate(StringName message, StringName? context = null)
    {
        var locale = GetLocale();
        var language = locale.Split('_')[0];
        lock (_translations)
        {
            foreach (var pass in new[] { true, false })
                foreach (var t in _translations)
                {
                    var tl = t.Locale.Replace('-', '_');
                    if (pass ? tl != locale : tl.Split('_')[0] != language || tl == locale) continue;
                    var m = t.GetMessage(message, context);
                    if (!m.IsEmpty) return m;
                }
        }
        return message;
    }
}
