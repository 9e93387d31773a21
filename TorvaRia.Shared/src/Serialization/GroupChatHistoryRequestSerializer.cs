/*
 * Converts the group chat history request, which has no fields, to and from a single byte holding
 * its packet type.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GroupChatHistoryRequestSerializer
{
    public const int PacketSize = 1;

    public static byte[] Serialize(GroupChatHistoryRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.GroupChatHistoryRequest)
        {
            throw new ArgumentException("GroupChatHistoryRequest non valida.", nameof(packet));
        }

        return [(byte)PacketType.GroupChatHistoryRequest];
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out GroupChatHistoryRequestPacket packet)
    {
        packet = default;
        // A trailing extra byte makes the length differ from 1, so the frame is rejected.
        // Short-circuiting keeps data[0] from being read on an empty span.
        if (data.Length != PacketSize ||
            data[0] != (byte)PacketType.GroupChatHistoryRequest)
        {
            return false;
        }

        packet = new GroupChatHistoryRequestPacket();
        return true;
    }
}
