/*
 * Encodes ore sale requests and their results as fixed-size frames keyed by a request Guid. A
 * request carries three ore quantities, and a result echoes the Guid and adds an outcome code, the
 * quantities actually sold, the amount earned and a Solaris total. Each frame kind has its own
 * validator, shared by its Serialize and TryDeserialize, so invalid values throw on write and
 * return false on read.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializer stretto della vendita di minerali.</summary>
public static class OreSaleSerializer
{
    /// <summary>
    /// 1 type + 16 Guid + three 2-byte quantities = 23 bytes.
    /// </summary>
    public const int RequestSize = 23;
    /// <summary>
    /// 1 type + 16 Guid + 1 code + three 2-byte quantities + two 8-byte signed amounts = 40 bytes.
    /// </summary>
    public const int ResultSize = 40;

    public static byte[] Serialize(OreSaleRequestPacket packet)
    {
        if (!ValidRequest(packet.RequestId, packet.Ferrite, packet.Silicium, packet.Cobalt))
            throw new ArgumentException("OreSaleRequest non valida.", nameof(packet));
        byte[] data = new byte[RequestSize]; data[0] = (byte)PacketType.OreSaleRequest;
        // Guid.TryWriteBytes writes the same byte order that the Guid(ReadOnlySpan<byte>)
        // constructor reads, so the id round-trips.
        packet.RequestId.TryWriteBytes(data.AsSpan(1, 16));
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(17, 2), packet.Ferrite);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(19, 2), packet.Silicium);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(21, 2), packet.Cobalt);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out OreSaleRequestPacket packet)
    {
        packet = default;
        if (data.Length != RequestSize || data[0] != (byte)PacketType.OreSaleRequest) return false;
        Guid id = new(data.Slice(1, 16));
        ushort ferrite = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(17, 2));
        ushort silicium = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(19, 2));
        ushort cobalt = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(21, 2));
        if (!ValidRequest(id, ferrite, silicium, cobalt)) return false;
        packet = new OreSaleRequestPacket(id, ferrite, silicium, cobalt); return true;
    }

    public static byte[] Serialize(OreSaleResultPacket packet)
    {
        if (!ValidResult(packet)) throw new ArgumentException("OreSaleResult non valido.", nameof(packet));
        byte[] data = new byte[ResultSize]; data[0] = (byte)PacketType.OreSaleResult;
        packet.RequestId.TryWriteBytes(data.AsSpan(1, 16)); data[17] = (byte)packet.Code;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(18, 2), packet.Ferrite);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(20, 2), packet.Silicium);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(22, 2), packet.Cobalt);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(24, 8), packet.Earned);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(32, 8), packet.Solaris);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out OreSaleResultPacket packet)
    {
        packet = default;
        if (data.Length != ResultSize || data[0] != (byte)PacketType.OreSaleResult) return false;
        OreSaleResultPacket result = new(new Guid(data.Slice(1, 16)), (OreSaleCode)data[17],
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(18, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(20, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(22, 2)),
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(24, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(32, 8)));
        if (!ValidResult(result)) return false;
        packet = result; return true;
    }

    /// <summary>
    /// The three ushorts add as int, so the sum cannot wrap, and a request with every quantity zero
    /// is refused.
    /// </summary>
    private static bool ValidRequest(Guid requestId, ushort ferrite, ushort silicium, ushort cobalt) =>
        requestId != Guid.Empty && ferrite + silicium + cobalt > 0;
    private static bool ValidResult(OreSaleResultPacket packet)
    {
        if (packet.RequestId == Guid.Empty || !Enum.IsDefined(packet.Code) || packet.Solaris < 0) return false;
        // Any code other than Accepted must report zero quantities and zero earnings, while
        // Solaris may still be nonzero.
        if (packet.Code != OreSaleCode.Accepted)
            return packet.Ferrite == 0 && packet.Silicium == 0 && packet.Cobalt == 0 && packet.Earned == 0;
        // An accepted sale must sell something, and Earned must equal OreSaleCatalog.Total for
        // exactly the quantities reported.
        return packet.Ferrite + packet.Silicium + packet.Cobalt > 0 &&
               packet.Earned == OreSaleCatalog.Total(packet.Ferrite, packet.Silicium, packet.Cobalt);
    }
}
