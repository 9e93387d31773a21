/*
 * Encodes and decodes the daily contracts state. A fixed header holds the day, the seconds until
 * reset, a bonus-paid flag and an entry count, followed by that many five-byte entries. IsValid is
 * the single rule set for both directions: zero or three entries, slots equal to their position,
 * entries the catalog accepts, and the bonus flag set only when all three contracts are completed.
 * Serialize throws on a packet that breaks it. TryDeserialize first checks the framing, rebuilds
 * the entries, then applies the same rule.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class DailyContractsStateSerializer
{
    /// <summary>
    /// Header layout: the type at 0, the day at 1 to 4, the seconds to reset at 5 to 8, the bonus
    /// flag at 9 and the entry count at 10.
    /// </summary>
    private const int HeaderSize = PacketHeader.Size + sizeof(int) + sizeof(int) + sizeof(byte) + sizeof(byte);
    /// <summary>
    /// Each entry is the slot byte, then the contract id, then the progress, both as little-endian
    /// ushort values.
    /// </summary>
    private const int EntrySize = sizeof(byte) + sizeof(ushort) + sizeof(ushort);
    /// <summary>
    /// 24 × 60 × 60 + 3600 = 90000 seconds, one hour more than a day.
    /// </summary>
    public const int MaximumSecondsToReset = 24 * 60 * 60 + 3600;

    public static byte[] Serialize(DailyContractsStatePacket packet)
    {
        // A null contract array is treated as empty, so it encodes as a count of 0.
        var contracts = packet.Contracts ?? [];
        if (!IsValid(packet.Day, packet.SecondsToReset, packet.AllCompletedBonusPaid, contracts))
            throw new ArgumentException("DailyContractsState non valido.", nameof(packet));

        var bytes = new byte[HeaderSize + contracts.Length * EntrySize];
        bytes[0] = (byte)PacketType.DailyContractsState;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(1, sizeof(int)), packet.Day);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(5, sizeof(int)), packet.SecondsToReset);
        bytes[9] = packet.AllCompletedBonusPaid ? (byte)1 : (byte)0;
        // This byte cast is safe only because IsValid has already limited the length to 0 or 3.
        bytes[10] = (byte)contracts.Length;
        for (var index = 0; index < contracts.Length; index++)
        {
            var offset = HeaderSize + index * EntrySize;
            bytes[offset] = contracts[index].Slot;
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(offset + 1, sizeof(ushort)), contracts[index].ContractId);
            BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(offset + 3, sizeof(ushort)), contracts[index].Progress);
        }
        return bytes;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out DailyContractsStatePacket packet)
    {
        packet = default;
        // The count at index 10 can only be read after confirming the header is present; a bonus
        // flag above 1 is rejected early.
        if (data.Length < HeaderSize || data[0] != (byte)PacketType.DailyContractsState || data[9] > 1) return false;
        var count = data[10];
        // The total length must match the count exactly. For example, a count of 3 needs the
        // header plus 15 bytes, with no trailing data.
        if (data.Length != HeaderSize + count * EntrySize) return false;
        var contracts = new DailyContractEntry[count];
        for (var index = 0; index < count; index++)
        {
            var offset = HeaderSize + index * EntrySize;
            contracts[index] = new DailyContractEntry(data[offset], BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset + 1, sizeof(ushort))),
                BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset + 3, sizeof(ushort))));
        }
        var day = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, sizeof(int)));
        var secondsToReset = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(5, sizeof(int)));
        if (!IsValid(day, secondsToReset, data[9] == 1, contracts)) return false;
        packet = new DailyContractsStatePacket(day, secondsToReset, data[9] == 1, contracts);
        return true;
    }

    private static bool IsValid(int day, int secondsToReset, bool bonusPaid, DailyContractEntry[] contracts)
    {
        if (day <= 0 || secondsToReset <= 0 || secondsToReset > MaximumSecondsToReset ||
            contracts.Length != 0 && contracts.Length != 3) return false;
        // With zero entries this starts false, so a paid bonus with no contracts is invalid.
        var allCompleted = contracts.Length == 3;
        for (var index = 0; index < contracts.Length; index++)
        {
            // Slots must run 0, 1, 2 in order, and the catalog must accept each slot, id and
            // progress combination.
            if (contracts[index].Slot != index || !DailyContractCatalog.IsValidEntry(contracts[index].Slot, contracts[index].ContractId,
                    contracts[index].Progress)) return false;
            DailyContractCatalog.TryGet(contracts[index].ContractId, out var descriptor);
            // The descriptor's Count is the target each entry's IsCompleted checks against; one
            // unfinished entry clears allCompleted.
            allCompleted &= contracts[index].IsCompleted(descriptor.Count);
        }
        // The bonus may be unpaid in any state, but paid only when every contract is completed.
        return !bonusPaid || allCompleted;
    }
}
