/*
 * Packs a player's start or stop firing request into six bytes: the type byte, the action byte and
 * the little-endian target NPC id. The same pairing rule is checked on write and on read.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializzatore binario stretto della decisione utente di attaccare un NPC.</summary>
public static class NpcFireRequestSerializer
{
    public const int PacketSize = 6;

    public static byte[] Serialize(NpcFireRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.NpcFireRequest || !IsValid(packet.Action, packet.TargetNpcEntityId))
            throw new ArgumentException("NpcFireRequest non valido.", nameof(packet));

        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.NpcFireRequest;
        data[1] = (byte)packet.Action;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(2, 4), packet.TargetNpcEntityId);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out NpcFireRequestPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.NpcFireRequest) return false;
        // The cast keeps any byte value, and IsValid rejects it unless it equals Start or Stop.
        CombatFireAction action = (CombatFireAction)data[1];
        uint target = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(2, 4));
        if (!IsValid(action, target)) return false;
        packet = new NpcFireRequestPacket(action, target);
        return true;
    }

    /// <summary>
    /// Start needs a nonzero target and Stop must carry target 0, so (Start, 7) and (Stop, 0) pass
    /// while (Stop, 7), (Start, 0) and any other action fail.
    /// </summary>
    private static bool IsValid(CombatFireAction action, uint target) =>
        action == CombatFireAction.Start && target != 0 ||
        action == CombatFireAction.Stop && target == 0;
}
