using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Binary wire contract for client <see cref="ChatSendRequestPacket"/> submissions.</summary>
public static class ChatSendRequestSerializer
{
    /// <summary>Fixed header size preceding the UTF-8 payload: opcode, channel and exact payload length.</summary>
    public const int HeaderSize = 4;

    /// <summary>Largest complete packet, including the fixed header and maximum UTF-8 payload.</summary>
    public const int MaximumPacketSize = HeaderSize + ChatWireRules.MaxTextUtf8Bytes;

    /// <summary>Converts a validated packet to its stable binary representation.</summary>
    public static byte[] Serialize(ChatSendRequestPacket packet)
    {
        // Only Global, Faction and Sector pass, so System is rejected. No scope is carried.
        if (packet.Header.Type != PacketType.ChatSendRequest ||
            !ChatWireRules.IsUserWritable(packet.Channel) ||
            !ChatWireRules.TryEncodeText(packet.Text, out var textBytes))
        {
            throw new ArgumentException("ChatSendRequest non valida.", nameof(packet));
        }

        var result = new byte[HeaderSize + textBytes.Length];
        result[0] = (byte)PacketType.ChatSendRequest;
        result[1] = (byte)packet.Channel;
        // Layout is opcode, channel, uint16 payload length, then UTF-8 text. "ciao" is 4 bytes,
        // giving an 8-byte packet.
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(2, 2), (ushort)textBytes.Length);
        textBytes.CopyTo(result.AsSpan(HeaderSize));
        return result;
    }

    /// <summary>
    /// Strictly validates the opcode, writable channel, declared UTF-8 length and text payload.
    /// </summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ChatSendRequestPacket packet)
    {
        packet = default;
        // A length above HeaderSize guarantees the two length bytes exist before they are read.
        if (data.Length <= HeaderSize ||
            data.Length > MaximumPacketSize ||
            data[0] != (byte)PacketType.ChatSendRequest ||
            !ChatWireRules.IsUserWritable((ChatChannel)data[1]))
        {
            return false;
        }

        var declaredLength = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(2, 2));
        // The declared length must match the bytes present. Decoding rejects malformed UTF-8,
        // blank text and control characters.
        if (declaredLength != data.Length - HeaderSize ||
            !ChatWireRules.TryDecodeText(data[HeaderSize..], out var text))
        {
            return false;
        }

        packet = new ChatSendRequestPacket((ChatChannel)data[1], text);
        return true;
    }
}
