/*
 * Requests sending Text to clan chat and names no clan id.
 */
using System.Buffers.Binary;

namespace TorvaRia.Shared.Packets;

public readonly record struct ClanChatSendRequestPacket(string Text)
{
    public PacketHeader Header { get; } = new(PacketType.ClanChatSendRequest);
}
