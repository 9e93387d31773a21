/*
 * Encodes and decodes a clan chat send request as a type byte, a little-endian 2-byte text length
 * and the UTF-8 text bytes, with text encoding and decoding left to ChatWireRules. Serialize
 * throws for a wrong header type or text that cannot be encoded; TryDeserialize returns false
 * instead.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ClanChatSendRequestSerializer
{
    public const int HeaderSize = 3;
    public const int MaximumPacketSize = HeaderSize + ChatWireRules.MaxTextUtf8Bytes;

    public static byte[] Serialize(ClanChatSendRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.ClanChatSendRequest ||
            !ChatWireRules.TryEncodeText(packet.Text, out var text))
            throw new ArgumentException("ClanChatSendRequest non valida.", nameof(packet));
        var data = new byte[HeaderSize + text.Length];
        data[0] = (byte)PacketType.ClanChatSendRequest;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(1, 2), (ushort)text.Length);
        text.CopyTo(data.AsSpan(HeaderSize));
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ClanChatSendRequestPacket packet)
    {
        packet = default;
        // At least one text byte is required, and the length prefix must equal the bytes after the
        // 3-byte header. For example, a 4-byte packet with prefix 1 passes, while any extra or
        // missing byte fails.
        if (data.Length < HeaderSize + 1 || data.Length > MaximumPacketSize ||
            data[0] != (byte)PacketType.ClanChatSendRequest ||
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1, 2)) != data.Length - HeaderSize ||
            !ChatWireRules.TryDecodeText(data[HeaderSize..], out var text))
            return false;
        packet = new ClanChatSendRequestPacket(text);
        return true;
    }
}
