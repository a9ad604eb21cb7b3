/*
 * Builds a full-screen profile overlay on a dimmed backdrop, with a header and three tabs for
 * ratings, past games and friends, each filled from the shared client. _Ready lays out every
 * control, then starts the graph, games and friends loads without awaiting them, so each tab fills
 * in when its request returns and shows that request's error message in place if it fails.
 * Clicking a rating chip reloads the single graph for that pool. Game rows fetch the full record
 * on demand, then either raise Replay with a converted LegendGame or open a review after turning
 * SAN moves into UCI. An invite code is kept in _myCode from creation until the client reports
 * that challenge closed, and it is cancelled on leaving the tree if still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriviNo.Core.Learning;
using BriviNo.Core.Legends;
using BriviNo.Core.Rules;
using BriviNo.Game.Core;
using BriviNo.Shared;
using Godot;

namespace BriviNo.Game.UI;

/// <summary>The player's profile, inside the game: ratings with their history, games to
/// replay, and friends to challenge.</summary>
public partial class ProfileScreen : Control
{
    public event Action? Back;
    public event Action<LegendGame>? Replay;

    readonly RealmsClient _client = App.I.Client;
    VBoxContainer _games = null!;
    VBoxContainer _friends = null!;
    VBoxContainer _blocked = null!;
    RatingGraph _graph = null!;
    Label _graphTitle = null!;
    Label _inviteStatus = null!;
    /// <summary>
    /// Count of game rows fetched so far; it is the offset of the next page request and grows by
    /// each batch's size.
    /// </summary>
    int _gamesLoaded;
    bool _gamesLoading;
    int _graphReq;
    /// <summary>
    /// The current "Show more" button, if any; it is removed before each new page so it always sits
    /// at the end of the list.
    /// </summary>
    Button? _more;
    /// <summary>
    /// The invite code this screen created and is still waiting on; null when there is none, so
    /// nothing is cancelled on exit.
    /// </summary>
    string? _myCode;
    readonly string _tab;

    /// <summary>
    /// The tab argument picks the opening tab: "games" opens the games list, "friends" opens the
    /// friends tab, and any other value opens ratings.
    /// </summary>
    public ProfileScreen(string tab = "profile") => _tab = tab;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // MouseFilter Stop makes the dim layer swallow clicks, so controls under the overlay can't
        // be used while the profile is open.
        var dim = new ColorRect { Color = new Color(0.01f, 0.01f, 0.02f, 0.55f), MouseFilter = MouseFilterEnum.Stop };
        AddChild(dim);
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var panel = Ui.Panel(26);
        AddChild(panel);
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        panel.OffsetLeft = 80; panel.OffsetRight = -80; panel.OffsetTop = 50; panel.OffsetBottom = -50;

        var box = Ui.Col(12);
        panel.AddChild(box);

        var p = _client.Profile;
        // the head: who and where
        var head = Ui.Row(16);
        var left = Ui.Col(6);
        left.AddChild(Ui.Avatar(p?.DisplayName, p?.AvatarUrl, 92));
        // The label depends on whether an avatar URL exists, but both labels open the same account
        // settings web page.
        left.AddChild(Ui.Button(p?.AvatarUrl == null ? "Add a photo" : "Change photo", () => OS.ShellOpen(Endpoints.WebPage("account?v=settings")), false, 13, 0));
        head.AddChild(left);
        var names = Ui.Col();
        names.AddChild(Ui.Caps("Your BriviNo account", 13, Ui.Gold));
        // The title gets a trailing space only when present, and an em dash stands in for the name
        // when there is no profile.
        names.AddChild(Ui.Title(((p?.Title == null ? "" : p.Title + " ") + (p?.DisplayName ?? "—")), 44));
        head.AddChild(names);
        head.AddChild(Ui.Spacer());
        head.AddChild(Ui.Text(Lang.F("Plan: {0}", Lang.T(_client.Tier)), 18, _client.Paid ? Ui.Gold : Ui.Muted));
        if (!_client.Paid) head.AddChild(Ui.Button("Become a Champion", () => Ui.Upgrade(this, "Champion")));
        head.AddChild(Ui.Button("Manage on playerhub.example", () => OS.ShellOpen(Endpoints.WebPage("account")), false));
        head.AddChild(Ui.Button("‹  Back", () => Back?.Invoke(), false, 17, 120));
        foreach (var c in head.GetChildren().OfType<Control>()) c.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        box.AddChild(head);

        // The body is a set of tabs like a sidebar, not one long page to scroll: ratings,
        // games, friends.
        var tabs = new TabContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        box.AddChild(tabs);

        var overview = Ui.Col(14);
        overview.Name = Lang.T("Ratings");
        // Without a profile the ratings tab shows only the history graph, with no record line,
        // rating chips or achievements.
        if (p is not null)
        {
            overview.AddChild(Ui.Text(Lang.F("{0} wins · {1} draws · {2} losses", p.Wins, p.Draws, p.Losses), 18, Ui.Ink));
            var pools = Ui.Row(12);
            List<Button> poolChips = new();
            foreach (var r in p.Ratings)
            {
                // b is declared before it is assigned so that the click lambda can capture the
                // chip itself and mark only it as selected.
                Button b = null!;
                // For a provisional pool rated 1432 with peak 1500 over 12 games, the chip reads
                // the pool name, then "1432?   ·   peak 1500   ·   12 games" on its second line;
                // the Classical chip starts selected to match the first graph load.
                b = Ui.Chip($"{Lang.T(r.Pool.ToString())}\n{r.Rating}{(r.Provisional ? "?" : "")}   ·   {Lang.F("peak {0}", r.Peak)}   ·   {Lang.F("{0} games", r.GamesPlayed)}", r.Pool == RatingPool.Classical,
                    () => { Ui.SelectOnly(poolChips, b); LoadGraph(r.Pool); });
                b.CustomMinimumSize = new Vector2(250, 64);
                poolChips.Add(b);
                pools.AddChild(b);
            }
            overview.AddChild(pools);
            overview.AddChild(Ui.Text(Lang.T("A ? means the rating is provisional (fewer than 30 games): it moves faster (FIDE K = 40)."), 14, Ui.Muted));

            // Achievements: display only, nothing here is a paid unlock.
            overview.AddChild(Achievements(p));
        }
        _graphTitle = Ui.Caps("Rating history");
        overview.AddChild(_graphTitle);
        _graph = new RatingGraph { CustomMinimumSize = new Vector2(0, 260), SizeFlagsVertical = SizeFlags.ExpandFill };
        overview.AddChild(_graph);
        tabs.AddChild(overview);

        var games = Ui.Col(8);
        games.Name = Lang.T("My games");
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _games = Ui.Col(6);
        _games.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(_games);
        games.AddChild(scroll);
        tabs.AddChild(games);

        var friendsTab = Ui.Col(10);
        friendsTab.Name = Lang.T("Friends");
        var add = new LineEdit { PlaceholderText = Lang.T("Player name"), CustomMinimumSize = new Vector2(280, 42) };
        var addStatus = Ui.Text("", 14, Ui.Muted);
        async void Add() { if (string.IsNullOrWhiteSpace(add.Text)) return; try { await _client.AddFriendAsync(add.Text.Trim()); add.Text = ""; addStatus.Text = ""; await LoadFriends(); } catch (Exception e) { addStatus.Text = e.Message; } }
        add.TextSubmitted += _ => Add();
        friendsTab.AddChild(Ui.Row(8, add, Ui.Button("+ Add friend", () => Add()), addStatus));
        // Friends and who they are, in a scroll of their own: a long list shouldn't push
        // the rest of the tab away.
        var friendsScroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, CustomMinimumSize = new Vector2(0, 200) };
        _friends = Ui.Col(6);
        _friends.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        friendsScroll.AddChild(_friends);
        friendsTab.AddChild(friendsScroll);

        friendsTab.AddChild(Ui.Divider());
        friendsTab.AddChild(Ui.Caps("Private game with an invite code"));
        _inviteStatus = Ui.Text(Lang.T("Create a code and send it to anyone: the first to enter it plays you."), 15, Ui.Muted);
        var code = new LineEdit { PlaceholderText = Lang.T("Enter a code"), CustomMinimumSize = new Vector2(180, 42), MaxLength = 6 };
        code.TextSubmitted += _ => JoinByCode();
        friendsTab.AddChild(Ui.Row(8,
            Ui.Button("Create invite code", () => ChallengeDialog.Show(this, null, d =>
            {
                _myCode = d.Code;
                _inviteStatus.Text = Lang.F("Your code: {0}  — valid 15 minutes. Waiting for your friend…", d.Code);
            }), false),
            Ui.Spacer(), code,
            Ui.Button("Join", () => JoinByCode())));
        friendsTab.AddChild(_inviteStatus);
        friendsTab.AddChild(Ui.Divider());
        friendsTab.AddChild(Ui.Caps("Blocked players"));
        _blocked = Ui.Col(4);
        friendsTab.AddChild(_blocked);
        tabs.AddChild(friendsTab);

        // Indices follow the order the tabs were added: ratings 0, games 1, friends 2.
        tabs.CurrentTab = _tab switch { "games" => 1, "friends" => 2, _ => 0 };

        async void JoinByCode()
        {
            // Input shorter than six characters after trimming is ignored without a message;
            // together with MaxLength 6, only full-length codes are sent.
            if (code.Text.Trim().Length < 6) return;
            // The status changes to "Joining…" only after the accept call completes; a failure
            // puts the exception message in the same label.
            try { await _client.AcceptChallengeAsync(code.Text); _inviteStatus.Text = Lang.T("Joining…"); }
            catch (Exception e) { _inviteStatus.Text = e.Message; }
        }

        // This subscription is removed in _ExitTree, so a closed screen stops reacting to
        // challenge events.
        _client.ChallengeClosed += OnChallengeClosed;
        // Classical is loaded first because that is the chip marked selected above.
        LoadGraph(RatingPool.Classical);
        LoadGames();
        LoadFriends();
        Ui.Reveal(panel);
    }

    /// <summary>Unlocks for things you did; the locked ones stay visible, so there's
    /// something to aim for.</summary>
    static Control Achievements(PlayerProfileDto p)
    {
        var s = App.I.Settings;
        int games = p.Wins + p.Draws + p.Losses;
        // Peak is the highest peak across all pools, so a 1600 peak in any single time control
        // earns the rating badges; with no ratings it is 0.
        int peak = p.Ratings.Count == 0 ? 0 : p.Ratings.Max(r => r.Peak);
        // First Steps is earned only if the course exists and every one of its levels has at least
        // one star; a level with no entry counts as 0 stars.
        var firstSteps = Academy.FindCourse("steps") is { } fs
                         && fs.Levels.All(l => s.LevelStars.GetValueOrDefault(l.Id) > 0);
        var badges = new[]
        {
            ("♔", "First win", p.Wins >= 1),
            ("♞", "10 wins", p.Wins >= 10),
            ("♜", "50 games", games >= 50),
            ("✦", "7-day streak", s.DailyStreak >= 7),
            ("♝", "1600 rating", peak >= 1600),
            ("♛", "1800 rating", peak >= 1800),
            ("♟", "First Steps", firstSteps),
            ("♚", "5 legends", s.LegendsWatched.Count >= 5)
        };
        var box = Ui.Col(8);
        // The header counts the earned badges against the total, for example "3 / 8".
        box.AddChild(Ui.Caps(Lang.F("Achievements · {0} / {1}", badges.Count(a => a.Item3), badges.Length)));
        var grid = new HFlowContainer();
        grid.AddThemeConstantOverride("h_separation", 10);
        grid.AddThemeConstantOverride("v_separation", 10);
        foreach (var (glyph, name, got) in badges)
        {
            var tile = new Godot.PanelContainer { CustomMinimumSize = new Vector2(112, 88), TooltipText = Lang.T(name) };
            // Earned tiles get a faint gold fill and a gold border; locked ones get a
            // near-transparent fill and border.
            tile.AddThemeStyleboxOverride("panel", Ui.Box(
                got ? new Color(0.91f, 0.72f, 0.29f, 0.14f) : new Color(1, 1, 1, 0.03f),
                got ? new Color(Ui.Gold, 0.6f) : new Color(1, 1, 1, 0.08f), 14, 1, 8, 0, 0));
            var col = Ui.Col(2);
            var g = Ui.Text(glyph, 30, got ? Ui.Gold : new Color(1, 1, 1, 0.25f));
            g.HorizontalAlignment = HorizontalAlignment.Center;
            var l = Ui.Text(Lang.T(name), 13, got ? Ui.Ink : Ui.Muted);
            l.HorizontalAlignment = HorizontalAlignment.Center;
            col.AddChild(g); col.AddChild(l);
            tile.AddChild(col);
            grid.AddChild(tile);
        }
        box.AddChild(grid);
        return box;
    }

    /// <summary>A rating history graph: line chart of a single pool's rating over time,
    /// with the latest value pinned on the right.</summary>
    sealed partial class RatingGraph : Control
    {
        /// <summary>
        /// LoadGraph replaces this list as a whole and then requests a redraw; changing it does not
        /// repaint by itself.
        /// </summary>
        public List<RatingPointDto> Points { get; set; } = new();
        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, 0.25f));
            var font = Ui.BodyFont;
            // At least two points are needed for a line, and this also keeps the x formula from
            // dividing by Count - 1 = 0.
            if (Points.Count < 2)
            {
                DrawString(font, new Vector2(16, Size.Y / 2), Lang.T("Play a few rated games in this time control to see your rating history."), HorizontalAlignment.Left, -1, 15, Ui.Muted);
                return;
            }
            // The 20-point padding on both sides keeps hi - lo at 40 or more, so the y formula
            // never divides by zero, even when every rating is equal.
            int lo = Points.Min(p => p.Rating) - 20, hi = Points.Max(p => p.Rating) + 20;
            Vector2[] pts = new Vector2[Points.Count];
            // x runs from 40 to Size.X - 20 and y from Size.Y - 20 (lo) up to 20 (hi); with
            // ratings 1500, 1520, 1540 on a 600×260 graph, lo=1480 and hi=1560, giving x 40, 310,
            // 580 and y 185, 130, 75.
            for (int i = 0; i < Points.Count; i++)
                pts[i] = new Vector2(40 + (float)i / (Points.Count - 1) * (Size.X - 60),
                    Size.Y - 20 - (float)(Points[i].Rating - lo) / (hi - lo) * (Size.Y - 40));
            DrawLine(new Vector2(40, Size.Y - 20), new Vector2(Size.X - 20, Size.Y - 20), new Color(1, 1, 1, 0.12f));
            DrawPolyline(pts, Ui.Gold, 2.5f, true);
            DrawString(font, new Vector2(4, 24), hi.ToString(), HorizontalAlignment.Left, -1, 13, Ui.Muted);
            DrawString(font, new Vector2(4, Size.Y - 24), lo.ToString(), HorizontalAlignment.Left, -1, 13, Ui.Muted);
            // The latest rating is drawn just above and to the left of the last point, in gold.
            DrawString(font, pts[^1] + new Vector2(-30, -10), Points[^1].Rating.ToString(), HorizontalAlignment.Left, -1, 16, Ui.Gold);
        }
    }

    async System.Threading.Tasks.Task LoadGraph(RatingPool pool)
    {
        // The title is set before the request so it names the pool while loading; on failure it is
        // replaced by the error message and the graph is emptied.
        int req = ++_graphReq;
        _graphTitle.Text = Lang.F("Rating history · {0}", Lang.T(pool.ToString())).ToUpper();
        try { var pts = await _client.GetRatingHistoryAsync(pool, 200); if (req != _graphReq) return; _graph.Points = pts; }
        catch (Exception e) { if (req != _graphReq) return; _graph.Points = new(); _graphTitle.Text = e.Message; }
        // The redraw runs after both outcomes, so a failed load shows the empty-history message
        // instead of the previous pool's line.
        _graph.QueueRedraw();
    }

    public override void _ExitTree()
    {
        _client.ChallengeClosed -= OnChallengeClosed;
        // The cancel call is not awaited, because the node is leaving the tree and nothing here
        // uses the outcome.
        if (_myCode is not null) _ = _client.CancelChallengeAsync(_myCode);
    }

    void OnChallengeClosed(string code, string why)
    {
        // Only the code this screen created matters; closures of other challenges are ignored.
        if (code != _myCode) return;
        _myCode = null;
        // Any reason other than "accepted" is reported as cancelled.
        _inviteStatus.Text = why == "accepted" ? Lang.T("Your friend joined — the game is starting.") : Lang.T("The code was cancelled.");
    }

    async System.Threading.Tasks.Task LoadGames()
    {
        if (_gamesLoading) return;
        _gamesLoading = true;
        try
        {
            // Pages hold 25 games: a first batch of 25 sets the offset to 25 and adds "Show more",
            // and a next batch of 7 brings it to 32 with no button.
            var batch = await _client.GetMyGamesAsync(_gamesLoaded, 25);
            _more?.QueueFree(); _more = null;
            // The empty message appears only when the very first page is empty; a later empty page
            // just ends the list.
            if (_gamesLoaded == 0 && batch.Count == 0)
                _games.AddChild(Ui.Text(Lang.T("No games yet. Your online games will appear here."), 16, Ui.Muted));
            foreach (var g in batch) _games.AddChild(GameRow(g));
            _gamesLoaded += batch.Count;
            // A full page means more may exist; if the total is exactly a multiple of 25, the last
            // click loads nothing and the button disappears.
            if (batch.Count == 25)
            {
                _more = Ui.Button("Show more", () => LoadGames(), false); _games.AddChild(_more);
            }
        }
        catch (Exception e) { _games.AddChild(Ui.Text(e.Message, 15, Ui.Bad)); }
        finally { _gamesLoading = false; }
    }

    Control GameRow(GameSummaryDto g)
    {
        // Win/loss from the result string, since the server already fixed colours in it.
        var opp = g.YouWereWhite ? g.BlackName : g.WhiteName;
        // As white, "1-0" is won and "0-1" lost; "*" is shown as aborted, and any other result,
        // such as "1/2-1/2", falls through to a draw.
        bool won = g.Result == (g.YouWereWhite ? "1-0" : "0-1"), lost = g.Result == (g.YouWereWhite ? "0-1" : "1-0");
        var res = g.Result == "*" ? Lang.T("Aborted") : won ? Lang.T("Won") : lost ? Lang.T("Lost") : Lang.T("Draw");
        var col = won ? Ui.Good : lost ? Ui.Bad : Ui.Muted;
        // With ratings before 1500 and after 1488 this reads "1488  (-12)", and with 1510 it reads
        // "1510  (+10)"; without both values it is blank for rated games and "casual" otherwise.
        string change = g.RatingBefore is { } b && g.RatingAfter is { } af ? $"{af}  ({(af - b >= 0 ? "+" : "")}{af - b})" : (g.Rated ? "" : Lang.T("casual"));
        var row = Ui.Row(12);
        var when = Ui.Text(g.EndedAt.ToLocalTime().ToString("d MMM yyyy  HH:mm"), 14, Ui.Muted);
        when.CustomMinimumSize = new Vector2(160, 0);
        var outcome = Ui.Text(res, 16, col, true);
        outcome.CustomMinimumSize = new Vector2(90, 0);
        var versus = Ui.Text((g.YouWereWhite ? "♔" : "♚") + " " + Lang.F("vs {0}", opp), 16, Ui.Ink);
        versus.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        versus.ClipText = true;
        row.AddChild(when);
        row.AddChild(outcome);
        row.AddChild(versus);
        row.AddChild(Ui.Text(g.TimeControl + " " + Lang.T(g.Pool.ToString()), 14, Ui.Muted));
        var delta = Ui.Text(change, 15, Ui.Gold);
        delta.CustomMinimumSize = new Vector2(110, 0);
        row.AddChild(delta);
        // The full record is fetched on each click; when the fetch fails, Record has already shown
        // a notice and nothing is raised.
        row.AddChild(Ui.Button("Replay", async () => { var r = await Record(g); if (r is not null) Replay?.Invoke(ToLegend(r)); }, false, 14, 90));
        row.AddChild(Ui.Button("Review", async () =>
        {
            var rec = await Record(g);
            if (rec is null) return;
            // The gameplay server stores SAN (that's what the viewers consume); the analysis
            // board wants UCI, so transcode on the way in by replaying the SAN on the real rules.
            ReviewDialog.Show(this, BriviNo.Core.Rules.Position.StartFen, Ucis(rec.SanMoves), rec.Summary.WhiteName, rec.Summary.BlackName,
                rec.Summary.YouWereWhite ? PieceColor.White : PieceColor.Black);
        }, false, 14, 90));
        return row;
    }

    async System.Threading.Tasks.Task<GameRecordDto?> Record(GameSummaryDto g)
    {
        // Returns null on failure after showing a notice, so callers only need a null check.
        try { return await _client.GetGameAsync(g.GameId); }
        catch (Exception e) { Ui.Notice(this, "Game", e.Message); return null; }
    }

    /// <summary>SAN lines → UCI, by replaying them: the review viewer speaks UCI.</summary>
    public static List<string> Ucis(IEnumerable<string> sans)
    {
        // A fresh game is created on each call, so the SAN moves must be the complete game in
        // order from the start position.
        var g = new ChessGame();
        var result = new List<string>();
        foreach (var san in sans) result.Add(g.Play(san).Move.ToUci());
        return result;
    }

    public static LegendGame ToLegend(GameRecordDto r)
    {
        var g = r.Summary;
        // Reconstruct the movetext from the SAN moves.
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < r.SanMoves.Count; i++)
        {
            // A move number comes before every white move: e4, e5, Nf3 become "1. e4 e5 2. Nf3"
            // after the final trim.
            if (i % 2 == 0) sb.Append(i / 2 + 1).Append(". ");
            sb.Append(r.SanMoves[i]).Append(' ');
        }
        // This is descriptive text in two lines: date, time control, pool and rated or casual,
        // then the result with its termination.
        string pgn = Lang.F("Played on {0} · {1} {2} · {3}", g.EndedAt.ToLocalTime().ToString("d MMMM yyyy"), g.TimeControl, Lang.T(g.Pool.ToString()), g.Rated ? Lang.T("Rated") : Lang.T("casual")) + "\n" +
                     Lang.F("Result: {0} ({1})", g.Result, g.Termination);
        // The id is prefixed with "game:" and the game gets an empty tag dictionary.
        return new LegendGame(
            "game:" + g.GameId,
            Lang.F("{0} vs {1}", g.WhiteName, g.BlackName),
            g.WhiteName, g.BlackName, g.EndedAt.Year, "BriviNo", Lang.T("Your games"), g.Result, pgn, sb.ToString().Trim(),
            new Dictionary<string, string>());
    }

    async System.Threading.Tasks.Task LoadFriends()
    {
        try
        {
            var list = await _client.GetFriendsAsync();
            // Old rows are freed before rebuilding so reloads after add, remove or unblock don't
            // duplicate rows; QueueFree defers the actual deletion.
            foreach (var c in _friends.GetChildren()) c.QueueFree();
            if (list.Count == 0)
                _friends.AddChild(Ui.Text(Lang.T("Add friends by their player name to see when they're online and challenge them."), 15, Ui.Muted));
            // Online friends come first, then each group is ordered by display name.
            foreach (var f in list.OrderByDescending(f => f.Online).ThenBy(f => f.DisplayName))
            {
                var row = Ui.Row(10);
                row.AddChild(Ui.Text("●", 18, f.Online ? Ui.Good : new Color(1, 1, 1, 0.25f)));
                var name = Ui.Text($"{f.DisplayName}  ({f.BlitzRating})", 17, Ui.Ink, true);
                name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                row.AddChild(name);
                row.AddChild(Ui.Text(f.Playing ? Lang.T("playing a game") : f.Online ? Lang.T("online") : Lang.T("offline"), 14, Ui.Muted));
                var challenge = Ui.Button("Challenge", () =>
                    ChallengeDialog.Show(this, f.DisplayName, d => _inviteStatus.Text = Lang.F("Challenge sent to {0}…", f.DisplayName)),
                    true, 14);
                // A challenge is possible only to a friend who is online and not already in a
                // game.
                challenge.Disabled = !f.Online || f.Playing;
                row.AddChild(challenge);
                // The id is copied into a local so each Remove button keeps its own friend's id.
                string fid = f.PlayerId;
                // After removing, the whole friends and blocked list is fetched and rebuilt again.
                row.AddChild(Ui.Button("Remove", async () => { try { await _client.RemoveFriendAsync(fid); } catch (Exception ex) { Ui.Notice(this, "Friends", ex.Message); } await LoadFriends(); }, false, 14));
                _friends.AddChild(row);
            }
            // Blocked players are fetched after the friends list, so if the friends request fails,
            // the blocked list is not refreshed and the error shows under friends.
            var blocked = await _client.GetBlockedAsync();
            foreach (var c in _blocked.GetChildren()) c.QueueFree();
            if (blocked.Count == 0)
                _blocked.AddChild(Ui.Text(Lang.T("Nobody. Block a player from their name in a chat."), 14, Ui.Muted));
            foreach (var f in blocked)
            {
                string id = f.PlayerId;
                _blocked.AddChild(Ui.Row(10, Ui.Text(f.DisplayName, 16), Ui.Spacer(),
                    Ui.Button("Unblock", async () => { try { await _client.UnblockAsync(id); } catch (Exception ex) { Ui.Notice(this, "Friends", ex.Message); } await LoadFriends(); }, false, 14)));
            }
        }
        catch (Exception e) { _friends.AddChild(Ui.Text(e.Message, 15, Ui.Bad)); }
    }
}
