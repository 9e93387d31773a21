/*
 * Ends a clan pending batch and tags it with a Revision number.
 */
using System.Buffers.Binary;

namespace TorvaRia.Shared.Packets;

public readonly record struct ClanPendingEndPacket(uint Revision)
{
    public PacketHeader Header { get; } = new(PacketType.ClanPendingEnd);
}
