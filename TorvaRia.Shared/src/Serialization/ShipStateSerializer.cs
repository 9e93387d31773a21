/*
 * Converts ship state packets to and from an 11-byte little-endian layout of type byte, player
 * entity id, ship type byte, 32-bit float maximum speed and a heavy laser flag byte, validating
 * the same fields in both directions.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ShipStateSerializer
{
    public const int PacketSize = 11;

    public static byte[] Serialize(ShipStatePacket packet)
    {
        if (packet.Header.Type != PacketType.ShipState
            || !IsValid(packet.PlayerEntityId, packet.ShipType, packet.MaximumSpeed))
        {
            throw new ArgumentException("ShipState non valido.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.ShipState;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.PlayerEntityId);
        data[5] = (byte)packet.ShipType;
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(6, 4), packet.MaximumSpeed);
        // The flag is stored as 0 or 1, and TryDeserialize rejects any other byte, so decoding
        // returns the same bool.
        data[10] = packet.HeavyLaserBeam ? (byte)1 : (byte)0;
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ShipStatePacket packet)
    {
        packet = default;
        if (data.Length != PacketSize
            || !PacketHeaderSerializer.TryDeserialize(data, out var header)
            || header.Type != PacketType.ShipState)
        {
            return false;
        }

        var playerEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        var shipType = (ShipType)data[5];
        var maximumSpeed = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(6, 4));
        if (!IsValid(playerEntityId, shipType, maximumSpeed) || data[10] > 1)
        {
            return false;
        }

        packet = new ShipStatePacket(playerEntityId, shipType, maximumSpeed, data[10] == 1);
        return true;
    }

    /// <summary>
    /// Maximum speed must be finite and strictly positive, so NaN, infinities, 0 and negative
    /// values fail; an undefined ship type byte fails too.
    /// </summary>
    private static bool IsValid(uint playerEntityId, ShipType shipType, float maximumSpeed) =>
        playerEntityId != 0
        && Enum.IsDefined(shipType)
        && float.IsFinite(maximumSpeed)
        && maximumSpeed > 0f;
}
