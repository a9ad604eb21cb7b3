/*
 * Fetches the realm standings from the server once and builds a popup with the season countdown,
 * an animated map of every realm's points, the player's realm and contribution, a join chip per
 * realm and past champions. Joining calls the server, saves the choice in settings, frees the
 * popup and calls Show again, so the screen is rebuilt from fresh standings. The map control keeps
 * the fetched data and redraws every frame to animate its halos.
 */
using System.Linq;
using Godot;

namespace BriviNo.Game.UI;

/// <summary>Season 5 Realm Wars — the server's realm standings, the monthly campaign.</summary>
public static partial class RealmWarsScreen
{
    public static async void Show(Node parent)
    {
        if (!Core.App.I.Client.Connected) { Ui.Notice(parent, "Realm Wars", Core.Lang.T("Sign in and connect to see Realm Wars.")); return; }
        Shared.RealmWarsDto w;
        // A failed fetch shows the exception message instead of the popup and stops there.
        try { w = await Core.App.I.Client.GetRealmWarsAsync(); }
        catch (System.Exception ex) { Ui.Notice(parent, "Realm Wars", ex.Message); return; }
        var popup = new PopupPanel();
        var col = Ui.Col(12);
        col.CustomMinimumSize = new Vector2(900, 0);
        // The cast truncates to whole days and Max clamps a past end date to 0, so 2.9 days left
        // reads 2 and an ended season reads 0.
        col.AddChild(Ui.Caps(Core.Lang.F("Season {0} · ends in {1} days", w.Season, System.Math.Max(0, (int)(w.Ends - System.DateTimeOffset.UtcNow).TotalDays)), 14, Ui.Gold));
        col.AddChild(Ui.Title("Realm Wars", 34, true));
        var blurb = Ui.Text(Core.Lang.T("Join a realm. Every rated win conquers 3 territory for it, a draw 1. When the month ends, the realm with the most territory is crowned."), 14, Ui.Muted); blurb.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(blurb);
        // The map: each realm's conquest so far, as glowing orbs with its name and points
        col.AddChild(new RealmMap(w) { CustomMinimumSize = new Vector2(900, 380) });
        col.AddChild(Ui.Text(w.YourRealm is { } mine
            ? Core.Lang.F("You fight for {0} — {1} territory conquered by you this season.", World.ThemeLibrary.ById(mine).Name, w.YourContribution)
            : Core.Lang.T("You haven't joined a realm yet."), 16, Ui.Ink, true));
        var picker = new HFlowContainer();
        picker.AddThemeConstantOverride("h_separation", 8); picker.AddThemeConstantOverride("v_separation", 8);
        picker.CustomMinimumSize = new Vector2(900, 0);
        foreach (var r in w.Realms)
        {
            var id = r.RealmId;
            // The player's current realm shows as the selected chip.
            var chip = Ui.Chip($"{World.ThemeLibrary.ById(id).Name}  ·  {r.Points}", id == w.YourRealm, async () =>
            {
                // The server join must succeed before the faction and its tick timestamp are saved
                // locally; only then is the popup freed and rebuilt by Show, so the new realm
                // appears ringed with refreshed points.
                try { await Core.App.I.Client.JoinRealmAsync(id); Core.App.I.Settings.Extras.Faction = id; Core.App.I.Settings.Extras.Updated = System.DateTime.UtcNow.Ticks; Core.App.I.SaveSettings(); popup.Hide(); popup.QueueFree(); Show(parent); }
                catch (System.Exception ex) { Ui.Notice(parent, "Realm Wars", ex.Message); }
            });
            chip.TooltipText = Core.Lang.F("{0} members", r.Members);
            chip.CustomMinimumSize = new Vector2(212, 38);
            picker.AddChild(chip);
        }
        col.AddChild(Ui.Caps("Join a realm"));
        col.AddChild(picker);
        if (w.PastChampions.Count > 0)
            col.AddChild(Ui.Text(Core.Lang.T("Crowned:") + " " + string.Join("  ·  ", w.PastChampions.Select(c => { var p = c.Split(':'); return p[0] + " ♛ " + World.ThemeLibrary.ById(p[1]).Name; })), 14, Ui.Gold));
        col.AddChild(Ui.Row(10, Ui.Spacer(true), Ui.Button("Close", () => { popup.Hide(); popup.QueueFree(); })));
        Ui.ShowFitted(parent, popup, col);
    }

    /// <summary>The realms of the map drawn as glowing conquest-orbs — bigger and brighter
    /// for more territory held, your realm ringed, the leader crowned.</summary>
    private partial class RealmMap : Control
    {
        private readonly Shared.RealmWarsDto _w;
        private double _t;
        public RealmMap(Shared.RealmWarsDto w) => _w = w;
        public override void _Process(double delta) { _t += delta; QueueRedraw(); }
        public override void _Draw()
        {
            var size = Size;
            // The floor of 1 keeps the division in strength from dividing by zero when there are
            // no realms or all have 0 points.
            var max = System.Math.Max(1, _w.Realms.Count > 0 ? _w.Realms.Max(r => r.Points) : 0);
            DrawRect(new Rect2(Vector2.Zero, size), new Color(0.03f, 0.04f, 0.08f, 0.9f));
            var realms = Shared.PlanRules.AllRealms;
            for (int i = 0; i < realms.Length; i++)
            {
                var id = realms[i];
                // Every known realm is drawn, not just those in the server list; a realm the
                // server omits gets a zero score.
                var score = _w.Realms.FirstOrDefault(x => x.RealmId == id) ?? new Shared.RealmScoreDto(id, 0, 0);
                // Realms are spaced evenly round an ellipse starting at the top: with 4 realms,
                // index 0 sits at -90° (up, since y grows downward) and index 1 at 0° (right).
                var angle = i * Mathf.Tau / realms.Length - Mathf.Pi / 2f;
                var center = size / 2f + new Vector2(Mathf.Cos(angle) * size.X * 0.38f, Mathf.Sin(angle) * size.Y * 0.36f);
                var strength = (float)score.Points / max;     // bigger & brighter = more territory held
                // The square root softens growth: radius runs from 16 to 50, and a realm with a
                // quarter of the leader's points gets 16 + 34 × 0.5 = 33.
                var radius = 16f + 34f * Mathf.Sqrt(strength);
                var c = new Color(World.ThemeLibrary.ById(id).Ui);
                // The halo pulses 3 px either way; adding i offsets the phase so the orbs do not
                // pulse in unison.
                DrawCircle(center, radius + 10 + 3 * Mathf.Sin((float)_t * 2f + i), c with { A = 0.12f + 0.2f * strength });
                DrawCircle(center, radius, c with { A = 0.55f + 0.4f * strength });
                if (id == _w.YourRealm) DrawArc(center, radius + 6, 0, Mathf.Tau, 48, Colors.White, 2f);
                var name = World.ThemeLibrary.ById(id).Name;
                var font = ThemeDB.FallbackFont;
                DrawString(font, center + new Vector2(-60, radius + 18), name, HorizontalAlignment.Center, 120, 12, new Color(1, 1, 1, 0.85f));
                DrawString(font, center + new Vector2(-30, 5), score.Points.ToString(), HorizontalAlignment.Center, 60, 15, Colors.Black);
            }
            // The first entry of the server list is taken as the leader, and the banner is skipped
            // while it has no points.
            if (_w.Realms.Count > 0 && _w.Realms[0].Points > 0)
                DrawString(ThemeDB.FallbackFont, size / 2 + new Vector2(-150, 6), "♛ " + World.ThemeLibrary.ById(_w.Realms[0].RealmId).Name + " " + Core.Lang.T("leads"),
                    HorizontalAlignment.Center, 300, 22, new Color("#ffe39a"));
        }
    }
}
