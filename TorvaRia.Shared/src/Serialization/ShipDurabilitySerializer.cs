/*
 * Converts one ship's runtime hull and shield to a 13-byte array and back. The layout is the
 * packet type, a four-byte player entity id, then hull and shield as little-endian 32-bit floats.
 * Both directions apply the same IsValid.
 */
using TorvaRia.Shared.Packets;
using System;
using System.Buffers.Binary;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serialises the authoritative runtime hull and shield of one ship.</summary>
public static class ShipDurabilitySerializer
{
    /// <summary>Number of bytes in the `ShipDurability` packet.</summary>
    public const int PacketSize = 13;
    public static byte[] Serialize(ShipDurabilityPacket packet)
    {
        if (packet.Header.Type != PacketType.ShipDurability || !IsValid(packet.PlayerEntityId, packet.Hull, packet.Shield))
        {
            throw new ArgumentException("ShipDurability non valido.", nameof(packet));
        }

        // The packet is built on the stack and copied to a heap array once, with ToArray.
        Span<byte> data = stackalloc byte[PacketSize];
        data[0] = (byte)PacketType.ShipDurability;
        BinaryPrimitives.WriteUInt32LittleEndian(data[1..5], packet.PlayerEntityId);
        BinaryPrimitives.WriteSingleLittleEndian(data[5..9], packet.Hull);
        BinaryPrimitives.WriteSingleLittleEndian(data[9..13], packet.Shield);
        return data.ToArray();
    }
    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ShipDurabilityPacket packet)
    {
        packet = default;
        // The length is checked first, then the header is read through PacketHeaderSerializer and
        // its type is compared.
        if (data.Length != PacketSize || !PacketHeaderSerializer.TryDeserialize(data, out var header) ||
            header.Type != PacketType.ShipDurability)
        {
            return false;
        }

        uint playerEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data[1..5]);
        float hull = BinaryPrimitives.ReadSingleLittleEndian(data[5..9]);
        float shield = BinaryPrimitives.ReadSingleLittleEndian(data[9..13]);
        if (!IsValid(playerEntityId, hull, shield))
        {
            return false;
        }

        packet = new ShipDurabilityPacket(playerEntityId, hull, shield);
        return true;
    }
    /// <summary>
    /// Entity id 0 is rejected. Hull and shield must be finite and non-negative, so NaN, infinities
    /// and negative values fail, while zero passes; no upper bound is checked.
    /// </summary>
    private static bool IsValid(uint playerEntityId, float hull, float shield) =>
        playerEntityId != 0 && float.IsFinite(hull) && hull >= 0f && float.IsFinite(shield) && shield >= 0f;
}
