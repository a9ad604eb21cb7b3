namespace BriviNo.Shared;

/// <summary>One friend as rendered in the friends list (blitz rating shown; online + playing state from the server).</summary>
public sealed record FriendDto(string PlayerId, string DisplayName, int BlitzRating, bool Online, bool Playing);

/// <summary>Body for <c>POST /api/friends/challenge</c> — opens a 1:1 challenge to a friend by recipient
/// display name (no skill/game gate — friends only). <see cref="Color"/> is the challenger's side pick:
/// <c>"white"</c> / <c>"black"</c> / <c>"random"</c>. <see cref="RealmId"/> selects the theme.</summary>
public sealed record ChallengeRequestDto(
    string ToDisplayName,
    string TimeControl,
    bool Rated,
    string RealmId,
    string Color = "random");
