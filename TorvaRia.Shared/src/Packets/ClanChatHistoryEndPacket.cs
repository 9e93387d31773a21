/*
 * Closes a clan chat history batch with its clan id and a byte-sized message count.
 */
using System.Buffers.Binary;

namespace TorvaRia.Shared.Packets;

public readonly record struct ClanChatHistoryEndPacket(long ClanId, byte MessageCount)
{
    public PacketHeader Header { get; } = new(PacketType.ClanChatHistoryEnd);
}
