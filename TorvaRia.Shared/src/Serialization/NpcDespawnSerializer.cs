/*
 * Encodes the removal of an NPC as five bytes, the type byte followed by the little-endian entity
 * id. Id 0 is refused in both directions, by an ArgumentException on write and a false return on
 * read.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializzatore binario stretto della rimozione server-driven di un NPC.</summary>
public static class NpcDespawnSerializer
{
    public const int PacketSize = 5;

    public static byte[] Serialize(NpcDespawnPacket packet)
    {
        if (packet.Header.Type != PacketType.NpcDespawn || packet.NpcEntityId == 0)
            throw new ArgumentException("NpcDespawn non valido.", nameof(packet));

        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.NpcDespawn;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.NpcEntityId);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out NpcDespawnPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.NpcDespawn) return false;
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        // Zero is never accepted as an entity id, so a frame carrying it is dropped.
        if (id == 0) return false;
        packet = new NpcDespawnPacket(id);
        return true;
    }
}
