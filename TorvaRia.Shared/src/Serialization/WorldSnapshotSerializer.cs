/*
 * Converts WorldSnapshotPacket values to and from a fixed little-endian layout of a 20-byte header
 * followed by up to 40 entries of 28 bytes each. Serialize checks the packet and throws
 * ArgumentException on any violation, while TryDeserialize applies the same rules to incoming
 * bytes and returns false instead. Both paths require nonzero entity ids and finite vectors. Both
 * also require that an owner move-to acknowledgement match exactly one entry. The offsets written
 * in Serialize must stay in step with those read in TryDeserialize.
 */
using System.Buffers.Binary;
using System.Numerics;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class WorldSnapshotSerializer
{
    /// <summary>
    /// 1 type byte + 8 tick + 2 count + 1 flags + 4 owner id + 4 sequence = 20.
    /// </summary>
    public const int HeaderSize = 20;

    /// <summary>
    /// A 4-byte entity id plus two vectors of three 4-byte floats: 4 + 12 + 12 = 28.
    /// </summary>
    public const int EntrySize = 28;

    /// <summary>
    /// Caps a snapshot at 20 + 40 × 28 = 1140 bytes; the deserializer rejects larger counts before
    /// allocating anything.
    /// </summary>
    public const int MaxEntriesPerPacket = 40;

    // Layout: [20 B header
    // PacketHeader (1)][ServerTick u64 (8)][EntryCount u16 (2)]
    // [Flags u8][OwnerPlayerEntityId u32][OwnerMoveToSequence u32]]
    // [N × 28 B entries: PlayerEntityId u32 | Position 3×f32 | Velocity 3×f32].

    public static byte[] Serialize(WorldSnapshotPacket packet)
    {
        // All validation runs before the buffer is allocated, so a rejected packet never yields
        // partial bytes.
        if (packet.Header.Type != PacketType.WorldSnapshot)
        {
            throw new ArgumentException("PacketType non valido per WorldSnapshot.", nameof(packet));
        }

        if (packet.Entries == null)
        {
            throw new ArgumentException("Entries non può essere null.", nameof(packet));
        }

        if (packet.Entries.Length > MaxEntriesPerPacket)
        {
            throw new ArgumentException(
                $"WorldSnapshot contiene troppe entità. " + $"Massimo={MaxEntriesPerPacket}.",
                nameof(packet));
        }


        foreach (var entry in packet.Entries)
        {
            ValidateEntry(entry);
        }

        // With the flag set, the owner id must be nonzero and match exactly one entry; without it,
        // both owner fields must be zero, matching the checks TryDeserialize applies.
        if (packet.HasOwnerMoveToAck)
        {
            if (packet.OwnerPlayerEntityId == 0 || CountEntriesForPlayer(packet.Entries, packet.OwnerPlayerEntityId) != 1)
            {
                throw new ArgumentException(
                    "Conferma proprietaria senza una sola entry corrispondente.",
                    nameof(packet));
            }
        }
        else if (packet.OwnerPlayerEntityId != 0 || packet.OwnerMoveToSequence != 0)
        {
            throw new ArgumentException(
                "Campi della conferma valorizzati senza flag.",
                nameof(packet));
        }

        // For example, 3 entries give 20 + 3 × 28 = 104 bytes.
        var totalSize = HeaderSize + (packet.Entries.Length * EntrySize);
        var buffer = new byte[totalSize];


        // Only the header's type byte goes at offset 0; the rest of the header follows at fixed
        // offsets 1, 9, 11, 12 and 16.
        buffer[0] = (byte)packet.Header.Type;

        BinaryPrimitives.WriteUInt64LittleEndian(
            buffer.AsSpan(1, sizeof(ulong)),
            packet.ServerTick);

        // The count was capped at 40 above, so this checked cast cannot overflow.
        BinaryPrimitives.WriteUInt16LittleEndian(
            buffer.AsSpan(9, sizeof(ushort)),
            checked((ushort)packet.Entries.Length));

        buffer[11] = packet.HasOwnerMoveToAck ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(12, 4), packet.OwnerPlayerEntityId);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(16, 4), packet.OwnerMoveToSequence);

        var offset = HeaderSize;

        foreach (var entry in packet.Entries)
        {
            WriteEntry(buffer.AsSpan(offset, EntrySize), entry);
            offset += EntrySize;
        }

        return buffer;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out WorldSnapshotPacket packet)
    {
        packet = default;

        // Ensures the fixed header offsets 1 through 19 read below are in range before the
        // exact-size check.
        if (data.Length < HeaderSize)
        {
            return false;
        }

        if (!PacketHeaderSerializer.TryDeserialize(
                data,
                out var header))
        {
            return false;
        }

        if (header.Type != PacketType.WorldSnapshot)
        {
            return false;
        }


        var serverTick = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(1, 8));
        var entryCount = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(9, 2));

        // Checked before computing the expected size, so oversized counts are rejected before any
        // entry work.
        if (entryCount > MaxEntriesPerPacket)
        {
            return false;
        }

        var expectedTotalSize = HeaderSize + (entryCount * EntrySize);

        // Exact equality means both trailing bytes and a truncated entry fail; for example, a
        // count of 2 requires exactly 76 bytes.
        if (data.Length != expectedTotalSize)
        {
            return false;
        }

        var ownerFlags = data[11];
        // Only bit 0 is defined, and any other set bit rejects the packet.
        if ((ownerFlags & ~1) != 0)
        {
            return false;
        }

        var ownerPlayerEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(12, 4));
        var ownerMoveToSequence = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(16, 4));
        // These are the rules Serialize enforces: with no flag, both owner fields are zero; with
        // the flag set, the owner id is nonzero, and the sequence may be any value.
        if (((ownerFlags & 1) == 0 && (ownerPlayerEntityId != 0 || ownerMoveToSequence != 0))
            || ((ownerFlags & 1) != 0 && ownerPlayerEntityId == 0))
        {
            return false;
        }

        var entries = new WorldSnapshotEntry[entryCount];
        var offset = HeaderSize;

        // Entries start at offset 20 and step by 28, and a single invalid entry fails the whole
        // packet.
        for (var index = 0; index < entryCount; index++)
        {
            if (!TryReadEntry(
                    data.Slice(offset, EntrySize),
                    out var entry))
            {
                return false;
            }

            entries[index] = entry;
            offset += EntrySize;
        }

        // Because the other bits were rejected above, a nonzero value here means the
        // acknowledgement flag is set.
        if (ownerFlags != 0)
        {
            // Zero entries or duplicate entries for the owner id fail this check, while duplicates
            // of other ids are not checked.
            if (CountEntriesForPlayer(entries, ownerPlayerEntityId) != 1)
            {
                return false;
            }

            packet = new WorldSnapshotPacket(
                serverTick,
                entries,
                ownerPlayerEntityId,
                ownerMoveToSequence);
        }
        else
        {
            packet = new WorldSnapshotPacket(
                serverTick,
                entries);
        }

        return true;
    }


    /// <summary>
    /// Field order must match TryReadEntry exactly: the id at 0, the position at 4–15 and the
    /// velocity at 16–27.
    /// </summary>
    private static void WriteEntry(
        Span<byte> destination,
        WorldSnapshotEntry entry)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(
            destination.Slice(0, 4),
            entry.PlayerEntityId);

        BinaryPrimitives.WriteSingleLittleEndian(
            destination.Slice(4, 4),
            entry.Position.X);

        BinaryPrimitives.WriteSingleLittleEndian(
            destination.Slice(8, 4),
            entry.Position.Y);

        BinaryPrimitives.WriteSingleLittleEndian(
            destination.Slice(12, 4),
            entry.Position.Z);

        BinaryPrimitives.WriteSingleLittleEndian(
            destination.Slice(16, 4),
            entry.Velocity.X);

        BinaryPrimitives.WriteSingleLittleEndian(
            destination.Slice(20, 4),
            entry.Velocity.Y);

        BinaryPrimitives.WriteSingleLittleEndian(
            destination.Slice(24, 4),
            entry.Velocity.Z);
    }

    private static bool TryReadEntry(
        ReadOnlySpan<byte> source,
        out WorldSnapshotEntry entry)
    {
        entry = default;

        if (source.Length != EntrySize)
        {
            return false;
        }

        var playerEntityId = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(0, 4));

        // Zero is rejected here as it is in ValidateEntry, so neither path accepts it as an entity
        // id.
        if (playerEntityId == 0)
        {
            return false;
        }

        var position = new Vector3(
            BinaryPrimitives.ReadSingleLittleEndian(source.Slice(4, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(source.Slice(8, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(source.Slice(12, 4)));

        var velocity = new Vector3(
            BinaryPrimitives.ReadSingleLittleEndian(source.Slice(16, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(source.Slice(20, 4)),
            BinaryPrimitives.ReadSingleLittleEndian(source.Slice(24, 4)));

        // A NaN or infinity in any of the six floats rejects the entry.
        if (!IsFinite(position) || !IsFinite(velocity))
        {
            return false;
        }

        entry = new WorldSnapshotEntry(
            playerEntityId,
            position,
            velocity);

        return true;
    }

    /// <summary>
    /// Throwing counterpart of TryReadEntry's checks, which Serialize runs before any bytes are
    /// written.
    /// </summary>
    private static void ValidateEntry(WorldSnapshotEntry entry)
    {
        if (entry.PlayerEntityId == 0)
        {
            throw new ArgumentException("PlayerEntityId non valido.");
        }

        if (!IsFinite(entry.Position))
        {
            throw new ArgumentException("Position contiene NaN o Infinity.");
        }

        if (!IsFinite(entry.Velocity))
        {
            throw new ArgumentException("Velocity contiene NaN o Infinity.");
        }
    }

    private static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
    }

    private static int CountEntriesForPlayer(WorldSnapshotEntry[] entries, uint playerEntityId)
    {
        var count = 0;
        foreach (var entry in entries)
        {
            if (entry.PlayerEntityId == playerEntityId)
            {
                count++;
            }
        }

        return count;
    }
}
