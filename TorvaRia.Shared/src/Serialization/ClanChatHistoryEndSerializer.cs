/*
 * Encodes and decodes the 10-byte message that closes a private clan history. It holds the opcode,
 * a little-endian clan id at 1 and the delivered message count at 9, with the same limits applied
 * in both directions.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializes the private-history terminator.</summary>
public static class ClanChatHistoryEndSerializer
{
    /// <summary>Fixed packet size.</summary>
    public const int PacketSize = 1 + 8 + 1;

    /// <summary>
    /// A separate local limit with the same value 50 as ChatWireRules.MaxHistoryMessages; changing
    /// one does not change the other.
    /// </summary>
    private const int MaxHistoryMessages = 50;

    /// <summary>Serializes a positive clan identifier and 0..50 delivered messages.</summary>
    public static byte[] Serialize(ClanChatHistoryEndPacket packet)
    {
        if (packet.Header.Type != PacketType.ClanChatHistoryEnd ||
            packet.ClanId <= 0 || packet.MessageCount > MaxHistoryMessages)
        {
            throw new ArgumentException("ClanChatHistoryEnd non valido.", nameof(packet));
        }

        var result = new byte[PacketSize];
        result[0] = (byte)PacketType.ClanChatHistoryEnd;
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(1, 8), packet.ClanId);
        result[9] = packet.MessageCount;
        return result;
    }

    /// <summary>Strictly validates length, opcode, identifier and count.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ClanChatHistoryEndPacket packet)
    {
        packet = default;
        // The count is checked before the clan id is read; a zero or negative id still fails
        // below.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.ClanChatHistoryEnd ||
            data[9] > MaxHistoryMessages)
        {
            return false;
        }

        var clanId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(1, 8));
        if (clanId <= 0)
        {
            return false;
        }

        packet = new ClanChatHistoryEndPacket(clanId, data[9]);
        return true;
    }
}
