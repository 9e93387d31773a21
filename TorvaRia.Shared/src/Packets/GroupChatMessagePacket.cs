/*
 * Group chat message with the sender's entity id, the send time in Unix milliseconds, an IsHistory
 * flag and the text.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct GroupChatMessagePacket(
    uint GroupId,
    uint SenderPlayerEntityId,
    long SentAtUnixMilliseconds,
    bool IsHistory,
    string Text
)
{
    public PacketHeader Header { get; } = new(PacketType.GroupChatMessage);
}
