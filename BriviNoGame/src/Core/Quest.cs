/*
 * Declares quest records holding an id, title, target, coin reward and weekly flag.
 */
namespace BriviNo.Game.Core;

public sealed record Quest(string Id, string Title, int Target, int Coins, bool Weekly = false);
