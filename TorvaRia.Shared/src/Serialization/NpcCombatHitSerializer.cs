/*
 * Converts a combat hit between a player and an NPC to and from a fixed 28-byte little-endian
 * record. Both directions run the same IsValid check, so a packet that Serialize would reject is
 * also refused by TryDeserialize. Serialize throws ArgumentException on a wrong header type or
 * invalid fields, while TryDeserialize returns false and leaves the out value at default.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializzatore binario stretto del colpo laser volato server-side.</summary>
public static class NpcCombatHitSerializer
{
    /// <summary>
    /// Byte 0 type, 1 direction, 2-5 player id, 6-9 NPC id, 10-13 shield damage, 14-17 hull damage,
    /// 18-25 server tick, 26 ammunition, 27 outcome: 1+1+4+4+4+4+8+1+1 = 28.
    /// </summary>
    public const int PacketSize = 28;

    public static byte[] Serialize(NpcCombatHitPacket packet)
    {
        if (packet.Header.Type != PacketType.NpcCombatHit || !IsValid(packet))
            throw new ArgumentException("NpcCombatHit non valido.", nameof(packet));

        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.NpcCombatHit;
        data[1] = (byte)packet.Direction;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(2, 4), packet.PlayerEntityId);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(6, 4), packet.NpcEntityId);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(10, 4), packet.ShieldDamage);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(14, 4), packet.HullDamage);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(18, 8), packet.ServerTick);
        data[26] = (byte)packet.LaserAmmunitionType;
        data[27] = (byte)packet.Outcome;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out NpcCombatHitPacket packet)
    {
        packet = default;
        // Length and type byte are checked before any slice is read, so the fixed offsets below
        // never run past the span.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.NpcCombatHit) return false;
        NpcCombatHitPacket candidate = new(
            (NpcCombatDirection)data[1],
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(2, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(6, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(10, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(data.Slice(14, 4)),
            BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(18, 8)),
            (LaserAmmunitionType)data[26],
            (CombatShotOutcome)data[27]);
        // The enum casts above accept any byte, so undefined directions or outcomes are caught
        // here rather than at the cast.
        if (!IsValid(candidate)) return false;
        packet = candidate;
        return true;
    }

    private static bool IsValid(NpcCombatHitPacket packet)
    {
        if (packet.Direction is not (NpcCombatDirection.PlayerToNpc or NpcCombatDirection.NpcToPlayer) ||
            packet.PlayerEntityId == 0 ||
            packet.NpcEntityId == 0)
            return false;
        // A player shot must carry an ammunition type known to LaserAmmunitionRules, while an NPC
        // shot must carry None.
        if (packet.Direction == NpcCombatDirection.PlayerToNpc &&
            !LaserAmmunitionRules.TryGet(packet.LaserAmmunitionType, out _))
            return false;
        if (packet.Direction == NpcCombatDirection.NpcToPlayer &&
            packet.LaserAmmunitionType != LaserAmmunitionType.None)
            return false;
        if (!float.IsFinite(packet.ShieldDamage) || packet.ShieldDamage < 0f ||
            !float.IsFinite(packet.HullDamage) || packet.HullDamage < 0f ||
            !Enum.IsDefined(packet.Outcome))
            return false;
        // A Miss must deal exactly zero of both damages, and any other outcome needs at least one
        // positive amount, e.g. shield 0 and hull 12.5 passes as a hit but fails as a Miss.
        return packet.Outcome == CombatShotOutcome.Miss
            ? packet.ShieldDamage == 0f && packet.HullDamage == 0f
            : packet.ShieldDamage > 0f || packet.HullDamage > 0f;
    }
}
