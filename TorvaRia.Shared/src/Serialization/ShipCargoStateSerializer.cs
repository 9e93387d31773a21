/*
 * Converts a ship's cargo state to a fixed 25-byte array and back. The layout is the packet type,
 * an eight-byte ship id, a two-byte capacity, then seven two-byte resource amounts, all
 * little-endian. Both directions accept a packet only if the ship id is positive and the capacity
 * matches a value in a set built once from the shared ship catalog and the CPU cargo multipliers.
 */
using TorvaRia.Shared.Packets;
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using System.Collections.Generic;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serialises the authoritative persistent cargo of the pilot's ship.</summary>
public static class ShipCargoStateSerializer
{
    /// <summary>Number of bytes in the `ShipCargoState` packet.</summary>
    public const int PacketSize = 25;

    public static byte[] Serialize(ShipCargoStatePacket packet)
    {
        // The header type is checked here along with the contents; TryDeserialize checks the type
        // byte on the wire instead.
        if (packet.Header.Type != PacketType.ShipCargoState || !IsValid(packet))
            throw new ArgumentException("ShipCargoState non valido.", nameof(packet));

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.ShipCargoState;
        // The ship id sits at 1-8 and the capacity at 9-10, then the seven resources follow in
        // fixed order at offsets 11 through 24.
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(1), packet.PersistentShipId);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(9), packet.Capacity);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(11), packet.Ferrite);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(13), packet.Silicium);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(15), packet.Cobalt);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(17), packet.Pyronite);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(19), packet.Cryonite);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(21), packet.Valkyrium);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(23), packet.Darkmatter);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ShipCargoStatePacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.ShipCargoState)
            return false;

        var candidate = new ShipCargoStatePacket(
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(1, 8)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(9, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(11, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(13, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(15, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(17, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(19, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(21, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(23, 2)));
        // Validation looks only at the ship id and the capacity; the resource amounts are kept as
        // read.
        if (!IsValid(candidate))
            return false;

        packet = candidate;
        return true;
    }

    /// <summary>
    /// Collects every capacity a known ship type can have, by combining each ship's base cargo
    /// capacity with each CPU cargo multiplier through CpuCatalog.CargoCapacity. Types with no
    /// legacy ship entry add nothing, and equal results collapse into a single set entry.
    /// </summary>
    private static HashSet<ushort> BuildCapacities()
    {
        var capacities = new HashSet<ushort>();
        foreach (var type in Enum.GetValues<ShipType>())
        {
            if (SharedDataCatalog.Current.TryGetLegacyShip(type, out var ship))
            {
                foreach (var multiplier in CpuCatalog.CargoMultipliers)
                    capacities.Add(CpuCatalog.CargoCapacity(ship.CargoCapacity, multiplier));
            }
        }
        return capacities;
    }

    /// <summary>
    /// The set is built once, when the class is first initialised, from SharedDataCatalog.Current
    /// as it is at that moment.
    /// </summary>
    private static readonly HashSet<ushort> Capacities = BuildCapacities();

    /// <summary>
    /// A capacity is valid only if it exactly matches one of the precomputed values.
    /// </summary>
    private static bool IsValid(ShipCargoStatePacket packet) =>
        packet.PersistentShipId > 0 && Capacities.Contains(packet.Capacity);
}
