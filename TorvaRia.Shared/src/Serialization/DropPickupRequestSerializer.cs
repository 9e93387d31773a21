/*
 * Writes and reads a pickup request: a type byte, a little-endian 32-bit request id and a 32-bit
 * drop entity id. Both ids must be nonzero. Serialize throws ArgumentException otherwise, and
 * TryDeserialize returns false, which also happens for a wrong length or a wrong type byte.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class DropPickupRequestSerializer
{
    /// <summary>
    /// Layout: the type at 0, the request id at 1 to 4, and the drop id at 5 to 8.
    /// </summary>
    public const int PacketSize = PacketHeader.Size + sizeof(uint) + sizeof(uint);

    public static byte[] Serialize(DropPickupRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.DropPickupRequest || packet.RequestId == 0 ||
            packet.DropEntityId == 0)
        {
            throw new ArgumentException("DropPickupRequest non valido.", nameof(packet));
        }

        var result = new byte[PacketSize];
        result[0] = (byte)PacketType.DropPickupRequest;
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(1, sizeof(uint)), packet.RequestId);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(5, sizeof(uint)), packet.DropEntityId);
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out DropPickupRequestPacket packet)
    {
        packet = default;
        // Framing is checked before any id is read, so the slices below stay in bounds.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.DropPickupRequest)
        {
            return false;
        }

        var requestId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, sizeof(uint)));
        var dropEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, sizeof(uint)));
        // A zero in either id makes the whole request invalid, as on the sending side.
        if (requestId == 0 || dropEntityId == 0) return false;
        packet = new DropPickupRequestPacket(requestId, dropEntityId);
        return true;
    }
}
