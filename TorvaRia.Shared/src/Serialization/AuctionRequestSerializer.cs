/*
 * Encodes auction requests as 34 bytes: the type at 0, the action at 1, a 16-byte request GUID at
 * 2, then the auction id and amount as little-endian 64-bit integers at 18 and 26. The same
 * IsValid rule gates both Serialize and TryDeserialize.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class AuctionRequestSerializer
{
    public const int PacketSize = 34;

    public static byte[] Serialize(AuctionRequestPacket packet)
    {
        if (!IsValid(packet))
        {
            throw new ArgumentException("AuctionRequest non valida.", nameof(packet));
        }

        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.AuctionRequest;
        data[1] = (byte)packet.Action;
        packet.RequestId.TryWriteBytes(data.AsSpan(2, 16));
        BinaryPrimitives.WriteInt64LittleEndian(
            data.AsSpan(18, sizeof(long)),
            packet.AuctionId);
        BinaryPrimitives.WriteInt64LittleEndian(
            data.AsSpan(18 + sizeof(long), sizeof(long)),
            packet.Amount);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out AuctionRequestPacket packet)
    {
        packet = default;
        // Only byte 0 is checked as the type here; the remaining rules are applied to the parsed
        // packet through IsValid.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.AuctionRequest)
        {
            return false;
        }

        var parsed = new AuctionRequestPacket(
            (AuctionAction)data[1],
            new Guid(data.Slice(2, 16)),
            BinaryPrimitives.ReadInt64LittleEndian(
                data.Slice(18, sizeof(long))),
            BinaryPrimitives.ReadInt64LittleEndian(
                data.Slice(18 + sizeof(long), sizeof(long))));
        if (!IsValid(parsed))
        {
            return false;
        }

        packet = parsed;
        return true;
    }

    /// <summary>
    /// A Query must carry an empty GUID, a zero auction id and a zero amount. Any other action must
    /// be Bid, with a non-empty GUID and a positive id and amount, so an unknown action byte is
    /// rejected.
    /// </summary>
    private static bool IsValid(AuctionRequestPacket packet) =>
        packet.Header.Type == PacketType.AuctionRequest &&
        (packet.Action == AuctionAction.Query
            ? packet.RequestId == Guid.Empty && packet.AuctionId == 0 && packet.Amount == 0
            : packet.Action == AuctionAction.Bid &&
              packet.RequestId != Guid.Empty &&
              packet.AuctionId > 0 &&
              packet.Amount > 0);
}
