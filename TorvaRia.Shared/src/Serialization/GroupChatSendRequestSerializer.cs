/*
 * Converts a group chat send request to and from a frame made of one type byte, a 2-byte
 * little-endian text length and the text bytes produced by ChatWireRules.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GroupChatSendRequestSerializer
{
    public const int HeaderSize = 3;
    public const int MaximumPacketSize = HeaderSize + 1 + 255;

    public static byte[] Serialize(GroupChatSendRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.GroupChatSendRequest ||
            !ChatWireRules.TryEncodeText(packet.Text, out var encodedText))
        {
            throw new ArgumentException("GroupChatSendRequest non valida.", nameof(packet));
        }

        var data = new byte[HeaderSize + encodedText.Length];
        data[0] = (byte)PacketType.GroupChatSendRequest;
        BinaryPrimitives.WriteUInt16LittleEndian(
            data.AsSpan(1, 2), (ushort)encodedText.Length);
        encodedText.CopyTo(data.AsSpan(HeaderSize));
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out GroupChatSendRequestPacket packet)
    {
        packet = default;
        // Accepted frames run from 4 bytes (the header plus one text byte) up to 3 + 256 = 259.
        // The lower bound also guarantees that bytes 1-2 exist for the length read.
        if (data.Length < HeaderSize + 1 ||
            data.Length > MaximumPacketSize ||
            data[0] != (byte)PacketType.GroupChatSendRequest)
        {
            return false;
        }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1, 2));
        // A 10-byte frame must declare length 7. Any mismatch, including extra trailing bytes,
        // returns false before the text is decoded.
        if (length != data.Length - HeaderSize)
        {
            return false;
        }

        if (!ChatWireRules.TryDecodeText(data.Slice(HeaderSize), out var text))
        {
            return false;
        }

        packet = new GroupChatSendRequestPacket(text);
        return true;
    }
}
