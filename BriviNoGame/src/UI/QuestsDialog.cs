/*
 * Builds a popup where the player sees daily and weekly quests and can buy or equip cosmetics,
 * with all state read from and written through Rewards. The local Rebuild function clears the body
 * and fills it again, and every claim, equip or purchase callback calls it afterwards. This keeps
 * the coin header, progress bars and selected chips in step with Rewards. QuestRow builds one
 * quest line for Rebuild and captures Rebuild so that its claim button can refresh the view.
 */
using System.Linq;
using Godot;
using BriviNo.Game.Core;

namespace BriviNo.Game.UI;

public static class QuestsDialog
{
    // Runs f on the value and hands the value back, to set a control up inline.
    private static T Also<T>(this T self, Action<T> f) { f(self); return self; }

    public static void Show(Node parent)
    {
        var popup = new PopupPanel();
        var box = Ui.Col(10).Also(b => b.CustomMinimumSize = new Vector2(840, 0));

        // Created empty; Rebuild sets its text each time it runs.
        var coins = Ui.Title("", 30, true);
        box.AddChild(Ui.Row(12,
            Ui.Col(2, Ui.Caps("Quests & shop", 14, Ui.Gold), Ui.Title("The Realm Market", 34, true)),
            Ui.Spacer(), coins));

        var body = Ui.Col(10);
        box.AddChild(body);
        void Rebuild()
        {
            coins.Text = $"◈ {Rewards.Coins}";
            // QueueFree defers deletion to the end of the frame, so the old children are only
            // queued here and the new rows are appended after them.
            foreach (var c in body.GetChildren()) c.QueueFree();

            body.AddChild(Ui.Caps("Today's quests", 13));
            foreach (var q in Rewards.Today()) body.AddChild(QuestRow(q));

            body.AddChild(Ui.Caps("This week", 13));
            foreach (var q in Rewards.ThisWeek()) body.AddChild(QuestRow(q));

            body.AddChild(Ui.Text(Lang.F("Win streak: {0} (best {1}). 3 wins in a row set your pieces on fire; 5 bring lightning.", Rewards.Streak, App.I.Settings.Extras.BestStreak), 14, Ui.Gold));

            body.AddChild(Ui.Divider());
            foreach (var (slot, label) in new[] { ("gloves", "Gloves"), ("trail", "Move trails"), ("dance", "Victory celebrations") })
            {
                body.AddChild(Ui.Caps(label, 13));
                var slotFlow = new HFlowContainer();
                slotFlow.AddThemeConstantOverride("h_separation", 10);
                slotFlow.AddThemeConstantOverride("v_separation", 10);
                slotFlow.CustomMinimumSize = new Vector2(840, 0);
                // A slot with nothing equipped shows its default chip as selected; clicking that
                // chip passes a null item to clear the slot.
                bool off = Rewards.Equipped(slot) == null;
                slotFlow.AddChild(Ui.Chip(slot == "dance" ? Lang.T("Confetti (default)") : Lang.T("Default"), off, () => { Rewards.Equip(null, slot); Rebuild(); }));
                foreach (var s in Rewards.Shop.Where(s => s.Slot == slot))
                {
                    // These flags are captured when the chip is built, so the chip goes stale
                    // after any change, and each click must call Rebuild.
                    bool owned = Rewards.Owns(s.Id), wear = Rewards.Equipped(slot) == s.Id;
                    var preview = new Panel { CustomMinimumSize = new Vector2(18, 18) };
                    preview.AddThemeStyleboxOverride("panel", Ui.Box(new Color(s.Color), new Color(1f, 1f, 1f, .3f), 9, 1, 10));
                    var item = Ui.Chip(owned ? Lang.T(s.Name) : $"{Lang.T(s.Name)}  ·  {s.Price} ◈", wear, () =>
                    {
                        // An owned item is equipped at once; otherwise the item is bought, and a
                        // notice appears if Buy returns false.
                        if (owned) Rewards.Equip(s, null);
                        else if (!Rewards.Buy(s)) Ui.Notice(parent, Lang.T("Not enough coins"), Lang.F("{0} costs {1} coins. Play games and finish quests to earn more.", Lang.T(s.Name), s.Price));
                        Rebuild();
                    });
                    item.TooltipText = Lang.T(s.Description);
                    slotFlow.AddChild(Ui.Row(4, preview, item));
                }
                body.AddChild(slotFlow);
            }
        }

        Control QuestRow(Quest q)
        {
            // Progress past the target is capped, so 7 against a target of 5 shows a full bar and
            // "5/5".
            int prog = System.Math.Min(Rewards.Progress(q), q.Target);
            var bar = new ProgressBar { MinValue = 0, MaxValue = q.Target, Value = prog, ShowPercentage = false, CustomMinimumSize = new Vector2(220, 12), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            bar.AddThemeStyleboxOverride("background", Ui.Box(new Color(1, 1, 1, .08f), new Color(1, 1, 1, .1f), 6, 1));
            bar.AddThemeStyleboxOverride("fill", Ui.Box(Ui.Gold, Ui.Gold, 6, 0));
            var label = Ui.Text(Lang.T(q.Title), 15, Ui.Ink, true); label.CustomMinimumSize = new Vector2(330, 0);
            // Claimed is tested before Ready, so a claimed quest never shows its button again.
            Control action = Rewards.Claimed(q) ? (Control)Ui.Text(Lang.T("Claimed ✓"), 14, Ui.Muted)
                : Rewards.Ready(q) ? Ui.Button(Lang.F("Claim {0} ◈", q.Coins), () => { Rewards.Claim(q); Rebuild(); }, true, 14, 130)
                : Ui.Text($"{prog}/{q.Target} · {q.Coins} ◈", 14, Ui.Muted);
            return Ui.Row(12, label, bar, Ui.Spacer(), action);
        }

        Rebuild();

        // Close hides the popup and frees it, so every call to Show creates a new one.
        box.AddChild(Ui.Row(10, Ui.Spacer(), Ui.Button("Close", () => { popup.Hide(); popup.QueueFree(); }, false, 17, 120)));
        Ui.ShowFitted(parent, popup, box);
    }
}
