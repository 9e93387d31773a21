using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Battle statistics for the local player.
/// </summary>
public readonly record struct PlayerStatisticsPacket(
    int NpcKills,
    int PvpKills,
    int PvpDeaths,
    byte RankId,
    int FactionPosition,
    int FactionSize)
{
    /// <summary>
    /// Set only by the positional constructor; default(PlayerStatisticsPacket) leaves Header
    /// zeroed.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.PlayerStatistics);
}
