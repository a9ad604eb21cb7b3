/*
 * Builds a two-panel screen: a scrollable catalogue of LegendaryGames.All grouped under era
 * headings, and a detail panel that Select fills for the chosen game. Each catalogue chip marks
 * watched games with a tick and locked games with a crown, and the lock depends on the game's
 * position in the list through PlanRules.LegendUnlocked. Pressing a chip highlights only that chip
 * and calls Select, which stores the game in _current. The Watch and Duel buttons check the lock
 * again for _current when pressed, then raise their event or show the upgrade prompt. _Ready must
 * run before Select, because Select writes to labels created there.
 */
using BriviNo.Game.Core;
using BriviNo.Core.Legends;
using BriviNo.Shared;
using Godot;
using System;
using System.Collections.Generic;
using static BriviNo.Game.UI.Ui;

namespace BriviNo.Game.UI;

/// <summary>
/// The Hall of Legends — a library of the most famous chess games in
/// history. Pick one, read its story, then watch the replay or duel the engine.
/// </summary>
public partial class LegendsScreen : Control
{
    Label _title, _players, _meta, _story, _badge;
    /// <summary>
    /// Starting on the first entry gives the detail panel content as soon as the screen opens, so
    /// All must hold at least one game or this index throws.
    /// </summary>
    LegendGame _current = LegendaryGames.All[0];
    readonly List<Button> _items = new();

    public event Action? Back;
    public event Action<LegendGame>? Watch;
    public event Action<LegendGame>? Duel;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;

        var head = Col(2);
        head.Position = new Vector2(64, 40);
        head.AddChild(Caps("BriviNo presents", 15, Gold));
        head.AddChild(Title("Hall of Legends", 64, true));
        head.AddChild(Text(Lang.F("{0} of the greatest games ever played — replayed move by move, with the story behind every brilliant blow.",
                LegendaryGames.All.Length), 18, Muted));
        AddChild(head); Reveal(head, 0f);

        // Catalogue
        var list = Panel(14); list.Position = new Vector2(64, 200);
        list.CustomMinimumSize = new Vector2(520, 0);
        list.AnchorBottom = 1f; list.OffsetBottom = -40;
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = SizeFlags.ExpandFill };
        var col = Col(6); col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // A heading is added only when Era differs from the previous game's era, so games of one
        // era must sit next to each other in All to share a single heading.
        string era = null;
        // Counts every game in list order, locked or not, so the index matches the Array.IndexOf
        // lookup the buttons use later.
        int seen = 0;
        foreach (var g in LegendaryGames.All)
        {
            if (g.Era != era)
            {
                era = g.Era;
                col.AddChild(Caps(Lang.F("{0} era", Lang.T(era)), 13, Gold));
            }
            bool done = App.I.Settings.LegendsWatched.Contains(g.Id);
            // seen++ passes the current value before incrementing, so the first game is checked at
            // index 0, the second at 1, and so on.
            bool unlocked = PlanRules.LegendUnlocked(App.I.Client.Tier, seen++);
            string label = $"{g.Year}   {g.Title}{(done ? "   ✓" : "")}{(unlocked ? "" : "   ♛")}";
            // The chip's own callback does nothing; selection is handled by the Pressed handler
            // attached below.
            var b = Chip(label, g == _current, () => { });
            // Locked games stay browsable — their stories whet the appetite.
            if (!unlocked) b.Modulate = new Color(1f, 1f, 1f, 0.65f);
            b.Alignment = HorizontalAlignment.Left;
            b.CustomMinimumSize = new Vector2(0, 44);
            var captured = g;
            b.Pressed += () => { SelectOnly(_items, b); Select(captured); };
            _items.Add(b);
            col.AddChild(b);
        }
        scroll.AddChild(col); list.AddChild(scroll);
        AddChild(list); Reveal(list, 0.2f);

        // Detail
        var detail = Panel(26, true);
        detail.AnchorLeft = 1f; detail.AnchorRight = 1f;
        detail.OffsetLeft = -620; detail.OffsetRight = -64; detail.OffsetTop = 200;
        var d = Col(12);
        _badge = Caps("", 13, Gold);
        _title = Title("", 40, true);
        _title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _players = Text("", 21, Ink, true);
        _players.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _meta = Text("", 16, Muted);
        _story = Text("", 18, Ink);
        _story.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _story.CustomMinimumSize = new Vector2(500, 0);
        d.AddChild(_badge); d.AddChild(_title); d.AddChild(_players); d.AddChild(_meta); d.AddChild(Divider()); d.AddChild(_story);
        // The lock is checked again at press time because a chip can select a locked game, so a
        // locked game leads to the upgrade prompt and no event is raised.
        d.AddChild(Row(12, Button("►  Watch the replay", () => { if (PlanRules.LegendUnlocked(App.I.Client.Tier, Array.IndexOf(LegendaryGames.All, _current))) Watch?.Invoke(_current); else Upgrade(this, _current.Title); }, true, 19, 260),
            Button("⚔  Legends Duel", () => { if (PlanRules.LegendUnlocked(App.I.Client.Tier, Array.IndexOf(LegendaryGames.All, _current))) Duel?.Invoke(_current); else Upgrade(this, _current.Title); }, false, 17, 200),
            Spacer()));
        detail.AddChild(d);
        AddChild(detail); Reveal(detail, 0.35f);

        var menu = Button("‹  Main menu", () => Back?.Invoke());
        menu.AnchorLeft = 1f; menu.AnchorRight = 1f; menu.OffsetLeft = -254; menu.OffsetRight = -64; menu.OffsetTop = 52; menu.OffsetBottom = 104;
        menu.TooltipText = Lang.T("Back to the main menu (Esc)");
        AddChild(menu);

        // Fills the detail panel for the initial game; this also plays the page sound once when
        // the screen opens.
        Select(_current);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Skipping echo events means holding Escape raises Back only once, and marking the event
        // handled keeps other nodes from reacting to the same key.
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
        { GetViewport().SetInputAsHandled(); Back?.Invoke(); }
    }

    void Select(LegendGame g)
    {
        _current = g;
        App.I.Sound.Play(Sfx.Page);
        // Watched status is read each time a game is selected, so the badge reflects the settings
        // at that moment.
        _badge.Text = Lang.F("{0} era", Lang.T(g.Era)).ToUpper(Lang.Culture) + $"  ·  {g.Year}"
            + (App.I.Settings.LegendsWatched.Contains(g.Id) ? "  ·  " + Lang.T("watched ✓") : "");
        _title.Text = g.Title;
        _players.Text = $"♔ {g.White}   vs   ♚ {g.Black}";
        // (Count + 1) / 2 turns half-moves into full moves, rounding up: 41 SAN entries give 21
        // moves and 40 give 20.
        _meta.Text = $"{g.Event}  ·  {g.Result}  ·  {Lang.F("{0} moves", (g.Sans().Count + 1) / 2)}";
        _story.Text = g.Story;
    }
}
