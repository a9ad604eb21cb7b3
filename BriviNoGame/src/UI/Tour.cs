/*
 * Shows two popups built with the shared Ui helpers. Tour steps through a fixed card array using
 * one index that local Render and Close closures share. Back and Next move that index and redraw
 * the card. Next on the last card, or Skip, closes the tour, marks it done in the settings and
 * saves them. Credits shows one scrolling BBCode label of acknowledgements, whose url tags open
 * outside the game, and a Close button; both popups free themselves after hiding.
 */
using System.Linq;
using BriviNo.Game.Core;
using Godot;

namespace BriviNo.Game.UI;

/// <summary>
/// A five-step tour of the game, shown as a popup of cards with Back, Next and Skip.
/// </summary>
public static class Tour
{
    /// <summary>
    /// Render reads each entry as icon, title and text in that order. The entry count alone sets
    /// how many dots appear and which index counts as the last card, so adding or removing an entry
    /// needs no other change.
    /// </summary>
    static readonly (string Icon, string Title, string Text)[] Steps =
    {
        ("♔", "Welcome to the Realms", "A quick look around — five cards, and you're ready to play."),
        ("♞", "Play the Computer", "Stockfish, the strongest chess engine in the world, plays at the level you choose — from Beginner upward. Training mode adds hints and a live evaluation."),
        ("⚔", "Play Online", "Rated games against players of your strength, matched with the official FIDE Elo method. Join rooms to chat and to watch live games."),
        ("♗", "Chess University", "New to chess, or teaching a child? Start with First Steps, and solve the daily puzzle to build a streak."),
        ("♜", "Collections and legends", "Change the whole room with the collections at the bottom of the Atrium, and replay the greatest games ever played in the Hall of Legends."),
    };

    public static void Show(Node parent)
    {
        // Exclusive blocks input to the parent window while the tour is open.
        var popup = new PopupPanel { Exclusive = true };
        var v = Ui.Col(14, new Control[0]);
        v.CustomMinimumSize = new Vector2(600, 320);
        var icon = Ui.Text("", 54, Ui.Gold);
        var title = Ui.Title("", 34, true);
        var text = Ui.Text("", 18, Ui.Ink);
        text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        text.CustomMinimumSize = new Vector2(560, 90);
        var dots = Ui.Text("", 18, Ui.Gold);
        // Index of the current card, captured by Render and both button lambdas. The bounds checks
        // in those lambdas keep it between 0 and Steps.Length - 1.
        int i = 0;
        // Declared before Render so the closure can capture them. They are assigned only when the
        // buttons are built, and Render is first called after that.
        Button next = null!, back = null!;

        void Render()
        {
            var s = Steps[i];
            icon.Text = s.Icon;
            title.Text = s.Title;
            text.Text = s.Text;
            // One dot per step, filled at the current index: with five steps and i = 2 this gives
            // "○ ○ ● ○ ○ ".
            dots.Text = string.Concat(Enumerable.Range(0, Steps.Length).Select(k => k == i ? "● " : "○ "));
            back.Disabled = i == 0;
            // The last card relabels Next, whose handler then calls Close instead of advancing.
            next.Text = i == Steps.Length - 1 ? Lang.T("Let's play") : Lang.T("Next ›");
            Ui.Reveal(v, 0f);
        }

        void Close()
        {
            // Skip and finishing both arrive here, so either one sets the flag and saves it to
            // disk before the popup is released.
            App.I.Settings.TourDone = true;
            App.I.SaveSettings();
            popup.Hide();
            popup.QueueFree();
        }

        back = Ui.Button("‹ Back", () => { if (i > 0) { i--; Render(); } }, false, 17, 110);
        next = Ui.Button("Next ›", () => { if (i < Steps.Length - 1) { i++; Render(); } else Close(); }, true, 17, 150);
        v.AddChild(Ui.Row(14, new Control[] { icon, Ui.Col(4, new Control[] { title, text }) }));
        v.AddChild(Ui.Row(10, new Control[] { dots, Ui.Spacer(), Ui.Button("Skip", Close, false, 17, 90), back, next }));
        Ui.ShowFitted(parent, popup, v);
        // Fills the labels, which were created with empty text, and sets the Back and Next state
        // for the first card.
        Render();
    }
}

/// <summary>Credits, licences and acknowledgements.</summary>
public static class Credits
{
    public static void Show(Node parent)
    {
        var popup = new PopupPanel();
        var v = Ui.Col(10, new Control[0]);
        v.CustomMinimumSize = new Vector2(780, 620);
        v.AddChild(Ui.Title("Credits & licences", 34, true));
        // Falls back to "1.0.0" when the project defines no version; the cast assumes the setting
        // holds a string.
        string ver = (string)ProjectSettings.GetSetting("application/config/version", "1.0.0");
        var body = new RichTextLabel { BbcodeEnabled = true, SizeFlagsVertical = Control.SizeFlags.ExpandFill, ScrollActive = true };
        body.AddThemeFontSizeOverride("normal_font_size", 16);
        // The clicked meta is the url tag's target, which ShellOpen passes to the operating
        // system's default handler.
        body.MetaClicked += m => OS.ShellOpen(m.AsString());
        // The licence-file note is appended only when that text file sits in an Engines folder
        // beside the executable. If the directory name is null, the empty fallback makes the path
        // relative to the working directory.
        bool engineShipped = System.IO.File.Exists(System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "Engines", "Stockfish-Copying.txt"));
        body.Text = string.Join("\n", new[]
        {
            $"[b]FenteLio's BriviNo {ver}[/b]",
            Lang.T("Design, programming, art direction and the 3D realms: FenteLio."),
            "© FenteLio. " + Lang.T("All rights reserved."),
            "",
            "[b][color=#e9c46a]Stockfish[/color][/b] — " + Lang.T("chess engine (computer opponent, hints, training and the post-game review)"),
            Lang.T("Stockfish is free software by the Stockfish developers, licensed under the GNU General Public License version 3. BriviNo runs it as a separate, unmodified program."),
            Lang.T("Source code:") + " [url=https://github.com/official-stockfish/Stockfish]github.com/official-stockfish/Stockfish[/url]" + (engineShipped ? "  ·  " + Lang.T("licence text: Engines\\Stockfish-Copying.txt in the game folder") : ""),
            "",
            "[b][color=#e9c46a]Godot Engine[/color][/b] — MIT licence. © 2014-present Godot Engine contributors, © 2007-2014 Juan Linietsky, Ariel Manzur. [url=https://godotengine.org/license]godotengine.org/license[/url]",
            Lang.T("Godot also includes third-party components (FreeType, ENet, mbedTLS and others) under their own licences."),
            "",
            "[b][color=#e9c46a].NET[/color][/b] — MIT licence. © .NET Foundation and contributors.",
            "",
            "[b][color=#e9c46a]Cinzel[/color][/b] " + Lang.T("font by Natanael Gama") + " — SIL Open Font License 1.1.",
            "[b][color=#e9c46a]Inter[/color][/b] " + Lang.T("font by Rasmus Andersson") + " — SIL Open Font License 1.1.",
            "",
            $"[b][color=#e9c46a]SFX Kit[/color][/b] — {Lang.T("board, game and interface sounds")} — CC0 ({Lang.T("public domain")}). [url=https://github.com/wyzowl/sfx-kit]github.com/wyzowl/sfx-kit[/url]",
            $"[b][color=#e9c46a]{Lang.T("Victory applause")}[/color][/b] — {Lang.T("\"Applause in a large hall or church\" from OpenGameArt.org")} — CC0 ({Lang.T("public domain")}).",
            $"[b][color=#e9c46a]{Lang.T("Defeat music")}[/color][/b] — {Lang.T("\"Sad game over\" by Emma_MA, OpenGameArt.org")} — CC0 ({Lang.T("public domain")}).",
            "",
            Lang.T("The games in the Hall of Legends were played by the masters named with them; the move records are in the public domain."),
            "",
            $"[url=https://game-site.example/legal/licences]game-site.example/legal/licences[/url]   ·   [url=https://game-site.example/legal/privacy]{Lang.T("Privacy")}[/url]   ·   [url=https://game-site.example/legal/terms]{Lang.T("Terms")}[/url]",
        });
        v.AddChild(body);
        // Unlike the tour, closing the credits records nothing; it only hides and frees the popup.
        v.AddChild(Ui.Row(10, new Control[] { Ui.Spacer(), Ui.Button("Close", () => { popup.Hide(); popup.QueueFree(); }, true, 17, 120) }));
        Ui.ShowFitted(parent, popup, v);
    }
}
