/*
 * Writes and reads the connect response: a type byte, an accepted flag, a little-endian 16-bit
 * server protocol version and a reject-reason byte. Serialize writes the fields without checks.
 * TryDeserialize keeps the flag and the reason consistent: an accepted reply must carry None, and
 * a rejected one must carry a defined reason other than None.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ConnectResponseSerializer
{
    /// <summary>
    /// Layout: the type at 0, the accepted flag at 1, the version at 2 and 3, and the reason at 4.
    /// </summary>
    public const int PacketSize = PacketHeader.Size + sizeof(byte) + sizeof(ushort) + sizeof(byte);

    public static byte[] Serialize(ConnectResponsePacket packet)
    {
        var bytes = new byte[PacketSize];
        bytes[0] = (byte)PacketType.ConnectResponse;
        bytes[1] = packet.Accepted ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(2, sizeof(ushort)), packet.ServerProtocolVersion);
        bytes[4] = (byte)packet.RejectReason;
        return bytes;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ConnectResponsePacket packet)
    {
        packet = default;
        if (data.Length != PacketSize)
        {
            return false;
        }

        if ((PacketType)data[0] != PacketType.ConnectResponse)
        {
            return false;
        }

        // The flag byte must be exactly 0 or 1; values such as 2 are rejected rather than read as
        // true.
        if (data[1] is not (0 or 1))
        {
            return false;
        }

        var accepted = data[1] == 1;
        var serverProtocolVersion = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(2, sizeof(ushort)));
        var rejectReason = (ConnectionRejectReason)data[4];

        // A reason byte with no matching enum member fails here, before the consistency checks
        // below.
        if (!Enum.IsDefined(rejectReason))
        {
            return false;
        }

        // None must pair with accepted, and any other reason must pair with rejected. Any other
        // combination means the packet is malformed.
        if (accepted && rejectReason != ConnectionRejectReason.None)
        {
            return false;
        }

        if (!accepted && rejectReason == ConnectionRejectReason.None)
        {
            return false;
        }

        packet = new ConnectResponsePacket(accepted, serverProtocolVersion, rejectReason);
        return true;
    }
}
