/*
 * Encodes a combat hit as 19 little-endian bytes: the type, the attacker and target entity ids,
 * shield and hull damage as 4-byte floats, the ammunition type and the outcome. Both directions
 * run the same IsValid check, so the damage values and the outcome must agree before a packet is
 * written or accepted.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializza la risoluzione autoritativa di un impatto laser.</summary>
public static class CombatHitSerializer
{
    /// <summary>
    /// 1 type + 4 attacker + 4 target + 4 shield + 4 hull + 1 ammunition + 1 outcome.
    /// </summary>
    public const int PacketSize = 19;

    public static byte[] Serialize(CombatHitPacket packet)
    {
        if (packet.Header.Type != PacketType.CombatHit ||
            !IsValid(packet.AttackerPlayerEntityId, packet.TargetPlayerEntityId, packet.ShieldDamage,
                packet.HullDamage, packet.LaserAmmunitionType, packet.Outcome))
        {
            throw new ArgumentException("CombatHit non valido.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)packet.Header.Type;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.AttackerPlayerEntityId);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(5, 4), packet.TargetPlayerEntityId);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(9, 4), packet.ShieldDamage);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(13, 4), packet.HullDamage);
        data[17] = (byte)packet.LaserAmmunitionType;
        data[18] = (byte)packet.Outcome;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out CombatHitPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize ||
            !PacketHeaderSerializer.TryDeserialize(data, out var header) ||
            header.Type != PacketType.CombatHit)
        {
            return false;
        }

        var attacker = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        var target = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, 4));
        var shieldDamage = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(9, 4));
        var hullDamage = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(13, 4));
        // Both enum bytes are cast unchecked; IsValid rejects ammunition types that
        // LaserAmmunitionRules does not recognise and outcomes that are not defined.
        var ammunitionType = (LaserAmmunitionType)data[17];
        var outcome = (CombatShotOutcome)data[18];
        if (!IsValid(attacker, target, shieldDamage, hullDamage, ammunitionType, outcome))
            return false;

        packet = new CombatHitPacket(attacker, target, shieldDamage, hullDamage, ammunitionType, outcome);
        return true;
    }

    /// <summary>
    /// Ids must be nonzero and different, and damage must be finite and non-negative, so NaN or
    /// infinity fails. A Miss must carry zero shield and hull damage, and any other outcome needs
    /// at least one positive value. For example, a non-miss with 0 and 0 is rejected, and so is a
    /// Miss with shield 0.5.
    /// </summary>
    private static bool IsValid(uint attacker, uint target, float shieldDamage, float hullDamage,
        LaserAmmunitionType ammunitionType, CombatShotOutcome outcome) =>
        attacker != 0 && target != 0 && attacker != target &&
        LaserAmmunitionRules.TryGet(ammunitionType, out _) &&
        float.IsFinite(shieldDamage) && shieldDamage >= 0 &&
        float.IsFinite(hullDamage) && hullDamage >= 0 &&
        Enum.IsDefined(outcome) &&
        (outcome == CombatShotOutcome.Miss
            ? shieldDamage == 0 && hullDamage == 0
            : shieldDamage > 0 || hullDamage > 0);
}
