/*
 * Encodes the mission accept result as two bytes, the type code and the result code. The same
 * IsValid check is used when writing and when reading.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>
/// Serializzatore binario dell'esito autoritativo di accettazione missione.
/// </summary>
public static class MissionAcceptResultSerializer
{
    public const int PacketSize = sizeof(byte) + sizeof(byte);

    public static byte[] Serialize(MissionAcceptResultPacket packet)
    {
        if (packet.Header.Type != PacketType.MissionAcceptResult || !IsValid(packet.Code))
            throw new ArgumentException("MissionAcceptResult non valido.", nameof(packet));
        return [(byte)PacketType.MissionAcceptResult, (byte)packet.Code];
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out MissionAcceptResultPacket packet)
    {
        packet = default;
        // The byte is cast to a code before checking, so a byte above AlreadyActive yields a value
        // that IsValid then rejects.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.MissionAcceptResult || !IsValid((MissionAcceptResultCode)data[1]))
            return false;
        packet = new MissionAcceptResultPacket((MissionAcceptResultCode)data[1]);
        return true;
    }

    /// <summary>
    /// Accepts every code from 0 through AlreadyActive. This depends on the enum's numeric order.
    /// </summary>
    private static bool IsValid(MissionAcceptResultCode code) => (byte)code <= (byte)MissionAcceptResultCode.AlreadyActive;
}
