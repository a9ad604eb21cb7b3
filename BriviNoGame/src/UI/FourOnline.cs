/*
 * Shows the four-player online matchmaking dialog and ties it to the network client's queue
 * events. ShowQueue stops with a notice when the client is not connected. Otherwise it builds the
 * dialog and keeps the chosen mode and a searching flag in locals captured by the button and event
 * lambdas. It subscribes to queue-status and match-found events before showing the dialog. Joining
 * sends the mode and shows the first status reply, later status events update the text, and a
 * found match or Cancel runs Finish, which unsubscribes both handlers and frees the dialog.
 */
using System;
using Godot;

namespace BriviNo.Game.UI;

/// <summary>
/// Quick match for Four Realms — join the matchmaking queue and wait for the server to
/// stand a full four-player game up. This class only drives the queue dialog.
/// </summary>
public static class FourOnline
{

    /// <summary>A small dialog for quick online matchmaking: four players, free-for-all or 2 v 2 teams.</summary>
    public static void ShowQueue(Node parent, Core.Main main)
    {
        if (!Core.App.I.Client.Connected)
        {
            Ui.Notice(parent, "Four Realms online", Core.Lang.T("Sign in and connect to play online."));
            return;
        }
        var popup = new PopupPanel();
        var col = Ui.Col(12);
        col.CustomMinimumSize = new Vector2(560, 0);
        col.AddChild(Ui.Caps("Online", 14, Ui.Gold));
        col.AddChild(Ui.Title("Four Realms online", 32, wrap: true));
        // The mode strings are sent unchanged to FourQueueAsync; the first chip is created
        // selected, so this default has to match it.
        string mode = "FreeForAll";
        var chips = new System.Collections.Generic.List<Button>();
        Button? a = null, b = null;
        // a and b are declared before assignment so each lambda can refer to its own chip;
        // SelectOnly gets the whole list so only the clicked chip stays highlighted.
        a = Ui.Chip("Free-for-all", true, () => { mode = "FreeForAll"; Ui.SelectOnly(chips, a!); });
        b = Ui.Chip("2 v 2 Teams", false, () => { mode = "Teams"; Ui.SelectOnly(chips, b!); });
        chips.Add(a); chips.Add(b);
        foreach (var c in chips) c.CustomMinimumSize = new Vector2(200, 44);
        col.AddChild(Ui.Row(8, a, b));
        var status = Ui.Text(Core.Lang.T("Players are matched from around the world. If not enough people are waiting, computer players fill the empty seats after 25 seconds."), 14, Ui.Muted);
        status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(status);
        bool searching = false;

        void UpdateStatus(Shared.FourQueueDto q)
        {
            // Status events can arrive after the dialog is freed, so the label is checked before
            // it is written.
            if (GodotObject.IsInstanceValid(status))
                status.Text = Core.Lang.F("Searching… {0} waiting · computers join in {1} s",
                    q.Waiting, q.SecondsUntilBots);
        }

        void OnStatus(Shared.FourQueueDto q) => UpdateStatus(q);
        void OnFound(Shared.FourMatchDto m) => Finish();
        // The validity check lets this run more than once, for example after a match is found and
        // the popup is already gone.
        void Finish()
        {
            searching = false;
            Core.App.I.Client.FourQueueStatus -= OnStatus;
            Core.App.I.Client.FourMatchFound -= OnFound;
            if (GodotObject.IsInstanceValid(popup)) { popup.Hide(); popup.QueueFree(); }
        }

        Core.App.I.Client.FourQueueStatus += OnStatus;
        Core.App.I.Client.FourMatchFound += OnFound;

        Button? go = null;
        go = Ui.Button("Find a game", async () =>
        {
            // The flag and the disabled button stop a second click from queueing again while the
            // first request is pending.
            if (searching) return;
            searching = true;
            go!.Disabled = true;
            try { UpdateStatus(await Core.App.I.Client.FourQueueAsync(mode)); }
            catch (Exception e) { status.Text = e.Message; searching = false; go!.Disabled = false; }
        }, warm: true, minWidth: 200);

        col.AddChild(Ui.Row(10, Ui.Spacer(), Ui.Button("Cancel", () => { Core.App.I.Client.FourLeaveQueueAsync(); Finish(); }, false, 17, 120), go));

        popup.PopupHide += () =>
        {
            // Closing the dialog by any route while a search is running leaves the queue, so the
            // player is not left waiting in it.
            if (searching) Core.App.I.Client.FourLeaveQueueAsync();
            Finish();
        };
        Ui.ShowFitted(parent, popup, col);
    }

}
