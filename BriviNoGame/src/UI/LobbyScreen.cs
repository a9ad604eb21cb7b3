/*
 * Builds the room-browsing lobby in code and keeps it in step with the shared client held by
 * App.I. _Ready lays out a quick-match panel, a filtered and paged room grid and a joined-room
 * panel with tables and chat, then subscribes to client events that _ExitTree later removes.
 * Filter and sort chips and the search box change the query fields and call Refresh, which asks
 * the client for one page of 60 rooms and either replaces or appends cards. Clicking a card runs
 * Join, which swaps the right-hand panel to that room. ToggleQueue starts or cancels matchmaking,
 * and OnQueue redraws the radar and window text from the client's status updates while _searching
 * is set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using BriviNo.Game.Core;
using BriviNo.Game.World;
using BriviNo.Shared;

namespace BriviNo.Game.UI;

/// <summary>
/// Browse the rooms. Filter by pool, rating and name, sort by crowd or age; quick match by
/// time control with a search radar. Rated games need fair-play agreed first; paying
/// members can open their rooms to subscribers alone.
/// </summary>
public partial class LobbyScreen : Control
{
    /// <summary>
    /// Raised by the "Atrium" button; this screen does not navigate away on its own.
    /// </summary>
    public event System.Action? Back;
    /// <summary>
    /// Carries the chosen table and a room summary, taken from the Watch button in Join.
    /// </summary>
    public event System.Action<TableDto, RoomSummaryDto>? WatchTable;

    private readonly RealmsClient _client = App.I.Client;
    private GridContainer _grid = null!;
    private HBoxContainer _profRow = null!;
    /// <summary>
    /// Holds "name|avatarUrl" of the avatar on show, so UpdateProfile rebuilds it only when either
    /// part changes.
    /// </summary>
    private string _profKey = "";
    private Label _roomCount = null!;
    private Label _queueLabel = null!, _ratingsLabel = null!, _profileLabel = null!;
    private Label _roomTitle = null!;
    private LineEdit _search = null!;
    private LineEdit _chatInput = null!;
    private RichTextLabel _chat = null!;
    private VBoxContainer _tables = null!;
    private Control _radar = null!;
    private ShaderMaterial _radarMat = null!;
    private Button _playBtn = null!;
    private string _sort = "busy";
    /// <summary>
    /// Starts from the saved setting and is written back whenever a time-control chip is picked.
    /// </summary>
    private string _tc = App.I.Settings.TimeControl;
    private bool _rated = true;
    private bool _near;
    /// <summary>
    /// Offset into the server's room list; it grows by 60 per appended page and is reset to 0 when
    /// the search, pool, sort or near filter changes, or when the server reports a room change.
    /// </summary>
    private int _skip;
    /// <summary>
    /// True only while a queue request has succeeded and has not been cancelled or matched; OnQueue
    /// drops status updates when it is false.
    /// </summary>
    private bool _searching;
    private RatingPool? _pool;
    private RoomDetailDto? _room;
    /// <summary>
    /// Each group is handed to Ui.SelectOnly so that picking one chip clears its siblings.
    /// </summary>
    private readonly List<Button> _poolChips = [], _sortChips = [], _tcChips = [];
    /// <summary>
    /// Set for the length of a Refresh so the scroll handler does not start another page load while
    /// one is running.
    /// </summary>
    private bool _loading;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The full-screen root ignores the mouse so that only the panels and controls drawn inside
        // it take input.
        MouseFilter = MouseFilterEnum.Ignore;
        var bg = new TextureRect { Texture = Shade(), StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(bg); bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var m = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            m.AddThemeConstantOverride("margin_" + side, side == "top" || side == "bottom" ? 28 : 40);
        AddChild(m); m.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var content = Ui.Col(18);
        content.MouseFilter = MouseFilterEnum.Ignore;
        m.AddChild(content);

        // Top bar: back, leaderboard, friends, settings and the profile.
        var top = Ui.Row(16);
        top.AddChild(Ui.Button("‹ Atrium", () => Back?.Invoke(), width: 120));
        var heading = Ui.Col(0);
        heading.AddChild(Ui.Caps("FenteLio's", 13, Ui.Gold));
        heading.AddChild(Ui.Title("The Royal Hall", 40));
        top.AddChild(heading);
        top.AddChild(Ui.Spacer());
        top.AddChild(Ui.Button("♛  Leaderboard", ShowLeaderboard, width: 170));
        top.AddChild(Ui.Button("♚  Friends", () => GetTree().Root.GetNode<BriviNo.Game.Core.Main>("Main").ShowProfile("friends"), width: 140));
        top.AddChild(Ui.Button("⚙", () => SettingsDialog.Show(this, true), width: 52));

        var who = Ui.Panel(14);
        var whoCol = Ui.Col(2);
        _profileLabel = Ui.Text("", 18, Ui.Ink, bold: true);
        _ratingsLabel = Ui.Text("", 14, Ui.Muted);
        whoCol.AddChild(_profileLabel); whoCol.AddChild(_ratingsLabel);
        _profRow = Ui.Row(12);
        _profRow.AddChild(whoCol);
        who.AddChild(_profRow);
        top.AddChild(who);
        content.AddChild(top);

        var body = Ui.Row(18);
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        body.MouseFilter = MouseFilterEnum.Ignore;
        content.AddChild(body);

        // Left: quick match by Elo and time control.
        var left = Ui.Panel(20);
        left.CustomMinimumSize = new Vector2(330, 0);
        left.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        var col = Ui.Col(12);
        col.AddChild(Ui.Caps("Quick match · FIDE Elo", 13));
        var presets = new GridContainer { Columns = 3 };
        presets.AddThemeConstantOverride("h_separation", 8); presets.AddThemeConstantOverride("v_separation", 8);
        foreach (var tc in BriviNo.Core.Time.TimeControl.Presets)
        {
            var display = $"{tc}\n{Lang.T(tc.Category.ToString())}";
            // Captured so a chip can deselect its siblings once it is selected instead.
            Button? chip = null;
            chip = Ui.Chip(display, tc.ToString() == _tc, () =>
            {
                _tc = tc.ToString();
                Ui.SelectOnly(_tcChips, chip!);
                // The pick is saved at once, so the next visit opens on the same time control.
                App.I.Settings.TimeControl = _tc;
                App.I.SaveSettings();
            });
            chip.CustomMinimumSize = new Vector2(92, 58);
            _tcChips.Add(chip);
            presets.AddChild(chip);
        }
        col.AddChild(presets);
        var rated = new CheckButton { Text = "Rated game", ButtonPressed = true };
        // Only the flag changes here; it is read when ToggleQueue sends the match request.
        rated.Toggled += v => _rated = v;
        col.AddChild(rated);

        // The radar appears only once a search is actually running.
        _radar = new Control { CustomMinimumSize = new Vector2(0, 220), Visible = false };
        var radarRect = new ColorRect { Color = Colors.White, MouseFilter = MouseFilterEnum.Ignore };
        _radarMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/radar.gdshader") };
        radarRect.Material = _radarMat;
        _radar.AddChild(radarRect);
        _radar.Resized += () =>
        {
            // The radar is drawn in a true square, centred across whatever width the
            // layout gave it, so its circles stay round.
            var side = Mathf.Min(_radar.Size.X, _radar.Size.Y);
            radarRect.Size = new Vector2(side, side);
            // Example: with the control 290 wide and 220 tall, side is 220 and the square starts
            // at x = 35.
            radarRect.Position = new Vector2((_radar.Size.X - side) / 2, 0);
        };
        col.AddChild(_radar);
        _queueLabel = Ui.Text("", 15, Ui.Muted);
        _queueLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _queueLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(_queueLabel);
        _playBtn = Ui.Button("Find opponent", ToggleQueue, true, 19);
        col.AddChild(_playBtn);
        col.AddChild(Ui.Text("Pairing starts within ±50 Elo and widens by 50 every 3 s, up to the FIDE 400-point limit.", 13, Ui.Muted));
        col.GetChild<Label>(col.GetChildCount() - 1).AutowrapMode = TextServer.AutowrapMode.WordSmart;
        left.AddChild(col);
        body.AddChild(left);

        // Centre: the room browser.
        var center = Ui.Col(12);
        center.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        center.MouseFilter = MouseFilterEnum.Ignore;
        center.CustomMinimumSize = new Vector2(300, 0);

        var filters = Ui.Panel(12);
        var fr = new HFlowContainer();
        fr.AddThemeConstantOverride("h_separation", 8); fr.AddThemeConstantOverride("v_separation", 8);
        _search = new LineEdit { PlaceholderText = "Search rooms…", CustomMinimumSize = new Vector2(240, 40) };
        // Every keystroke resets paging and reloads from the first page.
        _search.TextChanged += _ => { _skip = 0; Refresh(); };
        fr.AddChild(_search);
        foreach (var (name, pool) in new (string Name, RatingPool? Pool)[] { ("All", null), ("Bullet", RatingPool.Bullet), ("Blitz", RatingPool.Blitz), ("Rapid", RatingPool.Rapid), ("Classical", RatingPool.Classical) })
        {
            Button? chip = null;
            // The "All" chip stands for a null pool and is the one selected at start, matching
            // _pool's initial value.
            chip = Ui.Chip(name, pool is null, () => { _pool = pool; Ui.SelectOnly(_poolChips, chip!); _skip = 0; Refresh(); });
            _poolChips.Add(chip);
            fr.AddChild(chip);
        }
        foreach (var (name, key) in new[] { ("Busiest", "busy"), ("Most watched", "watched"), ("Newest", "new") })
        {
            Button? chip = null;
            // Picking a sort reorders the query and reloads from the first page.
            chip = Ui.Chip(name, key == _sort, () => { _sort = key; Ui.SelectOnly(_sortChips, chip!); _skip = 0; Refresh(); });
            _sortChips.Add(chip);
            fr.AddChild(chip);
        }
        // The click callback is empty; the Toggled handler below carries the on/off state into
        // _near and reloads.
        var near = Ui.Chip("Near my rating", false, () => { });
        near.Toggled += v => { _near = v; _skip = 0; Refresh(); };
        fr.AddChild(near);
        fr.AddChild(Ui.Button("+ Create room", CreateRoom, true, 15));
        filters.AddChild(fr);
        center.AddChild(filters);

        _roomCount = Ui.Caps("Rooms");
        center.AddChild(_roomCount);
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _grid = new GridContainer { Columns = 3, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _grid.AddThemeConstantOverride("h_separation", 14); _grid.AddThemeConstantOverride("v_separation", 14);
        scroll.AddChild(_grid);
        scroll.GetVScrollBar().ValueChanged += v =>
        {
            // Fires when the view comes within 40 pixels of the bottom. It asks for the next 60
            // rooms and appends them instead of clearing the grid.
            if (v >= scroll.GetVScrollBar().MaxValue - scroll.Size.Y - 40 && !_loading && _grid.GetChildCount() >= _skip + 60) { _skip += 60; Refresh(append: true); }
        };
        center.AddChild(scroll);
        // One column per 330 pixels of width, never fewer than one. Example: 1000 wide gives 3
        // columns, and 300 wide gives 0, which is raised to 1.
        center.Resized += () => _grid.Columns = Mathf.Max(1, (int)(center.Size.X / 330));
        body.AddChild(center);

        // Right: the joined room — its tables and its chat.
        var right = Ui.Panel(18);
        right.CustomMinimumSize = new Vector2(380, 0);
        var rc = Ui.Col(10);
        _roomTitle = Ui.Title("Choose a room", 26);
        rc.AddChild(_roomTitle);
        rc.AddChild(Ui.Caps("Tables in play"));
        var tablesScroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 220), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _tables = Ui.Col(6);
        _tables.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        tablesScroll.AddChild(_tables);
        rc.AddChild(tablesScroll);
        rc.AddChild(Ui.Divider());
        rc.AddChild(Ui.Caps("Room chat"));
        _chat = new RichTextLabel { BbcodeEnabled = true, ScrollFollowing = true, SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 200) };
        // The meta is the bracket-stripped display name that AppendChat writes into the url tag.
        _chat.MetaClicked += m => PlayerMenu.Show(this, m.AsString());
        rc.AddChild(_chat);
        _chatInput = new LineEdit { PlaceholderText = "Say something nice…", CustomMinimumSize = new Vector2(0, 42) };
        _chatInput.TextSubmitted += SendChat;
        rc.AddChild(_chatInput);
        right.AddChild(rc);
        body.AddChild(right);

        // Every handler added here is removed in _ExitTree, because the client stays alive in
        // App.I after this screen is freed.
        _client.RoomsChanged += OnRoomsChanged;
        _client.Chat += OnChat;
        _client.Queue += OnQueue;
        _client.MatchFound += OnMatch;
        _client.Reconnected += OnReconnected;

        UpdateProfile();
        // Not awaited; Refresh reports its own errors in _roomCount.
        Refresh();
    }

    public override void _ExitTree()
    {
        _client.RoomsChanged -= OnRoomsChanged;
        _client.Chat -= OnChat;
        _client.Queue -= OnQueue;
        _client.MatchFound -= OnMatch;
        _client.Reconnected -= OnReconnected;
        // A running search is cancelled on the way out without waiting for the reply.
        if (_searching) _ = _client.CancelQueueAsync();
    }

    private void OnRoomsChanged() { _skip = 0; Refresh(); }

    private void OnReconnected()
    {
        // Rejoin the open room so its chat and tables follow the new connection.
        if (_room is not null) { var r = _room.Summary; _room = null; _ = Join(r); }
        // The old queue entry is treated as gone, so the search state is reset and the player is
        // asked to queue again.
        if (_searching) { _searching = false; _radar.Visible = false; _playBtn.Text = Lang.T("Find opponent"); _queueLabel.Text = Lang.T("Connection restored — press Find opponent again."); }
        Refresh();
    }

    private void UpdateProfile()
    {
        var p = _client.Profile;
        if (p is null)
        {
            _profileLabel.Text = "Not signed in";
            _ratingsLabel.Text = "Sign in on the Atrium to play online";
            return;
        }
        _profileLabel.Text = $"{(p.Title is null ? "" : p.Title + " ")}{p.DisplayName}  ·  {Lang.T(p.SubscriptionTier)}";
        if (p.DisplayName + "|" + p.AvatarUrl != _profKey)
        {
            _profKey = p.DisplayName + "|" + p.AvatarUrl;
            // At first _profRow holds only the text column. Once an avatar sits at index 0 the
            // count is 2, so the old avatar is freed before the new one is inserted.
            if (_profRow.GetChildCount() > 1) _profRow.GetChild(0).QueueFree();
            var av = Ui.Avatar(p.DisplayName, p.AvatarUrl, 46);
            _profRow.AddChild(av);
            _profRow.MoveChild(av, 0);
        }
        // Each pool reads like "Blitz 1620", with a trailing "?" when that rating is provisional,
        // followed by the win, draw and loss totals.
        _ratingsLabel.Text = string.Join("   ", p.Ratings.Select(r => $"{Lang.T(r.Pool.ToString())} {r.Rating}{(r.Provisional ? "?" : "")}"))
            + $"   ·   {Lang.F("W {0} / D {1} / L {2}", p.Wins, p.Draws, p.Losses)}";
    }

    /// <summary>
    /// Returns 1500 when there is no profile or no rating for that pool.
    /// </summary>
    private int MyRating(RatingPool pool) =>
        _client.Profile?.Ratings.FirstOrDefault(r => r.Pool == pool)?.Rating ?? 1500;

    private async Task Refresh(bool append = false)
    {
        if (!_client.Connected) { _roomCount.Text = "OFFLINE — SIGN IN TO SEE ROOMS"; return; }
        _loading = true;
        try
        {
            // With "Near my rating" on, the rating of the selected pool is sent, or the Blitz
            // rating when All is selected. Example: All, with no Blitz rating on file, sends 1500.
            var page = await _client.GetRoomsAsync(new RoomQuery(_pool, _near ? MyRating(_pool ?? RatingPool.Blitz) : null, _search.Text, _sort, _skip, 60));
            // Only a fresh load clears the grid. QueueFree is deferred, so the old cards go at the
            // end of the frame.
            if (!append) foreach (var child in _grid.GetChildren()) child.QueueFree();
            var i = 0;
            foreach (var r in page.Rooms)
            {
                var card = RoomCard(r);
                _grid.AddChild(card);
                // The reveals are staggered by 0.03 s per card: the first card starts at once and
                // the tenth at 0.27 s.
                Ui.Reveal(card, 0.03f * i++);
            }
            _roomCount.Text = Lang.F("{0} rooms  ·  {1} players seated", page.Total, page.PlayersSeated).ToUpper(Lang.Culture);
        }
        catch (System.Exception ex) { _roomCount.Text = $"Rooms unavailable: {ex.Message}"; }
        finally { _loading = false; }
    }

    /// <summary>
    /// A room reads as its place first, its rules second: its realm's emblem and colour,
    /// and how full it is. Time control and rating band are kept as muted detail.
    /// </summary>
    private Control RoomCard(RoomSummaryDto r)
    {
        var theme = ThemeLibrary.ById(r.RealmId);
        var card = Ui.Panel(16);
        card.CustomMinimumSize = new Vector2(310, 150);
        card.MouseDefaultCursorShape = CursorShape.PointingHand;
        var col = Ui.Col(6);

        var head = Ui.Row(10);
        head.AddChild(new TextureRect { Texture = EntranceScreen.SwatchIcon(theme), StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(28, 28) });
        var name = Ui.Text(r.Name, 18, Ui.Ink, bold: true);
        name.ClipText = true;
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(name);
        if (r.SubscribersOnly) head.AddChild(Ui.Text("♛", 18, Ui.Gold));
        col.AddChild(head);
        col.AddChild(Ui.Text($"{theme.Name}  ·  {r.TimeControl} {r.Pool}  ·  {(r.Rated ? "Rated" : "Casual")}", 14, Ui.Muted));
        // The 0 to 3500 range matches the create-room spin box defaults, so a room left at those
        // defaults reads as open to all.
        col.AddChild(Ui.Text(r.MinRating == 0 && r.MaxRating >= 3500 ? "Open to all ratings" : $"Ratings {r.MinRating}–{r.MaxRating}", 13, Ui.Muted));

        // A bar in the realm's colour shows how full the room is.
        var fill = new ProgressBar { MinValue = 0, MaxValue = System.Math.Max(1, r.Capacity), Value = r.Seated, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 6) };
        fill.AddThemeStyleboxOverride("background", Ui.Box(new Color(1, 1, 1, 0.06f), radius: 3));
        fill.AddThemeStyleboxOverride("fill", Ui.Box(new Color(theme.Ui), radius: 3));
        col.AddChild(fill);
        col.AddChild(Ui.Row(10, Ui.Text($"{r.Seated}/{r.Capacity} seated", 14, Ui.Ink), Ui.Spacer(), Ui.Text($"◉ {r.Spectators}", 14, Ui.Gold)));
        card.AddChild(col);
        // Only a left-button press joins the room. Join catches its own errors, so the task is
        // discarded.
        card.GuiInput += e => { if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left) _ = Join(r); };
        // Hovering brightens the card slightly, and leaving fades it back to white.
        card.MouseEntered += () => card.CreateTween().TweenProperty(card, "modulate", new Color(1.1f, 1.06f, 1f), 0.15);
        card.MouseExited += () => card.CreateTween().TweenProperty(card, "modulate", Colors.White, 0.25);
        return card;
    }

    private async Task Join(RoomSummaryDto r)
    {
        try
        {
            // The previous room is left only when it differs, so clicking the joined room again
            // just reloads it.
            if (_room is not null && _room.Summary.RoomId != r.RoomId)
            {
                await _client.LeaveRoomAsync(_room.Summary.RoomId);
                _room = null;
                _chat.Clear();
                foreach (var c in _tables.GetChildren()) c.QueueFree();
            }
            _room = await _client.JoinRoomAsync(r.RoomId);
            _roomTitle.Text = r.Name;
            _chat.Clear();
            foreach (var m in _room.RecentChat) AppendChat(m);
            foreach (var c in _tables.GetChildren()) c.QueueFree();
            if (_room.Tables.Count == 0)
                _tables.AddChild(Ui.Text("No games yet — queue up and be the first.", 14, Ui.Muted));
            foreach (var t in _room.Tables)
            {
                // The null-conditionals leave a blank name and rating for an empty seat instead of
                // throwing.
                var row = Ui.Row(8, Ui.Text($"#{t.TableNumber}  {t.White?.DisplayName} ({t.White?.Rating})  –  {t.Black?.DisplayName} ({t.Black?.Rating})", 14),
                    Ui.Spacer(), Ui.Text($"◉ {t.Spectators}", 13, Ui.Gold));
                // Passes the clicked summary while it still equals the joined room's summary or no
                // room is joined; otherwise it passes the joined room's own summary.
                row.AddChild(Ui.Button("Watch", () => WatchTable?.Invoke(t, _room is null || r.Equals(_room.Summary) ? r : _room.Summary), false, 13));
                _tables.AddChild(row);
            }
        }
        catch (System.Exception ex) { _roomTitle.Text = ex.Message; }
    }

    private void SendChat(string text)
    {
        // Does nothing when no room is joined or the text is blank. The input is cleared without
        // waiting for the send to finish.
        if (_room is null || string.IsNullOrWhiteSpace(text)) return;
        _chatInput.Text = "";
        _ = _client.SendChatAsync(_room.Summary.RoomId, null, text);
    }

    private void OnChat(ChatMessageDto m)
    {
        // Chat events for any room other than the joined one are dropped.
        if (_room is not null && m.RoomId == _room.Summary.RoomId)
        {
            AppendChat(m);
            // The sound plays only for other players' messages.
            if (m.PlayerId != _client.Profile?.PlayerId) App.I.Sound.Play(Sfx.Chat);
        }
    }

    private void AppendChat(ChatMessageDto m)
    {
        // The name is a link; clicking it opens the player menu.
        var link = Ui.Gold.ToHtml(false);
        // Messages from blocked players are never written, including those in a room's recent
        // history on join.
        if (_client.Blocked.Contains(m.PlayerId)) return;
        // The url value has its brackets stripped so it cannot close the tag early. The shown name
        // and the body are escaped, so player text cannot add markup.
        _chat.AppendText($"[url={m.DisplayName.Replace("[", "").Replace("]", "")}][color=#{link}][b]{Escape(m.DisplayName)}[/b][/color][/url] [color=#8a8170]{m.Rating}[/color]  {Escape(m.Body)}\n");
    }

    /// <summary>
    /// In RichTextLabel BBCode, "[lb]" is a literal left bracket. A lone "]" does not open a tag,
    /// so it is left as it is.
    /// </summary>
    private static string Escape(string s) => s.Replace("[", "[lb]");

    private async void ToggleQueue()
    {
        if (!_client.Connected) { _queueLabel.Text = "Sign in on the Atrium first."; return; }
        if (_searching)
        {
            // The local state is reset before the cancel call is awaited, so any queue update that
            // arrives in between is ignored by OnQueue.
            _searching = false;
            _radar.Visible = false;
            _playBtn.Text = Lang.T("Find opponent");
            _queueLabel.Text = "";
            await _client.CancelQueueAsync();
            return;
        }

        if (_rated && !App.I.Settings.FairPlayAccepted)
        {
            // Rated play is held back until fair play is accepted; the dialog is given ToggleQueue
            // as its callback.
            Ui.FairPlay(this, ToggleQueue);
            return;
        }
        _playBtn.Disabled = true;
        try
        {
            var q = await _client.QueueAsync(new MatchRequestDto(_tc, _rated, App.I.Settings.ThemeId));
            // _searching is set only after the server accepts the request, and the returned status
            // is then drawn at once through OnQueue.
            _searching = true;
            _radar.Visible = true;
            _playBtn.Text = Lang.T("Cancel search");
            OnQueue(q);
        }
        catch (System.Exception ex)
        {
            _queueLabel.Text = Lang.T(ex.Message);
            // The daily rated-game limit error also opens the upgrade prompt.
            if (ex.Message.Contains("rated games a day")) Ui.Upgrade(this, Lang.T("Unlimited rated games"));
        }
        finally { _playBtn.Disabled = false; }
    }

    // The radar's sweep follows the search window, measured against FIDE's 400-point limit.
    private void OnQueue(QueueStatusDto q)
    {
        if (!_searching) return;
        // The window is drawn as a fraction of 400 points, clamped to 0.08–0.98. Example: ±50
        // gives 0.125, ±400 gives 0.98, and ±20 gives 0.08.
        _radarMat.SetShaderParameter("window", Mathf.Clamp(q.WindowPlusMinus / 400f, 0.08f, 0.98f));
        var cat = BriviNo.Core.Time.TimeControl.Parse(_tc).Category;
        // The rating shown is the one for the pool matching the selected time control's category,
        // or 1500 when there is none.
        var mine = MyRating(cat);
        // Example: at 1500 with ±150, the second line reads "Window 1350–1650 (±150)".
        _queueLabel.Text = $"{Lang.F("Searching {0} · {1} · you {2}", _tc, Lang.T(cat.ToString()), mine)}\n{Lang.F("Window {0}–{1} (±{2}) · {3} s · {4} in the pool", mine - q.WindowPlusMinus, mine + q.WindowPlusMinus, q.WindowPlusMinus, q.SecondsWaiting, q.PlayersInPool)}";
    }

    private void OnMatch(MatchFoundDto m)
    {
        // Clearing the flag makes OnQueue ignore any late status updates for the finished search.
        _searching = false;
        App.I.Sound.Play(Sfx.MatchFound);
    }

    private void CreateRoom()
    {
        if (!_client.Connected) return;
        var popup = new PopupPanel();
        var col = Ui.Col(10);
        col.AddChild(Ui.Title("Create a room", 30));
        var name = new LineEdit { PlaceholderText = "Room name", CustomMinimumSize = new Vector2(420, 42) };
        col.AddChild(name);
        var realm = new OptionButton();
        foreach (var t in ThemeLibrary.All) realm.AddIconItem(EntranceScreen.SwatchIcon(t), t.Name);
        // The realm list opens on the player's saved theme.
        realm.Selected = ThemeLibrary.IndexOf(App.I.Settings.ThemeId);
        col.AddChild(realm);
        var tc = new OptionButton();
        foreach (var t in BriviNo.Core.Time.TimeControl.Presets) tc.AddItem($"{t}  {Lang.T(t.Category.ToString())}");
        // The time-control list opens on the fourth preset.
        tc.Selected = 3;
        col.AddChild(tc);
        var min = new SpinBox { MinValue = 0, MaxValue = 3500, Step = 50, Value = 0, Prefix = "Min" };
        // Both spin boxes move in steps of 50 across 0–3500. The defaults of 0 and 3500 make the
        // room show as open to all ratings.
        var max = new SpinBox { MinValue = 0, MaxValue = 3500, Step = 50, Value = 3500, Prefix = "Max" };
        col.AddChild(Ui.Row(8, min, max));
        var rated = new CheckButton { Text = "Rated", ButtonPressed = true };
        // Only paying players can tick this; for others it stays disabled and shows a tooltip.
        var subs = new CheckButton { Text = "Subscribers only", Disabled = !_client.Paid, TooltipText = _client.Paid ? "" : Lang.T("Part of Champion") };
        col.AddChild(rated); col.AddChild(subs);
        col.AddChild(Ui.Button("Create", async () =>
        {
            try
            {
                // A blank name becomes "My room". The list indexes map straight into
                // ThemeLibrary.All and the presets, and capacity is fixed at 64.
                await _client.CreateRoomAsync(new CreateRoomDto(string.IsNullOrWhiteSpace(name.Text) ? "My room" : name.Text,
                    ThemeLibrary.All[realm.Selected].Id, BriviNo.Core.Time.TimeControl.Presets[tc.Selected].ToString(), (int)min.Value, (int)max.Value, 64, rated.ButtonPressed, subs.ButtonPressed));
                // On success the popup is hidden and freed and the room list reloads. On failure
                // the error is shown as the name field's placeholder.
                popup.Hide(); popup.QueueFree();
                Refresh();
            }
            catch (System.Exception ex) { name.PlaceholderText = ex.Message; }
        }, primary: true));
        Ui.ShowFitted(this, popup, col);
    }

    /// <summary>One board per rating pool, chosen by a row of chips; it opens on Blitz.</summary>
    private void ShowLeaderboard()
    {
        if (!_client.Connected) { _roomCount.Text = "SIGN IN TO SEE THE LEADERBOARD"; return; }
        var popup = new PopupPanel();
        var col = Ui.Col(10);
        col.CustomMinimumSize = new Vector2(560, 560);
        col.AddChild(Ui.Title("Leaderboard", 32));
        var list = new RichTextLabel { BbcodeEnabled = true, SizeFlagsVertical = SizeFlags.ExpandFill };

        var chips = new List<Button>();
        // A local handler shared by the chips and the first load; it shows "Loading…" and then the
        // top 50 rows of the chosen pool.
        async void Show(RatingPool pool)
        {
            list.Text = "Loading…";
            try
            {
                var rows = await _client.GetLeaderboardAsync(pool, 50);
                var me = _client.Profile?.PlayerId;
                // Each row shows the rank right-aligned in three characters. The signed-in
                // player's row is wrapped in a colour tag, and names are escaped the same way as
                // in chat.
                list.Text = rows.Count == 0 ? "No rated games yet in this pool."
                    : string.Join("\n", rows.Select(r => $"{(r.PlayerId == me ? "[color=#e9c46a]" : "")}{r.Rank,3}.  {(r.Title is null ? "" : r.Title + " ")}{r.DisplayName.Replace("[", "[lb]")}   [b]{r.Rating}[/b]   [color=#8a8170]{r.GamesPlayed} games[/color]{(r.PlayerId == me ? "[/color]" : "")}"));
            }
            catch (System.Exception ex) { list.Text = ex.Message; }
        }
        // One chip per pool, all in a single row.
        foreach (var pool in System.Enum.GetValues<RatingPool>())
        {
            Button? b = null;
            // One chip per RatingPool value, with Blitz preselected to match the first Show call
            // below.
            b = Ui.Chip(pool.ToString(), pool is RatingPool.Blitz, () => { Ui.SelectOnly(chips, b!); Show(pool); });
            chips.Add(b);
        }
        col.AddChild(Ui.Row(8, [.. chips]));

        col.AddChild(list);
        Ui.ShowFitted(this, popup, col);
        Show(RatingPool.Blitz);
    }

    /// <summary>
    /// A vertical gradient, darker at the top (alpha 0.7) and bottom (0.75) and lighter through the
    /// middle (0.25 to 0.2). The 8 by 256 texture is stretched over the whole screen behind the
    /// panels.
    /// </summary>
    private static Texture2D Shade()
    {
        var gradient = new Gradient();
        gradient.SetColor(0, new Color(0, 0, 0, 0.7f));
        gradient.AddPoint(0.25f, new Color(0, 0, 0, 0.25f));
        gradient.AddPoint(0.7f, new Color(0, 0, 0, 0.2f));
        gradient.SetColor(gradient.GetPointCount() - 1, new Color(0, 0, 0, 0.75f));
        return new GradientTexture2D { Gradient = gradient, FillFrom = new Vector2(0, 0), FillTo = new Vector2(0, 1), Width = 8, Height = 256 };
    }
}
