/*
 * Holds only the chat text and a GroupChatSendRequest header, with no group id field.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct GroupChatSendRequestPacket(string Text)
{
    public PacketHeader Header { get; } = new(PacketType.GroupChatSendRequest);
}
