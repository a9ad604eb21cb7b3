using System.Text;
using System.Text.RegularExpressions;

namespace BriviNo.Shared;

// In-game chat sanitiser. Links, e-mail addresses and phone numbers are replaced by a notice,
// and listed words are masked with asterisks.
//
// Pure function.
public static partial class ChatFilter
{
    // Links, e-mails and phone numbers are replaced before the word pass, so a token inside a URL is
    // not masked as well.
    [GeneratedRegex(@"(https?://|www\.)\S+|\b[\w.-]+\.(com|net|org|ca|gg|io|ly|me|tv|xyz|ru|fr|es)\b(/\S*)?",
                    RegexOptions.IgnoreCase)]
    private static partial Regex Links();

    [GeneratedRegex(@"[\w.+-]+@[\w-]+\.[\w.]+")] private static partial Regex Emails();
    [GeneratedRegex(@"(\+?\d[\s.-]?){8,}")]       private static partial Regex Phones();

    // Tokens to inspect: starts with a letter, then letters, digits or leet bytes. The whole token is
    // normalised, then compared. "sh1t" matches.
    [GeneratedRegex(@"\p{L}[\p{L}\d@$*!|]*")]
    private static partial Regex WordToken();

    public static (string Cleaned, int Masked) Clean(string text)
    {
        text = Emails().Replace(text, "[email removed]"); // before links: "me@host.org" ends in a link-like domain
        text = Links().Replace(text, "[link removed]");
        text = Phones().Replace(text, "[number removed]");

        int masked = 0;
        text = WordToken().Replace(text, m =>
        {
            string key = Normalize(m.Value);
            if (!Set.Contains(key)) return m.Value;
            masked++;
            return new string('*', m.Value.Length);   // same length, same position: readable, still a mask
        });

        return (text, masked);
    }

    private static string Normalize(string w)
    {
        var sb = new StringBuilder(w.Length);
        // accent removal, so "putaín" normalises like the bare word
        foreach (var ch in w.Normalize(NormalizationForm.FormD))
        {
            if (char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            sb.Append(char.ToLowerInvariant(ch) switch
            {
                '0' => 'o',
                '1' or '!' or '|' => 'i',
                '3' => 'e',
                '4' or '@' => 'a',
                '5' or '$' => 's',
                '7' => 't',
                '*' => 'u',
                var c => c,
            });
        }

        // collapse repeated letters, but keep the uncollapsed form when it is itself a listed word
        // ("asshole" stays "asshole", "fuuuck" becomes "fuck").
        var stripped = sb.ToString();
        var collapsed = new StringBuilder(stripped.Length);
        foreach (var c in stripped)
        {
            if (collapsed.Length == 0 || collapsed[collapsed.Length - 1] != c) collapsed.Append(c);
        }
        var key = collapsed.ToString();
        return Set.Contains(stripped) ? stripped : key;
    }

    // Words to mask, compared after Normalize().
    private static readonly string[] Words =
    [
        "fuck", "fucking", "fucker", "motherfucker", "shit", "bullshit", "bitch", "bastard", "asshole",
        "dick", "cunt", "whore", "slut", "retard", "retarded", "fag", "faggot", "nigger", "nigga",
        "kys", "rape", "rapist", "pussy", "cock", "wanker", "twat", "prick",
        // french
        "merde", "putain", "pute", "connard", "connasse", "salope", "encule", "enculer", "batard", "pd",
        "nique", "niquer", "tabarnak", "tabarnac", "calisse", "ostie", "fdp",
        // es
        "mierda", "puta", "puto", "pendejo", "cabron", "gilipollas", "maricon", "joder", "cono", "verga",
        "chinga", "chingada", "culero", "zorra",
    ];

    private static readonly HashSet<string> Set = new(Words, StringComparer.Ordinal);
}
