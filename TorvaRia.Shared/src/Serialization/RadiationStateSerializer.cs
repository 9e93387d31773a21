/*
 * Encodes a radiation state as a fixed 22-byte little-endian frame and decodes it back, running
 * the same private IsValid check on both sides. The type byte sits at offset 0, the entity id at 1
 * and the in-radiation flag at 5. The next pulse and pulse interval follow as 16-bit values at 6
 * and 8, the hull damage per pulse as a float at 10, and the server tick at 14.
 */
using System.Buffers.Binary;

using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Snapshot autoritativo della radiazione personale visibile dal pilota.</summary>
public static class RadiationStateSerializer
{
    public const int PacketSize = 1 + 4 + 1 + 2 + 2 + 4 + 8;

    public static byte[] Serialize(RadiationStatePacket packet)
    {
        if (!IsValid(packet)) throw new ArgumentException("Stato radiazioni non valido.", nameof(packet));
        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.RadiationState;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1), packet.PlayerEntityId);
        data[5] = (byte)(packet.InRadiation ? 1 : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(6), packet.NextPulseMilliseconds);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8), packet.PulseIntervalMilliseconds);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(10), packet.PulseHullDamage);
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(14), packet.ServerTick);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RadiationStatePacket packet)
    {
        packet = default;
        // A flag byte above 1 is refused rather than read as false.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.RadiationState || data[5] > 1) return false;
        var candidate = new RadiationStatePacket(BinaryPrimitives.ReadUInt32LittleEndian(data[1..]), data[5] == 1,
            BinaryPrimitives.ReadUInt16LittleEndian(data[6..]), BinaryPrimitives.ReadUInt16LittleEndian(data[8..]),
            BinaryPrimitives.ReadSingleLittleEndian(data[10..]), BinaryPrimitives.ReadUInt64LittleEndian(data[14..]));
        if (!IsValid(candidate)) return false;
        packet = candidate;
        return true;
    }

    /// <summary>
    /// Inside radiation the interval and the damage must be positive while the next-pulse value is
    /// free. Outside it all three pulse fields must be zero, so a packet with the flag off and a
    /// damage of 5 fails. Non-finite damage such as NaN is rejected before the comparisons.
    /// </summary>
    private static bool IsValid(RadiationStatePacket packet) => packet.PlayerEntityId != 0 && float.IsFinite(packet.PulseHullDamage)
        && packet.PulseHullDamage >= 0
        && (packet.InRadiation
            ? packet.PulseIntervalMilliseconds > 0 && packet.PulseHullDamage > 0
            : packet.NextPulseMilliseconds == 0 && packet.PulseIntervalMilliseconds == 0 && packet.PulseHullDamage == 0);
}
