/*
 * Immutable positional records hold a finished game's full data, one player's win/draw/loss totals
 * and a login row; records compare by value, so two instances with equal members are equal.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BriviNo.Shared.Storage;

/// <summary>
/// RoomId is nullable, so a game may be stored without a room.
/// </summary>
public sealed record FinishedGame(
    Guid GameId, Guid? RoomId,
    string WhiteId, string BlackId,
    string RealmId, string TimeControl,
    RatingPool Pool,
    bool Rated, string Result, string Termination,
    string Pgn,
    IReadOnlyList<StoredMove> Moves,
    int PeakSpectators, DateTimeOffset StartedAt, DateTimeOffset EndedAt,
    StoredRatingChange White, StoredRatingChange Black,
    int RatingGap,
    int WaitMsWhite, int WaitMsBlack
);

public sealed record StoredStats(int Wins, int Draws, int Losses);

public sealed record StoredLogin(string PlayerId, string DisplayName,
    string PasswordHash, bool IsBanned);
