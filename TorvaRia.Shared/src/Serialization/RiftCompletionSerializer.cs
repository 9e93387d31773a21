/*
 * Encodes a rift completion result as a 40-byte header followed by one 8-byte entry for each
 * reward line, and decodes it back. The header holds the rift id, a first-time flag, a completed
 * count, the zenith rift id and part, four little-endian int64 totals and, at byte 39, the entry
 * count. IsValid, used in both directions, rebuilds the expected rewards from RiftCatalog and
 * rejects any packet whose totals, zenith fields or entries differ. A packet therefore decodes
 * only if it matches what the catalog says that rift can award.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class RiftCompletionSerializer
{
    /// <summary>
    /// The header ends with the count at byte 39, so HeaderSize is 40; each entry is a kind byte, a
    /// source byte, a uint16 id and an int32 quantity, 1 + 1 + 2 + 4 = 8 bytes.
    /// </summary>
    public const int HeaderSize = 40, EntrySize = 8;
    public const int MaximumSize = HeaderSize + EntrySize * RiftWire.MaximumCompletionEntries;
    private const byte FirstTimeFlag = 1;

    public static byte[] Serialize(RiftCompletionResultPacket packet)
    {
        if (packet.Header.Type != PacketType.RiftCompletionResult || !IsValid(packet))
            throw new ArgumentException("RiftCompletionResult non valido.", nameof(packet));

        // The array size follows the entry count, so three entries give 40 + 3 * 8 = 64 bytes.
        var data = new byte[HeaderSize + EntrySize * packet.Entries.Count];
        data[0] = (byte)PacketType.RiftCompletionResult;
        data[1] = packet.RiftNetworkId;
        data[2] = packet.FirstTime ? FirstTimeFlag : (byte)0;
        // Fields are packed with no padding: the uint16 count fills bytes 3 and 4, and the four
        // int64 totals start at 7, 15, 23 and 31.
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(3), packet.CompletedCount);
        data[5] = packet.ZenithRiftNetworkId;
        data[6] = packet.ZenithPart;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(7), packet.Solaris);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(15), packet.Experience);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(23), packet.Aetherium);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(31), packet.Honor);
        data[39] = (byte)packet.Entries.Count;
        var offset = HeaderSize;
        foreach (var entry in packet.Entries)
        {
            data[offset] = (byte)entry.Kind;
            data[offset + 1] = (byte)entry.Source;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset + 2), entry.Id);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset + 4), entry.Quantity);
            offset += EntrySize;
        }
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RiftCompletionResultPacket packet)
    {
        packet = default;
        // Rejects any flag bit other than FirstTimeFlag and any length other than 40 plus 8 times
        // the count in byte 39, so trailing or missing entry bytes fail.
        if (data.Length < HeaderSize || data.Length > MaximumSize ||
            (PacketType)data[0] != PacketType.RiftCompletionResult ||
            (data[2] & ~FirstTimeFlag) != 0 || data[39] > RiftWire.MaximumCompletionEntries ||
            data.Length != HeaderSize + EntrySize * data[39]) return false;
        var entries = new RiftCompletionEntry[data[39]];
        var offset = HeaderSize;
        for (int i = 0; i < entries.Length; i++)
        {
            // Kind and source are cast without checks here; IsValid later compares each entry with
            // the entries built from the catalog.
            entries[i] = new RiftCompletionEntry((RiftCompletionEntryKind)data[offset],
                (RiftCompletionSource)data[offset + 1], BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset + 2)),
                BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset + 4))); offset += EntrySize;
        }
        var result = new RiftCompletionResultPacket(data[1], data[2] == FirstTimeFlag,
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(3)), data[5], data[6],
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(7)),
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(15)),
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(23)),
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(31)), entries);
        if (!IsValid(result)) return false;
        packet = result;
        return true;
    }

    public static bool IsValid(RiftCompletionResultPacket packet)
    {
        // A CompletedCount of 0 always fails, and FirstTime is valid only with a count of exactly
        // 1; rift is read only after TryGet has returned true.
        if (packet.Entries is null || packet.Entries.Count > RiftWire.MaximumCompletionEntries ||
            !RiftCatalog.TryGet(packet.RiftNetworkId, out var rift) ||
            packet.CompletedCount == 0 || packet.FirstTime && packet.CompletedCount != 1)
            return false;
        var expectedReward = rift!.Reward;
        var expectedFirstTime = rift.FirstTimeReward;
        var firstTime = packet.FirstTime;
        // Each total must equal the rift's base reward plus, on a first completion, its first-time
        // reward: with base Solaris 100 and first-time Solaris 50, the packet must carry 150 when
        // FirstTime is set and 100 otherwise.
        if (packet.Solaris != expectedReward.Solaris +
                (firstTime ? expectedFirstTime.Solaris : 0) ||
            packet.Experience != expectedReward.Experience +
                (firstTime ? expectedFirstTime.Experience : 0) ||
            packet.Aetherium != expectedReward.Aetherium +
                (firstTime ? expectedFirstTime.Aetherium : 0) ||
            packet.Honor != expectedReward.Honor +
                (firstTime ? expectedFirstTime.Honor : 0)) return false;
        // A zenith rift id of 0 together with RiftWire.NoPart means the packet carries no zenith
        // part.
        var zenithAbsent = packet.ZenithRiftNetworkId == 0 &&
            packet.ZenithPart == RiftWire.NoPart;
        var zenithPartsAwarded = RiftCatalog.ZenithPartsFor(rift, firstTime);
        var zenithRift = RiftCatalog.Zenith;
        // If the catalog awards no zenith parts, the packet must carry none; if it does, the
        // packet may still carry none or else must name the catalog's zenith rift with a part
        // index below its Parts count.
        var zenithValid = zenithPartsAwarded == 0
            ? zenithAbsent
            : zenithAbsent || zenithRift is not null &&
                packet.ZenithRiftNetworkId == zenithRift.NetworkId &&
                packet.ZenithPart < zenithRift.Parts;
        if (!zenithValid) return false;
        var required = new List<RiftCompletionEntry>();
        // Builds the guaranteed entries for one reward: each item in order, then a booster entry
        // if a booster is set, with the booster kind as its id and its minutes as its quantity.
        void Add(RiftReward part, RiftCompletionSource source)
        {
            foreach (var item in part.Items)
                required.Add(new RiftCompletionEntry(RiftCompletionEntryKind.Item,
                    source, (ushort)item.DefinitionId, item.Quantity));
            if (part.Booster != BoosterKind.None)
                required.Add(new RiftCompletionEntry(RiftCompletionEntryKind.Booster,
                    source, (byte)part.Booster, part.BoosterMinutes));
        }
        Add(expectedReward, RiftCompletionSource.Reward);
        if (firstTime) Add(expectedFirstTime, RiftCompletionSource.FirstTime);
        // The guaranteed entries must open the list in exactly this order, base reward first and
        // first-time reward second, compared with SequenceEqual.
        if (packet.Entries.Count < required.Count ||
            !packet.Entries.Take(required.Count).SequenceEqual(required)) return false;
        // Any entries after the guaranteed ones must be rare drops, matched by a cursor that only
        // moves forward, so drops must follow catalog order and each catalog drop can match at
        // most once: with drops A and B, the entries A, B pass but B, A or A, A fail.
        var possibleRareDrops = RiftCatalog.PossibleRareDrops(rift, firstTime);
        var dropSearchStart = 0;
        foreach (var entry in packet.Entries.Skip(required.Count))
        {
            while (dropSearchStart < possibleRareDrops.Count &&
                   !Matches(possibleRareDrops[dropSearchStart], entry))
                dropSearchStart++;
            // Reaching the end of the list means this entry matches none of the remaining drops.
            if (dropSearchStart == possibleRareDrops.Count) return false;
            dropSearchStart++;
        }
        return true;
    }

    /// <summary>
    /// A rare entry matches a booster drop by booster kind and minutes, and an item drop by
    /// definition id and quantity; in both cases its source must be Rare.
    /// </summary>
    private static bool Matches(RiftRareDrop drop, RiftCompletionEntry entry) =>
        entry.Source == RiftCompletionSource.Rare &&
        (drop.IsBooster
            ? entry.Kind == RiftCompletionEntryKind.Booster &&
                entry.Id == (byte)drop.Booster && entry.Quantity == drop.Minutes
            : entry.Kind == RiftCompletionEntryKind.Item &&
                entry.Id == drop.DefinitionId && entry.Quantity == drop.Quantity);
}
