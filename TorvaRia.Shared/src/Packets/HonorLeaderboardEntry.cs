namespace TorvaRia.Shared.Packets;

/// <summary>
/// One row of the weekly honor leaderboard.
/// </summary>
public readonly record struct HonorLeaderboardEntry(
    int Rank,
    FactionId Faction,
    int Honor,
    int Kills,
    string Username);
