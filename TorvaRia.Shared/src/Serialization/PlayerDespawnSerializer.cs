/*
 * Encodes a player's removal as five bytes, the type byte and the little-endian entity id.
 * Serialize reports a wrong header type and a zero id with separate exceptions. TryDeserialize
 * checks the exact length, then lets PacketHeaderSerializer reject undefined or None type bytes
 * before it requires the PlayerDespawn type and a nonzero id.
 */
using System;
using TorvaRia.Shared.Packets;
using System.Buffers.Binary;

namespace TorvaRia.Shared.Serialization;

public static class PlayerDespawnSerializer
{
    public const int PacketSize = 5;

    public static byte[] Serialize(PlayerDespawnPacket packet)
    {
        if (packet.Header.Type != PacketType.PlayerDespawn)
        {
            throw new ArgumentException("PacketType non valido per PlayerDespawn.", nameof(packet));
        }

        if (packet.PlayerEntityId == 0)
        {
            throw new ArgumentException("PlayerEntityId deve essere maggiore di zero.", nameof(packet));
        }

        var buffer = new byte[PacketSize];
        buffer[0] = (byte)PacketType.PlayerDespawn;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(1, 4), packet.PlayerEntityId);
        return buffer;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out PlayerDespawnPacket packet)
    {
        packet = default;

        // Checking the length first means the header reader and the slice at offset 1 both see
        // exactly five bytes.
        if (data.Length != PacketSize)
        {
            return false;
        }

        if (!PacketHeaderSerializer.TryDeserialize(data, out var header))
        {
            return false;
        }

        if (header.Type != PacketType.PlayerDespawn)
        {
            return false;
        }

        var playerEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));

        if (playerEntityId == 0)
        {
            return false;
        }

        packet = new PlayerDespawnPacket(playerEntityId);
        return true;
    }
}
