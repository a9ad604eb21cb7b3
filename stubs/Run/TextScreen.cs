// Stand-in for the display, the mouse and the keyboard (there is no renderer here): the text commands of
// ../shared/DESIGN.md, each run on the main thread between frames. `screen` prints what the controls show;
// `click`, `fill`, `enter`, `square` and `key` act the way a user's mouse or keyboard would.
using System.Globalization;
using System.Text;
using BriviNo.Core.Four;
using BriviNo.Core.Rules;
using BriviNo.Game.Core;
using BriviNo.Game.World;
using Godot;
using Godot.StandIn;

namespace BriviNo.Run;

sealed class TextScreen(SceneTree tree)
{
    const string Help = "commands: screen | click TEXT | fill N TEXT | enter N | square e2 | key Escape|Enter|Home|F11 | wait S | quit";

    /// <summary>Runs one command line; returns how many seconds later commands must wait.</summary>
    public double Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return 0;
        int sp = line.IndexOf(' ');
        var cmd = (sp < 0 ? line : line[..sp]).ToLowerInvariant();
        var rest = sp < 0 ? "" : line[(sp + 1)..].Trim();
        switch (cmd)
        {
            case "screen": PrintScreen(); break;
            case "click": Click(rest); break;
            case "fill":
            {
                var parts = rest.Split(' ', 2);
                if (Field(parts[0]) is { } f) { Gui.Type(f, parts.Length > 1 ? parts[1] : ""); Say($"filled <{parts[0]}>"); }
                break;
            }
            case "enter":
                if (Field(rest) is { } e) { Gui.Submit(e); Say($"entered <{rest}>"); }
                break;
            case "square": ClickSquare(rest); break;
            case "key": PressKey(rest); break;
            case "wait":
                if (double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s >= 0) return s;
                Say("wait needs seconds, e.g. wait 2.5");
                break;
            case "quit": tree.Quit(); break;
            default: Say(Help); break;
        }
        return 0;
    }

    static void Say(string text) => Console.WriteLine("> " + text);

    // ---- what is on screen ----

    /// <summary>Nodes in tree order with their depth, skipping hidden subtrees (controls, canvas layers, windows).</summary>
    IEnumerable<(Node Node, int Depth)> Shown()
    {
        var stack = new Stack<(Node, int)>();
        stack.Push((tree.Root, 0));
        while (stack.Count > 0)
        {
            var (n, d) = stack.Pop();
            if (!GodotObject.IsInstanceValid(n)) continue;
            if (n is CanvasItem { Visible: false } or CanvasLayer { Visible: false }) continue;
            if (n is Window w && n != tree.Root && !w.Visible) continue;
            yield return (n, d);
            // Internal children too: a dialog's own text and OK/Cancel buttons are internal, as in Godot.
            for (int i = n.GetChildCount(true) - 1; i >= 0; i--) stack.Push((n.GetChild(i, true), d + 1));
        }
    }

    /// <summary>Only the buttons and fields of the top exclusive window take the mouse while it is open.</summary>
    List<(Node Node, int Depth)> Reachable()
    {
        var all = Shown().ToList();
        var modal = all.Select(x => x.Node).OfType<Window>().LastOrDefault(w => w != tree.Root && w.Exclusive);
        return modal is null ? all : all.Where(x => IsInside(x.Node, modal)).ToList();
    }

    static bool IsInside(Node n, Node ancestor)
    {
        for (; n is not null; n = n.GetParent()) if (n == ancestor) return true;
        return false;
    }

    List<LineEdit> Fields() => Shown().Select(x => x.Node).OfType<LineEdit>().ToList();

    LineEdit? Field(string number)
    {
        var fields = Fields();
        if (int.TryParse(number, out var n) && n >= 1 && n <= fields.Count) return fields[n - 1];
        Say($"no line edit {number} (there are {fields.Count})");
        return null;
    }

    static string Clean(string s) => s.Replace("\r", "").Trim();

    void PrintScreen()
    {
        var lines = new List<(int Depth, string Text)>();
        int field = 0;
        foreach (var (n, depth) in Shown())
        {
            string? text = n switch
            {
                OptionButton o => $"[{Caption(o)} ▾]",
                BaseButton b when b is Button btn => ButtonText(btn),
                LineEdit le => $"<{(le.Secret && le.Text.Length > 0 ? new string('•', le.Text.Length) : le.Text)}> #{++field}"
                    + (le.Text.Length == 0 && le.PlaceholderText.Length > 0 ? $" ({le.PlaceholderText})" : "")
                    + (le.Editable ? "" : " (read-only)"),
                Label l => Clean(l.Atr(l.Text)),
                RichTextLabel r => Clean(r.GetParsedText()),
                TextEdit t => Clean(t.Text.Length > 0 ? t.Text : t.PlaceholderText),
                PopupMenu pm => string.Join("\n", Gui.MenuItems(pm).Select(i => $"[{i}]")),
                TabContainer tc => string.Join("  ", Tabs(tc).Select((t, i) => $"[{t}]" + (i == tc.CurrentTab ? " (on)" : " (off)"))),
                Window when n != tree.Root => "== window ==",
                _ => null,
            };
            if (n is CanvasLayer cl && cl.GetChildCount() > 0) lines.Add((depth, $"== layer {cl.Layer} =="));
            if (string.IsNullOrEmpty(text)) continue;
            foreach (var part in text.Split('\n'))
                if (part.Trim().Length > 0) lines.Add((depth, part.TrimEnd()));
        }
        // Drop layer headers with nothing under them, then indent relative to the shallowest line.
        var kept = lines.Where((l, i) => !l.Text.StartsWith("== layer") || (i + 1 < lines.Count && !lines[i + 1].Text.StartsWith("== layer"))).ToList();
        int min = kept.Count > 0 ? kept.Min(l => l.Depth) : 0;
        var sb = new StringBuilder("--- screen ---\n");
        foreach (var (d, t) in kept) sb.Append(new string(' ', 2 * (d - min))).Append(t).Append('\n');
        sb.Append("--- end ---");
        Console.WriteLine(sb.ToString());
    }

    /// <summary>What a button shows: its text, or for an icon-only button its tooltip.</summary>
    static string Caption(Button b) => b.Atr(b.Text.Length > 0 ? b.Text : b.TooltipText).Replace("\r", "").Replace("\n", " / ");

    /// <summary>The titles a tab container's bar shows: its children's names.</summary>
    static List<string> Tabs(TabContainer tc) => tc.GetChildren().OfType<Control>().Select(c => c.Name.ToString()).ToList();

    static string? ButtonText(Button b)
    {
        if (Caption(b).Length == 0) return null;   // a decorative icon
        var s = $"[{Caption(b)}]";
        if (b.ToggleMode) s += b.ButtonPressed ? " (on)" : " (off)";
        if (b.Disabled) s += " (disabled)";
        return s;
    }

    // ---- the mouse ----

    void Click(string text)
    {
        if (text.Length == 0) { Say("click needs some text of the button"); return; }
        var reach = Reachable().Select(x => x.Node).ToList();
        // A button whose whole caption is TEXT wins over one that only contains it ("Begin" vs "Beginner").
        var button = reach.OfType<Button>().FirstOrDefault(b => !b.Disabled && Caption(b).Trim().Equals(text, StringComparison.OrdinalIgnoreCase))
            ?? reach.OfType<Button>().FirstOrDefault(b => !b.Disabled && Caption(b).Contains(text, StringComparison.OrdinalIgnoreCase));
        if (button is not null) { Gui.Click(button); Say($"clicked [{Caption(button)}]"); return; }
        // A tab's title in a tab container's bar selects it.
        foreach (var tc in reach.OfType<TabContainer>())
            if (Tabs(tc).FindIndex(t => t.Contains(text, StringComparison.OrdinalIgnoreCase)) is var i and >= 0)
            { tc.CurrentTab = i; Say($"clicked tab {Tabs(tc)[i]}"); return; }
        // Links in rich text and popup-menu items are clicked the same way.
        foreach (var r in reach.OfType<RichTextLabel>())
            foreach (var (meta, shown) in Gui.Links(r))
                if (shown.Contains(text, StringComparison.OrdinalIgnoreCase)) { Gui.ClickLink(r, meta); Say($"clicked link {shown}"); return; }
        foreach (var m in reach.OfType<PopupMenu>())
        {
            var items = Gui.MenuItems(m);
            for (int i = 0; i < items.Count; i++)
                if (items[i].Contains(text, StringComparison.OrdinalIgnoreCase)) { Gui.ClickMenuItem(m, i); Say($"clicked item {items[i]}"); return; }
        }
        // Else a control that takes the mouse itself (a room card): the first whose labels show TEXT.
        if (reach.OfType<Control>().FirstOrDefault(c => c is not BaseButton && Gui.TakesClicks(c) && reach.OfType<Label>()
                .Any(l => IsInside(l, c) && l.Atr(l.Text).Contains(text, StringComparison.OrdinalIgnoreCase))) is { } card)
        { Gui.ClickControl(card); Say($"clicked the card showing {text}"); return; }
        var disabled = reach.OfType<Button>().FirstOrDefault(b => Caption(b).Contains(text, StringComparison.OrdinalIgnoreCase));
        Say(disabled is not null ? $"[{Caption(disabled)}] is disabled" : $"no button \"{text}\" on screen");
    }

    /// <summary>A left click on a board square: a visible point of it projected through the current camera, as Main's autotest does.
    /// While the four-player board is shown, its squares are named as FourGame.Name names them (files a–n, ranks 1–14: d1 … k14, a4 … n11).</summary>
    void ClickSquare(string name)
    {
        name = name.Trim().ToLowerInvariant();
        var world = tree.Root.GetNodeOrNull<Main>("Main")?.World;
        var camera = tree.Root.GetCamera3D();
        if (camera is null) { Say("no camera"); return; }
        var four = world?.Four is { } f && GodotObject.IsInstanceValid(f) ? f : null;
        int sq;
        try
        {
            sq = four is null ? Square.Parse(name) : Enumerable.Range(0, FourGame.BoardSize * FourGame.BoardSize)
                .First(s => FourGame.Valid(FourGame.X(s), FourGame.Y(s)) && FourGame.Name(s) == name);
        }
        catch (Exception) { Say($"not a square: {name}"); return; }
        var centre = four is null ? BoardBuilder.SquarePos(sq) : FourPlayerBoard.Cell(FourGame.X(sq), FourGame.Y(sq));
        // Aim at the square, or higher up at the piece standing on it, as a player's eye would; else at the
        // part of the square a piece in front leaves visible: points across it, off its centre.
        Vector2 at = camera.UnprojectPosition(centre);
        bool onIt = false;
        var aims = new[] { 0f, 0.35f, 0.7f, 1.0f }.Select(lift => new Vector3(0, lift, 0))
            .Concat(from dz in new[] { 0.4f, 0.25f, -0.25f, -0.4f } from dx in new[] { 0f, -0.4f, 0.4f } select new Vector3(dx, 0, dz));
        foreach (var aim in aims)
        {
            var p = camera.UnprojectPosition(centre + aim);
            if ((four is null ? world?.PickSquare(p) : four.Pick(camera, p)) == sq) { at = p; onIt = true; break; }
        }
        foreach (var down in new[] { true, false })
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = at, GlobalPosition = at });
        Say($"clicked square {name} at {at}" + (onIt ? "" : " (the board does not show it there)"));
    }

    static void PressKey(string name)
    {
        if (!Enum.TryParse<Key>(name.Trim(), true, out var key) || key == Key.None) { Say($"unknown key {name}"); return; }
        foreach (var down in new[] { true, false })
            Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = down });
        Say($"pressed {key}");
    }
}
