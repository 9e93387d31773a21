/*
 * Encodes a 6-byte fire request: a type byte, an action byte and a little-endian 4-byte target
 * player entity id. Serialize and TryDeserialize share IsValid, so both accept only a Start that
 * names a target or a Stop that names none.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializza richieste server-authoritative di fuoco persistente.</summary>
public static class CombatFireRequestSerializer
{
    public const int PacketSize = 6;

    public static byte[] Serialize(CombatFireRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.CombatFireRequest ||
            !IsValid(packet.Action, packet.TargetPlayerEntityId))
        {
            throw new ArgumentException("CombatFireRequest non valido.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)packet.Header.Type;
        data[1] = (byte)packet.Action;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(2, 4), packet.TargetPlayerEntityId);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out CombatFireRequestPacket packet)
    {
        packet = default;
        // An exact length is required, and PacketHeaderSerializer parses the header before the
        // type is compared.
        if (data.Length != PacketSize ||
            !PacketHeaderSerializer.TryDeserialize(data, out var header) ||
            header.Type != PacketType.CombatFireRequest)
        {
            return false;
        }

        var action = (CombatFireAction)data[1];
        var target = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(2, 4));
        if (!IsValid(action, target)) return false;

        packet = new CombatFireRequestPacket(action, target);
        return true;
    }

    /// <summary>
    /// Start requires a nonzero target and Stop requires target 0. For example, Stop with target 7,
    /// or any other action byte, returns false.
    /// </summary>
    private static bool IsValid(CombatFireAction action, uint targetPlayerEntityId) =>
        action == CombatFireAction.Start && targetPlayerEntityId != 0 ||
        action == CombatFireAction.Stop && targetPlayerEntityId == 0;
}
