/*
 * Encodes and decodes the 26-byte gate travel result: type, gate id as a little-endian ushort at
 * 1, sector at 3, accepted flag at 4 and reject reason at 5. The server tick follows as a ulong at
 * 6, then the X, Y and Z position floats at 14, 18 and 22. Both directions call IsValid; the
 * server tick is carried without any check.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GateTravelResultSerializer
{
    public const int PacketSize = 26;

    public static byte[] Serialize(GateTravelResultPacket packet)
    {
        if (packet.Header.Type != PacketType.GateTravelResult ||
            !IsValid(packet.GateId, packet.SectorId, packet.Accepted,
                packet.RejectReason, packet.Position))
            throw new ArgumentException("GateTravelResult non valido.", nameof(packet));
        var bytes = new byte[PacketSize];
        bytes[0] = (byte)PacketType.GateTravelResult;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(1, 2), (ushort)packet.GateId);
        bytes[3] = (byte)packet.SectorId;
        bytes[4] = packet.Accepted ? (byte)1 : (byte)0;
        bytes[5] = (byte)packet.RejectReason;
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(6, 8), packet.ServerTick);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(14, 4), packet.Position.X);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(18, 4), packet.Position.Y);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(22, 4), packet.Position.Z);
        return bytes;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data, out GateTravelResultPacket packet)
    {
        packet = default;
        // A flag byte above 1 is rejected before any field is decoded.
        if (data.Length != PacketSize ||
            !PacketHeaderSerializer.TryDeserialize(data, out PacketHeader header) ||
            header.Type != PacketType.GateTravelResult || data[4] > 1) return false;
        var gateId = (GateId)BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1, 2));
        var sector = (SectorId)data[3];
        bool accepted = data[4] == 1;
        var reason = (GateTravelRejectReason)data[5];
        ulong tick = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(6, 8));
        var position = new Vector3(
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(14, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(18, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(22, 4)));
        if (!IsValid(gateId, sector, accepted, reason, position)) return false;
        packet = new GateTravelResultPacket(
            gateId, sector, accepted, reason, tick, position);
        return true;
    }

    /// <summary>
    /// The sector must be known and the position finite, and the gate may be None or a catalog
    /// gate. An accepted result needs reason None and, for a real gate, a sector equal to the
    /// gate's destination: accepting a gate whose ToSector is 3 requires sector byte 3. A rejected
    /// result needs a reason whose numeric value is 1 to 6.
    /// </summary>
    static bool IsValid(GateId gateId, SectorId sectorId, bool accepted,
        GateTravelRejectReason reason, Vector3 position)
    {
        bool knownGateId = GateCatalog.TryGet(gateId, out GateDefinition gate);
        bool knownSectorId = SectorTopology.IsKnown(sectorId);
        bool finitePosition = float.IsFinite(position.X) &&
            float.IsFinite(position.Y) && float.IsFinite(position.Z);
        // When gateId is None the ToSector comparison is skipped, and an unknown gate fails before
        // it, so the gate value from a failed lookup is never read.
        return knownSectorId && finitePosition && (gateId == GateId.None || knownGateId) &&
            (accepted
                ? reason == GateTravelRejectReason.None &&
                  (gateId == GateId.None || gate.ToSector == sectorId)
                : (ushort)reason > 0 && (ushort)reason <= 6);
    }
}
