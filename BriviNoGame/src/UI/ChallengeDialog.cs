/*
 * Builds a popup that challenges a named player or, when the name is null, creates an invite code.
 * Chip clicks write the chosen clock and colour into local variables, and the send handler reads
 * them with the rated toggle when pressed. Success closes the popup before passing the result on,
 * while a failure leaves it open with the message shown.
 */
using BriviNo.Game.Core;
using BriviNo.Core.Time;
using BriviNo.Shared;
using Godot;

namespace BriviNo.Game.UI;

public static class ChallengeDialog
{
    public static void Show(Node parent, string? toName, System.Action<ChallengeDto> sent)
    {
        var client = App.I.Client;
        // A null name means an invite code, so unpaid clients get the upgrade prompt and no dialog
        // is built.
        if (toName == null && !client.Paid) { Ui.Upgrade(parent, "Private games with an invite code"); return; }
        var popup = new PopupPanel();
        var root = Ui.Col(10);
        root.CustomMinimumSize = new Vector2(560, 0);
        root.AddChild(Ui.Title(toName == null ? Lang.T("Create an invite code") : Lang.F("Challenge {0}", toName), 30, true));
        root.AddChild(Ui.Caps("Clock"));
        // The saved setting picks which preset chip starts selected; tc then follows later clicks.
        var tc = TimeControl.Parse(App.I.Settings.TimeControl);
        var tcChips = new System.Collections.Generic.List<Button>();
        foreach (var t in TimeControl.Presets)
        {
            // b is declared first so the click lambda can refer to its own chip when deselecting
            // the others.
            Button? b = null;
            b = Ui.Chip($"{t}\n{Lang.T(t.Category.ToString())}", t == tc, () => { tc = t; Ui.SelectOnly(tcChips, b!); });
            b.CustomMinimumSize = new Vector2(84, 56);
            tcChips.Add(b);
        }
        root.AddChild(Ui.Row(8, tcChips.ToArray()));
        root.AddChild(Ui.Caps("You play"));
        string color = "random";
        var colorChips = new System.Collections.Generic.List<Button>();
        foreach (var (name, key) in new[] { ("White", "white"), ("Black", "black"), ("Random", "random") })
        {
            Button? b = null;
            b = Ui.Chip(name, key == color, () => { color = key; Ui.SelectOnly(colorChips, b!); });
            colorChips.Add(b);
        }
        root.AddChild(Ui.Row(8, colorChips.ToArray()));
        var rated = new CheckButton { Text = "Rated game", ButtonPressed = false };
        root.AddChild(rated);
        var err = Ui.Text("", 14, Ui.Bad); err.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        root.AddChild(err);
        root.AddChild(Ui.Row(10, Ui.Spacer(), Ui.Button("Cancel", () => { popup.Hide(); popup.QueueFree(); }, width: 110),
            Ui.Button(toName == null ? "Create code" : "Send challenge", async () =>
            {
                // Without fair-play acceptance a rated request is not sent; the prompt's callback
                // does nothing, so the user must press again.
                if (rated.ButtonPressed && !App.I.Settings.FairPlayAccepted) { Ui.FairPlay(popup, () => { }); return; }
                try
                {
                    var ch = await client.CreateChallengeAsync(new ChallengeRequestDto(toName, tc.ToString(), rated.ButtonPressed, App.I.Settings.ThemeId, color));
                    // The popup is freed before sent runs, so the callback must not use it.
                    popup.Hide(); popup.QueueFree(); sent(ch);
                }
                catch (System.Exception ex) { err.Text = ex.Message; }
            }, width: 170, primary: true)));
        Ui.ShowFitted(parent, popup, root);
    }
}
