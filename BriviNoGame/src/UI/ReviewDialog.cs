/*
 * Shows a post-game review popup after three checks: paid status, at least two moves, and the
 * engine binary on disk. It then builds the layout and runs the analysis on a background task.
 * Progress and the finished result return to the main thread through App.Post, and each posted
 * callback checks IsInstanceValid because the popup may already be freed. One
 * CancellationTokenSource is shared by the Close button, the hide handler and the analysis call,
 * so closing the popup in any way stops the work. Cancellation ends silently, and any other
 * failure is written into the status line.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using BriviNo.Core.Rules;
using BriviNo.Game.Core;
using BriviNo.Game.Gameplay;

namespace BriviNo.Game.UI;

/// <summary>
/// Post-game review, powered by Stockfish. Every move is classified by the engine and the
/// player is shown a rating per move, per-colour accuracy, and the better move on every mistake.
///
/// Paid feature. The review runs on the player's machine.
/// </summary>
public static class ReviewDialog
{
    public static void Show(Node parent, string startFen, IReadOnlyList<string> uciMoves,
        string whiteName, string blackName, PieceColor? you)
    {
        // Unpaid players get the upgrade prompt and nothing else is built.
        if (!App.I.Client.Paid)
        {
            Ui.Upgrade(parent, "Post-game review");
            return;
        }
        // A game with fewer than two moves, such as one that ended after White's first move, is
        // turned away before any engine work starts.
        if (uciMoves.Count < 2)
        {
            Ui.Notice(parent, "Post-game review", "There aren't enough moves in this game to review.");
            return;
        }

        string path = LocalGameSession.EnginePath();
        // The engine file is checked before any controls are created, so a missing binary costs
        // only a notice.
        if (!System.IO.File.Exists(path))
        {
            Ui.Notice(parent, "Post-game review",
                "The review needs Stockfish, which isn't installed with this copy of the "
                + "game. Reinstall BriviNo from downloads.example.");
            return;
        }

        var popup = new PopupPanel();
        var v = Ui.Col(12);
        v.CustomMinimumSize = new Vector2(760, 640);

        v.AddChild(Ui.Title("Game review", 34));
        v.AddChild(Ui.Text($"♔ {whiteName}   vs   ♚ {blackName}", 17, Ui.Muted));
        var status = Ui.Text(Lang.T("Stockfish is checking every move…"), 16, Ui.Ink);
        // The bar shows progress as a fraction from 0 to 1, and the fine Step keeps small
        // fractions from being rounded to the nearest whole step.
        var bar = new ProgressBar { MinValue = 0, MaxValue = 1, Step = 0.001, ShowPercentage = false };
        bar.CustomMinimumSize = new Vector2(0, 10);
        bar.AddThemeStyleboxOverride("fill", Ui.Box(Ui.Gold, new Color(0, 0, 0, 0)));
        v.AddChild(status);
        v.AddChild(bar);

        var summary = Ui.Col(4);
        v.AddChild(summary);

        var list = new RichTextLabel { BbcodeEnabled = true, SizeFlagsVertical = Control.SizeFlags.ExpandFill, ScrollActive = true };
        list.AddThemeFontSizeOverride("normal_font_size", 16);
        v.AddChild(list);

        var cts = new CancellationTokenSource();
        // Cancelling before freeing means the analysis stops, and any result still in flight finds
        // its controls invalid and does nothing.
        v.AddChild(Ui.Row(10, Ui.Spacer(), Ui.Button("Close", () =>
        {
            cts.Cancel();
            popup.Hide();
            popup.QueueFree();
        }, false, 17, 120)));

        // Every hide, not only the Close button, cancels the analysis and stops any coach speech.
        popup.PopupHide += () => { cts.Cancel(); Coach.Stop(); };
        Ui.ShowFitted(parent, popup, v);

        // The returned task is discarded, so every outcome has to be handled inside this try
        // block.
        _ = Task.Run(async () =>
        {
            try
            {
                // The progress callback touches the bar only through App.Post, and only while the
                // bar still exists.
                var result = await GameReview.AnalyzeAsync(path, startFen, uciMoves, p =>
                    App.Post(() => { if (GodotObject.IsInstanceValid(bar)) bar.Value = p; }),
                    ct: cts.Token);

                App.Post(() =>
                {
                    // The status line, bar and summary live in the same popup as the list, so
                    // checking the list alone covers them all.
                    if (!GodotObject.IsInstanceValid(list)) return;
                    status.Text = Lang.T("Review complete.");
                    bar.Visible = false;

                    // ---- accuracy per player ---------------------------------------
                    foreach (var (color, name, accuracy) in new[]
                    {
                        (PieceColor.White, whiteName, result.WhiteAccuracy),
                        (PieceColor.Black, blackName, result.BlackAccuracy),
                    })
                    {
                        string tag = color == PieceColor.White ? "♔" : "♚";
                        // When you is null, neither row matches, so no name is tagged, drawn in
                        // gold or given emphasis.
                        string who = color == you ? $"{name} ({Lang.T("you")})" : name;
                        summary.AddChild(Ui.Text(
                            $"{tag} {who}:  {Lang.T("accuracy")} {accuracy:0}%   ·   "
                              + $"{result.Count(color, MoveClass.Inaccuracy)} {Lang.T("inaccuracies")}  ·  "
                              + $"{result.Count(color, MoveClass.Mistake)} {Lang.T("mistakes")}  ·  "
                              + $"{result.Count(color, MoveClass.Blunder)} {Lang.T("blunders")}",
                            16, color == you ? Ui.Gold : Ui.Ink, color == you));
                    }

                    // ---- the move-by-move verdict ---------------------------------
                    var sb = new System.Text.StringBuilder();
                    foreach (var m in result.Moves)
                    {
                        // The move number comes from Ply, counted from 1. For example, ply 3
                        // (White) gives (3+1)/2 = 2 and shows "2.", while ply 4 (Black) gives 5/2
                        // = 2 and shows "2…".
                        string num = m.Side == PieceColor.White
                            ? $"{(m.Ply + 1) / 2}."
                            : $"{(m.Ply + 1) / 2}…";
                        // Only four classes get their own colour, and every other class falls back
                        // to the pale default.
                        string colour = m.Class switch
                        {
                            MoveClass.Blunder => "#ff6b6b",
                            MoveClass.Mistake => "#ff9f5a",
                            MoveClass.Inaccuracy => "#f1d36b",
                            MoveClass.Best => "#6fd6a0",
                            _ => "#f4ead2",
                        };
                        sb.Append($"[color=#8a8170]{num}[/color] [b]{m.San}[/b]  [color={colour}]{Lang.T(m.Verdict)}[/color]");

                        // A better move is offered only for the three error classes, and only when
                        // the engine supplied one.
                        if (m.Class is MoveClass.Inaccuracy or MoveClass.Mistake or MoveClass.Blunder
                            && m.BestSan is not null)
                        {
                            sb.Append($"  [color=#b9ad93]— {Lang.T("better was")} [b]{m.BestSan}[/b][/color]");
                        }

                        // Every line ends with the evaluation after the move, formatted by Eval.
                        sb.Append($"   [color=#8a8170]{Eval(m.EvalAfter)}[/color]\n");
                    }
                    list.Text = sb.ToString();
                    App.I.Sound.Play(Sfx.Solved);

                    // ---- the coach reads the game back -----------------------------
                    string said = Coach.Summary(result, you, whiteName, blackName);

                    var coachLabel = Ui.Text("🎙 " + said, 15, Ui.Gold);
                    coachLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                    coachLabel.CustomMinimumSize = new Vector2(640, 0);
                    summary.AddChild(coachLabel);

                    // The written summary is always shown, but the replay button and automatic
                    // speech appear only when speech is available.
                    if (Coach.CanSpeak)
                    {
                        summary.AddChild(Ui.Button("🔊 Hear the coach again", () => Coach.Say(said),
                            false, 14));
                        Coach.Say(said);
                    }
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // The error reaches the status line only if the popup has not been freed
                // meanwhile.
                App.Post(() =>
                {
                    if (GodotObject.IsInstanceValid(status))
                    {
                        status.Text = Lang.T("The review stopped:") + " " + e.Message;
                    }
                });
            }
        });
    }

    /// <summary>An evaluation in pawns, as text.</summary>
    private static string Eval(double pawns)
    {
        // Values of 90 pawns or more count as mate, so 95 shows "+M" and −120 shows "−M". Other
        // values get one decimal and an explicit plus, so 1.26 shows "+1.3" and 0 shows "+0.0".
        if (Math.Abs(pawns) >= 90) return pawns > 0 ? "+M" : "−M";
        return $"{(pawns >= 0 ? "+" : "")}{pawns:0.0}";
    }
}
