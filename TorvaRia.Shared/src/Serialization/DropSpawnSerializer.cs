/*
 * Writes and reads the packet that announces a drop. It carries an entity id, a sector, a
 * position, an item and a quantity, three ticks, an owner flag and an encrypted flag. Every field
 * has a fixed little-endian offset in a buffer of constant size. IsValid is the shared rule for
 * both directions, covering ids, finite coordinates, a zero Y, positive item and quantity,
 * strictly ordered ticks, and encrypted drops only in sectors that have encrypted caches.
 * Serialize throws on failure and TryDeserialize returns false.
 */
using System.Buffers.Binary;
using System.Numerics;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class DropSpawnSerializer
{
    public const int PacketSize =
        PacketHeader.Size + // type
        sizeof(uint) + // drop entity id
        sizeof(byte) + // sector
        sizeof(float) * 3 + // position
        sizeof(int) + // item
        sizeof(int) + // quantity
        sizeof(ulong) + sizeof(ulong) + sizeof(ulong) + // ticks
        sizeof(byte) + // owner flag
        sizeof(byte); // encrypted cache

    public static byte[] Serialize(DropSpawnPacket packet)
    {
        if (packet.Header.Type != PacketType.DropSpawn || !IsValid(packet))
        {
            throw new ArgumentException("DropSpawn non valido.", nameof(packet));
        }

        var result = new byte[PacketSize];
        result[0] = (byte)PacketType.DropSpawn;
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(1, sizeof(uint)), packet.DropEntityId);
        // The sector id is written as one byte, and the reader casts the byte back to SectorId.
        result[5] = (byte)packet.SectorId;
        // X, Y and Z fill bytes 6 to 17, then the item id and quantity take bytes 18 to 25.
        BinaryPrimitives.WriteSingleLittleEndian(result.AsSpan(6, sizeof(float)), packet.Position.X);
        BinaryPrimitives.WriteSingleLittleEndian(result.AsSpan(10, sizeof(float)), packet.Position.Y);
        BinaryPrimitives.WriteSingleLittleEndian(result.AsSpan(14, sizeof(float)), packet.Position.Z);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(18, sizeof(int)), packet.ItemDefinitionId);
        BinaryPrimitives.WriteInt32LittleEndian(result.AsSpan(22, sizeof(int)), packet.Quantity);
        // The created, exclusive-until and expires ticks occupy bytes 26, 34 and 42, eight bytes
        // each.
        BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(26, sizeof(ulong)), packet.CreatedAtTick);
        BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(34, sizeof(ulong)), packet.ExclusiveUntilTick);
        BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(42, sizeof(ulong)), packet.ExpiresAtTick);
        result[50] = packet.IsOwner ? (byte)1 : (byte)0;
        result[51] = packet.IsEncrypted ? (byte)1 : (byte)0;
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out DropSpawnPacket packet)
    {
        packet = default;
        // Both flag bytes must be 0 or 1. Other values are rejected instead of being read as true.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.DropSpawn || data[50] > 1 || data[51] > 1)
        {
            return false;
        }

        var parsed = new DropSpawnPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, sizeof(uint))), (SectorId)data[5],
            new Vector3(
                BinaryPrimitives.ReadSingleLittleEndian(data.Slice(6, sizeof(float))),
                BinaryPrimitives.ReadSingleLittleEndian(data.Slice(10, sizeof(float))),
                BinaryPrimitives.ReadSingleLittleEndian(data.Slice(14, sizeof(float)))),
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(18, sizeof(int))),
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(22, sizeof(int))),
            BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(26, sizeof(ulong))),
            BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(34, sizeof(ulong))),
            BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(42, sizeof(ulong))),
            data[50] == 1, data[51] == 1);
        // Semantic checks run on the parsed packet, the same way they run before serializing.
        if (!IsValid(parsed))
        {
            return false;
        }

        packet = parsed;
        return true;
    }

    /// <summary>
    /// Y must be exactly 0, while X and Z only need to be finite, which rejects NaN and infinities.
    /// The ticks must increase strictly, as in 100 &lt; 160 &lt; 400; equal ticks fail.
    /// </summary>
    private static bool IsValid(DropSpawnPacket packet) =>
        packet.DropEntityId != 0 && SectorTopology.IsKnown(packet.SectorId) && float.IsFinite(packet.Position.X) &&
        packet.Position.Y == 0 && float.IsFinite(packet.Position.Z) && packet.ItemDefinitionId > 0 &&
        packet.Quantity > 0 && packet.CreatedAtTick < packet.ExclusiveUntilTick &&
        packet.ExclusiveUntilTick < packet.ExpiresAtTick &&
        (!packet.IsEncrypted || WorldCacheCatalog.HasEncryptedCaches(packet.SectorId));
}
