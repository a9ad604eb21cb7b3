/*
 * Builds a popup listing every campaign chapter with its status, story text and a button.
 * Conquered chapter numbers come from saved settings, and each row is marked done, open or locked
 * from that set. An open row's button either closes the popup and starts the chapter through
 * main.StartCampaign, or shows the upgrade prompt when the player's plan does not cover the realm.
 */
using BriviNo.Game.Core;
using static BriviNo.Game.Gameplay.Modes;
using BriviNo.Shared;
using Godot;

namespace BriviNo.Game.UI;

/// <summary>The story mode: seventeen realms in order, each with its boss, twist and story.</summary>
public static class CampaignDialog
{
    public static void Show(Node parent, Core.Main main)
    {
        PopupPanel popup = new();
        VBoxContainer col = Ui.Col(10);
        col.CustomMinimumSize = new Vector2(860, 0);
        col.AddChild(Ui.Caps("Story campaign", 14, Ui.Gold));
        col.AddChild(Ui.Title("The Seventeen Realms", 34, true));

        // Set of chapter numbers already beaten; its Count is the conquered total shown below.
        var progress = App.I.Settings.Extras.Campaign;
        col.AddChild(Ui.Text(Lang.F("Beat each realm's boss to open the next. {0} of 17 realms conquered.", progress.Count), 15, Ui.Muted,
            false));
        VBoxContainer list = Ui.Col(6);
        foreach (Chapter ch in Campaign)
        {
            bool done = progress.Contains(ch.Number);
            // A chapter opens once the one before it is beaten, and a beaten chapter stays open.
            // With progress {1, 2}, chapter 3 opens and chapter 4 stays locked, while a beaten
            // chapter 5 would still be replayable.
            bool open = ch.Number == 1 || progress.Contains(ch.Number - 1) || done;
            // Chapters 1 to 3 are playable on any plan; later ones need the tier to cover their
            // realm.
            bool realmOk = PlanRules.RealmUnlocked(App.I.Client.Tier, ch.Realm) || ch.Number <= 3;
            HBoxContainer row = Ui.Row(12);
            // Tick for beaten, the number for open, a padlock for locked.
            Label num = Ui.Title(done ? "✓" : open ? ch.Number.ToString() : "🔒", 26, done);
            num.CustomMinimumSize = new Vector2(46, 0);
            num.HorizontalAlignment = HorizontalAlignment.Center;
            VBoxContainer info = Ui.Col(0);
            info.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            info.AddChild(Ui.Text(Lang.T(ch.Title) + " — " + Lang.T(ch.Boss), 17, open ? Ui.Ink : Ui.Muted));
            Label sub = Ui.Text($"{Lang.T(ch.Story)}  ·  {Lang.T(ch.Twist)}  ·  {ch.Strength.Name}", 13,
                Ui.Muted, false);
            sub.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            sub.CustomMinimumSize = new Vector2(600, 0);
            info.AddChild(sub);
            row.AddChild(num);
            row.AddChild(info);
            if (open)
            {
                Chapter c = ch;
                row.AddChild(Ui.Button(done ? "Replay" : "Fight", () =>
                    {
                        // The plan check runs on click, so a chapter blocked by plan still shows a
                        // button but keeps the popup up and shows the upgrade prompt instead.
                        if (!realmOk)
                        {
                            Ui.Upgrade(parent,
                                Lang.F("Chapter {0}: {1}", c.Number, Lang.T(c.Title)));
                            return;
                        }
                        popup.Hide();
                        popup.QueueFree();
                        main.StartCampaign(c);
                    }, !done, 17, 110));
            }
            list.AddChild(row);
        }
        col.AddChild(list);
        col.AddChild(Ui.Row(10, Ui.Spacer(), Ui.Button("Close",
            () => { popup.Hide(); popup.QueueFree(); })));
        Ui.ShowFitted(parent, popup, col);
    }
}
