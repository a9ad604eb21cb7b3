/*
 * Builds every visual piece the chess screens share, so all of them use one look. The helpers
 * build colours, lazily loaded fonts, a Theme and flat style boxes. Panels, labels, buttons,
 * chips, rows and avatars are built on top of those. The popups (upgrade, notice, fair play) all
 * hand their content column to ShowFitted. ShowFitted wraps it in a scroll and margin, sizes the
 * popup to fit the screen, and re-fits it over the next frames and whenever the content's minimum
 * size changes. Toasts share static counts that spread them over three vertical slots. Two
 * small formatters at the end turn clock times and piece letters into display text.
 */
using BriviNo.Game.Core;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriviNo.Game.UI;

/// <summary>
/// One visual language for the whole app: warm woods, candlelight gold and hairline edges.
/// Every screen is built from the helpers below so nothing looks like a form. The theme is a
/// single resource set on the root window, so buttons and fields everywhere pick it up.
/// </summary>
public static class Ui
{
    public static Color Gold = new("#e9c46a");      // accent
    public static readonly Color GoldDim = new("#b08a3e");
    public static readonly Color Ink = new("#f4ead2");      // primary text
    public static readonly Color Muted = new("#b9ad93");
    /// <summary>Glass panels let more of the themed background through than flat tiles.</summary>
    public static readonly Color Glass = new(0.05f, 0.04f, 0.03f, 0.58f);
    /// <summary>
    /// Darker, more opaque counterpart of Glass, used by Panel(deep: true), toasts and the theme's
    /// PopupPanel card.
    /// </summary>
    public static readonly Color GlassDeep = new(0.03f, 0.025f, 0.02f, 0.78f);
    public static readonly Color Good = new("#6fd6a0");
    public static readonly Color Bad = new("#ff6b6b");

    /// <summary>
    /// Both shaders load once, when the class is first touched. Panel and Title each wrap them in a
    /// new ShaderMaterial, so parameters set on one control never change another.
    /// </summary>
    static readonly Shader BorderShader = GD.Load<Shader>("res://Shaders/glass_border.gdshader");
    static readonly Shader GoldTextShader = GD.Load<Shader>("res://Shaders/gold_text.gdshader");

    /// <summary>
    /// Filled on first access by the properties below and reused afterwards, so each face is built
    /// at most once per run.
    /// </summary>
    static Font? _title, _body, _bodyBold;

    /// <summary>Load one of our shipped faces, with the system serifs/sans as a safety net, and
    /// give it the platform's symbol fonts as fallbacks for whatever the face doesn't carry.</summary>
    static Font LoadFont(string file, string[] fallbacks, int weight = 400)
    {
        // Platform symbol fonts behind our faces, for any glyph the face itself lacks.
        var symbolFonts = new Godot.Collections.Array<Font>
        {
            new SystemFont { FontNames = new[] { "Segoe UI Symbol", "Segoe UI Emoji",
                                                 "Noto Sans Symbols2", "Noto Color Emoji", "DejaVu Sans" } },
        };
        // A shipped font file wins when present; otherwise the system font path below is used with
        // the given family list and weight.
        var path = $"res://Assets/Fonts/{file}";
        if (ResourceLoader.Exists(path))
        {
            // The loaded resource is duplicated before its Fallbacks are set, so the change lands
            // on this copy and not on the shared cached FontFile.
            var face = (FontFile)GD.Load<FontFile>(path).Duplicate();
            face.Fallbacks = symbolFonts;
            return face;
        }
        // Only the system font path honours weight; a shipped file carries its own weight. Gray
        // antialiasing applies only here too.
        return new SystemFont { FontNames = fallbacks, FontWeight = weight, Antialiasing = TextServer.FontAntialiasing.Gray,
                                Fallbacks = symbolFonts };
    }

    /// <summary>
    /// Titles get Cinzel, a serif that reads as inlaid lettering rather than a sans heading at any size.
    /// </summary>
    public static Font TitleFont => _title ??= LoadFont("Cinzel-SemiBold.ttf",
        new[] { "Cinzel", "Trajan Pro", "Cormorant Garamond", "Georgia", "Times New Roman", "DejaVu Serif" }, 600);

    /// <summary>Inter, the body face for chat, menus and UI text.</summary>
    public static Font BodyFont => _body ??= LoadFont("Inter-Regular.ttf",
        new[] { "Inter", "Segoe UI", "Helvetica Neue", "Arial", "DejaVu Sans" });

    /// <summary>The SemiBold cut, for text that genuinely is bold.</summary>
    public static Font BodyBold => _bodyBold ??= LoadFont("Inter-SemiBold.ttf",
        new[] { "Inter SemiBold", "Segoe UI Semibold", "Segoe UI", "Arial", "DejaVu Sans" }, 600);

    /// <summary>
    /// Builds the single Theme the summary above describes. Anything not overridden per control
    /// (body font, size 17, Ink text, the button and field boxes) comes from here.
    /// </summary>
    public static Theme CreateTheme()
    {
        var theme = new Theme
        {
            DefaultFont = BodyFont,
            DefaultFontSize = 17,
        };

        // Text & controls
        theme.SetColor("font_color", "Label", Ink);
        theme.SetColor("font_color", "Button", Ink);
        theme.SetColor("font_hover_color", "Button", new Color("#fff6dc"));
        theme.SetColor("font_pressed_color", "Button", new Color("#1a1206"));
        theme.SetColor("font_color", "LineEdit", Ink);
        // Placeholder text reuses Muted at 70% alpha so it reads fainter than typed text.
        theme.SetColor("font_placeholder_color", "LineEdit", Muted with { A = 0.7f });
        theme.SetColor("caret_color", "LineEdit", Gold);
        theme.SetColor("default_color", "RichTextLabel", Ink);

        // Buttons: glass plate with a hair border; gold on hover/press.
        theme.SetStylebox("normal", "Button", Box(new Color(1, 1, 1, 0.04f), GoldDim with { A = 0.55f }, 12, 1));
        // The hover box has glow 10, so Box gives it a gold halo; the normal box has no glow or
        // shadow.
        theme.SetStylebox("hover", "Button", Box(new Color(0.91f, 0.77f, 0.42f, 0.14f), Gold, 12, 1, 10, glow: 10));
        theme.SetStylebox("pressed", "Button", Box(Gold, Gold, 12, 1, glow: 14));
        // An empty focus box removes the focus frame. Button() also sets FocusMode None, so its
        // buttons never take focus at all.
        theme.SetStylebox("focus", "Button", new StyleBoxEmpty());
        theme.SetStylebox("disabled", "Button", Box(new Color(1, 1, 1, 0.02f), new Color(1, 1, 1, 0.1f), 12, 1));

        // Fields
        theme.SetStylebox("normal", "LineEdit", Box(new Color(0, 0, 0, 0.35f), GoldDim with { A = 0.45f }, 10, 1, 12));
        theme.SetStylebox("focus", "LineEdit", Box(new Color(0, 0, 0, 0.45f), Gold, 10, 1, 12, glow: 8));

        // Panels end up being the glassy cards used everywhere else
        theme.SetStylebox("panel", "PanelContainer", Box(Glass, GoldDim with { A = 0.35f }, 18, 1, 18, shadow: 24));

        // The tab content area is fully transparent with zero radius and border, so tab pages sit
        // directly on whatever card holds them.
        theme.SetStylebox("panel", "TabContainer", Box(new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), 0, 0, 10));
        theme.SetStylebox("tab_selected", "TabContainer", Box(new Color(0.91f, 0.77f, 0.42f, 0.16f), Gold, 10, 1, 10));
        theme.SetStylebox("tab_unselected", "TabContainer", Box(new Color(1, 1, 1, 0.03f), new Color(1, 1, 1, 0.08f), 10, 1, 10));
        theme.SetStylebox("tab_hovered", "TabContainer", Box(new Color(1, 1, 1, 0.07f), GoldDim, 10, 1, 10));
        theme.SetColor("font_selected_color", "TabContainer", Gold);
        theme.SetColor("font_unselected_color", "TabContainer", Muted);

        // The grabber's border is Gold at zero alpha with width 0, so only its half-transparent
        // fill shows; the highlight swaps to solid Gold.
        var grab = Box(Gold with { A = 0.5f }, Gold with { A = 0 }, 4, 0, 10);
        theme.SetStylebox("grabber", "VScrollBar", grab);
        theme.SetStylebox("grabber_highlight", "VScrollBar", Box(Gold, Gold with { A = 0 }, 4, 0, 10));
        theme.SetStylebox("scroll", "VScrollBar", Box(new Color(1, 1, 1, 0.03f), new Color(0, 0, 0, 0), 4, 0, 10));

        // Every PopupPanel (Upgrade, Notice, FairPlay) gets this deep card with a full gold edge
        // and a 30 px drop shadow. ShowFitted reads its minimum size as the popup's chrome.
        theme.SetStylebox("panel", "PopupPanel", Box(GlassDeep, Gold, 16, 1, 16, shadow: 30));

        theme.SetColor("font_color", "CheckButton", Ink);
        return theme;
    }

    /// <summary>
    /// Shared factory for every flat box here. Vertical margins are 0.7 of pad, so pad 10 gives 10
    /// px left/right and 7 px top/bottom. A transparent border (the default) takes no width.
    /// </summary>
    public static StyleBoxFlat Box(Color bg, Color border = default, int radius = 4, int borderWidth = 1, int pad = 10,
                                   int glow = 0, int shadow = 0)
    {
        var box = new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border,
            AntiAliasing = true,
            ContentMarginLeft = pad,
            ContentMarginRight = pad,
            ContentMarginTop = pad * 0.7f,
            ContentMarginBottom = pad * 0.7f,
        };
        box.SetCornerRadiusAll(radius);
        box.SetBorderWidthAll(border.A > 0 ? borderWidth : 0);
        // Glow takes precedence over shadow: with both set, only the glow is applied. A glow is
        // the border colour at 35% alpha with no offset; a shadow is black at 45%, pushed 8 px
        // down.
        if (glow > 0)
        {
            box.ShadowColor = border with { A = 0.35f };
            box.ShadowSize = glow;
        }
        else if (shadow > 0)
        {
            box.ShadowColor = new Color(0, 0, 0, 0.45f);
            box.ShadowSize = shadow;
            box.ShadowOffset = new Vector2(0, 8);
        }
        return box;
    }

    /// <summary>A padded, rounded card — PanelContainer sizes itself to its content. A transient card
    /// floats over the game with a drop shadow, a translucent one lets the scene show through, a
    /// gold one has a full gold edge.</summary>
    public static PanelContainer Panel(int pad = 18, bool deep = false, bool animatedEdge = true,
                                       bool transient = false, bool translucent = false, bool gold = false)
    {
        // Border alpha is 0.3 here, not the 0.35 of the theme's PanelContainer box, because this
        // override replaces the theme box.
        var p = new PanelContainer();
        var fill = deep ? GlassDeep : Glass;
        if (translucent) fill.A *= 0.6f;
        var box = Box(fill, gold ? Gold : GoldDim with { A = 0.3f }, 18, 1, pad, shadow: transient ? 30 : 0);
        // Expand margins are zeroed so the drawn card matches the control's rect exactly.
        box.ExpandMarginTop = box.ExpandMarginBottom = box.ExpandMarginRight = box.ExpandMarginLeft = 0;
        p.AddThemeStyleboxOverride("panel", box);

        if (animatedEdge)
        {
            // The themed border that moves along the edge.
            var mat = new ShaderMaterial { Shader = BorderShader };
            mat.SetShaderParameter("fill", fill);
            mat.SetShaderParameter("color", Gold);
            // Each animated panel gets its own speed between 0.04 and 0.08, picked at random when
            // it is built.
            mat.SetShaderParameter("speed", 0.04f + (float)GD.Randf() * 0.04f);
            p.Material = mat;
            // The shader is told the panel's size on every resize, because the material does not
            // know the control's pixel size otherwise.
            p.Resized += () => mat.SetShaderParameter("size", p.Size);
        }
        return p;
    }

    /// <summary>Profile picture from the URL, with a gold initial as the placeholder.</summary>
    public static Control Avatar(string name, string url, int size = 56)
    {
        // The holder ignores the mouse and so do all its children, so clicks pass through an
        // avatar to whatever it sits on.
        var holder = new Control { CustomMinimumSize = new Vector2(size, size), MouseFilter = Control.MouseFilterEnum.Ignore };
        var disc = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        disc.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // A corner radius of size/2 turns the square box into a circle; for the default 56 that is
        // a radius of 28 with a 2 px gold ring.
        var box = Box(new Color("#e9c46a"), Gold with { A = 0.9f }, size / 2, 2);
        box.BgColor = new Color("#f1d48a");
        disc.AddThemeStyleboxOverride("panel", box);
        // The placeholder is the first character of the trimmed name, upper-cased; "  anna" gives
        // "A", and a blank or null name gives "?".
        var letter = Title(string.IsNullOrWhiteSpace(name) ? "?" : name.Trim()[..1].ToUpperInvariant(),
            (int)(size * 0.46f), gold: false);
        letter.AddThemeColorOverride("font_color", new Color("#2a1d06"));
        letter.HorizontalAlignment = HorizontalAlignment.Center;
        letter.VerticalAlignment = VerticalAlignment.Center;
        disc.AddChild(letter);
        holder.AddChild(disc);

        // With no URL the gold initial stays for good; with one, the picture replaces it when
        // Avatars.Get calls back.
        if (!string.IsNullOrWhiteSpace(url))
            Avatars.Get(url, tex =>
            {
                // The callback may arrive after the avatar has been freed, or with no texture; in
                // both cases the placeholder is left alone.
                if (tex is null || !GodotObject.IsInstanceValid(holder)) return;
                letter.Visible = false;
                box.BgColor = new Color(0, 0, 0, 0);
                var img = new TextureRect
                {
                    Texture = tex,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                img.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                // Insetting the picture 2 px on each side matches the 2 px border width, so the
                // gold ring stays visible around the photo.
                img.OffsetLeft = img.OffsetTop = 2;
                img.OffsetRight = img.OffsetBottom = -2;
                holder.AddChild(img);
                // After these two moves the child order is disc, then picture, so the picture
                // draws over the now transparent disc but inside its ring.
                holder.MoveChild(img, 0);
                holder.MoveChild(disc, 0);
            });
        return holder;
    }

    public static Label Title(string text, int size, bool gold = true, bool wrap = false)
    {
        var l = new Label { Text = text };
        if (wrap) l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.AddThemeFontOverride("font", TitleFont);
        l.AddThemeFontSizeOverride("font_size", size);
        // Gold treatment from the gold_text shader, each Label with its own material instance.
        if (gold) l.Material = new ShaderMaterial { Shader = GoldTextShader };
        // Every title gets a dark shadow 3 px below, gold or not, so it stays readable over the
        // textured background.
        l.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.6f));
        l.AddThemeConstantOverride("shadow_offset_y", 3);
        return l;
    }

    /// <summary>
    /// Text is shown as given and is not passed through Lang.T; only Caps translates. Without bold
    /// it keeps the theme's body font.
    /// </summary>
    public static Label Text(string text, int size = 17, Color? color = null, bool bold = false, bool center = false)
    {
        var l = new Label { Text = text };
        if (center) l.HorizontalAlignment = HorizontalAlignment.Center;
        if (bold) l.AddThemeFontOverride("font", BodyBold);
        l.AddThemeFontSizeOverride("font_size", size);
        if (color is { } c) l.AddThemeColorOverride("font_color", c);
        return l;
    }

    public static Label Caps(string text, int size = 13, Color? color = null)
    {
        // The key is translated first and then upper-cased, so the lookup uses the key exactly as
        // written.
        var l = Text(Lang.T(text).ToUpper(), size, color ?? Muted, bold: true);
        l.AddThemeConstantOverride("outline_size", 0);
        return l;
    }

    /// <summary>Callers also name the font size `small`, the minimum width `width` or `minW`, and the
    /// primary look `accent` or `warm`.</summary>
    public static Button Button(string text, System.Action onClick, bool primary = false, int fontSize = 17, int minWidth = 0,
                                int small = 0, int width = 0, int minW = 0, bool accent = false, bool warm = false)
    {
        if (small > 0) fontSize = small;
        minWidth = Mathf.Max(minWidth, Mathf.Max(width, minW));
        primary |= accent || warm;
        // Height is always at least 46 px; minWidth 0 lets the button shrink to its text.
        var b = new Button { Text = text, CustomMinimumSize = new Vector2(minWidth, 46),
                             FocusMode = Control.FocusModeEnum.None, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
        b.AddThemeFontSizeOverride("font_size", fontSize);
        b.AddThemeFontOverride("font", BodyBold);
        // Primary buttons swap the glass plate for a solid gold one with dark text. Their pressed
        // and disabled looks still come from the theme.
        if (primary)
        {
            b.AddThemeStyleboxOverride("normal", Box(Gold with { A = 0.9f }, new Color("#fff0c0"), 12, 1, glow: 12));
            b.AddThemeStyleboxOverride("hover", Box(new Color("#f5d68a"), new Color("#fff6dc"), 12, 1, glow: 20));
            b.AddThemeColorOverride("font_color", new Color("#1a1206"));
            b.AddThemeColorOverride("font_hover_color", new Color("#1a1206"));
        }

        // The click sound and the caller's action both hang off Pressed, so any code that sets the
        // button pressed with signals also plays the sound.
        b.Pressed += () => App.I.Sound.Play(Sfx.Click);
        b.Pressed += onClick;
        b.MouseEntered += () => App.I.Sound.Play(Sfx.Hover);
        // Hover tweens modulate slightly above 1, which brightens the whole button; leaving tweens
        // it back to white over a slightly longer 0.25 s.
        b.MouseEntered += () => b.CreateTween().TweenProperty(b, "modulate", new Color(1.12f, 1.08f, 1.0f), 0.15);
        b.MouseExited += () => b.CreateTween().TweenProperty(b, "modulate", Colors.White, 0.25);
        return b;
    }

    /// <summary>Toggle-style chip for filter/selection groups.</summary>
    public static Button Chip(string text, bool selected, System.Action onClick)
    {
        // A chip is a smaller Button (15 pt, 38 px tall) with toggle mode, so a click also flips
        // its pressed state besides running onClick.
        var b = Button(text, onClick, fontSize: 15);
        b.ToggleMode = true;
        b.ButtonPressed = selected;
        b.CustomMinimumSize = new Vector2(0, 38);
        return b;
    }

    /// <summary>Make exactly one chip in a group look selected.</summary>
    public static void SelectOnly(IEnumerable<Button> chips, Button selected)
    {
        // SetPressedNoSignal changes only the look. No click sound and no onClick fire, so calling
        // this from inside a chip's own handler does not loop. Chips are matched by reference, so
        // if selected is not in the list, all of them are released.
        foreach (var b in chips) b.SetPressedNoSignal(ReferenceEquals(b, selected));
    }

    /// <summary>
    /// Because the params array comes after the optional separation, callers that pass children
    /// must give sep positionally, as in Row(10, a, b).
    /// </summary>
    public static HBoxContainer Row(int sep = 10, params Control[] children)
    {
        var r = new HBoxContainer();
        r.AddThemeConstantOverride("separation", sep);
        foreach (var c in children) r.AddChild(c);
        return r;
    }

    public static VBoxContainer Col(int sep = 10, params Control[] children)
    {
        var c0 = new VBoxContainer();
        c0.AddThemeConstantOverride("separation", sep);
        foreach (var c in children) c0.AddChild(c);
        return c0;
    }

    /// <summary>
    /// By default it expands only horizontally, which pushes later siblings in a Row to the right
    /// edge, as the OK button in Notice shows.
    /// </summary>
    public static Control Spacer(bool expandH = true, bool expandV = false) => new()
    {
        SizeFlagsHorizontal = expandH ? Control.SizeFlags.ExpandFill : Control.SizeFlags.Fill,
        SizeFlagsVertical = expandV ? Control.SizeFlags.ExpandFill : Control.SizeFlags.Fill,
        MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    public static HSeparator Divider()
    {
        var s = new HSeparator();
        var line = new StyleBoxLine { Color = Gold with { A = 0.25f }, Thickness = 1 };
        s.AddThemeStyleboxOverride("separator", line);
        return s;
    }

    /// <summary>Anchor a bar to the bottom, centered.</summary>
    public static void DockBottom(Control bar, int margin = 22)
    {
        // Both horizontal anchors sit at the centre and both vertical anchors at the bottom, so
        // the rect starts as a point that the grow directions then open out.
        bar.AnchorLeft = bar.AnchorRight = 0.5f;
        bar.AnchorTop = bar.AnchorBottom = 1;
        bar.GrowHorizontal = Control.GrowDirection.Both;
        // Growing toward Begin vertically makes the bar extend upward from its anchor instead of
        // off the bottom of the screen.
        bar.GrowVertical = Control.GrowDirection.Begin;
        bar.OffsetLeft = bar.OffsetRight = 0;
        // Both vertical offsets are -margin, so with the default 22 the bar's bottom edge sits 22
        // px above the window bottom.
        bar.OffsetTop = bar.OffsetBottom = -margin;
    }

    /// <summary>
    /// Show a Champion popup the same well-made way everywhere: a real PopupPanel so it floats
    /// above the whole UI, a themed card, and a short "see the plans" path that opens the website
    /// and, once the player has paid, lets them confirm without restarting the app.
    /// </summary>
    public static void Upgrade(Node parent, string feature)
    {
        // Each call builds a new popup, freed whenever it is hidden, by Close or by clicking outside.
        var popup = new PopupPanel();
        popup.PopupHide += popup.QueueFree;
        var col = Col(12);
        col.CustomMinimumSize = new Vector2(520, 0);
        col.AddChild(Caps("Champion", 14, Gold));
        col.AddChild(Title(feature, 32));
        var pitch = Text("This is part of Champion and Family. Champion unlocks all 17 collections, every Chess University course, all the legendary games, Stockfish up to Maximum, unlimited rated games, private games and the post-game review.", 16, Muted);
        pitch.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(pitch);

        var status = Text("", 14, Muted);
        col.AddChild(Row(10,
            Button("See the plans", () => OS.ShellOpen(Endpoints.WebPage("account/subscribe")), primary: true, minWidth: 200),
            Button("I've upgraded", async () =>
            {
                // The lambda is async, but Button takes an Action, so it runs fire-and-forget. The
                // try/catch shows failures in the status line instead of letting them escape.
                status.Text = "Checking your account…";
                try
                {
                    // After the refresh, the Paid flag decides which message is shown.
                    await App.I.Client.RefreshProfileAsync();
                    if (!GodotObject.IsInstanceValid(status)) return;
                    status.Text = App.I.Client.Paid ? "Welcome, Champion! Everything is unlocked." : "Your account is still on Free. It can take a minute after paying.";
                }
                catch (Exception e) { if (GodotObject.IsInstanceValid(status)) status.Text = e.Message; }
            }, minWidth: 160),
            Button("Close", () => { popup.Hide(); popup.QueueFree(); }, minWidth: 110)));
        col.AddChild(status);

        // Showing goes through ShowFitted, so the wrapped pitch and the status line that changes
        // later both keep the popup sized to fit.
        ShowFitted(parent, popup, col);
    }

    /// <summary>Plain info/error notice so nothing ever shows up as a bare label again.</summary>
    public static void Notice(Node parent, string title, string text)
    {
        var popup = new PopupPanel();
        popup.PopupHide += popup.QueueFree;
        var col = Col(12);
        col.CustomMinimumSize = new Vector2(460, 0);
        col.AddChild(Title(title, 28));
        var body = Text(text, 16, Ink);
        body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(body);
        // The expanding Spacer pushes the single OK button to the right; OK hides and frees the
        // popup.
        col.AddChild(Row(10, Spacer(), Button("OK", () => { popup.Hide(); popup.QueueFree(); }, primary: true, minWidth: 120)));
        ShowFitted(parent, popup, col);
    }

    /// <summary>
    /// Size a popup to its content so nothing gets clipped, then put it on screen.
    /// GetContentsMinimumSize does not account for width-for-height controls (wrapping labels),
    /// so we set a sensible wrap width, let GetCombinedMinimumSize do its job, and re-measure.
    /// </summary>
    public static void ShowFitted(Node parent, Popup popup, Control content)
    {
        // Horizontal scrolling is off, so content can only scroll vertically, and width is settled
        // by the sizing below.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true };
        scroll.AddChild(content);
        // A little margin inside the card, so the scrollbar doesn't sit on the edge.
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            margin.AddThemeConstantOverride("margin_" + side, 10);
        margin.AddChild(scroll);
        popup.AddChild(margin);
        parent.AddChild(popup);
        // The wrap width is the content's own minimum width, never under 420; for Upgrade's 520
        // column, wrapping labels get 512 px.
        float width = Mathf.Max(content.CustomMinimumSize.X, 420f);

        // Give wrapping labels this width to wrap in. Other controls keep their own width,
        // so dropdowns, fields and buttons are not stretched.
        void allowRoom(Node n)
        {
            foreach (var c in n.GetChildren())
            {
                // Only wrapping labels with no width of their own that sit directly in a VBox get
                // the width; all other controls keep their size. The walk is recursive, so nested
                // columns are covered too.
                if (c is Label l && l.AutowrapMode != TextServer.AutowrapMode.Off
                    && l.CustomMinimumSize.X < 1.0f && l.GetParent() is VBoxContainer)
                    l.CustomMinimumSize = new Vector2(width - 8f, l.CustomMinimumSize.Y);
                allowRoom(c);
            }
        }

        // A VBox only reports its width-for-height size once it has been measured with a width.
        void layOut()
        {
            // Sizes are measured against the visible part of the root viewport, so a popup never
            // grows taller than the window.
            var screen = popup.GetTree().Root.GetVisibleRect().Size;
            Vector2 need = content.GetCombinedMinimumSize();

            // The scroll area is at most 90% of the screen height minus 40; on an 800 px window
            // that is 680. Content 900 px tall then scrolls, while content 500 px tall shows
            // whole.
            float wantScroll = Mathf.Min(need.Y, screen.Y * 0.9f - 40);
            // When the content is taller than the scroll area, 14 px of width is added so the
            // vertical scrollbar does not cover the content.
            scroll.CustomMinimumSize = new Vector2(need.X + (need.Y > wantScroll ? 14 : 0), wantScroll);

            // Chrome is the popup's panel box minimum size (its content margins). The fixed 20
            // adds the 10 px MarginContainer on each side.
            Vector2 chrome = popup.GetThemeStylebox("panel")?.GetMinimumSize() ?? Vector2.Zero;
            var size = new Vector2I(Mathf.CeilToInt(scroll.CustomMinimumSize.X + 20 + chrome.X),
                                    Mathf.CeilToInt(wantScroll + 20 + chrome.Y));
            // Only the first showing uses PopupCentered; later passes resize and re-centre the
            // already visible popup. MinSize is cleared first, so the popup can also shrink.
            if (popup.Visible)
            {
                // The size must be set before MoveToCenter, or it re-centres at the old size.
                popup.MinSize = Vector2I.Zero;
                popup.Size = size;
                popup.MoveToCenter();
            }
            else popup.PopupCentered(size);
        }

        // The labels get their widths before the first measure, so the very first size already
        // accounts for their wrapped height.
        allowRoom(content);
        layOut();
        // Two more passes run on the next two frames, after the layout has measured the wrapped
        // labels. Each pass unhooks itself before re-measuring and re-hooks only while passes
        // remain.
        int passes = 2;
        void Settle()
        {
            popup.GetTree().ProcessFrame -= Settle;
            if (!GodotObject.IsInstanceValid(popup)) return;
            layOut();
            passes--;
            if (passes > 0) popup.GetTree().ProcessFrame += Settle;
        }
        popup.GetTree().ProcessFrame += Settle;

        // Content that changes its size later (status lines, async text) re-fits once per frame.
        bool queued = false;
        System.Action relayout = () =>
        {
            // The flag is cleared before the re-fit, so a size change caused by this layout can
            // queue one more.
            queued = false;
            if (GodotObject.IsInstanceValid(popup) && popup.Visible) layOut();
        };
        content.MinimumSizeChanged += () =>
        {
            // Many minimum-size changes in one frame collapse into a single deferred re-fit.
            // Changes while the popup is hidden or freed are ignored.
            if (queued || !GodotObject.IsInstanceValid(popup) || !popup.Visible) return;
            queued = true;
            Callable.From(relayout).CallDeferred();
        };
    }

    /// <summary>
    /// Counts the toasts shown and not yet finished in each of the three slots, and is shared by
    /// every parent. A slot's count is reduced, never below zero, when its toast frees itself.
    /// </summary>
    static readonly int[] _toastSlots = new int[3];

    /// <summary>
    /// Short notice toast. Each toast fades in, holds, fades out, and finally frees itself —
    /// so several can be queued without leaking.
    /// </summary>
    public static void Toast(Node parent, string text)
    {
        // The toast is a 640 px wide deep panel, centred horizontally and ignoring the mouse, so
        // clicks reach the screen below it.
        var panel = Panel(12, deep: true);
        panel.MouseFilter = Control.MouseFilterEnum.Ignore;
        panel.AnchorLeft = panel.AnchorRight = 0.5f;
        panel.OffsetLeft = -320; panel.OffsetRight = 320;

        // Up to three toasts at once: stagger them down the screen so a second/third arrival
        // does not land on top of the one already fading out.
        int slot = Array.IndexOf(_toastSlots, _toastSlots.Min());
        _toastSlots[slot]++;
        // Slots are 62 px apart from 118 down: the first toast sits at 118, the second at 180, the
        // third at 242, and a fourth wraps back to 118.
        panel.OffsetTop = 118 + slot * 62;
        var label = Text(text, 16, Ink, bold: true);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        panel.AddChild(label);
        // The toast starts fully transparent and is added at that alpha, so it never flashes in at
        // full strength before the tween runs.
        panel.Modulate = Colors.White with { A = 0f };
        parent.AddChild(panel);

        // The whole life is one tween: 0.25 s fade in, 3.4 s hold, 0.6 s fade out, then the
        // callback, about 4.25 s in all.
        var tw = panel.CreateTween();
        tw.TweenProperty(panel, "modulate:a", 1f, 0.25);
        tw.TweenInterval(3.4);
        tw.TweenProperty(panel, "modulate:a", 0f, 0.6);
        tw.TweenCallback(Callable.From(() =>
        {
            // The slot count drops before the panel is freed, so the next toast can reuse a lower
            // slot.
            _toastSlots[slot] = Math.Max(0, _toastSlots[slot] - 1);
            panel.QueueFree();
        }));
    }

    /// <summary>
    /// The fair-play agreement, shown once before the first rated game. Same décor as every other
    /// popup here.
    /// </summary>
    public static void FairPlay(Node parent, System.Action accepted)
    {
        // Exclusive keeps input inside this popup while it is open.
        var popup = new PopupPanel { Exclusive = true };
        var col = Col(12);
        col.CustomMinimumSize = new Vector2(560, 0);
        col.AddChild(Caps("Before your first rated game"));
        col.AddChild(Title("Fair play", 32));
        foreach (var line in new[]
        {
            "♙  Play your own moves. No chess engines, apps, websites, books or other people during a game.",
            "♙  Hints, live evaluation and the post-game review are for practice and finished games only.",
            "♙  Rated games are checked automatically: moves compared with an engine, time spent per move, and leaving the game window during your turn.",
            "♙  Suspicious games go to our moderators. Cheating can cost you your rating, your account and your subscription without a refund.",
            "♙  Leaving a game counts as a loss once the return timer runs out.",
        })
        {
            var l = Text(line, 16, Ink);
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            col.AddChild(l);
        }
        col.AddChild(Row(10,
            Spacer(),
            Button("Not now", () => { popup.Hide(); popup.QueueFree(); }, minWidth: 120),
            Button("I agree — play fair", () =>
            {
                // The acceptance flag is saved before the popup closes, so it is on disk before
                // the caller continues. "Not now" neither saves nor calls accepted.
                App.I.Settings.FairPlayAccepted = true;
                App.I.SaveSettings();
                popup.Hide(); popup.QueueFree();
                // The caller's continuation runs last, after the popup has been hidden and queued
                // for freeing.
                accepted();
            }, primary: true, minWidth: 200)));
        ShowFitted(parent, popup, col);
    }

    /// <summary>Story screens and pages: fade a block of the layout in once, gently.</summary>
    public static void Reveal(Control c, float delay = 0f)
    {
        // Only alpha is zeroed, so any colour tint already in Modulate is kept.
        c.Modulate = c.Modulate with { A = 0f };
        var t = c.CreateTween();
        t.TweenInterval(delay);
        t.TweenProperty(c, "modulate:a", 1f, 0.7).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// Under 20 seconds the clock shows tenths with an invariant decimal point, so 12.34 s gives
    /// "12.3". From 20 s on it shows minutes and zero-padded seconds, so 125 s gives "2:05".
    /// </summary>
    public static string Clock(TimeSpan t)
        => t.TotalSeconds < 20 ? t.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                               : $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    /// <summary>
    /// Maps a FEN piece letter to its Unicode chess symbol, outline forms for upper-case letters
    /// and solid forms for lower-case. Any other character, such as a digit from a rank string,
    /// gives an empty string.
    /// </summary>
    public static string Glyph(char fen) => fen switch
    {
        'K' => "♔", 'Q' => "♕", 'R' => "♖", 'B' => "♗", 'N' => "♘", 'P' => "♙",
        'k' => "♚", 'q' => "♛", 'r' => "♜", 'b' => "♝", 'n' => "♞", 'p' => "♟",
        _ => "",
    };
}
