namespace BriviNo.Shared;

using System;
using System.Collections.Generic;

// Realm Wars + Ladder Arena wire contracts.
// Leaf records (no tuples inside) so System.Text.Json can serialize them across
// the wire.

public sealed record ArenaRowDto(int Rank, string PlayerId, string Name,
    int Points, int Wins, int Streak);

/// <summary>The ongoing weekly realm war.</summary>
public sealed record RealmWarsDto(string Season, DateTimeOffset Ends,
    IReadOnlyList<RealmScoreDto> Realms, IReadOnlyList<string> PastChampions,
    string YourRealm, int YourContribution);

/// <summary>The weekly ladder arena. Top[] is the league leaderboard.</summary>
public sealed record ArenaDto(string Week, DateTimeOffset Ends,
    IReadOnlyList<ArenaRowDto> Top,
    ArenaRowDto You,
    IReadOnlyList<ArenaRowDto> LastPodium);
