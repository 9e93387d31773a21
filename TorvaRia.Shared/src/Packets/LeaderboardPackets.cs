/*
 * Defines byte leaderboard categories and scopes, both numbered from 1 with no zero member.
 */
namespace TorvaRia.Shared.Packets;

public enum LeaderboardCategory : byte
{
    HonorLifetime = 1,
    HonorWeekly = 2,
    Experience = 3,
    PvpKills = 4,
    NpcKills = 5,
}

public enum LeaderboardScope : byte
{
    Server = 1,
    Faction = 2,
}
