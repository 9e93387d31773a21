namespace TorvaRia.Shared.Packets;

/// <summary>
/// Client asks for a leaderboard snapshot.
/// </summary>
public readonly record struct LeaderboardRequestPacket(
    LeaderboardCategory Category,
    LeaderboardScope Scope)
{
    /// <summary>
    /// As an auto-property, this takes part in record equality and ToString.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.LeaderboardRequest);
}

/// <summary>
/// One row in a leaderboard snapshot.
/// </summary>
public readonly record struct LeaderboardEntry(
    int Position,
    FactionId Faction,
    long Value,
    byte RankId,
    string? Username);

/// <summary>Server response: leaderboard snapshot.</summary>
public readonly record struct LeaderboardPacket(
    LeaderboardCategory Category,
    LeaderboardScope Scope,
    LeaderboardEntry[] Entries,
    int OwnPosition,
    long OwnValue)
{
    /// <summary>
    /// Only the primary constructor sets this. A default LeaderboardPacket has a default header and
    /// null Entries.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.Leaderboard);
}
