/*
 * Encodes a pong as a type byte plus the sequence id in little-endian order, 5 bytes in all;
 * neither direction restricts the sequence id, so zero round-trips.
 */
using System.Buffers.Binary;

using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class PongSerializer
{
    public const int PacketSize = 5;

    public static byte[] Serialize(PongPacket packet)
    {
        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.Pong;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1), packet.SequenceId);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out PongPacket packet)
    {
        packet = default;

        if (data.Length != PacketSize)
        {
            return false;
        }

        // Only the length and the type byte are checked before the id is read.
        if (data[0] != (byte)PacketType.Pong)
        {
            return false;
        }

        var sequenceId = BinaryPrimitives.ReadUInt32LittleEndian(data[1..5]);
        packet = new PongPacket(sequenceId);
        return true;
    }
}
