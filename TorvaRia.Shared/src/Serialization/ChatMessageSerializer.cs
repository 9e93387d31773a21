/*
 * Encodes a server chat delivery as an 18-byte metadata header followed by the message's UTF-8
 * text, and decodes it only when length, flag, text and metadata all pass. ChatWireRules supplies
 * the scope check and the strict text coding in both directions. IsValidMetadata is shared, so
 * decoded packets meet the same rules Serialize enforces.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Binary wire contract for authoritative <see cref="ChatMessagePacket"/> delivery.</summary>
public static class ChatMessageSerializer
{
    /// <summary>Fixed metadata size that precedes the message's UTF-8 payload.</summary>
    public const int HeaderSize = 18;

    /// <summary>Largest complete packet, including the opcode, header and maximum UTF-8 payload.</summary>
    public const int MaximumPacketSize = HeaderSize + ChatWireRules.MaxTextUtf8Bytes;

    /// <summary>Serializes one authoritative chat delivery.</summary>
    public static byte[] Serialize(ChatMessagePacket packet)
    {
        if (packet.Header.Type != PacketType.ChatMessage || !IsValidMetadata(packet) ||
            !ChatWireRules.TryEncodeText(packet.Text, out var textBytes))
        {
            throw new ArgumentException("ChatMessage non valido.", nameof(packet));
        }

        // Layout: opcode 0, channel 1, scope 2, sender id 3-6, send time 7-14, history flag 15,
        // text length 16-17, text from 18. The ushort cast cannot wrap because TryEncodeText caps
        // text at 256 bytes.
        var result = new byte[HeaderSize + textBytes.Length];
        result[0] = (byte)PacketType.ChatMessage;
        result[1] = (byte)packet.Channel;
        result[2] = packet.ScopeId;
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(3, 4), packet.SenderPlayerEntityId);
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(7, 8), packet.SentAtUnixMilliseconds);
        result[15] = packet.IsHistory ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(16, 2), (ushort)textBytes.Length);
        textBytes.CopyTo(result.AsSpan(HeaderSize));
        return result;
    }

    /// <summary>Strictly validates all metadata, UTF-8 encoding and the declared payload length.</summary>
    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ChatMessagePacket packet)
    {
        packet = default;
        // Length must exceed the header, since empty text is invalid, and be at most 18 + 256 =
        // 274 bytes. The declared text length must equal the bytes left; for example, a 23-byte
        // message declares 5.
        if (data.Length <= HeaderSize || data.Length > MaximumPacketSize ||
            data[0] != (byte)PacketType.ChatMessage || data[15] > 1 ||
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(16, 2)) != data.Length - HeaderSize)
        {
            return false;
        }

        if (!ChatWireRules.TryDecodeText(data[HeaderSize..], out var text))
        {
            return false;
        }

        var result = new ChatMessagePacket(
            (ChatChannel)data[1],
            data[2],
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(3, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(7, 8)),
            data[15] == 1,
            text);
        // Channel and scope come from raw bytes, so an unknown channel is caught here by
        // IsValidScope.
        if (!IsValidMetadata(result))
        {
            return false;
        }

        packet = result;
        return true;
    }

    private static bool IsValidMetadata(ChatMessagePacket packet)
    {
        if (!ChatWireRules.IsValidScope(packet.Channel, packet.ScopeId) ||
            packet.SentAtUnixMilliseconds <= 0)
        {
            return false;
        }

        // System messages have no sender and must carry id 0; every other channel requires a
        // nonzero sender.
        return packet.Channel == ChatChannel.System
            ? packet.SenderPlayerEntityId == 0
            : packet.SenderPlayerEntityId != 0;
    }
}
