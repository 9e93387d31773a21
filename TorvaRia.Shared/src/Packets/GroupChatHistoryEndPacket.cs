/*
 * Carries a group id and a message count, which the byte type limits to the range 0–255.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct GroupChatHistoryEndPacket(uint GroupId, byte MessageCount)
{
    public PacketHeader Header { get; } = new(PacketType.GroupChatHistoryEnd);
}
