/*
 * Writes and reads the list of timed server events. The layout is a two-byte header (packet type,
 * entry count) followed by six bytes per entry: event id, phase, and a little-endian signed
 * seconds value. Both directions run the same IsValid, so the writer throws and the reader returns
 * false under the same rules.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serialises the situation of the server's timed events.</summary>
public static class ServerEventsSerializer
{
    private const int HeaderSize = 2;
    private const int EntrySize = 6;

    public static byte[] Serialize(ServerEventsStatePacket packet)
    {
        // A null list is written as an empty one: two bytes with a count of zero.
        var entries = packet.Entries ?? Array.Empty<ServerEventEntry>();
        if (!IsValid(entries))
            throw new ArgumentException("ServerEventsState non valido.", nameof(packet));

        var data = new byte[HeaderSize + entries.Length * EntrySize];
        data[0] = (byte)PacketType.ServerEventsState;
        // IsValid has capped the count at MaximumEntries before this byte cast.
        data[1] = (byte)entries.Length;
        for (var index = 0; index < entries.Length; index++)
        {
            var cursor = HeaderSize + index * EntrySize;
            data[cursor] = entries[index].NetworkId;
            data[cursor + 1] = (byte)entries[index].Phase;
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(cursor + 2), entries[index].Seconds);
        }

        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ServerEventsStatePacket packet)
    {
        packet = default;
        // The length is checked before byte 1 is read, and must then equal exactly 2 + count × 6;
        // for example, three entries need 20 bytes.
        if (data.Length < HeaderSize || data[0] != (byte)PacketType.ServerEventsState
            || data.Length != HeaderSize + data[1] * EntrySize)
            return false;

        var entries = new ServerEventEntry[data[1]];
        for (var index = 0; index < entries.Length; index++)
        {
            var cursor = HeaderSize + index * EntrySize;
            entries[index] = new ServerEventEntry(
                data[cursor],
                (ServerEventPhase)data[cursor + 1],
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(cursor + 2, 4)));
        }

        if (!IsValid(entries))
            return false;

        packet = new ServerEventsStatePacket(entries);
        return true;
    }

    private static bool IsValid(ServerEventEntry[] entries)
    {
        if (entries.Length > ServerEventsWire.MaximumEntries)
            return false;

        var identifiers = new System.Collections.Generic.HashSet<byte>();
        foreach (var entry in entries)
        {
            // Rejects repeated ids and ids that the event catalog does not know.
            if (!identifiers.Add(entry.NetworkId) || !EventCatalog.TryGet(entry.NetworkId, out _))
                return false;

            // Only Upcoming and Active are accepted, so any other phase byte fails, including
            // undefined values from the cast. Seconds must be non-negative and within the limit
            // for that phase.
            var phaseValid = entry.Phase switch
            {
                ServerEventPhase.Upcoming => entry.Seconds >= 0 && entry.Seconds <= ServerEventsWire.MaximumUpcomingSeconds,
                ServerEventPhase.Active => entry.Seconds >= 0 && entry.Seconds <= ServerEventsWire.MaximumActiveSeconds,
                _ => false,
            };
            if (!phaseValid)
                return false;
        }

        return true;
    }
}
