/*
 * Encodes a movement input as 16 bytes, laid out as in the summary. The three axis values travel
 * as signed bytes. Only the header type and a nonzero epoch are validated. The sequence and axis
 * values pass through unchecked.
 */
using TorvaRia.Shared.Packets;
using System.Buffers.Binary;

namespace TorvaRia.Shared.Serialization;

/// <summary>
/// Serializzatore binario per MovementInputPacket.
///
/// Layout:
/// [0]      PacketType
/// [1..4]   InputSequence    uint32 little-endian
/// [5]      MoveX            sbyte
/// [6]      MoveY            sbyte
/// [7]      MoveZ            sbyte
/// [8..15]  Epoch            uint64 little-endian
/// </summary>
public static class MovementInputSerializer
{
    public const int PacketSize = 16;

    public static byte[] Serialize(MovementInputPacket packet)
    {
        if (packet.Header.Type != PacketType.MovementInput)
        {
            throw new ArgumentException("PacketType non valido per MovementInput.", nameof(packet));
        }


        // An epoch of 0 is refused on write and again on read.
        if (packet.MovementContextEpoch == 0)
            throw new ArgumentException("Contesto movimento non valido.", nameof(packet));
        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.MovementInput;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.InputSequence);
        // Casting sbyte to byte keeps the bit pattern. For example, -1 is written as 0xFF and read
        // back as -1 by the sbyte cast in TryDeserialize.
        data[5] = (byte)packet.MoveX;
        data[6] = (byte)packet.MoveY;
        data[7] = (byte)packet.MoveZ;
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(8), packet.MovementContextEpoch);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MovementInputPacket packet)
    {
        packet = default;

        // The exact length is checked before the header is parsed, so trailing bytes cause
        // rejection.
        if (data.Length != PacketSize)
        {
            return false;
        }

        if (!PacketHeaderSerializer.TryDeserialize(data, out var header))
        {
            return false;
        }

        if (header.Type != PacketType.MovementInput)
        {
            return false;
        }

        uint sequence = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        sbyte moveX = (sbyte)data[5];
        sbyte moveY = (sbyte)data[6];
        sbyte moveZ = (sbyte)data[7];
        // The slice from 8 to the end is exactly 8 bytes because the length is fixed at 16.
        ulong epoch = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(8));
        if (epoch == 0) return false;

        packet = new MovementInputPacket(sequence, moveX, moveY, moveZ, epoch);
        return true;
    }
}
