/*
 * Builds the settings popup. Pending choices live in local variables captured by the chip and
 * button lambdas, so they reach the settings object only on Save. The two volume sliders are the
 * exception: they write to the settings and take effect as they move, so closing without saving
 * keeps volume changes. Save first records whether quality and language differ from the stored
 * values, then writes everything, persists it and applies window settings. It then closes the
 * popup and asks the Main node to reapply preferences, reload the theme only on a quality change,
 * and refresh the text only on a language change.
 */
using System;
using System.Collections.Generic;
using Godot;
using BriviNo.Game.Core;
using BriviNo.Game.Gameplay;

namespace BriviNo.Game.UI;

public static class SettingsDialog
{
    public static void Show(Node parent, bool showConnection = true)
    {
        var s = App.I.Settings;
        var popup = new PopupPanel();
        var v = Ui.Col(10);
        v.CustomMinimumSize = new Vector2(520, 0);

        v.AddChild(Ui.Title("Settings", 34));

        // -------------------------------------------------------------- language
        // Placed first because a setting you can't read is useless.
        string lang = s.Language ?? "en";
        // A null stored language is treated as English here and in the Save comparison, so the two
        // agree.
        v.AddChild(Ui.Caps("Language"));
        var lChips = new List<Button>();
        foreach (var (code, name) in Lang.All)
        {
            // The chip variable is declared before it is assigned so its own click lambda can pass
            // it to SelectOnly. Any click comes after the assignment.
            Button? b = null;
            b = Ui.Chip(code.ToUpperInvariant() + "  " + name, code == lang,
                () => { lang = code; Ui.SelectOnly(lChips, b!); });
            // Translation is switched off so each language's label shows exactly as written,
            // whatever language is active.
            b.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
            b.CustomMinimumSize = new Vector2(160, 40);
            lChips.Add(b);
        }
        v.AddChild(Ui.Row(8, lChips.ToArray()));

        // -------------------------------------------------------------- graphics
        string quality = s.Quality;
        v.AddChild(Ui.Caps("Graphics"));
        var qChips = new List<Button>();
        // Quality is matched as a plain string. A stored value outside these three leaves no chip
        // selected but stays unchanged unless a chip is clicked.
        foreach (var (q, sub) in new[] { ("Performance", "fastest"), ("Balanced", "recommended"), ("Ultra", "all effects") })
        {
            Button? b = null;
            b = Ui.Chip(q + "\n" + sub, q == quality, () => { quality = q; Ui.SelectOnly(qChips, b!); });
            b.CustomMinimumSize = new Vector2(160, 56);
            qChips.Add(b);
        }
        v.AddChild(Ui.Row(8, qChips.ToArray()));

        // -------------------------------------------------------------- speed
        string speed = s.AnimationSpeed;
        v.AddChild(Ui.Caps("Move animation"));
        var sChips = new List<Button>();
        // Animation speed works the same way: the chip text itself is the stored value.
        foreach (string sp in new[] { "Fast", "Normal", "Cinematic" })
        {
            Button? b = null;
            b = Ui.Chip(sp, sp == speed, () => { speed = sp; Ui.SelectOnly(sChips, b!); });
            b.CustomMinimumSize = new Vector2(160, 40);
            sChips.Add(b);
        }
        v.AddChild(Ui.Row(8, sChips.ToArray()));

        // -------------------------------------------------------------- toggles
        var hands = new CheckButton { Text = "Animated hand moves the pieces", ButtonPressed = s.Hands };
        var legal = new CheckButton { Text = "Show legal moves", ButtonPressed = s.ShowLegalMoves };
        v.AddChild(hands);
        v.AddChild(legal);

        v.AddChild(Ui.Caps("Sound"));
        // This local helper adds a labelled row to the dialog and wires the callback. Its return
        // value is not used by either call.
        HSlider Slider(string label, float value, Action<float> set)
        {
            // Volume runs from 0 to 1 in steps of 0.05.
            var h = new HSlider { MinValue = 0, MaxValue = 1, Step = 0.05, Value = value };
            h.CustomMinimumSize = new Vector2(320, 28);
            h.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            h.ValueChanged += x => set((float)x);
            var l = Ui.Text(label, 15, Ui.Ink);
            l.CustomMinimumSize = new Vector2(150, 0);
            v.AddChild(Ui.Row(10, l, h));
            return h;
        }
        // Each change writes the volume at once and plays a move sound at the new level.
        Slider("Effects", s.SoundVolume, x => { s.SoundVolume = x; App.I.Sound.Play(Sfx.Move); });
        Slider("Music", s.MusicVolume, x => { s.MusicVolume = x; App.I.Sound.ApplyVolumes(); });

        // -------------------------------------------------------------- connection / engine
        // Only in debug builds, and only when the caller asks for it.
        LineEdit? server = null;
        // The server field exists only when the caller allows it and the build is a debug build.
        // Otherwise server stays null and Save leaves DevServerUrl alone.
        if (showConnection && OS.IsDebugBuild())
        {
            server = new LineEdit
            {
                Text = s.DevServerUrl ?? "",
                PlaceholderText = "https://play.example  (live server)",
                CustomMinimumSize = new Vector2(0, 40),
            };
            v.AddChild(Ui.Caps("Developer: game server override"));
            v.AddChild(server);
        }

        // The engine check only picks the wording of the note and changes nothing.
        bool engine = System.IO.File.Exists(LocalGameSession.EnginePath());
        var note = Ui.Text(
            "Engine: " + (engine
                ? "Stockfish installed"
                : "Stockfish not installed — the build script downloads it; built-in engine used meanwhile"),
            14, Ui.Muted);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        note.CustomMinimumSize = new Vector2(520, 0);
        v.AddChild(note);

        v.AddChild(Ui.Row(8,
            Ui.Button("Show the tour again", () =>
            {
                // The settings popup closes before the tour opens, and any unsaved choices are
                // dropped.
                popup.Hide();
                popup.QueueFree();
                Tour.Show(parent);
            }, false, 14),
            Ui.Button("Credits & licences", () => Credits.Show(parent), false, 14),
            Ui.Button("Privacy", () => OS.ShellOpen(Endpoints.WebPage("legal/privacy")), false, 14),
            Ui.Button("Help", () => OS.ShellOpen(Endpoints.WebPage("support")), false, 14)));

        v.AddChild(Ui.Button("Save", () =>
        {
            // Both flags are computed before the assignments below overwrite the stored values.
            bool qualityChanged = quality != s.Quality;
            bool langChanged = lang != (s.Language ?? "en");
            s.Language = lang;
            // The new language is applied immediately, even when it has not changed.
            Lang.Apply(lang);
            s.Quality = quality;
            s.AnimationSpeed = speed;
            s.Hands = hands.ButtonPressed;
            s.ShowLegalMoves = legal.ButtonPressed;
            if (server != null)
                s.DevServerUrl = string.IsNullOrWhiteSpace(server.Text) ? null : server.Text.Trim();
            App.I.SaveSettings();
            App.I.ApplyWindowSettings();
            popup.Hide();
            popup.QueueFree();
            // This assumes a node named Main directly under the scene tree root.
            var main = parent.GetTree().Root.GetNode<Main>("Main");
            main.ApplyPreferences();
            // The theme is reloaded only when quality changed, using the stored theme id.
            if (qualityChanged) main.SetTheme(s.ThemeId);
            if (langChanged) main.RefreshForLanguage();
        }, true));
        Ui.ShowFitted(parent, popup, v);
    }
}
