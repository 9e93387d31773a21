/*
 * Encodes an NPC spawn as six bytes: the type byte, the little-endian entity id in bytes 1-4 and
 * the sector id in byte 5. A nonzero id and a sector recognised by SectorTopology are required
 * both on write and on read.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializzatore binario stretto dello spawn configurato autoritativamente di un NPC.</summary>
public static class NpcSpawnSerializer
{
    public const int PacketSize = 6;

    public static byte[] Serialize(NpcSpawnPacket packet)
    {
        if (packet.Header.Type != PacketType.NpcSpawn || packet.NpcEntityId == 0 ||
            !IsValidSector(packet.SectorId))
            throw new ArgumentException("NpcSpawn non valido.", nameof(packet));
        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.NpcSpawn;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.NpcEntityId);
        data[5] = (byte)packet.SectorId;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out NpcSpawnPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.NpcSpawn) return false;
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        // Any byte casts to SectorId, and the IsKnown check below decides whether it names a real
        // sector.
        SectorId sector = (SectorId)data[5];
        if (id == 0 || !IsValidSector(sector)) return false;
        packet = new NpcSpawnPacket(id, sector);
        return true;
    }

    private static bool IsValidSector(SectorId sector) =>
        SectorTopology.IsKnown(sector);
}
