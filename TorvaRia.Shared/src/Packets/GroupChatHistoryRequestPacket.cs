/*
 * Has no constructor parameters, so the GroupChatHistoryRequest header is its only member.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct GroupChatHistoryRequestPacket()
{
    public PacketHeader Header { get; } = new(PacketType.GroupChatHistoryRequest);
}
