/*
 * Writes and reads the economy request: a type byte, a little-endian 32-bit request id, an action
 * byte and a signed 64-bit ship id. IsValid ties the ship id to the action: Query must carry 0,
 * SelectShip must carry a positive id, and any other action fails. Serialize throws and
 * TryDeserialize returns false when the rule fails.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class EconomyRequestSerializer
{
    /// <summary>
    /// Layout: the type at 0, the request id at 1 to 4, the action at 5, and the ship id at 6 to
    /// 13.
    /// </summary>
    public const int PacketSize = PacketHeader.Size + sizeof(uint) + sizeof(byte) + sizeof(long);

    public static byte[] Serialize(EconomyRequestPacket packet)
    {
        if (!IsValid(packet)) throw new ArgumentException("EconomyRequest non valida.", nameof(packet));
        var result = new byte[PacketSize];
        result[0] = (byte)PacketType.EconomyRequest;
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(1, sizeof(uint)), packet.RequestId);
        result[5] = (byte)packet.Action;
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(6, sizeof(long)), packet.ShipId);
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out EconomyRequestPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.EconomyRequest) return false;
        // The action byte is cast without an enum check, so an unknown value is left for IsValid
        // to reject.
        var parsed = new EconomyRequestPacket(BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, sizeof(uint))),
            (EconomyAction)data[5], BinaryPrimitives.ReadInt64LittleEndian(data.Slice(6, sizeof(long))));
        if (!IsValid(parsed)) return false;
        packet = parsed;
        return true;
    }

    /// <summary>
    /// A request id of 0 is always invalid. For example, Query with ship 7 fails, and SelectShip
    /// with ship 0 or a negative id also fails.
    /// </summary>
    private static bool IsValid(EconomyRequestPacket packet) => packet.Header.Type == PacketType.EconomyRequest && packet.RequestId != 0 &&
        (packet.Action == EconomyAction.Query ? packet.ShipId == 0 :
         packet.Action == EconomyAction.SelectShip && packet.ShipId > 0);
}
