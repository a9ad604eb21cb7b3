/*
 * Immutable C# records carrying chat messages, match requests and queue status between parts of
 * the service, compared by value.
 */
using System;

namespace BriviNo.Shared
{
    /// <summary>
    /// RoomId and GameId are both nullable, so the type alone does not require a message to belong
    /// to any room or game.
    /// </summary>
    public sealed record ChatMessageDto(
        Guid Id,
        Guid? RoomId,
        Guid? GameId,
        string PlayerId,
        string DisplayName,
        int Rating,
        string Body,
        bool IsSystem,
        DateTimeOffset SentAt);

    public sealed record MatchRequestDto(
        string TimeControl,
        bool Rated,
        string? PreferredRealmId = null);

    public sealed record QueueStatusDto(
        bool Searching,
        int WindowPlusMinus,
        int SecondsWaiting,
        int PlayersInPool);
}
