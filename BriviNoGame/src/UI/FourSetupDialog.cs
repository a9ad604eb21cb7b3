/*
 * Builds a popup that gathers 4-player game options into local variables captured by closures,
 * then hands them to the caller's start callback as a FourSetup. Show builds three single-choice
 * chip rows through Choice, a flowing grid of collection tiles plus one Realm Clash tile, and
 * Cancel and Start buttons. Each chip's click handler writes its value back into the shared
 * locals, so Start reads whatever was picked last. Clicking a locked tile opens an upgrade prompt
 * and puts the highlight back, leaving the selection unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriviNo.Core.Four;
using BriviNo.Game.Core;
using BriviNo.Game.Gameplay;
using BriviNo.Game.World;
using BriviNo.Shared;
using Godot;

namespace BriviNo.Game.UI
{
    /// <summary>
    /// The 4-player setup dialog: mode, seats, computer level and the collection
    /// (or Realm Clash) the board is drawn in.
    /// </summary>
    public static class FourSetupDialog
    {
        public static void Show(Node parent, Action<FourSetup> start)
        {
            var popup = new PopupPanel();
            var v = Ui.Col(12);
            v.CustomMinimumSize = new Vector2(760, 0);

            v.AddChild(Ui.Caps("New game", 14, Ui.Gold));
            v.AddChild(Ui.Title("Four Realms — 4-player chess", 32));

            // Every chip handler captures these locals, and Start reads their values when it is
            // clicked, not when the dialog is built.
            FourMode mode = FourMode.FreeForAll;
            int seats = 1;       // 1 human at seat 0, the rest computers
            var level = FourBotLevel.Normal;
            string theme = App.I.Settings.ThemeId;
            bool clash = false;

            Choice(v, "Mode", [("Free-for-all", FourMode.FreeForAll), ("2 v 2 Teams", FourMode.Teams)],
                mode, m => mode = m);
            Choice(v, "Players", [("You vs 3 computers", 1), ("2 at this PC", 2), ("4 at this PC", 4)],
                seats, s => seats = s);
            Choice(v, "Computer", [("Easy", FourBotLevel.Easy), ("Normal", FourBotLevel.Normal), ("Hard", FourBotLevel.Hard)],
                level, l => level = l);

            v.AddChild(Ui.Caps("Collection", 13));
            var grid = new HFlowContainer();
            grid.AddThemeConstantOverride("h_separation", 8);
            grid.AddThemeConstantOverride("v_separation", 8);

            var tiles = new List<Button>();
            void Tile(string id, string label, bool isClash)
            {
                // Realm Clash is gated only by Paid, while each ordinary collection is checked
                // against the client's tier by its id.
                bool open = isClash ? App.I.Client.Paid
                                    : PlanRules.RealmUnlocked(App.I.Client.Tier, id);
                // b is declared before it is assigned so that the click lambda can refer to its
                // own button.
                Button b = null;
                // Only the ordinary tile matching the saved theme starts highlighted, and because
                // clash starts false, the Realm Clash tile never does.
                b = Ui.Chip(label + (open ? "" : "  ♛"),
                            !isClash && id == theme && !clash, () =>
                            {
                                if (!open)
                                {
                                    Ui.Upgrade(parent, isClash ? "Realm Clash" : Lang.F("The {0} collection", label));
                                    // Finds the tile for the current state through the "id" meta
                                    // set below and re-highlights it, so the locked tile's click
                                    // does not appear to stick.
                                    Ui.SelectOnly(tiles, tiles.First(t => (string)t.GetMeta("id") == (clash ? "clash" : theme)));
                                    return;
                                }
                                clash = isClash;
                                // Choosing Realm Clash leaves theme untouched, so switching back
                                // to an ordinary tile later works from that tile's own id.
                                if (!isClash)
                                {
                                    theme = id;
                                }

                                Ui.SelectOnly(tiles, b);
                            });
                // The Realm Clash tile is tagged "clash" rather than its "goldleaf" id, so the
                // lookup above can tell it apart from an ordinary tile with that id.
                b.SetMeta("id", isClash ? "clash" : id);
                b.CustomMinimumSize = new Vector2(178, 40);
                if (!open)
                {
                    // Locked tiles are dimmed to 65% opacity but stay clickable so that they can
                    // open the upgrade prompt.
                    b.Modulate = new Color(1, 1, 1, 0.65f);
                }

                tiles.Add(b);
                grid.AddChild(b);
            }

            foreach (var t in ThemeLibrary.All)
            {
                Tile(t.Id, t.Name, false);
            }

            Tile("goldleaf", "✦ Realm Clash", true);
            grid.CustomMinimumSize = new Vector2(760, 0);
            v.AddChild(grid);

            var note = Ui.Text("Realm Clash: each player's side of the board in their own collection — "
                               + "Molten Forge, Deep Ocean, Gold Leaf and Digital Rain.", 13, Ui.Muted, false);
            note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            v.AddChild(note);

            v.AddChild(Ui.Row(10, Ui.Spacer(), Ui.Button("Cancel", () => { popup.Hide(); popup.QueueFree(); }),
                              Ui.Button("Start the game", () =>
                              {
                                  // The popup is hidden and queued for freeing before start is
                                  // called.
                                  popup.Hide();
                                  popup.QueueFree();
                                  // Seat 0 is always human, seats 2 adds seat 2, and seats 4 makes
                                  // all four human. With seats 1, seats 1 to 3 stay computers.
                                  var human = new bool[4];
                                  human[0] = true;
                                  if (seats == 2)
                                  {
                                      human[2] = true;
                                  }

                                  if (seats == 4)
                                  {
                                      human[1] = human[2] = human[3] = true;
                                  }

                                  string me = App.I.Client.Profile?.DisplayName ?? Lang.T("You");
                                  // Only a lone human at seat 0 gets the profile name (or "You").
                                  // For example, with seats 2, seats 0 and 2 both take their
                                  // FourGame.Names entries, as every computer seat does.
                                  var names = Enumerable.Range(0, 4)
                                                        .Select(p => human[p]
                                                                         ? (p == 0 && seats == 1 ? me : Lang.T(FourGame.Names[p]))
                                                                         : Lang.T(FourGame.Names[p]))
                                                        .ToArray();
                                  // When clash is set, "goldleaf" is passed as the theme id
                                  // whatever ordinary collection was picked last.
                                  start(new FourSetup(mode, human, level, clash ? "goldleaf" : theme, clash, names));
                              })));
            Ui.ShowFitted(parent, popup, v);
        }

        /// <summary>A captioned row of mutually-exclusive chips.</summary>
        private static List<Button> Choice<T>(Godot.VBoxContainer v, string caption,
                                              (string, T)[] items, T current, Action<T> set)
        {
            v.AddChild(Ui.Caps(caption, 13));
            var btns = new List<Button>();
            foreach ((string label, T value) in items)
            {
                Button b = null;
                // The chip whose value equals current under the default comparer starts
                // highlighted, and if none matches, no chip is highlighted.
                b = Ui.Chip(label, EqualityComparer<T>.Default.Equals(value, current), () =>
                {
                    set(value);
                    Ui.SelectOnly(btns, b);
                });
                b.CustomMinimumSize = new Vector2(180, 44);
                btns.Add(b);
            }

            // All chips go into one row under the caption, and the list is returned so a caller
            // can reach the buttons.
            v.AddChild(Ui.Row(8, btns.ToArray()));
            return btns;
        }
    }
}
