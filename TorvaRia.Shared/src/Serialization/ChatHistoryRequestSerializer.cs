using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Wire contract for <see cref="ChatHistoryRequestPacket"/>.</summary>
public static class ChatHistoryRequestSerializer
{
    /// <summary>Fixed packet size including the one-byte opcode.</summary>
    public const int PacketSize = 2;

    /// <summary>Serializes a request for one readable chat channel.</summary>
    public static byte[] Serialize(ChatHistoryRequestPacket packet)
    {
        // Any valid channel may be requested, including System, which clients cannot write to.
        if (packet.Header.Type != PacketType.ChatHistoryRequest ||
            !ChatWireRules.IsValidChannel(packet.Channel))
        {
            throw new ArgumentException("ChatHistoryRequest non valida.", nameof(packet));
        }

        return [(byte)PacketType.ChatHistoryRequest, (byte)packet.Channel];
    }

    /// <summary>Strictly validates length, opcode and numeric channel domain.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ChatHistoryRequestPacket packet)
    {
        packet = default;
        // Exactly two bytes; unknown channel values fail IsValidChannel.
        if (data.Length != PacketSize ||
            data[0] != (byte)PacketType.ChatHistoryRequest ||
            !ChatWireRules.IsValidChannel((ChatChannel)data[1]))
        {
            return false;
        }

        packet = new ChatHistoryRequestPacket((ChatChannel)data[1]);
        return true;
    }
}
