/*
 * Encodes a respawn request as a single type byte and decodes it back; the packet carries no
 * fields, so only the header type is checked.
 */
using System;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class RespawnRequestSerializer
{
    public const int PacketSize = 1;

    public static byte[] Serialize(RespawnRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.RespawnRequest)
            throw new ArgumentException("RespawnRequest non valido.", nameof(packet));

        return [(byte)PacketType.RespawnRequest];
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RespawnRequestPacket packet)
    {
        packet = default;
        // The length check runs first, so a correct type byte followed by any extra bytes is still
        // rejected.
        if (data.Length != PacketSize || !PacketHeaderSerializer.TryDeserialize(
                data, out var header) || header.Type != PacketType.RespawnRequest)
            return false;

        packet = new RespawnRequestPacket();
        return true;
    }
}
