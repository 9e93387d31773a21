/*
 * Serializes the array switch request and the array state packet, both of which begin with a type
 * byte and a 32-byte zero-padded ASCII array id. The state packet adds a 64-bit little-endian
 * next-ready tick at offset 33. Each id must satisfy ArrayCatalog.Exists both when writing and
 * after reading, so an id unknown to the catalog throws ArgumentException in Serialize and makes
 * the Try methods return false.
 */
using System.Buffers.Binary;
using System.Text;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ArraySerializer
{
    public const int ArrayIdSize = 32;
    /// <summary>
    /// 1 + 32 = 33 bytes; StateSize adds 8 for the tick, giving 41.
    /// </summary>
    public const int RequestSize = 1 + ArrayIdSize;
    public const int StateSize = RequestSize + sizeof(ulong);

    public static byte[] Serialize(ArraySwitchRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.ArraySwitchRequest || !ArrayCatalog.Exists(packet.ArrayId))
        {
            throw new ArgumentException("ArraySwitchRequest non valido.", nameof(packet));
        }
        byte[] data = new byte[RequestSize];
        data[0] = (byte)PacketType.ArraySwitchRequest;
        WriteId(data.AsSpan(1, ArrayIdSize), packet.ArrayId);
        return data;
    }

    public static bool TryDeserializeRequest(ReadOnlySpan<byte> data, out ArraySwitchRequestPacket packet)
    {
        packet = default;
        if (data.Length != RequestSize
            || !PacketHeaderSerializer.TryDeserialize(data, out PacketHeader header)
            || header.Type != PacketType.ArraySwitchRequest
            || !TryReadId(data.Slice(1, ArrayIdSize), out string id)
            || !ArrayCatalog.Exists(id))
        {
            return false;
        }
        packet = new ArraySwitchRequestPacket(id);
        return true;
    }

    public static byte[] Serialize(ArrayStatePacket packet)
    {
        if (packet.Header.Type != PacketType.ArrayState || !ArrayCatalog.Exists(packet.ArrayId))
        {
            throw new ArgumentException("ArrayState non valido.", nameof(packet));
        }
        byte[] data = new byte[StateSize];
        data[0] = (byte)PacketType.ArrayState;
        WriteId(data.AsSpan(1, ArrayIdSize), packet.ArrayId);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(RequestSize, sizeof(ulong)), packet.NextReadyTick);
        return data;
    }

    public static bool TryDeserializeState(ReadOnlySpan<byte> data, out ArrayStatePacket packet)
    {
        packet = default;
        if (data.Length != StateSize
            || !PacketHeaderSerializer.TryDeserialize(data, out PacketHeader header)
            || header.Type != PacketType.ArrayState
            || !TryReadId(data.Slice(1, ArrayIdSize), out string id)
            || !ArrayCatalog.Exists(id))
        {
            return false;
        }
        // The tick is taken as-is; any 64-bit value is accepted.
        packet = new ArrayStatePacket(id, BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(RequestSize, sizeof(ulong))));
        return true;
    }

    private static void WriteId(Span<byte> destination, string arrayId)
    {
        // Zeroing the field first provides the trailing padding that TryReadId demands.
        destination.Clear();
        Encoding.ASCII.GetBytes(arrayId, destination);
    }

    private static bool TryReadId(ReadOnlySpan<byte> source, out string arrayId)
    {
        arrayId = string.Empty;
        int length = source.IndexOf((byte)0);
        if (length < 0)
        {
            length = source.Length;
        }
        for (int i = 0; i < source.Length; i++)
        {
            byte value = source[i];
            // Bytes before the first zero must be printable ASCII (32 to 126), and every byte
            // after it must be zero. So 'gate' plus 28 zeros parses, while 'ga', a zero, then 't'
            // fails. A field with no zero is read as a full 32-character id.
            if (i < length ? value is < 32 or > 126 : value != 0)
            {
                return false;
            }
        }
        // An all-zero field yields length 0 and is rejected.
        if (length == 0)
        {
            return false;
        }
        arrayId = Encoding.ASCII.GetString(source[..length]);
        return true;
    }
}
