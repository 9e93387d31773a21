/*
 * Encodes a player spawn as a fixed 5-byte frame: a type byte followed by the entity id as a
 * little-endian 32-bit integer. It decodes the frame back under the same rules.
 */
using System.Buffers.Binary;

using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class PlayerSpawnSerializer
{
    public const int PacketSize = 5;

    public static byte[] Serialize(PlayerSpawnPacket packet)
    {
        if (packet.Header.Type != PacketType.PlayerSpawn)
        {
            throw new ArgumentException("PacketType non valido per PlayerSpawn.", nameof(packet));
        }

        // Zero is rejected here and again on decode, so an entity id of zero never crosses the
        // wire in this packet.
        if (packet.PlayerEntityId == 0)
        {
            throw new ArgumentException("PlayerEntityId deve essere maggiore di zero.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.PlayerSpawn;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1), packet.PlayerEntityId);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out PlayerSpawnPacket packet)
    {
        packet = default;

        if (data.Length != PacketSize)
        {
            return false;
        }

        // The header decoder is consulted first, and the type is then checked here as well before
        // the id is read.
        if (!PacketHeaderSerializer.TryDeserialize(data, out var header))
        {
            return false;
        }

        if (header.Type != PacketType.PlayerSpawn)
        {
            return false;
        }

        var playerEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data[1..5]);
        if (playerEntityId == 0)
        {
            return false;
        }
        packet = new PlayerSpawnPacket(playerEntityId);
        return true;
    }
}
