/*
 * Encodes an auction result as 26 bytes: the type at 0, the 16-byte request GUID at 1, the auction
 * id as a little-endian 64-bit integer at 17 and the result code at 25.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class AuctionResultSerializer
{
    public const int PacketSize = 26;

    public static byte[] Serialize(AuctionResultPacket packet)
    {
        if (!IsValid(packet))
        {
            throw new ArgumentException("AuctionResult non valido.", nameof(packet));
        }

        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.AuctionResult;
        packet.RequestId.TryWriteBytes(data.AsSpan(1, 16));
        BinaryPrimitives.WriteInt64LittleEndian(
            data.AsSpan(17, sizeof(long)),
            packet.AuctionId);
        // 17 + 8 places the code at offset 25, the last byte.
        data[17 + sizeof(long)] = (byte)packet.Code;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out AuctionResultPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.AuctionResult)
        {
            return false;
        }

        var parsed = new AuctionResultPacket(
            new Guid(data.Slice(1, 16)),
            BinaryPrimitives.ReadInt64LittleEndian(
                data.Slice(17, sizeof(long))),
            (AuctionResultCode)data[17 + sizeof(long)]);
        if (!IsValid(parsed))
        {
            return false;
        }

        packet = parsed;
        return true;
    }

    /// <summary>
    /// Unlike the request, a result always needs a non-empty GUID and a positive auction id, and
    /// the code byte may be at most 8. The same check runs before writing and after parsing.
    /// </summary>
    private static bool IsValid(AuctionResultPacket packet) =>
        packet.Header.Type == PacketType.AuctionResult &&
        packet.RequestId != Guid.Empty &&
        packet.AuctionId > 0 &&
        (byte)packet.Code <= 8;
}
