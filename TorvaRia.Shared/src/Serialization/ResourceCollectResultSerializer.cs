/*
 * Converts a resource collect result to and from an 11-byte frame: the type byte, the request id
 * and the resource entity id as little-endian uint32 values at offsets 1 and 5, an accepted flag
 * at 9 and a reject reason byte at 10. Serialize and TryDeserialize both call IsValid, so a packet
 * the sender refuses is also refused on receipt.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ResourceCollectResultSerializer
{
    public const int PacketSize = 11;

    public static byte[] Serialize(ResourceCollectResultPacket packet)
    {
        if (packet.Header.Type != PacketType.ResourceCollectResult || !IsValid(packet))
            throw new ArgumentException("ResourceCollectResult non valido.", nameof(packet));

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.ResourceCollectResult;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.RequestId);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(5, 4), packet.ResourceEntityId);
        // Only 0 and 1 are ever written here, which is what the decoder's flag check expects.
        data[9] = packet.Accepted ? (byte)1 : (byte)0;
        data[10] = (byte)packet.RejectReason;
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ResourceCollectResultPacket packet)
    {
        packet = default;
        // A flag byte above 1 is refused before decoding, because otherwise the data[9] == 1 test
        // below would read a value such as 2 as not accepted.
        if (data.Length != PacketSize || (PacketType)data[0] != PacketType.ResourceCollectResult ||
            data[9] > 1)
            return false;

        var result = new ResourceCollectResultPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, 4)),
            data[9] == 1,
            (ResourceCollectRejectReason)data[10]);
        // Checks run on the decoded packet, so a reason byte that names no listed reason fails
        // here and not at the cast.
        if (!IsValid(result)) return false;

        packet = result;
        return true;
    }

    /// <summary>
    /// An accepted result must carry None, and a rejected one must carry one of the seven listed
    /// reasons, so a rejection with None fails just as an acceptance with CargoFull does.
    /// </summary>
    private static bool IsValid(ResourceCollectResultPacket packet) =>
        packet.RequestId != 0 && packet.ResourceEntityId != 0 &&
        (packet.Accepted
            ? packet.RejectReason == ResourceCollectRejectReason.None
            : packet.RejectReason is ResourceCollectRejectReason.InvalidRequest or
                ResourceCollectRejectReason.NotAvailable or
                ResourceCollectRejectReason.OutOfRange or
                ResourceCollectRejectReason.CargoFull or
                ResourceCollectRejectReason.ShipUnavailable or
                ResourceCollectRejectReason.ServerError or
                ResourceCollectRejectReason.Interrupted);
}
