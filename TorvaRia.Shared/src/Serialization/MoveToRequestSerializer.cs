/*
 * Encodes a move-to request as 21 bytes, laid out as in the summary. Writing and reading both
 * require finite destination coordinates and a nonzero movement context epoch. The input sequence
 * is not range-checked, so 0 is accepted.
 */
using TorvaRia.Shared.Packets;
using System.Buffers.Binary;

namespace TorvaRia.Shared.Serialization;

/// <summary>
/// Serializzatore binario per MoveToRequestPacket.
///
/// Layout:
/// [0]      PacketType
/// [1..4]   InputSequence    uint32 little-endian
/// [5..8]   DestinationX     float little-endian
/// [9..12]  DestinationZ     float little-endian
/// [13..20] Epoch            uint64 little-endian
/// </summary>
public static class MoveToRequestSerializer
{
    public const int PacketSize = 21;

    public static byte[] Serialize(MoveToRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.MoveToRequest)
        {
            throw new ArgumentException("PacketType non valido per MoveToRequest.", nameof(packet));
        }

        // Coordinates must be finite (no NaN or infinity). TryDeserialize applies the same rule to
        // decoded values.
        if (!float.IsFinite(packet.DestinationX) || !float.IsFinite(packet.DestinationZ))
        {
            throw new ArgumentException("La destinazione deve contenere coordinate finite.", nameof(packet));
        }


        // An epoch of 0 is refused here and again on read.
        if (packet.MovementContextEpoch == 0)
            throw new ArgumentException("Contesto movimento non valido.", nameof(packet));
        byte[] data = new byte[PacketSize];
        data[0] = (byte)PacketType.MoveToRequest;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.InputSequence);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(5, 4), packet.DestinationX);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(9, 4), packet.DestinationZ);
        // The open-ended span starts at 13, leaving exactly the 8 bytes that the epoch needs.
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(13), packet.MovementContextEpoch);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MoveToRequestPacket packet)
    {
        packet = default;

        // The length is checked first. The header type returned by PacketHeaderSerializer must
        // then match MoveToRequest.
        if (data.Length != PacketSize || !PacketHeaderSerializer.TryDeserialize(data, out var header) || header.Type != PacketType.MoveToRequest)
        {
            return false;
        }

        uint sequence = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        float x = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(5, 4));
        float z = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(9, 4));

        if (!float.IsFinite(x) || !float.IsFinite(z))
        {
            return false;
        }

        // The slice from 13 to the end is exactly 8 bytes because the length was fixed at 21
        // above.
        ulong epoch = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(13));
        if (epoch == 0) return false;

        packet = new MoveToRequestPacket(sequence, x, z, epoch);
        return true;
    }
}
