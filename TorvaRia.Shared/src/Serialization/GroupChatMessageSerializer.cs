/*
 * Converts a group chat message to and from a variable-length little-endian frame. The 20-byte
 * header holds the type, the group id at 1, the sender entity id at 5, the send time in Unix
 * milliseconds at 9, a history flag at 17 and the text length at 18, and the text bytes from
 * ChatWireRules follow it. Both directions run IsValidMetadata.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GroupChatMessageSerializer
{
    public const int HeaderSize = 20;
    /// <summary>
    /// 20 header bytes plus 256 text bytes gives 276, the largest frame TryDeserialize accepts.
    /// </summary>
    public const int MaximumPacketSize = HeaderSize + 1 + 255;

    public static byte[] Serialize(GroupChatMessagePacket packet)
    {
        if (packet.Header.Type != PacketType.GroupChatMessage ||
            !IsValidMetadata(packet) ||
            !ChatWireRules.TryEncodeText(packet.Text, out var encodedText))
        {
            throw new ArgumentException("GroupChatMessage non valido.", nameof(packet));
        }

        var data = new byte[HeaderSize + encodedText.Length];
        data[0] = (byte)PacketType.GroupChatMessage;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.GroupId);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(5, 4), packet.SenderPlayerEntityId);
        BinaryPrimitives.WriteInt64LittleEndian(
            data.AsSpan(9, 8), packet.SentAtUnixMilliseconds);
        data[17] = packet.IsHistory ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(
            data.AsSpan(18, 2), (ushort)encodedText.Length);
        encodedText.CopyTo(data.AsSpan(HeaderSize));
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out GroupChatMessagePacket packet)
    {
        packet = default;
        // The lower bound of 21 requires at least one text byte after the header. The flag byte
        // must be exactly 0 or 1, so reading it back as a bool reproduces the byte that was
        // written.
        if (data.Length < 21 || data.Length > MaximumPacketSize ||
            data[0] != (byte)PacketType.GroupChatMessage ||
            data[17] > 1)
        {
            return false;
        }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(18, 2));
        // The declared length must cover every byte after the header. For example, a 25-byte frame
        // must declare 5. A mismatch is rejected before the text is decoded.
        if (length != data.Length - HeaderSize ||
            !ChatWireRules.TryDecodeText(data.Slice(HeaderSize), out var text))
        {
            return false;
        }

        var candidate = new GroupChatMessagePacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(9, 8)),
            data[17] == 1,
            text);
        if (!IsValidMetadata(candidate))
        {
            return false;
        }

        packet = candidate;
        return true;
    }

    /// <summary>
    /// The timestamp must be strictly positive, so 0 and any negative time fail alongside a zero
    /// group or sender id.
    /// </summary>
    private static bool IsValidMetadata(GroupChatMessagePacket packet) =>
        packet.GroupId != 0 && packet.SenderPlayerEntityId != 0 &&
        packet.SentAtUnixMilliseconds > 0;
}
