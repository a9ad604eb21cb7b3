/*
 * Builds the sign-in card in code when the node enters the tree, then routes both the
 * email/password form and the debug-only test-name box through the same flow: Busy locks the
 * button, the client call is awaited, and Done either raises SignedIn or reports an Error.
 * Failures are turned into readable text by Friendly, with network-type exceptions getting a
 * connection message. While the screen is in the tree it shows server status from the client's
 * StatusChanged event and asks for a fresh check every 15 seconds. The handler is detached in
 * _ExitTree. Settings are written straight away for the last email, the remember-me choice and the
 * cleared token.
 */
using System;
using Godot;
using BriviNo.Game.Core;

namespace BriviNo.Game.UI;

/// <summary>
/// The front door. Signing in is required — every realm needs an account.
/// "Keep me signed in" keeps a remember-me token; unticking it forgets the saved one.
/// </summary>
public partial class LoginScreen : Control
{
    /// <summary>
    /// Created in _Ready; the null! means none of these may be touched before _Ready has run.
    /// </summary>
    private LineEdit _email = null!, _password = null!;
    private Button _signIn = null!;
    private CheckBox _remember = null!;
    private Label _error = null!, _status = null!;

    /// <summary>Test-account sign-in box in debug builds only (Godot IsDebugBuild), so release builds never show it.</summary>
    private static bool TestSignInAvailable => OS.IsDebugBuild();

    /// <summary>
    /// Raised only from Done, and only after the client reports that it is signed in.
    /// </summary>
    public event Action? SignedIn;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var app = App.I;
        // MouseFilter Stop makes this full-screen tint swallow clicks, so nothing beneath the
        // login card can be used.
        AddChild(Full(new ColorRect { Color = new Color(0.01f, 0.012f, 0.03f, 0.55f), MouseFilter = MouseFilterEnum.Stop })); // page shows through faintly
        var card = Ui.Panel(30, gold: true);
        card.AnchorLeft = card.AnchorRight = 0.5f;
        card.AnchorTop = card.AnchorBottom = 0.5f;
        // Offsets around the centre anchors give a 580 by 800 card: -290 to 290 across and -400 to
        // 400 down.
        card.OffsetLeft = -290; card.OffsetRight = 290;
        card.OffsetTop = -400; card.OffsetBottom = 400;
        card.GrowVertical = GrowDirection.Both; // grows from the fixed height above as things appear

        var col = Ui.Col(12);
        // Logo: transparent-background PNG when present, else the standard logo.
        string logoPath = ResourceLoader.Exists("res://Assets/Brand/logo_clear.png") ? "res://Assets/Brand/logo_clear.png" : "res://Assets/Brand/logo.png";
        var mark = new TextureRect
        {
            Texture = ResourceLoader.Exists(logoPath) ? GD.Load<Texture2D>(logoPath) : null,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(0, 250), MouseFilter = MouseFilterEnum.Ignore,
        };
        col.AddChild(mark);
        var title = Ui.Title("Welcome to the Realms", 30); title.HorizontalAlignment = HorizontalAlignment.Center; col.AddChild(title);
        var sub = Ui.Text("Sign in to play. Every realm needs an account — free accounts are welcome.", 15, Ui.Muted); sub.HorizontalAlignment = HorizontalAlignment.Center; sub.AutowrapMode = TextServer.AutowrapMode.WordSmart; col.AddChild(sub);

        // Prefilled from the last attempted email, which decides at the end of _Ready whether
        // email or password gets focus.
        _email = new LineEdit { PlaceholderText = "Email", Text = app.Settings.LastEmail ?? "", CustomMinimumSize = new Vector2(0, 48) };
        _password = new LineEdit { PlaceholderText = "Password", Secret = true, CustomMinimumSize = new Vector2(0, 48) };
        // Enter in the email box moves to the password box, and Enter there submits.
        _email.TextSubmitted += _ => _password.GrabFocus();
        _password.TextSubmitted += _ => SignIn();
        col.AddChild(_email);
        col.AddChild(_password);
        _remember = new CheckBox { Text = "Keep me signed in on this PC", ButtonPressed = app.Settings.RememberMe, FocusMode = FocusModeEnum.None };
        // The choice is saved at once, and unticking also drops SavedToken before saving.
        _remember.Toggled += on =>
        {
            app.Settings.RememberMe = on;
            if (!on) app.Settings.SavedToken = null;
            app.SaveSettings();
        };
        var forgot = Ui.Button("Forgot password?", () => OS.ShellOpen(Endpoints.WebPage("account/forgotpassword")), fontSize: 14);
        forgot.Flat = true;
        forgot.AddThemeColorOverride("font_color", Ui.Gold);
        col.AddChild(Ui.Row(8, _remember, Ui.Spacer(), forgot));

        _signIn = Ui.Button("Sign in", SignIn, primary: true, fontSize: 19);
        col.AddChild(_signIn);
        _error = Ui.Text("", 15, Ui.Bad); _error.AutowrapMode = TextServer.AutowrapMode.WordSmart; _error.HorizontalAlignment = HorizontalAlignment.Center; col.AddChild(_error);
        var signup = Ui.Button("New here?  Create your free account on playhub.example", () => OS.ShellOpen(Endpoints.WebPage("account/signup")), fontSize: 15);
        signup.Flat = true;
        signup.AddThemeColorOverride("font_color", Ui.Gold);
        col.AddChild(signup);

        if (TestSignInAvailable)
        {
            col.AddChild(Ui.Divider());
            col.AddChild(Ui.Caps("Developer build — test sign-in", 12, Ui.Muted));
            var dev = new LineEdit { PlaceholderText = "Any player name", Text = app.Settings.DevUser ?? "", CustomMinimumSize = new Vector2(0, 42), SizeFlagsHorizontal = SizeFlags.ExpandFill };
            dev.TextSubmitted += DevSignIn;
            col.AddChild(Ui.Row(8, dev, Ui.Button("Enter", () => DevSignIn(dev.Text), fontSize: 15, width: 110)));
        }

        _status = Ui.Text("", 13, Ui.Muted); _status.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(Ui.Row(8, _status, Ui.Spacer(), Ui.Button("⚙ Settings", () => SettingsDialog.Show(this, true), fontSize: 14), Ui.Button("Quit", () => GetTree().Quit(), fontSize: 14, width: 90)));
        card.AddChild(col);
        AddChild(card);
        Ui.Reveal(card); // gentle rise-in

        // Calling OnStatus with the current status fills the label now instead of waiting for the
        // first change.
        app.Client.StatusChanged += OnStatus;
        OnStatus(app.Client.Status);
        app.Client.CheckServerAsync();
        // A repeating 15-second timer owned by this screen, so it stops when the screen is freed.
        var tick = new Timer { WaitTime = 15, Autostart = true };
        tick.Timeout += () => App.I.Client.CheckServerAsync();
        AddChild(tick);

        // Deferred so focus is taken once the current setup pass has finished.
        if (string.IsNullOrEmpty(_email.Text)) _email.CallDeferred(MethodName.GrabFocus);
        else _password.CallDeferred(MethodName.GrabFocus);
    }

    /// <summary>
    /// Detaches the handler so the client no longer calls into a screen that has left the tree.
    /// </summary>
    public override void _ExitTree() => App.I.Client.StatusChanged -= OnStatus;
    private void OnStatus(string s) => _status.Text = Lang.F("Server: {0}", Lang.T(s));

    // ---- actions ----

    private async void SignIn()
    {
        if (_signIn.Disabled) return;
        // Only the email is trimmed; the password is sent exactly as typed.
        string email = _email.Text.Trim();
        if (email.Length == 0 || _password.Text.Length == 0) { Error("Enter your email and password."); return; }
        Busy(true);
        try
        {
            var app = App.I;
            // Saved before the request, so a failed attempt still keeps the email for next time.
            app.Settings.LastEmail = email; app.SaveSettings();        // remembered either way
            await app.Client.SignInAsync(email, _password.Text);
            // Cleared only on success; after a failure the password stays for a retry, and finally
            // re-enables the button either way.
            _password.Text = "";
            Done();
        }
        catch (Exception e) { Error(Friendly(e)); }
        finally { Busy(false); }
    }

    private async void DevSignIn(string name)
    {
        if (_signIn.Disabled) return;
        // Whitespace-only names are rejected here, and the accepted name is trimmed before it is
        // sent.
        if (string.IsNullOrWhiteSpace(name)) { Error("Type a player name."); return; }
        Busy(true);
        try { await App.I.Client.DevSignInAsync(name.Trim()); Done(); }
        catch (Exception e) { Error(Friendly(e)); }
        finally { Busy(false); }
    }

    private void Done()
    {
        // A call that completes without the client marking itself signed in still counts as a
        // failure.
        if (!App.I.Client.SignedIn) { Error("Signed in, but the server didn't send your profile. Try again."); return; }
        App.I.Sound.Play(Sfx.Solved);
        SignedIn?.Invoke();
    }

    /// <summary>
    /// The error text is cleared only when going busy, so a message from a failed attempt stays
    /// visible afterwards.
    /// </summary>
    private void Busy(bool on) { _signIn.Disabled = on; _signIn.Text = on ? Lang.T("Signing in…") : Lang.T("Sign in"); if (on) _error.Text = ""; }

    private void Error(string text) { _error.Text = text; App.I.Sound.Play(Sfx.Wrong); }

    /// <summary>
    /// HTTP, cancellation and WebSocket errors show a connection message, which in debug builds
    /// names the server and the inner error. Any other exception's message goes through Lang.T.
    /// </summary>
    private static string Friendly(Exception e) => e is System.Net.Http.HttpRequestException || e is System.Threading.Tasks.TaskCanceledException || e is System.Net.WebSockets.WebSocketException
        ? (OS.IsDebugBuild()
            ? $"Can't reach {Endpoints.Server} ({(e.InnerException ?? e).Message})."
            : "Can't reach the BriviNo servers. Check your internet connection and try again — if it keeps happening, the servers may be under maintenance.")
        : Lang.T(e.Message);

    /// <summary>
    /// Stretches a control over its whole parent and returns it, so it can be created and added in
    /// one expression.
    /// </summary>
    private static T Full<T>(T c) where T : Control { c.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); return c; }
}
