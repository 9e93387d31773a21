/*
 * Writes and reads the economy state: a type byte followed by three signed little-endian 64-bit
 * values for credits, the active ship id and vanadium cents. A running offset walks through the
 * fields in that order in both methods, so the write order and the read order must stay the same.
 * IsValid requires the header type to match and all three values to be zero or greater. Serialize
 * throws when that fails, and TryDeserialize returns false.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class EconomyStateSerializer
{
    /// <summary>
    /// This gives the header plus 24 bytes, with the values at offsets 1, 9 and 17.
    /// </summary>
    public const int PacketSize =
        PacketHeader.Size + sizeof(long) + sizeof(long) + sizeof(long);

    public static byte[] Serialize(EconomyStatePacket packet)
    {
        if (!IsValid(packet))
        {
            throw new ArgumentException("EconomyState non valido.", nameof(packet));
        }

        var result = new byte[PacketSize];
        // The offset starts after the type byte and advances by eight after each field.
        var offset = 1;
        result[0] = (byte)PacketType.EconomyState;
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(offset, sizeof(long)), packet.Credits);
        offset += sizeof(long);
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(offset, sizeof(long)), packet.ActiveShipId);
        offset += sizeof(long);
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(offset, sizeof(long)), packet.VanadiumCents);
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out EconomyStatePacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.EconomyState)
        {
            return false;
        }

        var offset = 1;
        var credits = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, sizeof(long)));
        offset += sizeof(long);
        var activeShipId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, sizeof(long)));
        offset += sizeof(long);
        var vanadiumCents = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, sizeof(long)));
        var parsed = new EconomyStatePacket(credits, activeShipId, vanadiumCents);
        // Negative values decoded from the bytes are rejected here, for example a credits value of
        // -1.
        if (!IsValid(parsed))
        {
            return false;
        }

        packet = parsed;
        return true;
    }

    private static bool IsValid(EconomyStatePacket packet)
    {
        // Zero is allowed for each field, including the active ship id.
        return packet.Header.Type == PacketType.EconomyState && packet.Credits >= 0 &&
               packet.ActiveShipId >= 0 && packet.VanadiumCents >= 0;
    }
}
