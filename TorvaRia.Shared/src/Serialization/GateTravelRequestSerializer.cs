/*
 * Encodes and decodes the three-byte gate travel request: packet type, then the gate id as a
 * little-endian ushort. Either direction accepts it only when GateCatalog knows the gate.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GateTravelRequestSerializer
{
    public const int PacketSize = 3;

    public static byte[] Serialize(GateTravelRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.GateTravelRequest ||
            !GateCatalog.TryGet(packet.GateId, out _))
            throw new ArgumentException("GateTravelRequest non valida.", nameof(packet));
        var bytes = new byte[PacketSize];
        bytes[0] = (byte)PacketType.GateTravelRequest;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(1, 2), (ushort)packet.GateId);
        return bytes;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data, out GateTravelRequestPacket packet)
    {
        packet = default;
        // The checks short-circuit in order, so the gate id is decoded only after the length and
        // header checks pass and the slice at offset 1 is in range.
        if (data.Length != PacketSize ||
            !PacketHeaderSerializer.TryDeserialize(data, out PacketHeader header) ||
            header.Type != PacketType.GateTravelRequest ||
            !GateCatalog.TryGet(Decode(data), out _)) return false;
        packet = new GateTravelRequestPacket(Decode(data));
        return true;
    }

    static GateId Decode(ReadOnlySpan<byte> data) =>
        (GateId)BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1, 2));
}
