/*
 * Writes and reads the 3-byte inventory page request: the type byte followed by the little-endian
 * u16 page index.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class InventoryQueryRequestSerializer
{
    public const int PacketSize = 3;

    public static byte[] Serialize(InventoryQueryRequestPacket packet)
    {
        // Only the header type is checked; any page index from 0 to 65535 is written as given.
        if (packet.Header.Type != PacketType.InventoryQueryRequest)
        {
            throw new ArgumentException(
                "InventoryQueryRequest non valida.",
                nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.InventoryQueryRequest;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(1, 2), packet.PageIndex);
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out InventoryQueryRequestPacket packet)
    {
        packet = default;
        // The exact 3-byte length is checked before the header is parsed, and packet stays default
        // on failure.
        if (data.Length != PacketSize ||
            !PacketHeaderSerializer.TryDeserialize(data, out var header) ||
            header.Type != PacketType.InventoryQueryRequest)
        {
            return false;
        }

        packet = new InventoryQueryRequestPacket(
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1, 2)));
        return true;
    }
}
