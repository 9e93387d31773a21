/*
 * Round-trips a ping as five bytes: the Ping type byte and a little-endian 32-bit sequence id.
 * Serialize writes the fixed type byte rather than reading the packet's header, and every sequence
 * id, including 0, is accepted on read.
 */
using System;
using TorvaRia.Shared.Packets;
using System.Buffers.Binary;

namespace TorvaRia.Shared.Serialization;

public static class PingSerializer
{
    public const int PacketSize = 5;

    public static byte[] Serialize(PingPacket packet)
    {
        var buffer = new byte[PacketSize];
        buffer[0] = (byte)PacketType.Ping;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(1, 4), packet.SequenceId);
        return buffer;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out PingPacket packet)
    {
        packet = default;

        if (data.Length != PacketSize)
        {
            return false;
        }

        if (data[0] != (byte)PacketType.Ping)
        {
            return false;
        }

        var sequenceId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        packet = new PingPacket(sequenceId);
        return true;
    }
}
