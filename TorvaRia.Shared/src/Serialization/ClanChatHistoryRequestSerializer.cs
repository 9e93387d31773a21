/*
 * Encodes and decodes a clan history request that carries no fields, so the whole message is its
 * opcode byte.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializes the one-byte private clan-history request.</summary>
public static class ClanChatHistoryRequestSerializer
{
    /// <summary>Fixed packet size.</summary>
    public const int PacketSize = 1;

    /// <summary>Serializes a validated request.</summary>
    public static byte[] Serialize(ClanChatHistoryRequestPacket packet)
    {
        // Only the header type is checked, because the packet has nothing else to validate.
        if (packet.Header.Type != PacketType.ClanChatHistoryRequest)
        {
            throw new ArgumentException("ClanChatHistoryRequest non valida.", nameof(packet));
        }

        return [(byte)PacketType.ClanChatHistoryRequest];
    }

    /// <summary>Accepts only a single canonical opcode.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ClanChatHistoryRequestPacket packet)
    {
        packet = default;
        // An empty buffer, or any byte after the opcode, fails the exact one-byte length check.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.ClanChatHistoryRequest) return false;
        packet = new ClanChatHistoryRequestPacket();
        return true;
    }
}
