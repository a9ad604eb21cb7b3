using System;
using System.Collections.Generic;

namespace BriviNo.Shared;

/// <summary>One row of a player's game history (<c>GET /api/games?player=…</c>). <see cref="RatingBefore"/> /
/// <see cref="RatingAfter"/> are the player's rating around this <b>rated</b> game; <see cref="RatingAfter"/>
/// <c>== null</c> while the game is still in progress (clients show "…").</summary>
public sealed record GameSummaryDto(
    Guid GameId,
    DateTimeOffset EndedAt,
    string WhiteName,
    string BlackName,
    string Result,                  // "1-0" | "0-1" | "1/2-1/2" | "*"
    string Termination,             // draw kind / mate / resign / timeout / abandonment, or "*" if ongoing
    string TimeControl,             // e.g. "5+0", or "" when unbounded
    RatingPool Pool,
    bool Rated,
    int? RatingBefore,
    int? RatingAfter,
    bool YouWereWhite,
    int MoveCount);

/// <summary>Full record of one game (<c>GET /api/games/{id}</c>): summary plus PGN and SAN move list.</summary>
public sealed record GameRecordDto(
    GameSummaryDto Summary,
    string Pgn,                                 // PGN text (tag pairs followed by movetext)
    IReadOnlyList<string> SanMoves);            // e.g. ["e4","e5","Nf3",...]; may be empty

/// <summary>One point of a rating trace (<c>GET /api/users/me/rating-history?pool=…</c>, oldest first).</summary>
public sealed record RatingPointDto(DateTimeOffset At, int Rating);
