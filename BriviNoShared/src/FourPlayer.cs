namespace BriviNo.Shared;

using System;

// Four-Player contracts.

public sealed record FourQueueDto(string Mode, int Waiting, int SecondsUntilBots);

/// <summary>Sent to the 4 matched players when quorum (or the bot fallback)
/// fires.</summary>
public sealed record FourMatchDto(System.Guid GameId,
    string Mode, int YourSeat,
    string[] Names, bool[] Bots,
    string RealmId, int BaseSeconds, int IncrementSeconds);
