/*
 * Immutable records carry lobby data: a room page lists room summaries, room details add tables
 * and recent chat, and each table holds optional white and black seats.
 */
using System;
using System.Collections.Generic;

namespace BriviNo.Shared;

public sealed record RoomPageDto(IReadOnlyList<RoomSummaryDto> Rooms, int Total, int PlayersSeated);
/// <summary>
/// White, Black and GameId are nullable, so either seat or the game may be absent.
/// </summary>
public sealed record TableDto(int TableNumber, PlayerSeatDto? White, PlayerSeatDto? Black, Guid? GameId, string Status, int Spectators);
public sealed record PlayerSeatDto(string PlayerId, string DisplayName, int Rating);
public sealed record RoomDetailDto(RoomSummaryDto Summary, IReadOnlyList<TableDto> Tables, IReadOnlyList<ChatMessageDto> RecentChat);
public sealed record CreateRoomDto(string Name, string RealmId, string TimeControl, int MinRating, int MaxRating, int Capacity, bool Rated, bool SubscribersOnly);
