/*
 * Writes and reads the connect request: a type byte followed by a little-endian 16-bit protocol
 * version. The payload is not validated, so any version value round-trips unchanged.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ConnectRequestSerializer
{
    public const int PacketSize = PacketHeader.Size + sizeof(ushort);

    public static byte[] Serialize(ConnectRequestPacket packet)
    {
        var bytes = new byte[PacketSize];
        bytes[0] = (byte)PacketType.ConnectRequest;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(1, sizeof(ushort)), packet.ProtocolVersion);
        return bytes;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ConnectRequestPacket packet)
    {
        packet = default;
        // Only the exact length and the type byte are checked; the version is passed on as read,
        // including zero.
        if (data.Length != PacketSize)
        {
            return false;
        }

        if ((PacketType)data[0] != PacketType.ConnectRequest)
        {
            return false;
        }

        // For example, bytes 0x05 0x00 after the type decode to version 5.
        var protocolVersion = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1, sizeof(ushort)));
        packet = new ConnectRequestPacket(protocolVersion);
        return true;
    }
}
