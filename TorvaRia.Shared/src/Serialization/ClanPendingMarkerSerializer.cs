/*
 * Encodes the clan pending reset and end markers, which share one 5-byte layout: a type byte
 * followed by a little-endian 4-byte revision. The public methods pass the expected type to the
 * shared private Serialize and TryRead helpers, so each direction checks the type and revision in
 * one place.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ClanPendingMarkerSerializer
{
    public const int PacketSize = 5;

    public static byte[] Serialize(ClanPendingResetPacket packet) =>
        Serialize(PacketType.ClanPendingReset, packet.Header.Type, packet.Revision);

    public static byte[] Serialize(ClanPendingEndPacket packet) =>
        Serialize(PacketType.ClanPendingEnd, packet.Header.Type, packet.Revision);

    public static bool TryDeserializeReset(ReadOnlySpan<byte> data, out ClanPendingResetPacket packet)
    {
        packet = default;
        if (!TryRead(data, PacketType.ClanPendingReset, out var revision)) return false;
        packet = new ClanPendingResetPacket(revision);
        return true;
    }

    public static bool TryDeserializeEnd(ReadOnlySpan<byte> data, out ClanPendingEndPacket packet)
    {
        packet = default;
        if (!TryRead(data, PacketType.ClanPendingEnd, out var revision)) return false;
        packet = new ClanPendingEndPacket(revision);
        return true;
    }

    /// <summary>
    /// Compares the header type of the packet with the type its overload expects, and rejects
    /// revision 0. In either case it throws instead of writing a marker.
    /// </summary>
    private static byte[] Serialize(PacketType expected, PacketType actual, uint revision)
    {
        if (actual != expected || revision == 0)
            throw new ArgumentException("Marker proposte clan non valido.");
        var data = new byte[PacketSize];
        data[0] = (byte)expected;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), revision);
        return data;
    }

    /// <summary>
    /// Requires exactly 5 bytes and the expected type byte. A decoded revision of 0 also makes it
    /// return false, and revision then stays 0.
    /// </summary>
    private static bool TryRead(ReadOnlySpan<byte> data, PacketType expected, out uint revision)
    {
        revision = 0;
        if (data.Length != PacketSize || data[0] != (byte)expected) return false;
        revision = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        return revision != 0;
    }
}
