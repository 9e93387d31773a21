/*
 * Encodes the movement context as 22 bytes: type code, player entity id at 1..4, epoch at 5..12,
 * sector at 13, server tick at 14..21. Writing and reading both refuse a zero entity id, a zero
 * epoch or a sector that SectorTopology does not know. The server tick is not validated.
 */
using TorvaRia.Shared.Packets;
using System.Buffers.Binary;

namespace TorvaRia.Shared.Serialization;

/// <summary>
/// Serializzatore binario del contesto autoritativo di movimento.
/// </summary>
public static class MovementContextSerializer
{
    public const int PacketSize = sizeof(byte) + sizeof(uint) + sizeof(ulong) + sizeof(byte) + sizeof(ulong);

    public static byte[] Serialize(MovementContextPacket packet)
    {
        // Only the payload fields are checked here. The type byte is always written from the
        // constant.
        if (packet.PlayerEntityId == 0 || packet.MovementContextEpoch == 0 || !IsKnownSector(packet.SectorId))
            throw new ArgumentException("Contesto movimento non valido.", nameof(packet));

        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.MovementContext;
        // Open-ended spans are used here. Each write fills only the first 4 or 8 bytes of its
        // span, so the fixed offsets stay correct.
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1), packet.PlayerEntityId);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(5), packet.MovementContextEpoch);
        data[13] = (byte)packet.SectorId;
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(14), packet.ServerTick);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MovementContextPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.MovementContext)
            return false;

        uint entityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1));
        ulong epoch = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(5));
        // Sector is one byte cast to SectorId. IsKnownSector then rejects any value the topology
        // does not define.
        var sector = (SectorId)data[13];
        ulong serverTick = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(14));
        if (entityId == 0 || epoch == 0 || !IsKnownSector(sector))
            return false;

        packet = new MovementContextPacket(entityId, epoch, sector, serverTick);
        return true;
    }

    private static bool IsKnownSector(SectorId sector) => SectorTopology.IsKnown(sector);
}
