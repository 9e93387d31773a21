/*
 * Writes a server tick and up to 32 NPC position and velocity entries into a variable-length frame
 * and reads it back, validating the entry list the same way in both directions. The 10-byte header
 * holds the type, the little-endian tick and the entry count. Each 28-byte entry holds the NPC id
 * followed by two vectors of three little-endian floats. Rejected input throws on write and
 * returns false on read.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Collections.Generic;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>
/// Snapshot autoritativo NPC. Contiene posizione/velocità integrate dal server a un tick specifico.
/// </summary>
public static class NpcSnapshotSerializer
{
    public const int HeaderSize = 10;
    public const int EntrySize = 28;
    public const int MaxEntriesPerPacket = 32;
    /// <summary>
    /// 10 + 32 * 28 = 906 bytes, the largest frame either method handles.
    /// </summary>
    public const int MaximumPacketSize = HeaderSize + MaxEntriesPerPacket * EntrySize;

    public static byte[] Serialize(NpcSnapshotPacket packet)
    {
        if (packet.Header.Type != PacketType.NpcSnapshot || packet.Entries is null ||
            packet.Entries.Length > MaxEntriesPerPacket || !HasValidEntries(packet.Entries))
            throw new ArgumentException("NpcSnapshot non valido.", nameof(packet));

        byte[] data = new byte[HeaderSize + packet.Entries.Length * EntrySize];
        data[0] = (byte)packet.Header.Type;
        BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(1, 8), packet.ServerTick);
        // The count fits in a byte because more than MaxEntriesPerPacket entries were already
        // refused; an empty array yields a bare 10-byte frame.
        data[9] = (byte)packet.Entries.Length;
        int offset = HeaderSize;
        foreach (NpcSnapshotEntry entry in packet.Entries)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(offset, 4), entry.NpcEntityId);
            WriteVector(data.AsSpan(offset + 4, 12), entry.Position);
            WriteVector(data.AsSpan(offset + 16, 12), entry.Velocity);
            offset += EntrySize;
        }
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out NpcSnapshotPacket packet)
    {
        packet = default;
        // data[9] is read only after the length check guarantees the header is present, and the
        // exact-length test ties the frame size to the count, e.g. 3 entries require 10 + 84 = 94
        // bytes.
        if (data.Length < HeaderSize || data[0] != (byte)PacketType.NpcSnapshot ||
            data[9] > MaxEntriesPerPacket || data.Length != HeaderSize + data[9] * EntrySize)
            return false;
        ulong tick = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(1, 8));
        NpcSnapshotEntry[] entries = new NpcSnapshotEntry[data[9]];
        int offset = HeaderSize;
        for (int i = 0; i < entries.Length; i++)
        {
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));
            Vector3 position = ReadVector(data.Slice(offset + 4, 12));
            Vector3 velocity = ReadVector(data.Slice(offset + 16, 12));
            entries[i] = new NpcSnapshotEntry(id, position, velocity);
            offset += EntrySize;
        }
        // Entries are decoded first and validated together afterwards, so one bad entry anywhere
        // discards the whole snapshot.
        if (!HasValidEntries(entries)) return false;
        packet = new NpcSnapshotPacket(tick, entries);
        return true;
    }

    private static bool HasValidEntries(NpcSnapshotEntry[] entries)
    {
        HashSet<uint> seen = new();
        foreach (NpcSnapshotEntry entry in entries)
        {
            // Ids must be nonzero and unique within the packet, every component finite, and Y zero
            // for both position and velocity, which keeps motion in the X-Z plane.
            if (entry.NpcEntityId == 0 || !seen.Add(entry.NpcEntityId) ||
                !IsFinite(entry.Position) || !IsFinite(entry.Velocity) ||
                entry.Position.Y != 0f || entry.Velocity.Y != 0f) return false;
        }
        return true;
    }

    private static bool IsFinite(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
    private static void WriteVector(Span<byte> data, Vector3 value)
    {
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(0, 4), value.X);
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(4, 4), value.Y);
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(8, 4), value.Z);
    }
    private static Vector3 ReadVector(ReadOnlySpan<byte> data) => new(
        BinaryPrimitives.ReadSingleLittleEndian(data.Slice(0, 4)),
        BinaryPrimitives.ReadSingleLittleEndian(data.Slice(4, 4)),
        BinaryPrimitives.ReadSingleLittleEndian(data.Slice(8, 4)));
}
