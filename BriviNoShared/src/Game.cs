/*
 * Positional records that carry a found match, a submitted move and a game snapshot, linked by
 * their shared GameId; as records they compare by value and their properties are init-only.
 */
namespace BriviNo.Shared;

/// <summary>
/// The two avatar parameters default to null, so callers may leave them out.
/// </summary>
public sealed record MatchFoundDto(
    Guid GameId, string WhiteId, string WhiteName, int WhiteRating,
    string BlackId, string BlackName, int BlackRating,
    string TimeControl, bool Rated, string RealmId,
    double YourExpectedScore, double WinChange, double DrawChange, double LossChange,
    string? WhiteAvatar = null, string? BlackAvatar = null);

public sealed record MoveDto(Guid GameId, string Uci);

public sealed record GameStateDto(Guid GameId,
    string Fen,
    string? LastMoveUci,
    string? LastMoveSan,
    IReadOnlyList<string> SanHistory,
    long WhiteMs,
    long BlackMs,
    string SideToMove,
    string Status,
    int Spectators,
    string CapturedByWhite,
    string CapturedByBlack);
