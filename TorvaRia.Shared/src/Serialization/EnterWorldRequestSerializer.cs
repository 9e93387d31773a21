/*
 * Handles the enter-world request, which carries nothing beyond its packet type and so is a single
 * byte on the wire.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class EnterWorldRequestSerializer
{
    public const int PacketSize = 1;

    public static byte[] Serialize(EnterWorldRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.EnterWorldRequest)
        {
            throw new System.ArgumentException("PacketType non valido per EnterWorldRequest.", nameof(packet));
        }

        return new[] { (byte)PacketType.EnterWorldRequest };
    }

    public static bool TryDeserialize(
        System.ReadOnlySpan<byte> data,
        out EnterWorldRequestPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize)
        {
            return false;
        }
        // The length check runs first, so the header parser only ever sees the one-byte frame, and
        // the type it reads must match this packet.
        if (!PacketHeaderSerializer.TryDeserialize(data, out PacketHeader header) ||
            header.Type != PacketType.EnterWorldRequest)
        {
            return false;
        }
        packet = new EnterWorldRequestPacket();
        return true;
    }
}
