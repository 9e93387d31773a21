/*
 * Carries the authoritative state of one NPC in a fixed 34-byte record: id, behaviour type, hull
 * and shield, lifecycle state, server and respawn ticks, species network id and variant. Serialize
 * and TryDeserialize share IsValid, so the same field combinations are accepted in both
 * directions.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>
/// Serializzatore binario stretto dello stato autoritativo NPC.
/// </summary>
public static class NpcStateSerializer
{
    /// <summary>
    /// 1 type + 4 id + 1 NpcType + 4 hull + 4 shield + 1 state + 8 tick + 8 respawn tick + 2
    /// species + 1 variant = 34.
    /// </summary>
    public const int PacketSize = 34;

    public static byte[] Serialize(NpcStatePacket packet)
    {
        if (packet.Header.Type != PacketType.NpcState || !IsValid(packet))
            throw new ArgumentException("NpcState non valido.", nameof(packet));
        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.NpcState;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.NpcEntityId);
        data[5] = (byte)packet.Type;
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(6, 4), packet.Hull);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(10, 4), packet.Shield);
        data[14] = (byte)packet.State;
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(15, 8), packet.ServerTick);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(23, 8), packet.RespawnAtTick);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(31, 2), packet.SpeciesNetworkId);
        data[33] = (byte)packet.Variant;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out NpcStatePacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.NpcState) return false;
        NpcStatePacket candidate = new(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            (NpcType)data[5],
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(6, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(10, 4)),
            (NpcLifecycleState)data[14],
            BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(15, 8)),
            BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(23, 8)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(31, 2)),
            (NpcVariant)data[33]);
        if (!IsValid(candidate)) return false;
        packet = candidate;
        return true;
    }

    /// <summary>
    /// Species 0 is accepted without a catalog lookup, and any other value must resolve through
    /// NpcCatalog. The lifecycle state decides the rest: Active needs hull above 0 and respawn tick
    /// 0, while Wreck needs hull and shield both 0 and a respawn tick later than the server tick,
    /// e.g. tick 100 with respawn 160 passes but respawn 100 fails.
    /// </summary>
    private static bool IsValid(NpcStatePacket packet) =>
        packet.NpcEntityId != 0 &&
        Enum.IsDefined(packet.Variant) &&
        (packet.SpeciesNetworkId == 0 || NpcCatalog.TryGetByNetworkId(packet.SpeciesNetworkId, out _)) &&
        (packet.Type is NpcType.Passive or NpcType.Aggressive) &&
        float.IsFinite(packet.Hull) && packet.Hull >= 0f &&
        float.IsFinite(packet.Shield) && packet.Shield >= 0f &&
        ((packet.State == NpcLifecycleState.Active && packet.Hull > 0f && packet.RespawnAtTick == 0) ||
         (packet.State == NpcLifecycleState.Wreck && packet.Hull == 0f && packet.Shield == 0f && packet.RespawnAtTick > packet.ServerTick));
}
