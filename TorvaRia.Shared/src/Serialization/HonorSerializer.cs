/*
 * Converts the honor packets to and from little-endian byte layouts: a fixed 42-byte personal
 * honor state, a one-byte leaderboard request, and a variable-length leaderboard. The leaderboard
 * is a 6-byte header followed by entries of 12 fixed bytes plus a username. Each Serialize
 * validates first and throws ArgumentException on bad input, while each TryDeserialize returns
 * false instead. The state and leaderboard packets run the same private IsValid checks in both
 * directions, so the writer only produces values that the reader's checks accept. Usernames are
 * encoded and checked through ClanWireRules, and week starts through HonorCatalog.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class HonorSerializer
{
    /// <summary>
    /// Layout by offset: 0 type, 1 week start day number, 5 weekly honor, 9 kills, 13 deaths, 17
    /// rank (u16), 19 lifetime honor (i64), 27 title, 28 seconds to reset, 32 last delta, 36
    /// reason, 37 death flag, 38 other player entity id; 38 + 4 gives 42.
    /// </summary>
    public const int StateSize = 42;
    /// <summary>
    /// Packet type byte, four-byte week start day number and one count byte.
    /// </summary>
    private const int LeaderboardHeaderSize = 6;
    /// <summary>
    /// Per entry: rank u16 at 0, faction at 2, honor at 3, kills at 7 and the username byte length
    /// at 11; the username bytes follow directly after.
    /// </summary>
    private const int EntryFixedSize = 12;

    public static byte[] Serialize(HonorStatePacket packet)
    {
        // Validating before writing keeps the ushort cast of the rank below from truncating, since
        // IsValid bounds WeeklyRank to 0..65535.
        if (!IsValid(packet)) throw new ArgumentException("HonorState non valido.", nameof(packet));
        var data = new byte[StateSize];
        data[0] = (byte)PacketType.HonorState;
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(1, 4), packet.WeekStart.DayNumber);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(5, 4), packet.WeeklyHonor);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(9, 4), packet.WeeklyKills);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(13, 4), packet.WeeklyDeaths);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(17, 2), (ushort)packet.WeeklyRank);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(19, 8), packet.LifetimeHonor);
        data[27] = packet.TitleId;
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(28, 4), packet.SecondsToReset);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(32, 4), packet.LastDelta);
        data[36] = (byte)packet.LastReason;
        data[37] = packet.LastWasDeath ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(38, 4), packet.LastOtherPlayerEntityId);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out HonorStatePacket packet)
    {
        packet = default;
        // The death flag byte must be exactly 0 or 1, so any other value is rejected rather than
        // read as true.
        if (data.Length != StateSize || data[0] != (byte)PacketType.HonorState || data[37] > 1) return false;
        var dayNumber = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4));
        // The day number is range-checked first because DateOnly.FromDayNumber throws for values
        // outside the DateOnly range.
        if (dayNumber < DateOnly.MinValue.DayNumber || dayNumber > DateOnly.MaxValue.DayNumber) return false;
        var value = new HonorStatePacket(DateOnly.FromDayNumber(dayNumber),
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(5, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(9, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(13, 4)),
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(17, 2)),
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(19, 8)),
            data[27],
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(28, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(32, 4)),
            (HonorReason)data[36],
            data[37] == 1,
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(38, 4)));
        // Semantic checks run on the fully decoded value; on failure packet keeps its default.
        if (!IsValid(value)) return false;
        packet = value;
        return true;
    }

    /// <summary>
    /// The request has no fields, so its wire form is the type byte alone.
    /// </summary>
    public static byte[] Serialize(HonorLeaderboardRequestPacket packet) => [(byte)PacketType.HonorLeaderboardRequest];

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out HonorLeaderboardRequestPacket packet)
    {
        // packet is assigned even when the bytes are rejected, so callers must rely on the return
        // value.
        packet = new HonorLeaderboardRequestPacket();
        return data.Length == 1 && data[0] == (byte)PacketType.HonorLeaderboardRequest;
    }

    public static byte[] Serialize(HonorLeaderboardPacket packet)
    {
        // A null Entries array is written as an empty leaderboard.
        var entries = packet.Entries ?? [];
        if (!HonorCatalog.IsWeekStart(packet.WeekStart) || entries.Length > HonorCatalog.LeaderboardSize)
            throw new ArgumentException("HonorLeaderboard non valido.", nameof(packet));
        // The first pass validates each entry and encodes its username to learn the exact buffer
        // size; for example, two entries with 3- and 5-byte names give 6 + 15 + 17 = 38 bytes.
        var encoded = new List<byte[]>(entries.Length);
        var size = LeaderboardHeaderSize;
        for (var index = 0; index < entries.Length; index++)
        {
            // Each rank must exceed the previous one, starting from 0, so ranks 1, 2, 5 pass while
            // 1, 1 or a first rank of 0 fail.
            if (!IsValid(entries[index], index == 0 ? 0 : entries[index - 1].Rank) ||
                !ClanWireRules.TryEncode(entries[index].Username, ClanWireRules.MaximumUsernameBytes, out var user))
                throw new ArgumentException("Riga della classifica non valida.", nameof(packet));
            encoded.Add(user);
            size += EntryFixedSize + user.Length;
        }

        var data = new byte[size];
        data[0] = (byte)PacketType.HonorLeaderboard;
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(1, 4), packet.WeekStart.DayNumber);
        data[5] = (byte)entries.Length;
        var offset = LeaderboardHeaderSize;
        // The second pass writes each entry at a running offset from the names encoded above, so
        // no name is encoded twice.
        for (var index = 0; index < entries.Length; index++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset, 2), (ushort)entries[index].Rank);
            data[offset + 2] = (byte)entries[index].Faction;
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset + 3, 4), entries[index].Honor);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset + 7, 4), entries[index].Kills);
            data[offset + 11] = (byte)encoded[index].Length;
            encoded[index].CopyTo(data.AsSpan(offset + EntryFixedSize));
            offset += EntryFixedSize + encoded[index].Length;
        }

        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out HonorLeaderboardPacket packet)
    {
        packet = default;
        // The header must be present before the day number and count are read.
        if (data.Length < LeaderboardHeaderSize || data[0] != (byte)PacketType.HonorLeaderboard) return false;
        var dayNumber = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4));
        var count = data[5];
        if (dayNumber < DateOnly.MinValue.DayNumber || dayNumber > DateOnly.MaxValue.DayNumber ||
            !HonorCatalog.IsWeekStart(DateOnly.FromDayNumber(dayNumber)) ||
            count > HonorCatalog.LeaderboardSize) return false;
        var entries = new HonorLeaderboardEntry[count];
        var offset = LeaderboardHeaderSize;
        for (var index = 0; index < count; index++)
        {
            // The fixed part must be present before its length byte at offset 11 is read.
            if (data.Length < offset + EntryFixedSize) return false;
            var length = data[offset + 11];
            // The declared name length is bounded and must fit in the remaining bytes before that
            // slice is decoded.
            if (length > ClanWireRules.MaximumUsernameBytes || data.Length < offset + EntryFixedSize + length ||
                !ClanWireRules.TryDecode(data.Slice(offset + EntryFixedSize, length), ClanWireRules.MaximumUsernameBytes, out var username))
                return false;
            entries[index] = new HonorLeaderboardEntry(
                BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset, 2)),
                (FactionId)data[offset + 2],
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset + 3, 4)),
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset + 7, 4)),
                username);
            // Ranks are checked against the entry just decoded, so the strictly increasing order
            // holds on read as it does on write.
            if (!IsValid(entries[index], index == 0 ? 0 : entries[index - 1].Rank)) return false;
            offset += EntryFixedSize + length;
        }

        // Trailing bytes after the last entry make the packet invalid.
        if (offset != data.Length) return false;
        packet = new HonorLeaderboardPacket(DateOnly.FromDayNumber(dayNumber), entries);
        return true;
    }

    /// <summary>
    /// Rank 0 means unranked and is allowed exactly when weekly honor is 0. SecondsToReset must lie
    /// in 0..608400, and the reason byte may not exceed 5. A reason of None requires entity id 0, a
    /// zero delta and no death flag, while any other reason requires a nonzero entity id.
    /// </summary>
    private static bool IsValid(HonorStatePacket packet) =>
        HonorCatalog.IsWeekStart(packet.WeekStart) &&
        packet.WeeklyHonor >= 0 && packet.WeeklyKills >= 0 && packet.WeeklyDeaths >= 0 &&
        packet.WeeklyRank is >= 0 and <= ushort.MaxValue &&
        (packet.WeeklyRank == 0) == (packet.WeeklyHonor == 0) &&
        packet.LifetimeHonor >= 0 && HonorCatalog.IsValidTitle(packet.TitleId) &&
        packet.SecondsToReset is >= 0 and <= 608400 &&
        (byte)packet.LastReason <= 5 &&
        (packet.LastReason == HonorReason.None) == (packet.LastOtherPlayerEntityId == 0) &&
        (packet.LastReason != HonorReason.None || (packet.LastDelta == 0 && !packet.LastWasDeath));

    /// <summary>
    /// The faction must lie in 1..Three, so 0 and any later value fail.
    /// </summary>
    private static bool IsValid(HonorLeaderboardEntry entry, int previousRank) =>
        entry.Rank > previousRank && entry.Rank <= ushort.MaxValue &&
        entry.Faction is > 0 and <= FactionId.Three && entry.Honor > 0 && entry.Kills >= 0 &&
        ClanWireRules.IsValidUsername(entry.Username);
}
