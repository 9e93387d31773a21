/*
 * Handles wing pod sale requests and results as fixed little-endian layouts. A 25-byte request
 * carries the type byte, a request GUID and a 64-bit module id. A 50-byte result adds a code byte
 * at offset 25 and three signed 64-bit values for refund, Solaris and Aetherium cents. Serialize
 * throws ArgumentException and TryDeserialize returns false with a default packet when validation
 * fails.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class WingPodSaleSerializer
{
    public const int RequestSize = 25;
    public const int ResultSize = 50;

    public static byte[] Serialize(WingPodSaleRequestPacket packet)
    {
        if (!ValidRequest(packet.RequestId, packet.ModuleId))
        {
            throw new ArgumentException("WingPodSaleRequest non valida.", nameof(packet));
        }

        var data = new byte[RequestSize];
        data[0] = (byte)PacketType.WingPodSaleRequest;
        // The GUID bytes are read back through the Guid span constructor, which uses the same byte
        // order.
        packet.RequestId.TryWriteBytes(data.AsSpan(1, 16));
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(17, 8), packet.ModuleId);
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data, out WingPodSaleRequestPacket packet)
    {
        packet = default;
        // The length must match exactly; a buffer longer than 25 bytes is rejected, not truncated.
        if (data.Length != RequestSize
            || data[0] != (byte)PacketType.WingPodSaleRequest)
        {
            return false;
        }

        var requestId = new Guid(data.Slice(1, 16));
        var moduleId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(17, 8));
        if (!ValidRequest(requestId, moduleId))
        {
            return false;
        }

        packet = new WingPodSaleRequestPacket(requestId, moduleId);
        return true;
    }

    public static byte[] Serialize(WingPodSaleResultPacket packet)
    {
        if (!ValidResult(packet))
        {
            throw new ArgumentException("WingPodSaleResult non valido.", nameof(packet));
        }

        // The refund occupies bytes 26 to 33, Solaris bytes 34 to 41 and Aetherium cents bytes 42
        // to 49, for 50 bytes in all.
        var data = new byte[ResultSize];
        data[0] = (byte)PacketType.WingPodSaleResult;
        packet.RequestId.TryWriteBytes(data.AsSpan(1, 16));
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(17, 8), packet.ModuleId);
        data[25] = (byte)packet.Code;
        // The refund slot is always written; for codes other than Accepted it holds 0.
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(26, 8), packet.Refund);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(34, 8), packet.Solaris);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(42, 8), packet.AetheriumCents);
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data, out WingPodSaleResultPacket packet)
    {
        packet = default;
        if (data.Length != ResultSize
            || data[0] != (byte)PacketType.WingPodSaleResult)
        {
            return false;
        }

        // The code byte is cast unchecked here; the Enum.IsDefined test in ValidResult rejects an
        // unknown code.
        var decoded = new WingPodSaleResultPacket(
            new Guid(data.Slice(1, 16)),
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(17, 8)),
            (WingPodSaleCode)data[25],
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(26, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(34, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(42, 8)));
        if (!ValidResult(decoded))
        {
            return false;
        }

        packet = decoded;
        return true;
    }

    /// <summary>
    /// A request needs a non-empty GUID and a positive module id, so a module id of 0 or any
    /// negative value fails.
    /// </summary>
    private static bool ValidRequest(Guid requestId, long moduleId) =>
        requestId != Guid.Empty && moduleId > 0;

    /// <summary>
    /// An Accepted result needs a positive refund and every other code needs exactly 0, so Accepted
    /// with refund 0 fails. Balances must be non-negative; the refund has no upper bound.
    /// </summary>
    private static bool ValidResult(WingPodSaleResultPacket packet) =>
        packet.RequestId != Guid.Empty
        && packet.ModuleId > 0
        && Enum.IsDefined(packet.Code)
        && packet.Solaris >= 0
        && packet.AetheriumCents >= 0
        && (packet.Code == WingPodSaleCode.Accepted ? packet.Refund > 0 : packet.Refund == 0);
}
