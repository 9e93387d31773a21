/*
 * Writes and reads the reply to a pickup request. The reply echoes the request and drop ids, adds
 * an accepted flag and a reject reason, and lists five ore amounts as little-endian ushort values.
 * IsValid is the shared rule: nonzero ids, no collected ore unless accepted, None as the reason
 * when accepted, and one of seven listed reasons when rejected. Serialize throws on a packet that
 * fails it. TryDeserialize rebuilds the packet from the bytes and then runs the same check.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class DropPickupResultSerializer
{
    /// <summary>
    /// Layout: the type at 0, the request id at 1, the drop id at 5, the flag at 9, the reason at
    /// 10, and the ore amounts at 11, 13, 15, 17 and 19.
    /// </summary>
    public const int PacketSize = PacketHeader.Size + sizeof(uint) + sizeof(uint) + sizeof(byte) + sizeof(byte) + sizeof(ushort) * 5;

    public static byte[] Serialize(DropPickupResultPacket packet)
    {
        if (packet.Header.Type != PacketType.DropPickupResult || !IsValid(packet))
        {
            throw new ArgumentException("DropPickupResult non valido.", nameof(packet));
        }

        var result = new byte[PacketSize];
        result[0] = (byte)PacketType.DropPickupResult;
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(1, sizeof(uint)), packet.RequestId);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(5, sizeof(uint)), packet.DropEntityId);
        result[9] = packet.Accepted ? (byte)1 : (byte)0;
        result[10] = (byte)packet.RejectReason;
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(11, sizeof(ushort)), packet.Ferrite);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(13, sizeof(ushort)), packet.Silicium);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(15, sizeof(ushort)), packet.Cobalt);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(17, sizeof(ushort)), packet.Pyronite);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(19, sizeof(ushort)), packet.Cryonite);
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out DropPickupResultPacket packet)
    {
        packet = default;
        // Only 0 and 1 are valid for the accepted byte; the reason byte is checked later through
        // IsValid.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.DropPickupResult || data[9] > 1)
        {
            return false;
        }

        // The reason is cast without an enum check; an unknown value fails the reason lists in
        // IsValid.
        var parsed = new DropPickupResultPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, sizeof(uint))),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, sizeof(uint))), data[9] == 1,
            (DropPickupRejectReason)data[10],
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(11, sizeof(ushort))),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(13, sizeof(ushort))),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(15, sizeof(ushort))),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(17, sizeof(ushort))),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(19, sizeof(ushort))));
        // Validation runs on the parsed packet, so a malformed reply leaves the out value at
        // default.
        if (!IsValid(parsed))
        {
            return false;
        }

        packet = parsed;
        return true;
    }

    private static bool IsValid(DropPickupResultPacket packet)
    {
        // A rejected reply must report no collected ore. An accepted one may carry any amounts.
        var valid = packet.RequestId != 0 && packet.DropEntityId != 0 &&
                    (packet.Accepted || packet.CollectedOre == 0);
        if (!valid)
        {
            return valid;
        }

        // A rejected reply may not use None or any reason missing from this list.
        return packet.Accepted
            ? packet.RejectReason == DropPickupRejectReason.None
            : packet.RejectReason is DropPickupRejectReason.InvalidRequest
                or DropPickupRejectReason.NotAvailable or DropPickupRejectReason.WarehouseFull
                or DropPickupRejectReason.ServerError or DropPickupRejectReason.CargoFull
                or DropPickupRejectReason.Interrupted or DropPickupRejectReason.MissingKey;
    }
}
