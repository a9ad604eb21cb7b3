namespace BriviNo.Shared;

#region docs
// One row of the multiplayer leaderboard. Rank is the row's position; Title is the player's rank
// title; GamesPlayed lets the client mark players with few games.
#endregion
public sealed record LeaderboardEntryDto(int Rank, string PlayerId, string DisplayName, string Title, int Rating, int GamesPlayed);
