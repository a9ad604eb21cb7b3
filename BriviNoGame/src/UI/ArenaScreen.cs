/*
 * Fetches this week's arena data once and builds a popup: a countdown, the scoring rules, last
 * week's podium when there is one, the top twelve of this week's ladder, and the player's own line
 * when they rank below those twelve. Nothing refreshes while it is open; Close frees the popup.
 */
using System.Linq;
using Godot;

namespace BriviNo.Game.UI;

/// <summary>Season 7 Weekly Arena — this week's ladder, with last week's podium atop it.</summary>
public static class ArenaScreen
{
    public static async void Show(Node parent)
    {
        if (!Core.App.I.Client.Connected) { Ui.Notice(parent, "Weekly Arena", Core.Lang.T("Sign in and connect to see the Weekly Arena.")); return; }
        Shared.ArenaDto d;
        // Any fetch failure shows the exception message and no popup.
        try { d = await Core.App.I.Client.GetArenaAsync(); }
        catch (System.Exception ex) { Ui.Notice(parent, "Weekly Arena", ex.Message); return; }
        var popup = new PopupPanel();
        var col = Ui.Col(10);
        col.CustomMinimumSize = new Vector2(760, 0);
        var left = d.Ends - System.DateTimeOffset.UtcNow;
        // Days and Hours are components of the span, each clamped at 0 on its own: 2 d 5 h 30 min
        // left reads "2 d 5 h", and a past end reads "0 d 0 h".
        col.AddChild(Ui.Caps(Core.Lang.F("Week {0} · ends in {1} d {2} h", d.Week, System.Math.Max(0, left.Days), System.Math.Max(0, left.Hours)), 14, Ui.Gold));
        col.AddChild(Ui.Title("Weekly Arena", 34, true));
        var blurb = Ui.Text(Core.Lang.T("Rated games score arena points: a win 2, a draw 1 — and a win while you're on a streak of 2 or more scores double."), 14, Ui.Muted);
        blurb.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(blurb);

        if (d.LastPodium.Count > 0)
        {
            col.AddChild(Ui.Caps("Last week's podium"));
            var stand = Ui.Row(14);
            stand.Alignment = BoxContainer.AlignmentMode.Center;
            // Ranks are laid out 2, 1, 3 with dais heights 120, 160 and 96 so the winner stands
            // tallest in the middle; each block aligns to its end so the daises sit at the bottom.
            foreach (var (rank, h) in new[] { (2, 120), (1, 160), (3, 96) })
            {
                // A rank missing from the podium list still gets its dais, with a dash for the
                // name and empty points.
                var r = d.LastPodium.FirstOrDefault(x => x.Rank == rank);
                var block = Ui.Col(4);
                block.Alignment = BoxContainer.AlignmentMode.End;
                var nm = Ui.Text(r?.Name ?? "—", 16, Ui.Ink, true); nm.HorizontalAlignment = HorizontalAlignment.Center;
                var pts = Ui.Text(r == null ? "" : Core.Lang.F("{0} pts", r.Points), 13, Ui.Muted); pts.HorizontalAlignment = HorizontalAlignment.Center;
                var dais = new PanelContainer { CustomMinimumSize = new Vector2(170, h) };
                var tint = rank switch { 1 => new Color("#e8b84a"), 2 => new Color("#c9d1dc"), _ => new Color("#cd7f32") };
                dais.AddThemeStyleboxOverride("panel", Ui.Box(tint with { A = 0.25f }, tint, 10, 2, 10, rank == 1 ? 18 : 0));
                var rk = Ui.Title(rank.ToString(), 46, true); rk.HorizontalAlignment = HorizontalAlignment.Center; rk.VerticalAlignment = VerticalAlignment.Center;
                dais.AddChild(rk);
                block.AddChild(Ui.Text(rank == 1 ? "♛" : rank == 2 ? "♚" : "♜", 30, tint, false));
                block.AddChild(nm); block.AddChild(pts); block.AddChild(dais);
                stand.AddChild(block);
            }
            col.AddChild(stand);
        }

        col.AddChild(Ui.Caps("This week"));
        if (d.Top.Count == 0) col.AddChild(Ui.Text(Core.Lang.T("Nobody has scored yet this week — play a rated game to lead the arena!"), 15, Ui.Muted));
        // Only the first twelve entries are listed, matching the rank > 12 check below that adds
        // the player's own line.
        foreach (var r in d.Top.Take(12))
            col.AddChild(Ui.Row(12,
                Ui.Text($"#{r.Rank}", 15, r.Rank <= 3 ? Ui.Gold : Ui.Muted, true),
                Ui.Text(r.Name, 15, r.PlayerId == d.You?.PlayerId ? Ui.Gold : Ui.Ink, true),
                Ui.Spacer(true),
                Ui.Text(Core.Lang.F("{0} wins", r.Wins) + (r.Streak >= 2 ? $"  🔥{r.Streak}" : ""), 14, Ui.Muted),
                Ui.Text(Core.Lang.F("{0} pts", r.Points), 15, Ui.Ink, true)));
        if (d.You is { } me && me.Rank > 12)
            col.AddChild(Ui.Text(Core.Lang.F("You: #{0} · {1} pts", me.Rank, me.Points), 15, Ui.Gold, true));
        col.AddChild(Ui.Row(10, Ui.Spacer(true), Ui.Button("Close", () => { popup.Hide(); popup.QueueFree(); })));
        Ui.ShowFitted(parent, popup, col);
    }
}
