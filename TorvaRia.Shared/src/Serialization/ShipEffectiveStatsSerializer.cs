/*
 * Converts a ship's effective combat statistics to a 31-byte array and back. The layout is the
 * packet type, an eight-byte ship id, then maximum hull, maximum shield, maximum speed and laser
 * damage as 32-bit floats, then weapon, equipment and CPU slot counts as 16-bit values, all
 * little-endian. Serialize throws and TryDeserialize returns false under the same IsValid, which
 * TryDeserialize applies to the rebuilt packet.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializes the ship's effective combat statistics.</summary>
public static class ShipEffectiveStatsSerializer
{
    /// <summary>Actual number of bytes in the packet.</summary>
    public const int PacketSize = 1 + 8 + 4 + 4 + 4 + 4 + 2 + 2 + 2;

    /// <summary>Serializes a `ShipEffectiveStatsPacket`.</summary>
    public static byte[] Serialize(ShipEffectiveStatsPacket packet)
    {
        if (!IsValid(packet))
        {
            throw new ArgumentException("ShipEffectiveStats non valido.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.ShipEffectiveStats;
        // Field offsets follow the sizes summed in PacketSize: 1, 9, 13, 17, 21, 25, 27 and 29.
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(1), packet.ShipId);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(9), packet.MaximumHull);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(13), packet.MaximumShield);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(17), packet.MaximumSpeed);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(21), packet.LaserDamage);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(25), packet.WeaponSlots);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(27), packet.EquipmentSlots);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(29), packet.CpuSlots);
        return data;
    }

    /// <summary>Attempts to deserialize a `ShipEffectiveStatsPacket`.</summary>
    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ShipEffectiveStatsPacket packet)
    {
        packet = default;

        // The length must be exactly 31 bytes, and the type byte must match.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.ShipEffectiveStats)
        {
            return false;
        }

        var candidate = new ShipEffectiveStatsPacket(
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(1, 8)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(9, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(13, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(17, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(21, 4)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(25, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(27, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(29, 2)));
        if (!IsValid(candidate))
        {
            return false;
        }

        packet = candidate;
        return true;
    }

    /// <summary>
    /// The header type is checked here, so the check applies in both directions. The ship id must
    /// be positive. Maximum hull and speed must be strictly positive, while shield and laser damage
    /// may be zero, and all four floats must be finite. Only the CPU slot count has an upper bound,
    /// MaximumSlots; weapon and equipment slots are kept as they are.
    /// </summary>
    private static bool IsValid(ShipEffectiveStatsPacket packet) =>
        packet.Header.Type == PacketType.ShipEffectiveStats &&
        packet.ShipId > 0 &&
        float.IsFinite(packet.MaximumHull) && packet.MaximumHull > 0f &&
        float.IsFinite(packet.MaximumShield) && packet.MaximumShield >= 0f &&
        float.IsFinite(packet.MaximumSpeed) && packet.MaximumSpeed > 0f &&
        float.IsFinite(packet.LaserDamage) && packet.LaserDamage >= 0f &&
        packet.CpuSlots <= Data.CpuCatalog.MaximumSlots;
}
