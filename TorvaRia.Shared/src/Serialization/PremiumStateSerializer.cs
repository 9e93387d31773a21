/*
 * Encodes the premium state as a fixed 18-byte frame: type byte, expiry in Unix seconds as a
 * 64-bit integer, a 0/1 daily flag, then the granted amount and the seconds to the next day as
 * 32-bit integers, all little-endian. Both directions run IsValid, so only packets that pass it
 * are written or returned.
 */
using System.Buffers.Binary;

using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Snapshot privato del Pacchetto Premium e della dotazione del giorno corrente.</summary>
public static class PremiumStateSerializer
{
    public const int Size = 1 + 8 + 1 + 4 + 4;
    /// <summary>Margine protetto rispetto al giorno civile di 86.400 secondi.</summary>
    public const int MaximumSecondsToNextDay = 90_000;

    public static byte[] Serialize(PremiumStatePacket packet)
    {
        if (!IsValid(packet)) throw new ArgumentException("PremiumState non valido.", nameof(packet));
        var data = new byte[Size];
        data[0] = (byte)PacketType.PremiumState;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(1), packet.PremiumUntilUnixSeconds);
        data[9] = (byte)(packet.DailyGrantedToday ? 1 : 0);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(10), packet.GrantedAetheriumNow);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(14), packet.SecondsToNextDay);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out PremiumStatePacket packet)
    {
        packet = default;
        // Flag bytes other than 0 and 1 are rejected, so the flag has a single encoding.
        if (data.Length != Size || data[0] != (byte)PacketType.PremiumState || data[9] > 1) return false;
        var candidate = new PremiumStatePacket(BinaryPrimitives.ReadInt64LittleEndian(data[1..]), data[9] == 1,
            BinaryPrimitives.ReadInt32LittleEndian(data[10..]), BinaryPrimitives.ReadInt32LittleEndian(data[14..]));
        if (!IsValid(candidate)) return false;
        packet = candidate;
        return true;
    }

    public static bool IsValid(PremiumStatePacket packet)
    {
        if (packet.PremiumUntilUnixSeconds < 0 || packet.SecondsToNextDay is < 0 or > MaximumSecondsToNextDay
            || packet.GrantedAetheriumNow is < 0 or > 10_000) return false;
        // A nonzero grant is only consistent when today's grant is flagged and a premium expiry is
        // set; for example a grant of 500 with the flag false is rejected.
        return packet.GrantedAetheriumNow == 0 || packet.DailyGrantedToday && packet.PremiumUntilUnixSeconds > 0;
    }
}
