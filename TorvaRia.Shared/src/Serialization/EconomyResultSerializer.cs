/*
 * Writes and reads the economy result: a type byte, a little-endian 32-bit request id, an action
 * byte and a result-code byte. Both directions apply the same IsValid rule, so a result that
 * Serialize would refuse is also refused on receipt.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class EconomyResultSerializer
{
    /// <summary>
    /// Layout: the type at 0, the request id at 1 to 4, the action at 5 and the code at 6.
    /// </summary>
    public const int PacketSize = PacketHeader.Size + sizeof(uint) + sizeof(byte) + sizeof(byte);

    public static byte[] Serialize(EconomyResultPacket packet)
    {
        if (!IsValid(packet)) throw new ArgumentException("EconomyResult non valido.", nameof(packet));
        var result = new byte[PacketSize];
        result[0] = (byte)PacketType.EconomyResult;
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(1, sizeof(uint)), packet.RequestId);
        result[5] = (byte)packet.Action;
        result[6] = (byte)packet.Code;
        return result;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out EconomyResultPacket packet)
    {
        packet = default;
        // Only the length and type byte are checked before parsing; the action and code bytes are
        // cast as they are and judged by IsValid.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.EconomyResult) return false;
        var parsed = new EconomyResultPacket(BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, sizeof(uint))),
            (EconomyAction)data[5], (EconomyResultCode)data[6]);
        if (!IsValid(parsed)) return false;
        packet = parsed;
        return true;
    }

    /// <summary>
    /// Only SelectShip results are valid. Codes are compared numerically, so every accepted code
    /// must have a value at or below ServerError.
    /// </summary>
    private static bool IsValid(EconomyResultPacket packet) => packet.Header.Type == PacketType.EconomyResult && packet.RequestId != 0 &&
        packet.Action == EconomyAction.SelectShip && packet.Code <= EconomyResultCode.ServerError;
}
