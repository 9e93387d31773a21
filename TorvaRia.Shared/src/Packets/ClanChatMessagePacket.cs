/*
 * One clan chat line, where IsHistory separates replayed history from live messages.
 */
using System.Buffers.Binary;

namespace TorvaRia.Shared.Packets;

public readonly record struct ClanChatMessagePacket(
    long ClanId,
    string SenderUsername,
    long SentAtUnixMilliseconds,
    bool IsHistory,
    string Text
)
{
    public PacketHeader Header { get; } = new(PacketType.ClanChatMessage);
}
