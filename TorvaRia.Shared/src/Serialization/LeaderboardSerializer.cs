/*
 * Converts the three leaderboard packets to and from little-endian byte layouts that each start
 * with a PacketType byte. The Serialize methods validate their input and throw ArgumentException
 * when it is bad. The TryDeserialize methods return false, with the out packet left at default, on
 * short, overlong, wrongly typed or invalid data. Both directions use the same private IsValid
 * overloads. The leaderboard packet has a variable length: a fixed header, then for each entry a
 * fixed block followed by a username encoded through ClanWireRules.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
namespace TorvaRia.Shared.Serialization
{
    public static class LeaderboardSerializer
    {
        /// <summary>
        /// Request layout is a type byte, a category byte and a scope byte.
        /// </summary>
        public const int RequestSize = 3;
        /// <summary>
        /// Statistics layout is a type byte, three Int32 counters at 1, 5 and 9, a rank byte at 13,
        /// then Int32 faction position and size at 14 and 18, giving 1 + 4 + 4 + 4 + 1 + 4 + 4 =
        /// 22.
        /// </summary>
        public const int StatisticsSize = 22;
        /// <summary>
        /// Header layout is type, category, scope, Int32 own position at 3, Int64 own value at 7
        /// and an entry count byte at 15, so 16 bytes.
        /// </summary>
        private const int LeaderboardHeaderSize = 16;
        /// <summary>
        /// Each entry starts with an Int32 position, a faction byte, an Int64 value, a rank byte
        /// and a name length byte (4 + 1 + 8 + 1 + 1 = 15), and the encoded name bytes follow
        /// directly.
        /// </summary>
        private const int EntryFixedSize = 15;
        public static byte[] Serialize(LeaderboardRequestPacket packet)
        {
            if (!IsValid(packet.Category, packet.Scope))
                throw new ArgumentException("LeaderboardRequest non valido.", nameof(packet));
            return new[]
            {
                (byte)PacketType.LeaderboardRequest,
                (byte)packet.Category,
                (byte)packet.Scope
            };
        }
        public static bool TryDeserialize(ReadOnlySpan<byte> data,
            out LeaderboardRequestPacket packet)
        {
            packet = default;
            // Exact length is required, so trailing bytes are rejected as well as short input, and
            // the cast category and scope bytes are range-checked before any packet is built.
            if (data.Length != RequestSize ||
                data[0] != (byte)PacketType.LeaderboardRequest ||
                !IsValid((LeaderboardCategory)data[1], (LeaderboardScope)data[2]))
                return false;
            packet = new LeaderboardRequestPacket(
                (LeaderboardCategory)data[1],
                (LeaderboardScope)data[2]);
            return true;
        }
        public static byte[] Serialize(LeaderboardPacket packet)
        {
            // A null Entries array is written as zero entries.
            LeaderboardEntry[] entries = packet.Entries ?? Array.Empty<LeaderboardEntry>();
            if (!IsValid(packet.Category, packet.Scope) ||
                entries.Length > HonorCatalog.LeaderboardSize ||
                packet.OwnPosition < 0 || packet.OwnValue < 0)
                throw new ArgumentException("Leaderboard non valido.", nameof(packet));
            // Names are encoded in a first pass so the exact buffer size is known before writing;
            // for example, one entry with a 5-byte name gives 16 + 15 + 5 = 36 bytes.
            List<byte[]> encodedNames = new(entries.Length);
            int size = LeaderboardHeaderSize;
            for (int i = 0; i < entries.Length; i++)
            {
                // Each entry is checked against the one before it, so a badly ordered list throws
                // here instead of producing bytes that TryDeserialize would refuse.
                if (!IsValid(entries, i, packet.Scope) ||
                    !ClanWireRules.TryEncode(entries[i].Username, ClanWireRules.MaximumUsernameBytes, out byte[] encodedName))
                    throw new ArgumentException("Riga della classifica non valida.", nameof(packet));
                encodedNames.Add(encodedName);
                size += EntryFixedSize + encodedName.Length;
            }
            byte[] data = new byte[size];
            data[0] = (byte)PacketType.Leaderboard;
            data[1] = (byte)packet.Category;
            data[2] = (byte)packet.Scope;
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(3, 4), packet.OwnPosition);
            BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(7, 8), packet.OwnValue);
            data[15] = (byte)entries.Length;
            int offset = LeaderboardHeaderSize;
            for (int i = 0; i < entries.Length; i++)
            {
                LeaderboardEntry entry = entries[i];
                BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset, 4), entry.Position);
                data[offset + 4] = (byte)entry.Faction;
                BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(offset + 5, 8), entry.Value);
                data[offset + 13] = entry.RankId;
                // The name length goes in a single byte just ahead of the name bytes, which is
                // where TryDeserialize reads it back.
                data[offset + 14] = (byte)encodedNames[i].Length;
                encodedNames[i].CopyTo(data.AsSpan(offset + EntryFixedSize));
                offset += EntryFixedSize + encodedNames[i].Length;
            }
            return data;
        }
        public static bool TryDeserialize(ReadOnlySpan<byte> data,
            out LeaderboardPacket packet)
        {
            packet = default;
            // The whole header must be present before any of its fields are read.
            if (data.Length < LeaderboardHeaderSize ||
                data[0] != (byte)PacketType.Leaderboard)
                return false;
            var category = (LeaderboardCategory)data[1];
            var scope = (LeaderboardScope)data[2];
            int ownPosition = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(3, 4));
            long ownValue = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(7, 8));
            int count = data[15];
            if (!IsValid(category, scope) || ownPosition < 0 || ownValue < 0 ||
                count > HonorCatalog.LeaderboardSize)
                return false;
            var entries = new LeaderboardEntry[count];
            int offset = LeaderboardHeaderSize;
            for (int i = 0; i < count; i++)
            {
                // Bounds are checked before each read, so a truncated entry yields false instead
                // of an out-of-range exception.
                if (data.Length < offset + EntryFixedSize)
                    return false;
                int nameLength = data[offset + 14];
                // The name length is limited, checked against the remaining bytes and strictly
                // decoded through ClanWireRules before the entry is built.
                if (nameLength > ClanWireRules.MaximumUsernameBytes || data.Length < offset + EntryFixedSize + nameLength ||
                    !ClanWireRules.TryDecode(
                        data.Slice(offset + EntryFixedSize, nameLength), ClanWireRules.MaximumUsernameBytes, out string name))
                    return false;
                entries[i] = new LeaderboardEntry(
                    BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4)),
                    (FactionId)data[offset + 4],
                    BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset + 5, 8)),
                    data[offset + 13],
                    name);
                // Validation runs after entries[i] is stored because the ordering check reads
                // entries[i - 1] from the same array.
                if (!IsValid(entries, i, scope))
                    return false;
                offset += EntryFixedSize + nameLength;
            }
            // Every byte must be consumed, so data left over after the declared entries makes the
            // packet invalid.
            if (offset != data.Length)
                return false;
            packet = new LeaderboardPacket(category, scope, entries, ownPosition, ownValue);
            return true;
        }
        public static byte[] Serialize(PlayerStatisticsPacket packet)
        {
            if (!IsValid(packet))
                throw new ArgumentException("PlayerStatistics non valido.", nameof(packet));
            var data = new byte[StatisticsSize];
            data[0] = (byte)PacketType.PlayerStatistics;
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(1, 4), packet.NpcKills);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(5, 4), packet.PvpKills);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(9, 4), packet.PvpDeaths);
            data[13] = packet.RankId;
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(14, 4),
                packet.FactionPosition);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(18, 4), packet.FactionSize);
            return data;
        }
        public static bool TryDeserialize(ReadOnlySpan<byte> data,
            out PlayerStatisticsPacket packet)
        {
            packet = default;
            if (data.Length != StatisticsSize ||
                data[0] != (byte)PacketType.PlayerStatistics)
                return false;
            var decoded = new PlayerStatisticsPacket(
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4)),
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(5, 4)),
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(9, 4)),
                data[13],
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(14, 4)),
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(18, 4)));
            if (!IsValid(decoded))
                return false;
            packet = decoded;
            return true;
        }
        private static bool IsValid(LeaderboardCategory category, LeaderboardScope scope)
        {
            // Accepts any category whose value lies between HonorLifetime and NpcKills inclusive,
            // and only the Server or Faction scope.
            return category is >= LeaderboardCategory.HonorLifetime and
                <= LeaderboardCategory.NpcKills &&
                scope is LeaderboardScope.Server or LeaderboardScope.Faction;
        }
        private static bool IsValid(LeaderboardEntry[] entries, int index,
            LeaderboardScope scope)
        {
            LeaderboardEntry entry = entries[index];
            if (entry.Position < 1 || entry.Value < 0 ||
                entry.Faction is not (FactionId.One or FactionId.Two or FactionId.Three) ||
                !HonorCatalog.IsValidRank(entry.RankId) ||
                !ClanWireRules.IsValidUsername(entry.Username))
                return false;
            // The first entry has no predecessor, so only its own fields are checked.
            if (index == 0)
                return true;
            LeaderboardEntry previous = entries[index - 1];
            // Positions must strictly increase and values must not increase down the list, and in
            // Faction scope each entry must share the previous entry's faction; for example,
            // positions 1 then 1 fail, values 100 then 120 fail, and values 100 then 100 pass.
            return entry.Position > previous.Position && entry.Value <= previous.Value &&
                (scope != LeaderboardScope.Faction ||
                entry.Faction == previous.Faction);
        }
        /// <summary>
        /// Counters and FactionSize must be non-negative and the rank must be known to
        /// HonorCatalog, and FactionPosition must be either 0 or between 1 and FactionSize, so with
        /// FactionSize 0 only position 0 passes.
        /// </summary>
        private static bool IsValid(PlayerStatisticsPacket packet) =>
            packet.NpcKills >= 0 && packet.PvpKills >= 0 && packet.PvpDeaths >= 0 &&
            HonorCatalog.IsValidRank(packet.RankId) && packet.FactionSize >= 0 &&
            (packet.FactionPosition == 0 ||
             packet.FactionPosition >= 1 && packet.FactionPosition <= packet.FactionSize);
    }
}
