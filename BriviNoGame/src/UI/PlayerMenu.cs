/*
 * Builds a pop-up for another player's name with friend, challenge and block buttons and a
 * moderator report form, all sharing one status label. The actions run through a local helper that
 * shows either the success text or the error message on that label.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BriviNo.Game.Core;
using BriviNo.Shared;
using Godot;

namespace BriviNo.Game.UI;

/// <summary>
/// The single place a player's name is a command: profile actions plus reporting to moderators.
/// </summary>
public static class PlayerMenu
{
	public static void Show(Node parent, string playerName, Guid? gameId = null)
	{
		var client = App.I.Client;
		// A missing profile compares against null, so the menu still opens in that case.
		if (string.IsNullOrWhiteSpace(playerName) || playerName == client.Profile?.DisplayName)
		{
			return; // no menu for an empty name or for yourself
		}

		var popup = new PopupPanel();
		var column = Ui.Col(10);
		column.CustomMinimumSize = new Vector2(480, 0);
		column.AddChild(Ui.Title(playerName, 30, true));
		var status = Ui.Text("", 15, Ui.Muted);
		status.AutowrapMode = TextServer.AutowrapMode.WordSmart;

		// One failure path for every action: surface it on the popup, never crash the client.
		async void Run(Func<Task> work, string done)
		{
			try { await work(); status.Text = Lang.T(done); status.AddThemeColorOverride("font_color", Ui.Good); }
			catch (Exception e) { status.Text = Lang.T(e.Message); status.AddThemeColorOverride("font_color", Ui.Bad); }
		}

		column.AddChild(Ui.Row(8,
			Ui.Button("+ Add friend", () => Run(() => client.AddFriendAsync(playerName), "Added to your friends.")),
			Ui.Button("Challenge", () => ChallengeDialog.Show(parent, playerName,
				_ => status.Text = Lang.F("Challenge sent to {0}…", playerName))),
			Ui.Button("Block", () => Run(() => client.BlockAsync(playerName), "Blocked: you won't see their messages or challenges."))));

		// --- Report ---
		column.AddChild(Ui.Divider());
		column.AddChild(Ui.Caps("Report to the moderators"));
		// Starts as abuse, matching the first chip, which is created selected.
		string reason = "abuse";
		var chips = new List<Button>();
		foreach (var (label, key) in new[]
		{
			("Rude or abusive chat", "abuse"), ("Cheating", "cheating"),
			("Inappropriate name", "inappropriate-name"), ("Something else", "other"),
		})
		{
			var k = key;
			// Declared before assignment so the click handler can capture its own chip; the
			// variable is read only when the chip is clicked.
			Button b = null!;
			b = Ui.Chip(label, k == reason, () => { reason = k; Ui.SelectOnly(chips, b); });
			chips.Add(b);
		}
		column.AddChild(Ui.Row(6, chips[0], chips[1]));
		column.AddChild(Ui.Row(6, chips[2], chips[3]));
		var details = new TextEdit
		{
			PlaceholderText = Lang.T("What happened? (optional)"),
			CustomMinimumSize = new Vector2(0, 80),
			WrapMode = TextEdit.LineWrappingMode.Boundary,
		};
		column.AddChild(details);
		column.AddChild(Ui.Row(8,
			Ui.Button("Send report", () => Run(() => client.ReportAsync(new ReportDto(
				playerName, reason, details.Text.Trim().Length == 0 ? null : details.Text.Trim(), gameId)),
				"Thank you. A moderator will look at it."), true),
			Ui.Spacer(),
			Ui.Button("Close", () => { popup.Hide(); popup.QueueFree(); })));
		column.AddChild(status);
		Ui.ShowFitted(parent, popup, column);
	}
}
