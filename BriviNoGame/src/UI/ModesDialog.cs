/*
 * Builds a popup listing other ways to play, grouped into fast, single-player and online sections.
 * Each card is a button with a wrapped description below it. Each button's action is wired to a
 * method on the given Main or to another dialog. Cards marked paid are locked when the client is
 * not paid: they show a ♛ and open the upgrade prompt instead. An open card closes and frees the
 * popup before running its action, so every call to Show builds a fresh popup.
 */
using System;
using Godot;
using BriviNo.Core.Rules;
using BriviNo.Game.Core;
using BriviNo.Game.Gameplay;

namespace BriviNo.Game.UI;

/// <summary>The other ways to play, as one tidy page.</summary>
public static class ModesDialog
{
    /// <summary>A row of cards laid out in a flow, so the grid adapts to the window width instead of
    /// clipping on a narrow one.</summary>
    private static HFlowContainer Grid(params Control[] cards)
    {
        var g = new HFlowContainer();
        g.AddThemeConstantOverride("h_separation", 16);
        g.AddThemeConstantOverride("v_separation", 14);
        // Matches the column width at 820, so two 390-wide cards plus the 16 gap (796) fit on one
        // row before wrapping.
        g.CustomMinimumSize = new Vector2(820, 0);
        foreach (var c in cards) g.AddChild(c);
        return g;
    }

    public static void Show(Node parent, Main main)
    {
        var popup = new PopupPanel();
        var col = Ui.Col(12);
        col.CustomMinimumSize = new Vector2(820, 0);

        col.AddChild(Ui.Caps("BriviNo", 14, Ui.Gold));
        col.AddChild(Ui.Title("More ways to play", 34));

        // Hides and queues the popup for freeing, so a closed popup is never shown again.
        void Close() { popup.Hide(); popup.QueueFree(); }
        Control Card(string icon, string title, string text, Action go, bool paid = false)
        {
            // Worked out once when the card is built; a change to Paid while the popup is open
            // does not relock or unlock it.
            bool open = !paid || App.I.Client.Paid;
            // A locked card leaves the popup open and shows the upgrade prompt over it, while an
            // open card closes first and then runs its action.
            var b = Ui.Button(icon + "  " + title + (open ? "" : "  ♛"), () => { if (!open) Ui.Upgrade(parent, title); else { Close(); go(); } }, fontSize: 17);
            b.Alignment = HorizontalAlignment.Left;
            b.CustomMinimumSize = new Vector2(390, 48);
            var desc = Ui.Text(text, 13, Ui.Muted); desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            desc.CustomMinimumSize = new Vector2(390, 0);
            return Ui.Col(4, b, desc);
        }

        // Every fast / arcade mode together.
        col.AddChild(Ui.Caps("Fast modes", 13));
        col.AddChild(Grid(
            Card("⚡", "Puzzle Rush", "Solve as many checkmate puzzles as you can in 3 minutes. Three mistakes and it's over.", main.StartRush),
            Card("♜", "Chess960", Modes.Rule(ChessVariant.Chess960), () => main.ShowSetup(LocalMode.VsComputer, ChessVariant.Chess960)),
            Card("⛰", "King of the Hill", Modes.Rule(ChessVariant.KingOfTheHill), () => main.ShowSetup(LocalMode.VsComputer, ChessVariant.KingOfTheHill)),
            Card("✚", "Three-check", Modes.Rule(ChessVariant.ThreeCheck), () => main.ShowSetup(LocalMode.VsComputer, ChessVariant.ThreeCheck))));

        // Single-player, unlimited.
        col.AddChild(Ui.Caps("Single player", 13));
        // The progress count is Campaign.Count over a fixed 17 and is read only when the popup is
        // built.
        col.AddChild(Grid(
            Card("📜", "Story campaign", $"Seventeen realms, seventeen bosses, each with a twist. Beat one to open the next. ({App.I.Settings.Extras.Campaign.Count}/17)", () => CampaignDialog.Show(parent, main)),
            Card("⚔", "Legends Duel", "Take the losing side of a famous game at its turning point — and beat the legend (Stockfish playing as Morphy, Kasparov…). Open a game in the Hall of Legends and press Legends Duel.", main.ShowLegends)));

        // Online played against people.
        col.AddChild(Ui.Caps("Online events", 13));
        col.AddChild(Grid(
            Card("🏰", "Realm Wars", "Join a realm. Every rated win conquers territory for it on the world map; each month one realm is crowned.", main.ShowRealmWars),
            Card("🏆", "Weekly Arena", "Every rated win this week scores arena points (streaks score double). The top three stand on the podium on Monday.", main.ShowArena),
            Card("♛", "Four Realms online", "4-player chess against people around the world: free-for-all or 2 v 2 teams.", main.ShowFourOnline)));

        // The spacer pushes the Close button to the right edge.
        var close = Ui.Row(10, Ui.Spacer(), Ui.Button("Close", Close, fontSize: 17, width: 120));
        col.AddChild(close);
        Ui.ShowFitted(parent, popup, col);
    }
}
