using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Binary wire contract for <see cref="ChatHistoryEndPacket"/>.</summary>
public static class ChatHistoryEndSerializer
{
    /// <summary>Total packet size, including the one-byte opcode.</summary>
    public const int PacketSize = 4;

    /// <summary>Serializes packet type, requested channel, scope and delivered message count.</summary>
    public static byte[] Serialize(ChatHistoryEndPacket packet)
    {
        // Channel and scope must agree, and the message count is capped at MaxHistoryMessages.
        if (packet.Header.Type != PacketType.ChatHistoryEnd ||
            !ChatWireRules.IsValidScope(packet.Channel, packet.ScopeId) ||
            packet.MessageCount > ChatWireRules.MaxHistoryMessages)
        {
            throw new ArgumentException("ChatHistoryEnd non valido.", nameof(packet));
        }

        // Layout is opcode, channel, scope id and delivered message count, one byte each.
        return
        [
            (byte)PacketType.ChatHistoryEnd,
            (byte)packet.Channel,
            packet.ScopeId,
            packet.MessageCount,
        ];
    }

    /// <summary>Strictly validates the opcode, exact length and chat scope domain.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ChatHistoryEndPacket packet)
    {
        packet = default;
        // The channel byte is cast before checking; IsValidScope returns false for any channel
        // outside the known values.
        if (data.Length != PacketSize ||
            data[0] != (byte)PacketType.ChatHistoryEnd ||
            !ChatWireRules.IsValidScope((ChatChannel)data[1], data[2]) ||
            data[3] > ChatWireRules.MaxHistoryMessages)
        {
            return false;
        }

        packet = new ChatHistoryEndPacket((ChatChannel)data[1], data[2], data[3]);
        return true;
    }
}
