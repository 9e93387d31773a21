/*
 * Encodes the mission accept request as a single byte, the packet type code. The request body
 * carries no other data.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>
/// Serializzatore binario della richiesta autenticata di accettazione missione.
/// </summary>
public static class MissionAcceptRequestSerializer
{
    public const int PacketSize = sizeof(byte);

    public static byte[] Serialize(MissionAcceptRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.MissionAcceptRequest)
            throw new ArgumentException("MissionAcceptRequest non valida.", nameof(packet));
        // The type code is written from the constant. The header check above ensures it matches
        // the packet.
        return [(byte)PacketType.MissionAcceptRequest];
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MissionAcceptRequestPacket packet)
    {
        packet = default;
        // Only a one-byte buffer holding this type code is accepted. Any extra bytes cause
        // rejection.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.MissionAcceptRequest)
            return false;
        packet = new MissionAcceptRequestPacket();
        return true;
    }
}
