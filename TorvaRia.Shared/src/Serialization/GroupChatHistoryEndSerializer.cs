/*
 * Converts a group chat history end marker to and from a fixed 6-byte frame: byte 0 is the packet
 * type, bytes 1-4 the group id as a little-endian uint, and byte 5 the message count.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GroupChatHistoryEndSerializer
{
    public const int PacketSize = 6;

    public static byte[] Serialize(GroupChatHistoryEndPacket packet)
    {
        // The count is capped at ChatWireRules.MaxHistoryMessages and group id 0 is rejected, in
        // both directions.
        if (packet.Header.Type != PacketType.GroupChatHistoryEnd ||
            packet.GroupId == 0 ||
            packet.MessageCount > ChatWireRules.MaxHistoryMessages)
        {
            throw new ArgumentException("GroupChatHistoryEnd non valido.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.GroupChatHistoryEnd;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.GroupId);
        data[5] = packet.MessageCount;
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out GroupChatHistoryEndPacket packet)
    {
        packet = default;
        // The length test comes first, so the reads at indexes 0 and 5 stay in bounds. The count
        // byte is checked against the cap before the group id is decoded.
        if (data.Length != PacketSize ||
            data[0] != (byte)PacketType.GroupChatHistoryEnd ||
            data[5] > ChatWireRules.MaxHistoryMessages)
        {
            return false;
        }

        var groupId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        if (groupId == 0)
        {
            return false;
        }

        packet = new GroupChatHistoryEndPacket(groupId, data[5]);
        return true;
    }
}
