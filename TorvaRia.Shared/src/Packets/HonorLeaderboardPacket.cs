namespace TorvaRia.Shared.Packets;

/// <summary>
/// S→C. The weekly honor leaderboard for the given week.
/// </summary>
public readonly record struct HonorLeaderboardPacket(
    DateOnly WeekStart,
    HonorLeaderboardEntry[] Entries)
{
    /// <summary>
    /// Record equality compares Entries by array reference, not row by row.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.HonorLeaderboard);
}
