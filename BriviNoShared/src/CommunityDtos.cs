namespace BriviNo.Shared;

/// <summary>An opponent's public card — what you see on their name / hover.</summary>
public sealed record PlayerProfileDto(
    string PlayerId,
    string DisplayName,
    string? Title,
    bool IsSubscriber,
    string SubscriptionTier,
    string Gender,
    IReadOnlyList<RatingDto> Ratings,
    int Wins,
    int Draws,
    int Losses,
    double AverageAccuracy,
    string? AvatarUrl = null);

/// <summary>One row of the room browser.</summary>
public sealed record RoomSummaryDto(
    Guid RoomId,
    string Name,
    string RealmId,
    string? TimeControl,
    RatingPool Pool,
    int MinRating,
    int MaxRating,
    int Seated,
    int Capacity,
    int Spectators,
    bool Rated,
    bool SubscribersOnly,
    DateTimeOffset CreatedAt);

/// <summary>
/// Filters + sort for the room browser.
/// </summary>
public sealed record RoomQuery(
    RatingPool? Pool = null,
    int? NearRating = null,
    string? Search = null,
    string Sort = "busy",
    int Skip = 0,
    int Take = 60);
