/*
 * Builds the main menu in code and relays the player's choices as events, leaving navigation to
 * whoever subscribes. `_Ready` lays out the headline, the mode buttons, the account panel and a
 * bottom bar with three tabs. `FillCards` rebuilds that bar's chips for the active tab, and
 * `RefreshCards` and `ScrollToSelected` re-highlight and reveal the current chip. `OnStatus`
 * follows the client's status event from `_Ready` until `_ExitTree` and redraws the sign-in text
 * and avatar. Chip thumbnails and room icons live in static caches shared by every instance and
 * freed only by `ReleaseCaches`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using BriviNo.Shared;
using BriviNo.Game.Core;
using BriviNo.Game.Gameplay;
using BriviNo.Game.World;
using BriviNo.Game.World.Living;
using BriviNo.Game.World.Rooms;
using static BriviNo.Game.Core.Lang;

namespace BriviNo.Game.UI;

/// <summary>
/// The main menu: the headline, a choice of modes, the account panel and the
/// room builder along the bottom.
/// </summary>
public partial class EntranceScreen : Control
{
    /// <summary>
    /// The update notice, created on the first `ShowUpdate` call and never replaced, so it also
    /// marks that the notice is already showing.
    /// </summary>
    private PanelContainer _update;
    /// <summary>
    /// The chips of the active tab only; each stores its id under the "id" meta key, which
    /// `RefreshCards` compares against the saved choice.
    /// </summary>
    private readonly List<Button> _swatches = new();
    private Label _status, _signedIn;
    private Button _quests;
    /// <summary>
    /// Row holding the `who` text column, with the avatar inserted in front of it at index 0 when
    /// someone is signed in.
    /// </summary>
    private HBoxContainer _me;
    /// <summary>
    /// The last "name|avatar" key drawn, or null when no one is signed in; `OnStatus` compares
    /// against it to skip avatar rebuilds.
    /// </summary>
    private string _meKey;

    public event Action PlayOnline;
    public event Action<LocalMode> PlayLocal;
    public event Action<string> ThemeChosen;
    public event Action OpenLegends, OpenFour, OpenModes, OpenQuests, OpenUniversity, SignOut, OpenProfile;

    /// <summary>A room chip was pressed, whether or not the player's tier unlocks it.</summary>
    public event Action<string> RoomChosen;

    /// <summary>
    /// Keyed by resource path; a missing asset is stored as null, so later lookups return null
    /// without checking the disk again.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> _thumbs = new();
    private static readonly Dictionary<string, Texture2D> _roomIcons = new();

    /// <summary>Frees the cached thumbnails and room icons.</summary>
    public static void ReleaseCaches()
    {
        // The null check is needed because `_thumbs` can hold null entries for paths that had no
        // asset.
        foreach (var t in _thumbs.Values) t?.Dispose();
        foreach (var t in _roomIcons.Values) t?.Dispose();
        _thumbs.Clear();
        _roomIcons.Clear();
    }

    // The realm picker. It owns more than one choice — where you stand, the
    // board, and the pieces — so it is tabbed rather than stretched into a
    // second row.
    private string _tab = "room";
    private HBoxContainer _cards;
    private readonly List<Button> _tabs = new();

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        var app = App.I;

        var vignette = new TextureRect {
            Texture = VignetteTexture(), StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(vignette);
        vignette.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // The headline, centred at the top.
        var head = Ui.Col(4);
        // Both horizontal anchors sit at the centre and growth goes both ways, so the column
        // widens evenly around the middle of the screen.
        head.AnchorLeft = head.AnchorRight = 0.5f;
        head.OffsetTop = 64;
        head.GrowHorizontal = GrowDirection.Both;
        head.AddChild(Ui.Caps("FenteLio's", 22, Ui.Gold));
        head.AddChild(Ui.Title("BriviNo", 104, true));
        var tagline = Ui.Text("Twenty living realms. One board. Every rival in the world.", 21, Ui.Muted, false);
        head.AddChild(tagline);
        // Shrink-centre keeps each line at its own width inside the column, and centring the label
        // text keeps wrapped lines centred as well.
        foreach (var child in head.GetChildren().OfType<Control>())
        {
            child.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            if (child is Label label) label.HorizontalAlignment = HorizontalAlignment.Center;
        }
        AddChild(head);
        Ui.Reveal(head, 0.2f);

        // The modes.
        var menu = Ui.Panel(26, false, true);
        menu.Position = new Vector2(96, 96);
        menu.CustomMinimumSize = new Vector2(440, 0);
        var list = Ui.Col(12);
        list.AddChild(Ui.Caps("Enter the realm", 13));
        list.AddChild(Ui.Button("⚔  Play Online — Rated & Rooms", () => PlayOnline?.Invoke(), true, 19, 0));
        list.AddChild(Ui.Button("♞  Play the Computer", () => PlayLocal?.Invoke(LocalMode.VsComputer), false, 17, 0));
        list.AddChild(Ui.Button("✦  Training — hints & live evaluation", () => PlayLocal?.Invoke(LocalMode.Training), false, 17, 0));
        list.AddChild(Ui.Button("♟  Pass & Play", () => PlayLocal?.Invoke(LocalMode.PassAndPlay), false, 17, 0));
        list.AddChild(Ui.Button("♛  Four Realms — 4-player chess  ✦ new", () => OpenFour?.Invoke(), false, 17, 0));
        list.AddChild(Ui.Row(10,
            Ui.Button("✦  More ways to play", () => OpenModes?.Invoke(), false, 17, 210),
            _quests = Ui.Button($"◈  Quests & shop · {Rewards.Coins}", () => OpenQuests?.Invoke(), false, 17, 210)));
        list.AddChild(Ui.Divider());
        list.AddChild(Ui.Button("♗  Chess University — learn & daily puzzle", () => OpenUniversity?.Invoke(), false, 17, 0));
        list.AddChild(Ui.Button("♔  Hall of Legends — greatest games", () => OpenLegends?.Invoke(), false, 17, 0));
        list.AddChild(Ui.Button("♚  My profile, games & friends", () => OpenProfile?.Invoke(), false, 17, 0));
        list.AddChild(Ui.Divider());
        list.AddChild(Ui.Row(10,
            Ui.Button("Settings", ShowSettings, false, 17, 190),
            Ui.Button("Quit", () => GetTree().Quit(), false, 17, 190)));
        menu.AddChild(list);
        AddChild(menu);
        Ui.Reveal(menu, 0.5f);

        // The account, top right.
        var account = Ui.Panel(26, false, true);
        account.CustomMinimumSize = new Vector2(420, 0);
        account.AnchorLeft = account.AnchorRight = 1;
        // Anchored to the right edge; offsets of -516 and -96 give the same 420 px as the minimum
        // width, 96 px in from the edge.
        account.OffsetLeft = -516; account.OffsetRight = -96; account.OffsetTop = 120;
        var acol = Ui.Col(12);
        acol.AddChild(Ui.Caps("Your BriviNo account", 13));
        var manage = Ui.Button("Manage account & subscription", () => OS.ShellOpen(Endpoints.WebPage("account")), false, 15, 0);
        acol.AddChild(Ui.Row(8, manage, Ui.Button("Sign out", () => SignOut?.Invoke(), false, 15, 120)));
        _signedIn = Ui.Text("", 18, Ui.Good, true);
        _status = Ui.Text("Server: offline", 14, Ui.Muted, false);
        _me = new HBoxContainer();
        _me.AddThemeConstantOverride("separation", 14);
        var who = Ui.Col(2);
        who.AddChild(_signedIn);
        who.AddChild(_status);
        who.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _me.AddChild(who);
        acol.AddChild(_me);
        account.AddChild(acol);
        AddChild(account);
        Ui.Reveal(account, 0.8f);
        app.Client.StatusChanged += OnStatus;
        Rewards.Changed += OnCoins;
        // Called once directly so the panel shows the current state before the first status change
        // arrives.
        OnStatus(app.Client.Status);

        // The room builder along the bottom.
        var bar = Ui.Panel(14, false, true);
        bar.AnchorTop = bar.AnchorBottom = 1;
        bar.AnchorLeft = 0; bar.AnchorRight = 1;
        // Stretched across the bottom with 96 px side margins; the offsets give a bar 96 px tall
        // that sits 36 px above the bottom edge.
        bar.OffsetLeft = 96; bar.OffsetRight = -96; bar.OffsetTop = -132; bar.OffsetBottom = -36;
        var bcol = Ui.Col(8);
        var credits = Ui.Button("Credits & licences", () => Credits.Show(this), false, 13, 0);
        credits.Flat = true;
        credits.CustomMinimumSize = new Vector2(0, 24);
        var top = Ui.Row(10, Ui.Caps("Build your room", 13));
        // The order of these keys must match the `slots` array in `ShowTab`, which lights tabs by
        // index.
        foreach (var (key, title) in new[] { ("room", "Room"), ("board", "Board"), ("pieces", "Pieces") })
        {
            // The chip's own action is empty; its behaviour comes from the `Pressed` handler
            // below, which switches `_tab` and rebuilds the row.
            var tab = Ui.Chip(title, key == _tab, () => {});
            tab.CustomMinimumSize = new Vector2(0, 26);
            tab.AddThemeFontSizeOverride("font_size", 13);
            var k = key;
            tab.Pressed += () => {
                _tab = k;
                Ui.SelectOnly(_tabs, tab);
                FillCards();
            };
            _tabs.Add(tab);
            top.AddChild(tab);
        }
        top.AddChild(Ui.Spacer(true, false));
        top.AddChild(credits);
        top.AddChild(Ui.Text("© FenteLio · v" + (string)ProjectSettings.GetSetting("application/config/version", "1.0.0"), 13, Ui.Muted, false));
        bcol.AddChild(top);
        var scroll = new ScrollContainer {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(0, 54),
        };
        _cards = Ui.Row(8);
        scroll.AddChild(_cards);
        bcol.AddChild(scroll);
        bar.AddChild(bcol);
        // Filled before the bar joins the tree; scrolling waits for a deferred call, by which
        // point the row has a parent `ScrollContainer`.
        FillCards();
        AddChild(bar);
        Ui.Reveal(bar, 1.1f);
    }

    /// <summary>A piece set was chosen; raised whether or not the player's tier unlocks it.</summary>
    public event Action<string> SetChosen;

    /// <summary>Re-highlights the current choice without rebuilding the row.</summary>
    public void RefreshCards()
    {
        // The "board" tab falls to the default branch. On the pieces tab an empty string means the
        // board's own pieces, matching that chip's empty id.
        var cur = _tab switch {
            "room"   => App.I.Settings.RoomId ?? Main.RoomFor(App.I.Settings.ThemeId),
            "pieces" => App.I.Settings.SetId ?? "",
            _        => App.I.Settings.ThemeId
        };
        // `SetPressedNoSignal` changes the highlight without firing `Pressed`, so no choice events
        // are raised again.
        foreach (var b in _swatches) b.SetPressedNoSignal((string)b.GetMeta("id", "") == cur);
        ScrollToSelected();
    }

    /// <summary>Bring the chosen card into view.</summary>
    private void ScrollToSelected()
    {
        // Deferred so it lands after FillCards has laid the row out this frame.
        Callable.From(() => {
            // `IsInstanceValid` guards against a chip that has been freed since the call was
            // queued.
            var chosen = _swatches.FirstOrDefault(b => b.ButtonPressed);
            if (chosen != null && GodotObject.IsInstanceValid(chosen) && _cards.GetParent() is ScrollContainer scroll)
                scroll.EnsureControlVisible(chosen);
        }).CallDeferred();
    }

    /// <summary>
    /// Switches tabs from outside without raising any event. A value other than the three keys
    /// lights no tab, and `FillCards` then shows the boards, because boards are its fallback
    /// branch.
    /// </summary>
    public void ShowTab(string tab)
    {
        _tab = tab;
        var slots = new[] { "room", "board", "pieces" };
        for (int i = 0; i < _tabs.Count; i++)
            _tabs[i].SetPressedNoSignal(slots[i] == tab);
        FillCards();
    }

    /// <summary>
    /// Rebuilds the chip row for `_tab`: rooms, then pieces, and anything else shows boards. Locked
    /// items still get a chip, dimmed and marked, and pressing one raises the choice event without
    /// keeping the chip lit.
    /// </summary>
    private void FillCards()
    {
        // `QueueFree` only removes the old chips at the end of the frame; clearing `_swatches` at
        // once keeps later lookups to the new chips.
        foreach (var n in _cards.GetChildren()) n.QueueFree();
        _swatches.Clear();
        var app = App.I;

        if (_tab == "room")
        {
            // With no room saved, the room linked to the current theme is shown as chosen.
            var current = app.Settings.RoomId ?? Main.RoomFor(app.Settings.ThemeId);
            foreach (var r in RoomLibrary.All)
            {
                var locked = !RoomLibrary.Unlocked(app.Client.Tier, r.Id);
                var btn = Ui.Chip(locked ? r.Name + "  ♛" : r.Name, r.Id == current, () => {});
                btn.Icon = RoomIcon(r);
                var id = r.Id;
                var (rb, rs) = (r.Board, r.Set);
                // Copied into locals so hovering prefetches the room's own board, its table and
                // its piece set.
                btn.MouseEntered += () => { LivingData.Prefetch("board", rb); LivingData.Prefetch("table", rb); LivingData.Prefetch("set", rs); };
                btn.SetMeta("id", id);
                if (locked) { btn.Modulate = new Color(1, 1, 1, 0.6f); btn.TooltipText = T("Part of Champion"); }
                btn.Pressed += () => {
                    // The tier is checked again at press time, so a tier change after the row was
                    // built counts at click, even if the dimming has not been redrawn.
                    if (!RoomLibrary.Unlocked(App.I.Client.Tier, id))
                    {
                        // The press has already toggled the chip on; turning it off without a
                        // signal leaves the highlight on the saved choice, while listeners still
                        // get the id.
                        btn.SetPressedNoSignal(false);
                        RoomChosen?.Invoke(id);
                        return;
                    }
                    Ui.SelectOnly(_swatches, btn);
                    RoomChosen?.Invoke(id);
                };
                _swatches.Add(btn);
                _cards.AddChild(btn);
            }
            ScrollToSelected();
            return;
        }

        if (_tab == "pieces")
        {
            var current = app.Settings.SetId ?? "";
            // The first chip, with id "", stands for the board's own pieces. Its icon is the
            // current theme's swatch, since it has no set thumbnail.
            var own = Ui.Chip(T("Board's own pieces"), current == "", () => {});
            own.SetMeta("id", "");
            own.Icon = SwatchIcon(ThemeLibrary.ById(app.Settings.ThemeId));
            own.Pressed += () => { Ui.SelectOnly(_swatches, own); SetChosen?.Invoke(""); };
            _swatches.Add(own); _cards.AddChild(own);

            foreach (var s in SetLibrary.All)
            {
                var locked = !SetLibrary.Unlocked(app.Client.Tier, s.Id);
                var btn = Ui.Chip(locked ? s.Name + "  ♛" : s.Name, s.Id == current, () => {});
                btn.Icon = Thumb(s.ThumbPath);
                var id = s.Id;
                btn.MouseEntered += () => LivingData.Prefetch("set", id);
                btn.SetMeta("id", id);
                // The realm name is the default tooltip; a locked set replaces it with the
                // subscription note.
                btn.TooltipText = T(s.Place);
                if (locked) { btn.Modulate = new Color(1, 1, 1, 0.6f); btn.TooltipText = T("Part of Champion"); }
                btn.Pressed += () => {
                    if (!SetLibrary.Unlocked(App.I.Client.Tier, id))
                    {
                        btn.SetPressedNoSignal(false);
                        SetChosen?.Invoke(id);
                        return;
                    }
                    Ui.SelectOnly(_swatches, btn);
                    SetChosen?.Invoke(id);
                };
                _swatches.Add(btn); _cards.AddChild(btn);
            }
            ScrollToSelected();
            return;
        }

        // Boards carry their own table, so hovering a board prefetches both.
        foreach (var th in ThemeLibrary.All)
        {
            var ok = PlanRules.RealmUnlocked(app.Client.Tier, th.Id);
            var btn = Ui.Chip(ok ? th.Name : th.Name + "  ♛", th.Id == app.Settings.ThemeId, () => {});
            var id = th.Id;
            btn.MouseEntered += () => { LivingData.Prefetch("board", id); LivingData.Prefetch("table", id); };
            // Falls back to the drawn swatch when the board has no thumbnail asset, because
            // `Thumb` returns null in that case.
            btn.Icon = Thumb(SetLibrary.BoardThumb(th.Id)) ?? SwatchIcon(th);
            btn.SetMeta("id", id);
            if (!ok) { btn.Modulate = new Color(1, 1, 1, 0.6f); btn.TooltipText = T("Part of Champion"); }
            btn.Pressed += () => {
                if (!PlanRules.RealmUnlocked(App.I.Client.Tier, id))
                {
                    // The click already lit this chip; put it back.
                    btn.SetPressedNoSignal(false);
                    ThemeChosen?.Invoke(id);
                    return;
                }
                Ui.SelectOnly(_swatches, btn);
                ThemeChosen?.Invoke(id);
            };
            _swatches.Add(btn);
            _cards.AddChild(btn);
        }
    }

    /// <summary>
    /// Loads the image at `path`, shrinks it to a 56×28 chip icon and caches it per path; returns
    /// null, and caches the null, when the resource does not exist.
    /// </summary>
    public static Texture2D Thumb(string path)
    {
        if (_thumbs.TryGetValue(path, out var tex)) return tex;
        Texture2D t = null;
        if (Godot.ResourceLoader.Exists(path))
        {
            var img = GD.Load<Texture2D>(path).GetImage();
            // Godot cannot resize a compressed image, so it has to be decompressed before
            // `Resize`.
            if (img.IsCompressed()) img.Decompress();
            img.Resize(56, 28, Image.Interpolation.Lanczos);
            t = ImageTexture.CreateFromImage(img);
        }
        return _thumbs[path] = t;
    }

    /// <summary>
    /// The room's art, shrunk to chip size and cached by room id. A room
    /// without art gets no icon.
    /// </summary>
    public static Texture2D RoomIcon(BriviNo.Game.World.Rooms.RoomDef r)
    {
        // Unlike `Thumb`, a missing asset is not cached here, so each call for such a room checks
        // the disk again and returns null.
        if (_roomIcons.TryGetValue(r.Id, out var cached)) return cached;
        if (!Godot.ResourceLoader.Exists(r.ThumbPath)) return null;
        var img = GD.Load<Texture2D>(r.ThumbPath).GetImage();
        if (img.IsCompressed()) img.Decompress();
        img.Resize(56, 28, Image.Interpolation.Lanczos);
        var tex = ImageTexture.CreateFromImage(img);
        _roomIcons[r.Id] = tex;
        return tex;
    }

    public override void _ExitTree() { App.I.Client.StatusChanged -= OnStatus; Rewards.Changed -= OnCoins; }

    private void OnCoins() => _quests.Text = $"◈  Quests & shop · {Rewards.Coins}";

    /// <summary>
    /// Updates the status line and sign-in text on every call; the signed-in line is empty when
    /// there is no profile.
    /// </summary>
    private void OnStatus(string s)
    {
        var me = App.I.Client.Profile;
        _status.Text = F("Server: {0}", T(s));
        _signedIn.Text = me == null ? "" : F("Signed in as {0}", me.DisplayName) + "  ·  " + T(me.SubscriptionTier);

        // The avatar is rebuilt only when the name or picture actually changes,
        // not on every status update.
        var key = me == null ? null : me.DisplayName + "|" + me.AvatarUrl;
        // For example, a status change from "connecting" to "online" with the same profile gives
        // the same key and leaves the avatar alone.
        if (key == _meKey) return;
        _meKey = key;
        // With more than one child, index 0 is the old avatar, because `who` is always present. On
        // sign-out the avatar is removed and no new one is added.
        if (_me.GetChildCount() > 1) _me.GetChild(0).QueueFree();
        if (me != null)
        {
            var face = Ui.Avatar(me.DisplayName, me.AvatarUrl, 58);
            _me.AddChild(face);
            // Moved to index 0 so the avatar sits left of the name and status text.
            _me.MoveChild(face, 0);
        }
    }

    /// <summary>
    /// Shows the update notice once; later calls, even with a different version, are ignored while
    /// `_update` is set.
    /// </summary>
    public void ShowUpdate(string version)
    {
        if (_update != null) return;
        _update = Ui.Panel(16, true, true);
        _update.AnchorLeft = _update.AnchorRight = 1;
        // Same right-edge offsets as the account panel, placed lower at 380 so it stacks beneath
        // it.
        _update.OffsetLeft = -516; _update.OffsetRight = -96; _update.OffsetTop = 380;
        var col = Ui.Col(8);
        col.AddChild(Ui.Caps("New version", 13, Ui.Gold));
        col.AddChild(Ui.Text(F("BriviNo {0} is available.", version), 18, Ui.Ink, true));
        col.AddChild(Ui.Button("Download the update", () => OS.ShellOpen(Endpoints.WebPage("download/latest")), true, 15, 0));
        _update.AddChild(col);
        AddChild(_update);
        Ui.Reveal(_update, 0f);
        App.I.Sound.Play(Sfx.Notify);
    }

    private void ShowSettings() => SettingsDialog.Show(this, true);

    /// <summary>
    /// Draws a fresh 28×28 round icon from the theme's two swatch colours and its UI colour;
    /// nothing is cached, so each call makes a new texture.
    /// </summary>
    public static Texture2D SwatchIcon(ThemeDef th)
    {
        var img = Image.CreateEmpty(28, 28, false, Image.Format.Rgba8);
        var a = new Color(th.Swatch[0]);
        var b = new Color(th.Swatch[1]);
        for (int y = 0; y < 28; y++) for (int x = 0; x < 28; x++)
        {
            // 13.5 is the centre between pixels 13 and 14. For example, pixel (0,0) is about 19.1
            // away and becomes transparent, while (13,13) is about 0.7 away.
            float dx = x - 13.5f, dy = y - 13.5f;
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            // Both squares, and a ring around them: a chip that says which
            // realm this is, in the colours that realm is actually made of,
            // without the words that label it.
            if (d > 13) img.SetPixel(x, y, Colors.Transparent);
            else
            {
                // The diagonal x+y=28 splits the disc: the top-left half uses the first swatch
                // colour and the bottom-right half the second. At (13,13) the sum is 26, so it
                // takes the first colour.
                Color c = (x + y) < 28 ? a : b;
                // Pixels between 11.5 and 13 from the centre form the ring. For example, (25,13)
                // is about 11.51 away and takes the theme's UI colour.
                if (d > 11.5f) c = new Color(th.Ui);
                img.SetPixel(x, y, c);
            }
        }
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>A vignette built from a radial gradient, so the menu needs no image asset.</summary>
    private static Texture2D VignetteTexture()
    {
        // A new gradient starts with two end points; the first is made transparent and the last is
        // set after the midpoint is added, so its index is taken from the point count.
        var g = new Gradient();
        g.SetColor(0, new Color(0, 0, 0, 0));
        g.AddPoint(0.55f, new Color(0, 0, 0, 0.15f));
        g.SetColor(g.GetPointCount() - 1, new Color(0, 0, 0, 0.75f));
        // The fill is centred a little right of and above the middle, so the darkening reaches
        // 0.75 alpha toward the far corners. The 512×288 texture is stretched to the screen by the
        // `TextureRect` in `_Ready`.
        return new GradientTexture2D {
            Gradient = g, Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.62f, 0.45f), FillTo = new Vector2(1.25f, 1.1f),
            Width = 512, Height = 288,
        };
    }
}
