/*
 * Writes and reads the drop despawn notice: a type byte followed by the little-endian 32-bit id of
 * the drop to remove. Serialize throws on a wrong header type or a zero id. TryDeserialize returns
 * false on a wrong length, a wrong type byte or a zero id, so id 0 never travels in either
 * direction.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class DropDespawnSerializer
{
    /// <summary>
    /// The id sits at bytes 1 to 4.
    /// </summary>
    public const int PacketSize = PacketHeader.Size + sizeof(uint);

    public static byte[] Serialize(DropDespawnPacket packet)
    {
        if (packet.Header.Type != PacketType.DropDespawn || packet.DropEntityId == 0)
        {
            throw new ArgumentException("DropDespawn non valido.", nameof(packet));
        }

        var result = new byte[PacketSize];
        result[0] = (byte)PacketType.DropDespawn;
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(1, sizeof(uint)), packet.DropEntityId);
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out DropDespawnPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.DropDespawn)
        {
            return false;
        }

        // The id is read only after the length check guarantees bytes 1 to 4 exist.
        var dropEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, sizeof(uint)));
        // Zero is rejected as a drop id here, matching the refusal in Serialize.
        if (dropEntityId == 0)
        {
            return false;
        }

        packet = new DropDespawnPacket(dropEntityId);
        return true;
    }
}
