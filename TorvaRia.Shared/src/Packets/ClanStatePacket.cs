using System.Collections.Generic;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Server→client — <see cref="PacketType.ClanState"/>. Full member-roster snapshot of a clan.
/// </summary>
public readonly record struct ClanStatePacket(
    long ClanId,
    FactionId Faction,
    string Name,
    string Tag,
    IReadOnlyList<ClanMemberStatePacket> Members)
{
    /// <summary>
    /// Record equality compares Members with the list's own Equals, not element by element.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.ClanState);
}
