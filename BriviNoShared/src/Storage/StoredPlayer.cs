/*
 * Stores a player account as an immutable record: profile, tier and per-pool ratings come from the
 * constructor, while chat, ban and avatar settings are set through init.
 */
namespace BriviNo.Shared.Storage;

/// <summary>
/// A stored player account, with a rating per pool.
/// </summary>
public sealed record StoredPlayer(
    string PlayerId,
    string DisplayName,
    string Title,
    string Gender,
    int? BirthYear,
    string SubscriptionTier,
    IReadOnlyDictionary<RatingPool, StoredRating> Ratings)
{
    /// <summary>On by default.</summary>
    public bool ChatEnabled { get; init; } = true;
    /// <summary>
    /// Until when the player's chat is muted; null when not muted.
    /// </summary>
    public DateTimeOffset? ChatMutedUntil { get; init; }
    public bool IsBanned { get; init; }
    /// <summary>
    /// No default is given, so this is null unless an initializer sets it.
    /// </summary>
    public string AvatarUrl { get; init; }
}
