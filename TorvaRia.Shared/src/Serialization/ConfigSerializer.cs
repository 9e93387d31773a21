/*
 * Encodes and decodes the two config-switch packets. The request is the type byte alone. The state
 * packet carries a config index, which must be 1 or 2, and a little-endian 64-bit tick. Each
 * Serialize throws ArgumentException when the header type or a field breaks these rules, and each
 * TryDeserialize returns false with a default out value in the same cases, so both directions
 * accept the same packets.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ConfigSerializer
{
    /// <summary>
    /// The request has no payload, so its whole encoding is the single type byte.
    /// </summary>
    public const int RequestSize = 1;
    /// <summary>
    /// Layout: the type at index 0, the config index at 1, and the 64-bit tick at 2 through 9.
    /// </summary>
    public const int StateSize = PacketHeader.Size + sizeof(byte) + sizeof(ulong);

    public static byte[] Serialize(ConfigSwitchRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.ConfigSwitchRequest)
            throw new ArgumentException("ConfigSwitchRequest non valido.", nameof(packet));
        return [(byte)PacketType.ConfigSwitchRequest];
    }

    public static bool TryDeserializeRequest(ReadOnlySpan<byte> data, out ConfigSwitchRequestPacket packet)
    {
        packet = default;
        // The request is accepted only if the length is exact, the header parses and the type
        // matches; any failure leaves the out value at default.
        if (data.Length != RequestSize || !PacketHeaderSerializer.TryDeserialize(data, out var header) ||
            header.Type != PacketType.ConfigSwitchRequest)
            return false;
        packet = new ConfigSwitchRequestPacket();
        return true;
    }

    public static byte[] Serialize(ConfigStatePacket packet)
    {
        if (packet.Header.Type != PacketType.ConfigState || packet.ConfigIndex is not (1 or 2))
            throw new ArgumentException("ConfigState non valido.", nameof(packet));
        var result = new byte[StateSize];
        result[0] = (byte)PacketType.ConfigState;
        result[1] = packet.ConfigIndex;
        BinaryPrimitives.WriteUInt64LittleEndian(result.AsSpan(2, sizeof(ulong)), packet.NextReadyTick);
        return result;
    }

    public static bool TryDeserializeState(ReadOnlySpan<byte> data, out ConfigStatePacket packet)
    {
        packet = default;
        if (data.Length != StateSize ||
            !PacketHeaderSerializer.TryDeserialize(data, out var header) ||
            header.Type != PacketType.ConfigState ||
            data[1] is not (1 or 2))
            return false;
        packet = new ConfigStatePacket(data[1], BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(2, sizeof(ulong))));
        return true;
    }
}
