/*
 * Keeps the player's coin and cosmetics economy. It picks the day's and week's quests from fixed
 * pools, using seeds taken from the local calendar, and counts game events toward them. It pays
 * coins for finished games and claimed quests, and sells and equips boutique items. All state
 * lives in the account extras reached through X. Every change goes through Save, which stores the
 * settings, pushes progress to the account and raises Changed. Completed quests and notable win
 * streaks are announced through Toast.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BriviNo.Shared;

namespace BriviNo.Game.Core;

/// <summary>A boutique item for sale with coins.</summary>
public sealed record ShopItem(string Id, string Slot, string Name, int Price, string Color, string Description);

/// <summary>
/// Coins, quests and the boutique: winning (and other things) earns coins, which buy cosmetics
/// (gloves, trails and victory dances). Quests refresh daily and weekly. Everything is stored
/// in the account (synced like the rest of your settings) so it follows you between devices.
/// </summary>
public static class Rewards
{
    /// <summary>Fires when coins / quests / the boutique change, so the menu can refresh.</summary>
    public static event System.Action? Changed;

    /// <summary>A message for the app to show as a *toast* (quest complete, win streak, coins earned).</summary>
    public static event System.Action<string>? Toast;

    /// <summary>
    /// Every member reads and writes this shared account object, so App.I and its settings must
    /// exist before any call.
    /// </summary>
    static PlayerExtras X => App.I.Settings.Extras;

    // ---- coins & owned items -------------------------------------------

    public static int Coins => X.Coins;

    // ---- quests ----------------------------------------------------------

    /// <summary>The pool daily quests are drawn from.</summary>
    public static readonly Quest[] DailyPool =
    {
        // id           title                                    target coins
        new("play3",    "Play 3 games",                               3, 40),
        new("win1",     "Win a game",                                 1, 40),
        new("winonline","Win a rated game online",                    1, 60),
        new("fork",     "Win material with a knight fork",           1, 50),
        new("puzzle",   "Solve the daily puzzle",                     1, 30),
        new("rush10",   "Score 10 in Puzzle Rush",                   10, 50),
        new("castle2",  "Castle in 2 games",                         2, 30),
        new("four",     "Play a Four Realms game",                    1, 40),
        new("variant",  "Play Chess960, King of the Hill or Three-check", 1, 40),
        new("blitz3",   "Play 3 Blitz games",                         3, 50),
        new("checks5",  "Give 5 checks",                              5, 30),
        new("promote",  "Promote a pawn",                             1, 40)
    };

    /// <summary>The pool weekly quests are drawn from.</summary>
    public static readonly Quest[] WeeklyPool =
    {
        new("w-win10",   "Win 10 games",                       10, 250, true),
        new("w-four3",   "Finish 3 Four Realms games",          3, 200, true),
        new("w-campaign","Beat a Story campaign boss",          1, 200, true),
        new("w-duel",    "Win a Legends Duel",                  1, 250, true),
        new("w-streak5", "Reach a 5-win streak",                5, 300, true),
        new("w-online5", "Play 5 rated games online",           5, 200, true),
        new("w-rush25",  "Score 25 in Puzzle Rush",            25, 250, true)
    };

    /// <summary>
    /// Uses the local clock, so daily quest progress rolls over at local midnight.
    /// </summary>
    public static string DayKey => DateTime.Now.ToString("yyyy-MM-dd");
    /// <summary>
    /// ISO week-year and two-digit week number; both are taken from the local clock, so weekly
    /// progress resets on the ISO week boundary.
    /// </summary>
    public static string WeekKey => $"{ISOWeek.GetYear(DateTime.Now)}-W{ISOWeek.GetWeekOfYear(DateTime.Now):00}";

    /// <summary>Three daily quests — same for everyone that day.</summary>
    public static IReadOnlyList<Quest> Today()
    {
        // DayNumber counts days since 1 January of year 1, so it is the same for every device
        // whose local date is the same.
        int day = DateOnly.FromDateTime(DateTime.Now).DayNumber;
        // The product is larger than int.MaxValue and wraps in unchecked arithmetic. It is still
        // deterministic, so every caller on the same day seeds the same sequence.
        Random r = new(day * 7919);
        // OrderBy calls the key selector once per element, so random keys shuffle the pool and
        // Take keeps the first three.
        return DailyPool.OrderBy(_ => r.Next()).Take(3).ToList();
    }

    /// <summary>Two weekly quests — same for everyone that week.</summary>
    public static IReadOnlyList<Quest> ThisWeek()
    {
        // A string hash (h * 31 + c, starting at 17) of WeekKey, wrapping on overflow. The same
        // week gives the same seed everywhere.
        Random r = new(WeekKey.Aggregate(17, (h, c) => h * 31 + c));
        return WeeklyPool.OrderBy(_ => r.Next()).Take(2).ToList();
    }

    /// <summary>
    /// Prefixing the day or week scopes progress. For example, play3 gets the key "d:" + DayKey +
    /// ":play3", so a new day starts that quest from zero.
    /// </summary>
    public static string Key(Quest q) => (q.Weekly ? "w:" + WeekKey : "d:" + DayKey) + ":" + q.Id;
    public static int Progress(Quest q) => X.Quests.GetValueOrDefault(Key(q));
    public static bool Claimed(Quest q) => X.QuestsClaimed.Contains(Key(q));
    /// <summary>
    /// A quest can be claimed once its progress reaches the target and it has not already been
    /// claimed for the current key.
    /// </summary>
    public static bool Ready(Quest q) => !Claimed(q) && Progress(q) >= q.Target;

    /// <summary>Count an event toward today's/this week's quests.</summary>
    public static void Count(string what, int amount = 1, bool setMax = false)
    {
        bool changed = false;
        // Only the currently drawn quests advance; an event for a quest not drawn today or this
        // week is dropped.
        foreach (var q in Today().Concat(ThisWeek()))
        {
            if (!Matches(q, what)) continue;
            string k = Key(q);
            int cur = X.Quests.GetValueOrDefault(k);
            // In setMax mode the progress keeps the highest value seen. With cur 3, amount 4 gives
            // 4, but amount 2 leaves 3 and nothing is saved.
            int next = setMax ? Math.Max(cur, amount) : cur + amount;
            if (next != cur)
            {
                X.Quests[k] = next;
                changed = true;
                // The toast fires only when progress crosses the target, so further counts past
                // the target stay silent.
                if (cur < q.Target && next >= q.Target)
                    Toast?.Invoke(Lang.F("Quest complete: {0} — claim {1} coins", Lang.T(q.Title), q.Coins));
            }
        }
        // One save covers all the quests changed by this event.
        if (changed) Save();
    }

    /// <summary>
    /// Maps event names to the quest ids they advance. One event can feed a daily and a weekly
    /// quest, as "win" does for win1 and w-win10.
    /// </summary>
    static bool Matches(Quest q, string what) => (q.Id, what) switch
    {
        ("play3", "play") or   ("winonline", "winonline") or ("fork", "fork") or ("puzzle", "puzzle") or
        ("castle2", "castle") or ("variant", "variant") or   ("blitz3", "blitz") or ("checks5", "check") or
        ("promote", "promote") or ("win1" or "w-win10", "win") or ("four" or "w-four3", "four") or
        ("w-campaign", "campaign") or ("w-duel", "duel") or ("w-streak5", "streak") or ("w-online5", "online") or
        ("rush10" or "w-rush25", "rush") => true, _ => false
    };

    /// <summary>Collect a finished quest's coins.</summary>
    public static bool Claim(Quest q)
    {
        if (!Ready(q)) return false;
        // The claim is recorded before paying, and Earn saves both together. Ready then blocks a
        // second claim under the same key.
        X.QuestsClaimed.Add(Key(q));
        Earn(q.Coins, null);
        App.I.Sound.Play(Sfx.Star);
        return true;
    }

    /// <summary>A game just finished — progress the quests, grow the streak, and pay out.</summary>
    public static void GameFinished(bool? won, bool online, bool rated, bool variant, int baseSeconds,
                                    int myChecks, bool castled, bool promoted, string? tag)
    {
        Count("play");
        if (online) Count("online");
        if (variant) Count("variant");
        // Blitz here means a base time from 180 up to 599 seconds.
        if (baseSeconds is >= 180 and < 600) Count("blitz");
        // Adds every check given in the game, not just one.
        if (myChecks > 0) Count("check", myChecks);
        if (castled) Count("castle");
        if (promoted) Count("promote");
        // A rated online win pays 25 and any other win 15. A loss (false) pays 2, and a null
        // result pays 5.
        int coins = won is true ? (online && rated ? 25 : 15) : won is false ? 2 : 5;

        if (won is true)
        {
            Count("win");
            if (online && rated) Count("winonline");
            X.WinStreak++;
            X.BestStreak = Math.Max(X.BestStreak, X.WinStreak);
            // Sets the streak quest to the longest streak reached this week rather than adding, so
            // a 4-win streak counts as 4 once.
            Count("streak", X.WinStreak, setMax: true);
            switch (X.WinStreak)
            {
                // Only exact counts of 3, 5 and 10 are announced. Streaks of 5 and 10 get the
                // lightning text.
                case 3: case 5: case 10:
                    Toast?.Invoke(Lang.F("{0} wins in a row!", X.WinStreak) + " " +
                        (X.WinStreak >= 5 ? Lang.T("Your pieces crackle with lightning.") : Lang.T("Your pieces are on fire.")));
                    break;
            }
            // Campaign and duel progress come from the tag prefix and count only on a win.
            if (tag?.StartsWith("campaign:") == true) Count("campaign");
            if (tag?.StartsWith("duel:") == true) Count("duel");
        }
        else if (won is false) X.WinStreak = 0;

        // Set before Earn so the save and push that Earn triggers include the timestamp.
        X.Updated = DateTime.UtcNow.Ticks;
        // Only wins show a coins toast.
        Earn(coins, won is true ? Lang.F("+{0} coins", coins) : null);
    }

    /// <summary>A Four Realms match finished.</summary>
    public static void FourFinished(bool won)
    {
        // Four Realms matches also count as a played game and, when won, as a win. They do not
        // touch the win streak.
        Count("four");
        Count("play");
        if (won) Count("win");
        Earn(won ? 25 : 5, won ? Lang.F("+{0} coins", 25) : null);
    }

    /// <summary>Add coins (and optionally show a toast).</summary>
    public static void Earn(int coins, string? toast = null)
    {
        // Adds to the running total earned; this method never changes the spent total.
        X.CoinsEarned += coins;
        Save();
        if (toast != null) Toast?.Invoke(toast);
    }

    public static bool Owns(string id) => X.Owned.Contains(id);

    /// <summary>Buy an item — *false* if you can't afford it (or already own it).</summary>
    public static bool Buy(ShopItem item)
    {
        // Refuses an owned item or a price above the current balance, leaving everything
        // unchanged.
        if (Owns(item.Id) || X.Coins < item.Price) return false;
        // The purchase is recorded by adding the price to the spent total, and the balance is not
        // written here.
        X.CoinsSpent += item.Price;
        X.Owned.Add(item.Id);
        // A new purchase is put on at once, replacing whatever its slot held. The item is already
        // in Owned, so Equip's ownership check passes.
        Equip(item);
        App.I.Sound.Play(Sfx.Promote);
        return true;
    }

    /// <summary>Put an item on. <paramref name="slot"/> defaults to the item's own slot.
    /// Pass *null* as the item to take an equipped thing off.</summary>
    public static void Equip(ShopItem? item, string? slot = null)
    {
        slot ??= item?.Slot;
        // With a null item and no slot there is nothing to change, so the method returns without
        // saving.
        if (slot == null) return;
        if (item == null) X.Equipped.Remove(slot);
        else if (Owns(item.Id)) X.Equipped[slot] = item.Id;
        X.Updated = DateTime.UtcNow.Ticks;
        Save();
    }

    /// <summary>What you have on right now, by slot (*null* when you've none).</summary>
    public static string? Equipped(string slot) => X.Equipped.GetValueOrDefault(slot);

    /// <summary>The cosmetic you're wearing in a slot — or *null*.</summary>
    public static ShopItem? EquippedItem(string slot)
    {
        // The stored id is looked up in Shop; an id not found there gives null.
        var id = Equipped(slot); return id == null ? null : Shop.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>
    /// Stores the settings, then pushes progress to the account, then lets listeners refresh. Every
    /// change in this class ends here.
    /// </summary>
    static void Save()
    {
        App.I.SaveSettings();
        App.I.Client.PushProgress();
        Changed?.Invoke();
    }

    /// <summary>Consecutive wins right now.</summary>
    public static int Streak => X.WinStreak;

    // ---- the boutique ------------------------------------------------------

    public static readonly ShopItem[] Shop =
    {
        // Gloves — 1 slot, 5 colours
        new("glove-gold",    "gloves", "Gold gloves",     300, "#e8b84a", "Gilded gloves for a champion's hand."),
        new("glove-obsidian","gloves", "Obsidian gloves", 300, "#1d1d24", "Black velvet with a silver sheen."),
        new("glove-ruby",    "gloves", "Ruby gloves",     400, "#c2203a", "Deep red, slightly glowing."),
        new("glove-emerald", "gloves", "Emerald gloves",  400, "#1f9d5c", "The colour of the Emerald Garden."),
        new("glove-neon",    "gloves", "Neon gloves",     450, "#36e3ff", "They glow in the dark."),
        // Trails
        new("trail-sparks",  "trail",  "Spark trail",     250, "#ffd27a", "Golden sparks follow every move you make."),
        new("trail-embers",  "trail",  "Ember trail",     350, "#ff6a1a", "Glowing embers from the Molten Forge."),
        new("trail-frost",   "trail",  "Frost trail",     400, "#9fe8ff", "Ice crystals from Aurora Tundra."),
        new("trail-stardust","trail",  "Stardust trail",  500, "#c77dff", "A ribbon of stars from Nebula Drift."),
        // Victory dances
        new("dance-fireworks","dance",  "Fireworks",      400, "#ff5a5f", "Your victory screen bursts with fireworks."),
        new("dance-goldrain", "dance",  "Golden rain",    500, "#ffd34d", "A shower of gold coins and crowns."),
        new("dance-lightning","dance",  "Thunder",        600, "#7ab8ff", "Lightning strikes when you win."),
    };
}
