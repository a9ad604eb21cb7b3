/*
 * Builds a full-screen HUD over one GameSession and keeps it in step through the session's
 * Changed, Ended and PromotionNeeded events and the client's Emote event, all subscribed at the
 * end of _Ready and removed in _ExitTree. Refresh rebuilds the slower text on each change: names,
 * captures, move list, new chat lines, material and think statistics. _Process redraws clocks,
 * low-time warnings, the connection and draw-offer banners and the eased evaluation bar every
 * frame. The local side is always drawn at the bottom. Buttons either call the session directly or
 * raise Leave, Rematch and CycleTheme for the host to handle.
 */
using Godot;
using System.Linq;
using BriviNo.Core.Rules;
using BriviNo.Core.Time;
using BriviNo.Engine;
using BriviNo.Game.Core;
using BriviNo.Game.Gameplay;
using BriviNo.Shared;

namespace BriviNo.Game.UI;

/// <summary>
/// In-game HUD: clocks, evaluation, move list, chat, resign panel. Watches the shared
/// GameSession so local, online and spectating all behave the same.
/// </summary>
public partial class GameScreen : Control
{
    /// <summary>
    /// The screen only reads this session and forwards user actions to it; every label is derived
    /// from it.
    /// </summary>
    readonly GameSession _s;

    /// <summary>
    /// All widget fields are assigned in _Ready, so Refresh and _Process rely on _Ready having run
    /// first.
    /// </summary>
    Label _topClock = null!, _bottomClock = null!, _topName = null!, _bottomName = null!;
    Label _watchers = null!, _evalLabel = null!, _material = null!, _think = null!, _result = null!;
    Label _title = null!, _topCaps = null!, _bottomCaps = null!;
    PanelContainer _topCard = null!, _bottomCard = null!, _resultPanel = null!;
    ProgressBar _evalBar = null!;
    RichTextLabel _moves = null!, _chat = null!;
    LineEdit _chatInput = null!;
    EvalGraph _graph = null!;
    Button _handBtn = null!;
    PanelContainer _drawBanner = null!, _awayBanner = null!;
    Label _awayText = null!;
    /// <summary>
    /// Bottom player's remaining seconds on the previous frame, compared by whole second so the
    /// low-time sound plays once per second rather than every frame.
    /// </summary>
    double _lastTick;
    /// <summary>
    /// Set when the draw banner is first shown and never cleared, so the banner appears at most
    /// once for the life of this screen.
    /// </summary>
    bool _drawDismissed;
    /// <summary>
    /// Number of chat messages already appended; Refresh appends only from this index on, treating
    /// the session chat as an append-only list.
    /// </summary>
    int _chatSeen;
    bool _avatarsShown;
    public event System.Action? Leave, Rematch;
    /// <summary>
    /// Receives -1 from the back arrow and +1 from the Collection button.
    /// </summary>
    public event System.Action<int>? CycleTheme;

    const float PanelW = 360f;
    const float RightW = 372f;

    public GameScreen(GameSession session) => _s = session;

    /// <summary>
    /// Falls back to White when the session has no local side; TopSide is always the opposite
    /// colour.
    /// </summary>
    PieceColor Bottom => _s.LocalSide ?? PieceColor.White;
    PieceColor TopSide => Bottom.Opponent();

    BriviNo.Game.World.RealmsWorld World => GetTree().Root.GetNode<Main>("Main").World;

    public override void _Ready()
    {
        // Covers the whole window but ignores the mouse, so clicks on empty areas reach whatever
        // is drawn behind the HUD.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;

        // title & time control
        var header = Ui.Panel(12); header.AnchorLeft = 0.5f; header.AnchorRight = 0.5f;
        // Anchoring both sides at the centre with offsets of ±330 gives a 660 px header centred
        // horizontally.
        header.OffsetLeft = -330; header.OffsetRight = 330; header.OffsetTop = 18;
        var hb = Ui.Row(18);
        _title = Ui.Text(_s.Title, 18, Ui.Ink, true); hb.AddChild(_title);
        hb.AddChild(Ui.Spacer());
        hb.AddChild(Ui.Text($"{_s.TimeControl} · {_s.TimeControl.Category}", 15, Ui.Muted));
        _watchers = Ui.Text("◉ 0 watching", 16, Ui.Gold);
        hb.AddChild(_watchers);
        header.AddChild(hb);
        AddChild(header);

        // player cards + evaluation on the left
        var left = Ui.Col(14);
        left.Position = new Vector2(28, 90);
        left.CustomMinimumSize = new Vector2(PanelW, 0);
        (_topCard, _topName, _topCaps, _topClock) = PlayerCard();
        left.AddChild(_topCard);

        var eval = Ui.Panel(pad: 18); var ec = Ui.Col(8);
        ec.AddChild(Ui.Caps("Live analytics"));
        // The bar spans -10 to +10 pawns; _Process eases Value toward the session evaluation.
        _evalBar = new ProgressBar
        {
            MinValue = -10, MaxValue = 10, Value = 0, ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, 14)
        };
        // Color is a struct, so setting A on this copy leaves Ui.GoldDim unchanged.
        var barEdge = Ui.GoldDim; barEdge.A = 0.4f;
        _evalBar.AddThemeStyleboxOverride("background", Ui.Box(new Color("#141210"), barEdge, 7, 1));
        _evalBar.AddThemeStyleboxOverride("fill", Ui.Box(new Color("#f1e9d6"), new Color(0, 0, 0, 0), 7, 0));
        ec.AddChild(_evalBar);
        _evalLabel = Ui.Text("Evaluation —", 15, Ui.Ink);
        _material = Ui.Text("Material even", 15, Ui.Muted);
        _think = Ui.Text("", 14, Ui.Muted);
        ec.AddChild(_evalLabel); ec.AddChild(_material); ec.AddChild(_think);
        // The graph holds the same session and reads its Stats when drawn; Refresh queues the
        // redraw.
        _graph = new EvalGraph(_s) { CustomMinimumSize = new Vector2(0, 110) };
        ec.AddChild(_graph); eval.AddChild(ec);
        left.AddChild(eval);

        (_bottomCard, _bottomName, _bottomCaps, _bottomClock) = PlayerCard();
        left.AddChild(_bottomCard);
        AddChild(left);

        // right: move list + chat
        var right = Ui.Panel(16);
        // Both anchors sit on the right edge, so the offsets give a 372 px panel with a 28 px
        // margin, ending 120 px above the bottom to leave room for the action bar.
        right.AnchorLeft = right.AnchorRight = 1f; right.OffsetLeft = -RightW - 28; right.OffsetRight = -28;
        right.OffsetTop = 90; right.AnchorBottom = 1f; right.OffsetBottom = -120;

        var tabs = new TabContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        // The node Name becomes the tab title; ScrollFollowing keeps the latest move in view.
        _moves = new RichTextLabel { Name = "Moves", BbcodeEnabled = true, ScrollFollowing = true };
        _moves.AddThemeFontSizeOverride("normal_font_size", 17);
        tabs.AddChild(_moves);

        var chatPane = Ui.Col(8);
        chatPane.Name = _s.Spectating ? "Spectators" : "Chat";
        _chat = new RichTextLabel
        {
            BbcodeEnabled = true, ScrollFollowing = true, SizeFlagsVertical = SizeFlags.ExpandFill
        };
        // Only online sessions accept chat; elsewhere the field stays read-only and shows an
        // explanation.
        _chatInput = new LineEdit
        {
            PlaceholderText = _s is OnlineGameSession ? "Message players and spectators…" : "Chat is available in online games",
            Editable = _s is OnlineGameSession,
            CustomMinimumSize = new Vector2(0, 42)
        };
        // Blank or whitespace-only input is dropped, and the field is cleared only after a message
        // is sent.
        _chatInput.TextSubmitted += t =>
        {
            if (string.IsNullOrWhiteSpace(t)) return;
            _s.SendChat(t); _chatInput.Text = "";
        };
        // The meta value is the bracket-stripped sender name written in Refresh; offline, the game
        // id passed along is null.
        _chat.MetaClicked += m => PlayerMenu.Show(this, m.AsString(), (_s as OnlineGameSession)?.GameId);
        chatPane.AddChild(_chat);
        chatPane.AddChild(_chatInput);
        // Only a playing participant of an online game gets the report button, aimed at the
        // opponent.
        if (_s is OnlineGameSession og && !_s.Spectating)
            chatPane.AddChild(Ui.Row(8, Ui.Spacer(), Ui.Button("Report or block opponent",
                () => PlayerMenu.Show(this, og.OpponentName, og.GameId), small: 13)));
        tabs.AddChild(chatPane);
        right.AddChild(tabs);
        AddChild(right);

        // action bar
        var bar = Ui.Panel(12); Ui.DockBottom(bar, 22);
        var actions = Ui.Row(8);
        var st = App.I.Settings;
        // Spectators get neither resign nor draw.
        if (!_s.Spectating)
        {
            actions.AddChild(Ui.Button("Resign", ConfirmResign, small: 15));
            actions.AddChild(Ui.Button("Offer draw", () => _s.OfferDraw(), small: 15));
        }
        if (_s.CanTakeBack)
            actions.AddChild(Ui.Button("Take back", () => _s.TakeBack(), small: 15));
        if (_s is LocalGameSession { Mode: LocalMode.Training })
            actions.AddChild(Ui.Button("✦ Hint", () => _s.Hint(), primary: true, small: 15));
        if (_s is LocalGameSession)
            actions.AddChild(Ui.Button("New game", () => Rematch?.Invoke(), small: 15));
        actions.AddChild(Ui.Button("Flip", () => World.Camera.FlipForBlack = !World.Camera.FlipForBlack, small: 15));
        actions.AddChild(Ui.Button("Copy PGN", () =>
        {
            // Copies the game as PGN with both player names to the system clipboard.
            DisplayServer.ClipboardSet(_s.Game.ToPgn(_s.WhiteName, _s.BlackName, "BriviNo"));
            App.I.Sound.Play(Sfx.Click);
        }, small: 15));
        // Toggling flips the stored setting, applies it to the world, relabels the button and
        // saves settings, in that order.
        _handBtn = Ui.Button(st.Hands ? "Hand: on" : "Hand: off", () =>
        {
            st.Hands = !st.Hands; World.SetHands(st.Hands); _handBtn.Text = st.Hands ? "Hand: on" : "Hand: off";
            App.I.SaveSettings();
        }, small: 15);
        actions.AddChild(_handBtn);
        actions.AddChild(Ui.Button("‹", () => CycleTheme?.Invoke(-1), small: 18));
        actions.AddChild(Ui.Button("Collection ›", () => CycleTheme?.Invoke(1), small: 15));
        actions.AddChild(Ui.Button("⚙", () => SettingsDialog.Show(this), small: 18));
        actions.AddChild(Ui.Spacer());

        // emotes (online, player only)
        if (_s is OnlineGameSession os && !_s.Spectating)
            foreach (var em in Emotes.All.Take(5))
            {
                // Each iteration captures its own em, so every button sends its own emote; the
                // send task is not awaited.
                var b = Ui.Button(em, () => App.I.Client.SendEmoteAsync(os.GameId, em), small: 18);
                b.TooltipText = Lang.T("Send an emote");
                actions.AddChild(b);
            }
        actions.AddChild(Ui.Button("Leave", ConfirmLeave, small: 15));
        bar.AddChild(actions); AddChild(bar);

        // draw offer banner + overlay
        _drawBanner = Ui.Panel(14, transient: true);
        _drawBanner.AnchorLeft = _drawBanner.AnchorRight = 0.5f;
        _drawBanner.OffsetLeft = -260; _drawBanner.OffsetRight = 260; _drawBanner.OffsetTop = 84;
        // Accepting is done through the same OfferDraw call as making an offer; both buttons then
        // just hide the banner.
        _drawBanner.AddChild(Ui.Row(10, Ui.Text("Your opponent offers a draw", 17, Ui.Ink, true), Ui.Spacer(),
            Ui.Button("Accept", () => { _s.OfferDraw(); _drawBanner.Visible = false; }, primary: true, small: 15),
            Ui.Button("Decline", () => _drawBanner.Visible = false, small: 15)));
        _drawBanner.Visible = false; AddChild(_drawBanner);

        // opponent-connection banner
        _awayBanner = Ui.Panel(14, transient: true);
        _awayBanner.AnchorLeft = _awayBanner.AnchorRight = 0.5f;
        _awayBanner.OffsetLeft = -300; _awayBanner.OffsetRight = 300; _awayBanner.OffsetTop = 160;
        // The away text is filled in by _Process while the opponent is disconnected.
        _awayText = Ui.Text("", 16, Ui.Ink, true);
        _awayText.AutowrapMode = TextServer.AutowrapMode.WordSmart; _awayText.HorizontalAlignment = HorizontalAlignment.Center;
        _awayBanner.AddChild(_awayText);
        _awayBanner.Visible = false; AddChild(_awayBanner);

        // result overlay
        _resultPanel = Ui.Panel(30, transient: true);
        _resultPanel.AnchorLeft = _resultPanel.AnchorRight = 0.5f;
        _resultPanel.AnchorTop = _resultPanel.AnchorBottom = 0.5f;
        _resultPanel.OffsetLeft = -330; _resultPanel.OffsetRight = 330; _resultPanel.OffsetTop = -120; _resultPanel.OffsetBottom = 120;
        var rc = Ui.Col(16);
        _result = Ui.Title("", 38, true);
        _result.HorizontalAlignment = HorizontalAlignment.Center; _result.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        rc.AddChild(_result);
        // Local games restart through Rematch; other sessions return through Leave.
        var againBtn = _s is LocalGameSession
            ? Ui.Button("Play again", () => Rematch?.Invoke(), primary: true, small: 17, minW: 200)
            : Ui.Button("Back to the Hall", () => Leave?.Invoke(), primary: true, small: 17, minW: 220);
        // The label gains an extra mark when the client is not Paid; the review gets the start
        // FEN, the moves as UCI and the local side, or null when spectating.
        var reviewBtn = Ui.Button(App.I.Client.Paid ? "✦ Game review" : "✦ Game review  ♛", () =>
            ReviewDialog.Show(this, _s.Game.StartFen,
                _s.Game.Moves.Select(m => m.Move.ToUci()).ToList(), _s.WhiteName, _s.BlackName,
                _s.Spectating ? null : _s.LocalSide), small: 17, minW: 190);
        rc.AddChild(Ui.Row(12, Ui.Spacer(), againBtn, reviewBtn,
            Ui.Button("Look at the board", () => _resultPanel.Visible = false, small: 17, minW: 180),
            Ui.Button("Leave", () => Leave?.Invoke(), small: 17, minW: 120), Ui.Spacer()));
        _resultPanel.AddChild(rc);
        _resultPanel.Visible = false; AddChild(_resultPanel);

        // Subscriptions come last, after every widget exists, and the direct Refresh call fills in
        // state that was already there before subscribing.
        _s.Changed += Refresh;
        _s.Ended += ShowResult;
        App.I.Client.Emote += OnEmote;
        _s.PromotionNeeded += ShowPromotion;

        Refresh();
    }

    /// <summary>
    /// Floats an emote glyph up from the sender's card and fades it, ignoring emotes for other
    /// games or for offline sessions.
    /// </summary>
    void OnEmote(EmoteDto e)
    {
        // The client event carries emotes for any game, so the game id must match this session's.
        if (_s is not OnlineGameSession og || e.GameId != og.GameId) return;
        // float from the sender's card
        var fromMe = og.Match is { } mf
            ? e.PlayerId == (Bottom == PieceColor.White ? mf.WhiteId : mf.BlackId)
            : e.PlayerId == og.WhiteId;
        // The bottom player's emotes rise from the bottom card; any other sender's rise from the
        // top card.
        var card = fromMe ? _bottomCard : _topCard;
        var lbl = Ui.Text(e.Emote, 56, Colors.White);
        // Converts the card's global position into this control's local space, then places the
        // glyph 70 px in from the card's right edge and 10 px above it.
        lbl.Position = card.GetGlobalRect().Position + new Vector2(card.Size.X - 70, -10) - GetGlobalRect().Position;
        AddChild(lbl);
        // Parallel tween: the label rises 90 px over 1.8 s while its alpha fades over 1.8 s
        // starting 0.6 s in; Chain waits for both, so the label is freed after 2.4 s.
        var tw = lbl.CreateTween().SetParallel();
        tw.TweenProperty(lbl, "position:y", lbl.Position.Y - 90, 1.8).SetTrans(Tween.TransitionType.Sine);
        tw.TweenProperty(lbl, "modulate:a", 0f, 1.8).SetDelay(0.6);
        tw.Chain().TweenCallback(Callable.From(lbl.QueueFree));
        App.I.Sound.Play(Sfx.Chat);
    }

    /// <summary>
    /// Removing these handlers stops later session or client events from reaching this screen once
    /// it has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        App.I.Client.Emote -= OnEmote;
        _s.Changed -= Refresh; _s.Ended -= ShowResult;
        _s.PromotionNeeded -= ShowPromotion;
    }

    /// <summary>
    /// Builds one player card and returns it with its name, detail and clock labels; the "CardRow"
    /// name is what ShowAvatars looks up, so renaming it silently drops avatars.
    /// </summary>
    static (PanelContainer, Label, Label, Label) PlayerCard()
    {
        var card = Ui.Panel(pad: 16);
        var row = Ui.Row(14); row.Name = "CardRow";   // avatar is added here by ShowAvatars
        var info = Ui.Col(2); info.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var name = Ui.Text("", 20, Ui.Ink, true); name.ClipText = true;
        var detail = Ui.Text("", 15, Ui.Muted);
        // Placeholder text only; _Process overwrites the clock on the first frame.
        var clock = Ui.Title("10:00", 40, false);
        clock.AddThemeFontOverride("font", Ui.BodyBold);
        info.AddChild(name); info.AddChild(detail);
        row.AddChild(info); row.AddChild(clock);
        card.AddChild(row);
        return (card, name, detail, clock);
    }

    void ConfirmResign()
    {
        var d = new ConfirmationDialog { DialogText = Lang.T("Resign this game?"), OkButtonText = Lang.T("Resign"), CancelButtonText = Lang.T("Keep playing") };
        d.Confirmed += () => _s.Resign();
        AddChild(d); d.PopupCentered();
    }

    /// <summary>
    /// Offers the four promotion pieces and reports the pick through choose; the lowercase letter
    /// is uppercased for White, following FEN case for colour.
    /// </summary>
    void ShowPromotion(PieceColor color, System.Action<PieceType> choose)
    {
        var pop = new PopupPanel();
        var p = Ui.Row(10);
        foreach (var (type, ch) in new[] { (PieceType.Queen, 'q'), (PieceType.Rook, 'r'), (PieceType.Bishop, 'b'), (PieceType.Knight, 'n') })
        {
            var b = Ui.Button(Ui.Glyph(color == PieceColor.White ? char.ToUpperInvariant(ch) : ch),
                () => { pop.Hide(); pop.QueueFree(); choose(type); }, small: 44, minW: 84);
            b.CustomMinimumSize = new Vector2(84, 84);
            p.AddChild(b);
        }
        Ui.ShowFitted(this, pop, Ui.Col(8, Ui.Caps("Promote to"), p));
    }

    /// <summary>
    /// Shows the result text, first playing a victory screen when the local player won and
    /// revealing the result panel only after it closes.
    /// </summary>
    void ShowResult(string text)
    {
        _result.Text = text;
        if (_s.LocalWon == true)
        {
            // winning is a moment — a brief fireworks honour, then the result panel
            var parts = text.Split("  ·  ", 2, System.StringSplitOptions.None);
            var v = new VictoryScreen(parts[0], parts.Length > 1 ? parts[1] : "");
            v.Closed += () =>
            {
                // The victory screen can close after this screen has been freed, so the panel is
                // touched only if this node is still valid.
                if (!GodotObject.IsInstanceValid(this)) return;
                _resultPanel.Visible = true; Ui.Reveal(_resultPanel);
            };
            AddChild(v);
        }
        else { _resultPanel.Visible = true; Ui.Reveal(_resultPanel); }
    }

    /// <summary>
    /// Leaves at once when nothing would be lost; otherwise asks first, with wording that depends
    /// on whether the game is online.
    /// </summary>
    void ConfirmLeave()
    {
        var mid = _s is OnlineGameSession;
        var live = !_s.Spectating && !_s.Game.IsOver && _s.ResultText == null;
        // No confirmation for spectators, finished games, pass-and-play or a game with no moves
        // yet.
        if (!live || _s is LocalGameSession { Mode: LocalMode.PassAndPlay } || _s.Game.Moves.Count == 0) { Leave?.Invoke(); return; }
        var d = new ConfirmationDialog { DialogText = Lang.T(mid ? "Leave this game? It counts as a loss." : "Leave this game? You will lose it."), OkButtonText = Lang.T("Leave and lose"), CancelButtonText = Lang.T("Keep playing") };
        // ShowResult is unsubscribed first so the resignation's Ended event does not pop the
        // result panel while leaving; only online sessions resign explicitly.
        d.Confirmed += () => { _s.Ended -= ShowResult; App.I.Sound.Play(Sfx.Defeat); if (_s is OnlineGameSession) _s.Resign(); Leave?.Invoke(); };
        AddChild(d); d.PopupCentered();
    }

    string NameOf(PieceColor c) => c == PieceColor.White ? _s.WhiteName : _s.BlackName;
    int? RatingOf(PieceColor c) => c == PieceColor.White ? _s.WhiteRating : _s.BlackRating;
    /// <summary>
    /// Glyphs of every piece the given side has captured, in move order.
    /// </summary>
    string Captures(PieceColor capturer) => string.Concat(_s.Game.Moves
        .Where(m => m.Moved.Color == capturer && !m.Captured.IsEmpty).Select(m => Ui.Glyph(m.Captured.ToFenChar())));

    /// <summary>
    /// Only online matches carry avatars; every other session yields null for both sides.
    /// </summary>
    string? AvatarOf(PieceColor c) => (_s as OnlineGameSession)?.Match is { } mf
        ? (c == PieceColor.White ? mf.WhiteAvatar : mf.BlackAvatar) : null;

    /// <summary>Give each player card an avatar tile, once.</summary>
    void ShowAvatars()
    {
        if (_avatarsShown) return;
        _avatarsShown = true;
        foreach (var (card, c) in new[] { (_topCard, TopSide), (_bottomCard, Bottom) })
        {
            // A card without the expected row is skipped rather than failing.
            var row = card.GetNodeOrNull<HBoxContainer>("CardRow");
            if (row == null) continue;
            var avatar = Ui.Avatar(NameOf(c), AvatarOf(c), 54);
            row.AddChild(avatar);
            // Moving the avatar to index 0 places it left of the name and clock.
            row.MoveChild(avatar, 0);
        }
    }

    // Leaving the window (focus lost) while it is your move in a rated online game is
    // reported to the server.
    public override void _Notification(int what)
    {
        // Reports focus loss only for a player, not a spectator, in an unfinished rated online
        // game while it is that player's turn.
        if (what is (int)NotificationApplicationFocusOut or (int)NotificationWMWindowFocusOut
            && _s is OnlineGameSession og && !_s.Spectating && og.Match is { Rated: true }
            && !_s.Game.IsOver && _s.Game.Position.SideToMove == _s.LocalSide)
            App.I.Client.WindowLeftAsync(og.GameId);             // fire-and-forget, best effort
    }

    void Refresh()
    {
        ShowAvatars();
        // The rating is appended only when present: a rating of 1500 gives "Name  (1500)", no
        // rating gives just the name.
        _topName.Text = NameOf(TopSide) + RatingOf(TopSide) switch { int r => $"  ({r})", null => "" };
        _bottomName.Text = NameOf(Bottom) + RatingOf(Bottom) switch { int r => $"  ({r})", null => "" };
        _topCaps.Text = (TopSide == PieceColor.White ? Lang.T("White") : Lang.T("Black")) + "   " + Captures(TopSide);
        _bottomCaps.Text = (Bottom == PieceColor.White ? Lang.T("White") : Lang.T("Black")) + "   " + Captures(Bottom);
        _watchers.Text = "◉ " + Lang.F("{0} watching", _s.Spectators);

        var sb = new System.Text.StringBuilder();
        var ms = _s.Game.Moves;
        // Plies are paired per line with number i/2+1, so three plies give "1. a  b" then "2. c".
        for (int i = 0; i < ms.Count; i += 2)
        {
            sb.Append($"[color=#8a8170]{i / 2 + 1}.[/color]  {ms[i].San}");
            if (i + 1 < ms.Count) sb.Append($"    {ms[i + 1].San}");
            sb.Append('\n');
        }
        _moves.Text = sb.ToString();

        if (_s is OnlineGameSession og)
            while (_chatSeen < og.Chat.Count)
            {
                var m = og.Chat[_chatSeen++];
                // Senders who are neither the white nor the black player are tinted muted and
                // tagged as spectators. A spectator's session has no Match, so it knows the players by name.
                var who = og.Match is { } mt ? m.PlayerId == mt.WhiteId || m.PlayerId == mt.BlackId
                    : m.DisplayName == og.WhiteName || m.DisplayName == og.BlackName;
                // The sender's name is a link — clicking it opens the player menu there and
                // then, so a spectator's cheat report comes with the game's evidence attached.
                _chat.AppendText($"[url={m.DisplayName.Replace("[", "").Replace("]", "")}]" +
                    $"[color=#{(who ? Ui.Gold : Ui.Muted).ToHtml(false)}][b]{m.DisplayName.Replace("[", "[lb]")}[/b][/color][/url]" +
                    (who ? "" : " [color=#8a8170](" + Lang.T("spectator") + ")[/color]") +
                    $"  {m.Body.Replace("[", "[lb]")}\n");
            }

        var mat = _s.Material();
        // Positive means White is ahead: -3 reads "Black +3" and 0 reads "Material even".
        _material.Text = mat == 0 ? Lang.T("Material even") : $"{Lang.T(mat > 0 ? "White" : "Black")} +{System.Math.Abs(mat)}";

        // Think statistics cover only the bottom side's moves and stay blank until it has one; the
        // ply count covers both sides.
        var mine = _s.Stats.Where(x => x.Side == Bottom).ToList();
        _think.Text = mine.Count == 0 ? "" : Lang.F("Your average think {0:0.0} s · longest {1:0.0} s · {2} plies",
            mine.Average(x => x.ThinkSeconds), mine.Max(x => x.ThinkSeconds), ms.Count);
        _graph.QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _topClock.Text = Ui.Clock(_s.Remaining(TopSide));
        _bottomClock.Text = Ui.Clock(_s.Remaining(Bottom));
        // Gold marks the side to move; once the game is over both clocks dim.
        var topActive = !_s.Game.IsOver && _s.Game.Position.SideToMove == TopSide;
        _topClock.Modulate = topActive ? Ui.Gold : new Color(1, 1, 1, 0.55f);
        _bottomClock.Modulate = !topActive && !_s.Game.IsOver ? Ui.Gold : new Color(1, 1, 1, 0.55f);
        // running low
        foreach (var (clock, c) in new[] { (_topClock, TopSide), (_bottomClock, Bottom) })
            if (_s.Remaining(c).TotalSeconds < 20 && _s.Game.Position.SideToMove == c && !_s.Game.IsOver)
                clock.Modulate = Ui.Bad;

        var secs = _s.Remaining(Bottom).TotalSeconds;
        // Ticks only on the player's own move under 10 s: going from 9.98 to 9.95 stays silent
        // (both floor to 9), going from 9.01 to 8.99 plays (9 then 8).
        if (!_s.Spectating && !_s.Game.IsOver && _s.Game.Position.SideToMove == Bottom
            && secs < 10 && secs > 0 && System.Math.Floor(secs) != System.Math.Floor(_lastTick))
            App.I.Sound.Play(Sfx.LowTime);
        // Updated every frame, including frames where no sound conditions hold, so the comparison
        // always uses the previous frame.
        _lastTick = secs;

        if (_s is OnlineGameSession og)
        {
            // The banner shows while a reconnect deadline exists and no result is known.
            var away = og.OpponentAwayUntil is double dl && og.ResultText == null;
            _awayBanner.Visible = away;
            if (away)
                _awayText.Text = Lang.F("{0} lost their connection. If they're not back in {1} s, you win the game.",
                    og.OpponentName, System.Math.Max(0, (int)System.Math.Ceiling(og.OpponentAwayUntil!.Value - Time.GetTicksMsec() / 1000.0)));

            // An offer that lapsed with a move or the game's end takes its banner with it.
            if (og.DrawOfferFrom is null) _drawBanner.Visible = false;
            // Offers from the local player and offers arriving after the game ended are ignored,
            // and the dismissed flag keeps the banner from returning.
            if (og.DrawOfferFrom is { } from
                && from != App.I.Client.Profile?.PlayerId && !_s.Game.IsOver && !_drawBanner.Visible && !_drawDismissed)
            {
                // a draw offer is worth a decision — say it once; if it's declined the
                // "Offer draw" button sits right there in the action bar.
                _drawBanner.Visible = true; _drawDismissed = true;
            }
        }

        if (_s.Eval is { } ev)
        {
            // Moves the bar 10% of the way to the evaluation each frame, easing over several
            // frames instead of jumping.
            _evalBar.Value = Mathf.Lerp((float)_evalBar.Value, (float)ev, 0.1f);
            // 0.3 reads "+0.3 (balanced)" and -1.2 reads "-1.2 (Black better)"; balanced means
            // below 0.4 pawns either way.
            _evalLabel.Text = Lang.T("Evaluation") + $" {(ev >= 0 ? "+" : "")}{ev:0.0}  ({Lang.T(System.Math.Abs(ev) < 0.4 ? "balanced" : ev > 0 ? "White better" : "Black better")})";
        }
    }

    /// <summary>The live evaluation over the course of the game.</summary>
    sealed partial class EvalGraph : Control
    {
        readonly GameSession _s;
        public EvalGraph(GameSession s) => _s = s;
        public override void _Draw()
        {
            var rect = new Rect2(Vector2.Zero, Size);
            // The translucent background and midline at half height are drawn even before any
            // points exist.
            DrawRect(rect, new Color(0, 0, 0, 0.25f), true);
            DrawLine(new Vector2(0, Size.Y / 2), new Vector2(Size.X, Size.Y / 2), new Color(1, 1, 1, 0.12f));
            // One point per move stat in order; a move without an evaluation is plotted at zero.
            var pts = _s.Stats.Select((m, i) => (i, m.EvalPawns ?? 0)).ToList();
            // A polyline needs at least two points.
            if (pts.Count < 2) return;
            var line = new Vector2[pts.Count];
            for (int i = 0; i < pts.Count; i++)
                line[i] = new Vector2(i / (float)(pts.Count - 1) * Size.X,
                    Size.Y / 2 - (float)System.Math.Clamp(pts[i].Item2, -6, 6) / 6f * (Size.Y / 2 - 6));
            DrawPolyline(line, Ui.Gold, 2f, true);
        }
    }
}
