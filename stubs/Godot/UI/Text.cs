// Stand-in for the Godot engine: Label, LineEdit, TextEdit and RichTextLabel. Text is held; RichTextLabel
// keeps what Text and AppendText put in and gives it back without BBCode tags (GetParsedText).
using System.Text;
using System.Text.RegularExpressions;

namespace Godot;

public partial class TextServer : RefCounted
{
    public enum AutowrapMode : long { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }
    public enum OverrunBehavior : long { NoTrimming = 0, TrimChar = 1, TrimWord = 2, TrimEllipsis = 3, TrimWordEllipsis = 4 }
    public enum FontAntialiasing : long { None = 0, Gray = 1, Lcd = 2 }
}

public partial class Label : Control
{
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public string Text { get; set; } = "";
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }

    public Label() => MouseFilter = MouseFilterEnum.Ignore;
}

public partial class LineEdit : Control
{
    public event Action<string>? TextChanged;
    public event Action<string>? TextSubmitted;

    public bool Editable { get; set; } = true;
    public int MaxLength { get; set; }
    public string PlaceholderText { get; set; } = "";
    public bool Secret { get; set; }
    public string Text { get; set; } = "";

    /// <summary>What typing does: the text changes and TextChanged fires.</summary>
    internal void Type(string text)
    {
        if (!Editable) return;
        if (MaxLength > 0 && text.Length > MaxLength) text = text[..MaxLength];
        Text = text;
        TextChanged?.Invoke(text);
    }

    /// <summary>What Enter does.</summary>
    internal void Submit()
    {
        if (Editable) TextSubmitted?.Invoke(Text);
    }
}

public partial class TextEdit : Control
{
    public enum LineWrappingMode : long { None = 0, Boundary = 1 }

    public string PlaceholderText { get; set; } = "";
    /// <summary>
    /// This TextEdit has no TextChanged event; Godot's TextEdit emits text_changed when its text is
    /// edited.
    /// </summary>
    public string Text { get; set; } = "";
    public LineWrappingMode WrapMode { get; set; }
}

public partial class RichTextLabel : Control
{
    public new class MethodName : Control.MethodName
    {
        public static readonly StringName ScrollToLine = "scroll_to_line";
    }

    string _text = "";
    readonly StringBuilder _shown = new();

    public event Action<Variant>? MetaClicked;

    public bool BbcodeEnabled { get; set; }
    public bool MetaUnderlined { get; set; } = true;
    public bool ScrollActive { get; set; } = true;
    public bool ScrollFollowing { get; set; }

    public string Text
    {
        get => _text;
        set { _text = value ?? ""; _shown.Clear().Append(_text); }
    }

    public void AppendText(string bbcode) => _shown.Append(bbcode);
    public void Clear() => _shown.Clear();
    /// <summary>
    /// Does nothing here; Godot scrolls the label so the line is in view.
    /// </summary>
    public void ScrollToLine(int line) { }

    static readonly Regex Tag = new(@"\[(/?[a-z_]+)(=[^\]]*)?( [^\]]*)?\]", RegexOptions.Compiled);

    /// <summary>The shown text without BBCode tags.</summary>
    public string GetParsedText()
    {
        var s = _shown.ToString();
        if (!BbcodeEnabled) return s;
        s = Tag.Replace(s, m => m.Groups[1].Value switch { "lb" => "\u0001", "rb" => "\u0002", _ => "" });
        return s.Replace('\u0001', '[').Replace('\u0002', ']');
    }

    /// <summary>What clicking a [url=meta] link does.</summary>
    internal void ClickMeta(string meta) => MetaClicked?.Invoke(meta);

    /// <summary>The [url] links shown: their meta and their plain text.</summary>
    internal IEnumerable<(string meta, string text)> Links()
    {
        foreach (Match m in Regex.Matches(_shown.ToString(), @"\[url(?:=([^\]]*))?\](.*?)\[/url\]", RegexOptions.Singleline))
        {
            var text = Tag.Replace(m.Groups[2].Value, "");
            yield return (m.Groups[1].Success ? m.Groups[1].Value : text, text);
        }
    }
}
