/*
 * Encodes the boosters a player has running together with the most recent grant, and decodes them
 * only if they pass the same IsValid check used when writing. The message is a 7-byte header
 * (opcode, granted kind, granted seconds, timer count) followed by one 5-byte entry per timer.
 * Serialize treats a null timer array as empty, and TryDeserialize checks the exact length before
 * allocating timers.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>
/// Serializes current booster timers and the latest reward.
/// </summary>
public static class BoosterStateSerializer
{
    private const int HeaderSize = 7;
    private const int EntrySize = 5;

    public static byte[] Serialize(BoosterStatePacket packet)
    {
        var active = packet.Active ?? Array.Empty<BoosterTimer>();
        if (!IsValid(packet.GrantedKind, packet.GrantedSeconds, active))
        {
            throw new ArgumentException("BoosterState non valido.", nameof(packet));
        }

        // For example, two timers give 7 + 2 * 5 = 17 bytes.
        var data = new byte[HeaderSize + active.Length * EntrySize];
        data[0] = (byte)PacketType.BoosterState;
        data[1] = (byte)packet.GrantedKind;
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(2, 4), packet.GrantedSeconds);
        data[6] = (byte)active.Length;

        for (var index = 0; index < active.Length; index++)
        {
            var offset = HeaderSize + index * EntrySize;
            data[offset] = (byte)active[index].Kind;
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset + 1, 4), active[index].SecondsLeft);
        }

        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out BoosterStatePacket packet)
    {
        packet = default;
        if (data.Length < HeaderSize || data[0] != (byte)PacketType.BoosterState)
        {
            return false;
        }

        // The count byte alone fixes the expected length, so extra or missing entry bytes reject
        // the packet.
        var count = (int)data[6];
        if (data.Length != HeaderSize + count * EntrySize)
        {
            return false;
        }

        var active = new BoosterTimer[count];
        for (var index = 0; index < count; index++)
        {
            var offset = HeaderSize + index * EntrySize;
            active[index] = new BoosterTimer(
                (BoosterKind)data[offset],
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset + 1, 4)));
        }

        var granted = (BoosterKind)data[1];
        var grantedSeconds = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(2, 4));
        if (!IsValid(granted, grantedSeconds, active))
        {
            return false;
        }

        packet = new BoosterStatePacket(granted, grantedSeconds, active);
        return true;
    }

    private static bool IsValid(
        BoosterKind granted,
        int grantedSeconds,
        BoosterTimer[] active)
    {
        if (active.Length > BoosterCatalog.All.Count)
        {
            return false;
        }

        var previous = BoosterKind.None;
        foreach (var timer in active)
        {
            // Kinds must strictly increase, the first one above None, so timers are sorted and no
            // kind repeats. Each kind must exist in the catalog and have between 1 and
            // MaximumSecondsPerKind seconds.
            if (timer.Kind <= previous ||
                !BoosterCatalog.TryGet(timer.Kind, out _) ||
                timer.SecondsLeft <= 0 ||
                timer.SecondsLeft > BoosterCatalog.MaximumSecondsPerKind)
            {
                return false;
            }

            previous = timer.Kind;
        }

        // A grant of None must carry zero seconds. A real grant needs seconds in range and a timer
        // of the same kind in the active list.
        if (granted == BoosterKind.None)
        {
            return grantedSeconds == 0;
        }

        return grantedSeconds > 0 &&
               grantedSeconds <= BoosterCatalog.MaximumSecondsPerKind &&
               Array.Exists(active, timer => timer.Kind == granted);
    }
}
