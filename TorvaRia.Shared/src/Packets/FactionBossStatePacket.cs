/*
 * Carries a faction boss event's per-sector state, the Own standing fields, and boss X/Z, which
 * default to zero when omitted.
 */
using System.Runtime.InteropServices;

namespace TorvaRia.Shared.Packets;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly record struct FactionBossStatePacket(
    byte EventNetworkId,
    SectorId Sector,
    FactionBossPhase Phase,
    uint BossNpcEntityId,
    ushort Contributors,
    ushort OwnRank,
    ushort OwnPermille,
    uint OwnRewardSolaris,
    float BossX = 0f,
    float BossZ = 0f)
{
    /// <summary>
    /// The header type is fixed, so callers never set it.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.FactionBossState);
}
