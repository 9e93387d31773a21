/*
 * Reads only the first byte of a frame and turns it into a PacketHeader, returning false for an
 * empty span, an undefined type value or PacketType.None.
 */
using System;

namespace TorvaRia.Shared.Serialization;

public static class PacketHeaderSerializer
{
    public const int HeaderSize = 1;

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out Packets.PacketHeader header)
    {
        header = default;

        // Longer input is allowed here, so callers check the full frame length themselves, as
        // PlayerDespawnSerializer does before calling.
        if (data.Length < HeaderSize)
        {
            return false;
        }

        var packetType = (Packets.PacketType)data[0];

        if (!Enum.IsDefined(packetType))
        {
            return false;
        }

        if (packetType == Packets.PacketType.None)
        {
            return false;
        }

        header = new Packets.PacketHeader(packetType);
        return true;
    }
}
