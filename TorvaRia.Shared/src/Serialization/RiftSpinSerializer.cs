/*
 * Encodes and decodes rift spin request and result packets as fixed little-endian byte layouts,
 * and runs the same semantic checks on every packet in both directions. Each Serialize throws
 * ArgumentException on a packet that fails its validator, and each TryDeserialize first checks the
 * frame, then builds a candidate and validates it, leaving the out value default on failure.
 * Result validation checks catalog membership, pricing and pool masks. It then replays the
 * entries: it removes the parts the entries gained from the final masks to rebuild the pre-spin
 * baseline, steps the generator state entry by entry, and requires the reported progress, armed
 * flag and masks to be reached exactly.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Formati binari compatti per RiftSpinRequest/Result.</summary>
public static class RiftSpinSerializer
{
    /// <summary>
    /// Request layout: type byte at 0, request number at 1–4, rift id at 5, batch at 6, and maximum
    /// price at 7–8.
    /// </summary>
    public const int RequestSize = 9;
    /// <summary>
    /// Header layout runs through bytes 0–21. Byte 20 holds the pool mask count and byte 21 the
    /// entry count, and the decoder derives the frame length from both.
    /// </summary>
    public const int ResultHeaderSize = 22;
    /// <summary>
    /// Each pool mask is one rift id byte followed by a 16-byte parts mask.
    /// </summary>
    public const int PoolMaskSize = 17;
    /// <summary>
    /// Entry layout: kind, rift id, multiplier and progress after at 0–3, packed part indices at
    /// 4–9, definition id at 10–11, booster at 12, and a signed quantity at 13–16.
    /// </summary>
    public const int EntrySize = 17;
    /// <summary>22 + 4 maschere × 17 + 100 entry × 17 = 1790 byte.</summary>
    public const int MaximumResultSize = 1790;

    public static byte[] Serialize(RiftSpinRequestPacket packet)
    {
        // An encoded request must pass the same rules the decoder applies, so a frame this method
        // produces is one TryDeserialize accepts.
        if (packet.Header.Type != PacketType.RiftSpinRequest || !ValidRequest(packet))
            throw new ArgumentException("RiftSpinRequest non valida.", nameof(packet));
        byte[] data = new byte[RequestSize];
        data[0] = (byte)packet.Header.Type;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.RequestNumber);
        data[5] = packet.RiftNetworkId;
        data[6] = packet.Batch;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(7, 2), packet.MaxPriceAetherium);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RiftSpinRequestPacket packet)
    {
        packet = default;
        // The length must be exact, so a frame with trailing or missing bytes is rejected before
        // any field is read.
        if (data.Length != RequestSize || data[0] != (byte)PacketType.RiftSpinRequest) return false;
        var candidate = new RiftSpinRequestPacket(BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            data[5], data[6], BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(7, 2)));
        // Field ranges are checked only after parsing, because they depend on catalog state and
        // not on the bytes alone.
        if (!ValidRequest(candidate)) return false;
        packet = candidate;
        return true;
    }

    public static byte[] Serialize(RiftSpinResultPacket packet)
    {
        if (packet.Header.Type != PacketType.RiftSpinResult || !ValidResult(packet))
            throw new ArgumentException("RiftSpinResult non valido.", nameof(packet));
        // The buffer is sized from the lists, while the counts are written as single bytes. For
        // example, 3 masks and 10 entries give 22 + 51 + 170 = 243 bytes.
        int size = ResultHeaderSize + PoolMaskSize * packet.PoolMasks.Count + EntrySize * packet.Entries.Count;
        byte[] data = new byte[size];
        data[0] = (byte)packet.Header.Type;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.RequestNumber);
        data[5] = packet.RiftNetworkId;
        data[6] = (byte)packet.Code;
        data[7] = packet.Batch;
        data[8] = packet.TicketsUsed;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(9, 2), packet.PriceAetherium);
        data[11] = (byte)packet.Discounts;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12, 4), packet.AetheriumCentsSpent);
        data[16] = packet.ProgressBefore;
        // Booleans are written as 0 or 1. The decoder rejects any other value in bytes 17 and 19.
        data[17] = packet.ArmedBefore ? (byte)1 : (byte)0;
        data[18] = packet.ProgressAfter;
        data[19] = packet.ArmedAfter ? (byte)1 : (byte)0;
        data[20] = (byte)packet.PoolMasks.Count;
        data[21] = (byte)packet.Entries.Count;
        int offset = ResultHeaderSize;
        foreach (RiftPoolMask mask in packet.PoolMasks)
        {
            data[offset] = mask.RiftNetworkId;
            mask.Parts.Write(data.AsSpan(offset + 1, 16));
            offset += PoolMaskSize;
        }
        foreach (RiftSpinEntry entry in packet.Entries)
        {
            data[offset] = (byte)entry.Kind;
            data[offset + 1] = entry.RiftNetworkId;
            data[offset + 2] = entry.Multiplier;
            data[offset + 3] = entry.ProgressAfter;
            ulong packed = entry.Parts.Packed;
            for (int index = 0; index < RiftWire.MaximumGuaranteedParts; index++)
                data[offset + 4 + index] = (byte)(packed >> 8 * index);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset + 10, 2), entry.DefinitionId);
            data[offset + 12] = (byte)entry.Booster;
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset + 13, 4), entry.Quantity);
            offset += EntrySize;
        }
        return data;
    }

    /// <summary>Decoder completo del payload pubblico: non adotta frame non canonici.</summary>
    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RiftSpinResultPacket packet)
    {
        packet = default;
        // Rejects frames outside the size bounds, frames with a wrong type or boolean bytes above
        // 1, frames with counts above the catalog and wire limits, and any length that does not
        // equal the header plus the declared masks and entries.
        if (data.Length < ResultHeaderSize || data.Length > MaximumResultSize ||
            data[0] != (byte)PacketType.RiftSpinResult || data[17] > 1 || data[19] > 1 ||
            data[20] > RiftCatalog.MaximumPoolSize || data[21] > RiftWire.MaximumSpinEntries ||
            data.Length != ResultHeaderSize + PoolMaskSize * data[20] + EntrySize * data[21])
            return false;
        int offset = ResultHeaderSize;
        var masks = new RiftPoolMask[data[20]];
        for (int index = 0; index < masks.Length; index++)
        {
            masks[index] = new RiftPoolMask(data[offset], RiftPartsMask.Read(data.Slice(offset + 1, 16)));
            offset += PoolMaskSize;
        }
        var entries = new RiftSpinEntry[data[21]];
        for (int index = 0; index < entries.Length; index++)
        {
            var kind = (RiftSpinEntryKind)data[offset];
            int quantity = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset + 13, 4));
            ulong packed = 0;
            for (int part = 0; part < RiftWire.MaximumGuaranteedParts; part++)
                packed |= (ulong)data[offset + 4 + part] << 8 * part;
            int parts = PartCountOf(kind, quantity);
            // A kind with an invalid quantity yields -1 and is rejected. Otherwise every slot past
            // the expected part count must be zero: a NewPart keeps only byte 4, and a
            // GuaranteedParts entry with quantity 3 must have zeros in bytes 7–9. The shift is
            // skipped when all slots are used.
            if (parts < 0 || parts < RiftWire.MaximumGuaranteedParts && packed >> 8 * parts != 0) return false;
            entries[index] = new RiftSpinEntry(kind, data[offset + 1], data[offset + 2], data[offset + 3],
                new RiftPartIndices(packed, (byte)parts),
                BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset + 10, 2)),
                (BoosterKind)data[offset + 12],
                quantity);
            offset += EntrySize;
        }
        var candidate = new RiftSpinResultPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            data[5],
            (RiftSpinCode)data[6],
            data[7], data[8],
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(9, 2)),
            (RiftDiscountFlags)data[11],
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(12, 4)),
            data[16], data[17] == 1,
            data[18], data[19] == 1,
            masks, entries);
        // The parsed candidate must still pass ValidResult, which includes the full generator
        // replay.
        if (!ValidResult(candidate)) return false;
        packet = candidate;
        return true;
    }

    /// <summary>
    /// A batch is allowed only if it is between 1 and the wire entry limit and is also listed in
    /// the generator's batch sizes.
    /// </summary>
    public static bool IsAllowedBatch(int batch) => batch >= 1 && batch <= RiftWire.MaximumSpinEntries &&
        RiftCatalog.Generator.BatchSizes.Contains(batch);

    /// <summary>Numero di indici di parte attesi per il tipo di entry; -1 se il tipo o la quantità non sono validi.</summary>
    private static int PartCountOf(RiftSpinEntryKind kind, int quantity) => kind switch
    {
        RiftSpinEntryKind.NewPart or RiftSpinEntryKind.Duplicate => 1,
        RiftSpinEntryKind.GuaranteedParts => quantity is >= 1 and <= RiftWire.MaximumGuaranteedParts ? quantity : -1,
        RiftSpinEntryKind.Item or RiftSpinEntryKind.Booster or RiftSpinEntryKind.NanoHull => 0,
        _ => -1,
    };

    private static bool ValidRequest(RiftSpinRequestPacket packet)
    {
        RiftPricing pricing = RiftCatalog.Generator.Pricing;
        // A request needs a nonzero number, an extractable rift, an allowed batch, and a maximum
        // price between the pricing minimum and base.
        return packet.RequestNumber != 0 &&
               RiftCatalog.TryGet(packet.RiftNetworkId, out RiftDefinition? definition) && definition.Extractable &&
               IsAllowedBatch(packet.Batch) &&
               packet.MaxPriceAetherium >= pricing.MinimumAetherium &&
               packet.MaxPriceAetherium <= pricing.BaseAetherium;
    }

    /// <summary>Vero solo se il risultato è coerente con catalogo e prezzi e se il generatore,
    /// riprodotto entry per entry, porta agli stessi progressi e alle stesse maschere finali.</summary>
    private static bool ValidResult(RiftSpinResultPacket packet)
    {
        RiftGenerator generator = RiftCatalog.Generator;
        // These checks reject undefined codes, unknown rifts, unknown discount bits, a price other
        // than the one derived from the discounts, progress beyond the generator maximum, null
        // lists and too many entries.
        if (packet.RequestNumber == 0 ||
            !Enum.IsDefined(packet.Code) ||
            !RiftCatalog.TryGet(packet.RiftNetworkId, out RiftDefinition? definition) ||
            (packet.Discounts & ~RiftDiscountFlags.All) != 0 ||
            packet.PriceAetherium != generator.Pricing.PriceFor(packet.Discounts) ||
            packet.ProgressBefore > generator.MaxProgress || packet.ProgressAfter > generator.MaxProgress ||
            packet.PoolMasks is null || packet.Entries is null ||
            packet.Entries.Count > RiftWire.MaximumSpinEntries)
            return false;
        // A non-extractable rift has only one valid result: a NotExtractable refusal with no masks
        // and an allowed batch.
        if (!definition.Extractable)
            return packet.Code == RiftSpinCode.NotExtractable && packet.PoolMasks.Count == 0 &&
                   IsRefusal(packet) && IsAllowedBatch(packet.Batch);
        // For an extractable rift, the mask list must have exactly one mask per pool member.
        if (packet.Code == RiftSpinCode.NotExtractable ||
            !RiftCatalog.TryGetPool(definition, out RiftPool? pool) ||
            packet.PoolMasks.Count != pool.RiftNetworkIds.Count)
            return false;
        var final = new Dictionary<byte, RiftPartsMask>();
        for (int index = 0; index < pool.RiftNetworkIds.Count; index++)
        {
            RiftPoolMask mask = packet.PoolMasks[index];
            // Masks must follow the pool's member order, and each mask must fit within its
            // member's part count. The final dictionary holds the masks as they stand after the
            // spin.
            if (mask.RiftNetworkId != pool.RiftNetworkIds[index] ||
                !RiftCatalog.TryGet(mask.RiftNetworkId, out RiftDefinition? member) ||
                !mask.Parts.FitsWithin(member.Parts)) return false;
            final[mask.RiftNetworkId] = mask.Parts;
        }
        // The InvalidBatch code requires batch 0, and every other code requires an allowed batch.
        if (packet.Code == RiftSpinCode.InvalidBatch ? packet.Batch != 0 : !IsAllowedBatch(packet.Batch)) return false;
        // Any non-Ok code must be a refusal with no effects. PoolComplete is accepted only when
        // the reported masks really complete the pool.
        if (packet.Code != RiftSpinCode.Ok)
            return IsRefusal(packet) &&
                   (packet.Code != RiftSpinCode.PoolComplete || RiftCatalog.Current.IsPoolComplete(pool, final));
        int drawn = packet.Entries.Count;
        // There must be at least one entry and no more than the batch, and fewer only when the
        // pool ends complete. The cost must be charged only for entries not covered by tickets.
        // For example, 5 entries, 2 tickets and a price of 30 give (5 − 2) × 30 × 100 = 9000
        // cents.
        if (drawn < 1 || drawn > packet.Batch || drawn < packet.Batch && !RiftCatalog.Current.IsPoolComplete(pool, final) ||
            packet.TicketsUsed > drawn ||
            packet.AetheriumCentsSpent != (long)(drawn - packet.TicketsUsed) * packet.PriceAetherium * 100L)
            return false;
        return Replay(generator, pool, final, packet);
    }

    private static bool IsRefusal(RiftSpinResultPacket packet) => packet.Entries.Count == 0 && packet.TicketsUsed == 0 &&
        packet.AetheriumCentsSpent == 0 && packet.ProgressAfter == packet.ProgressBefore &&
        packet.ArmedAfter == packet.ArmedBefore;

    private static bool Replay(RiftGenerator generator, RiftPool pool, Dictionary<byte, RiftPartsMask> final,
        RiftSpinResultPacket packet)
    {
        // The first pass gathers the parts gained by NewPart and GuaranteedParts entries. Each
        // part must be in range, present in the final mask, and gained only once across the
        // entries.
        var gained = final.Keys.ToDictionary(id => id, _ => RiftPartsMask.Empty);
        foreach (RiftSpinEntry entry in packet.Entries)
        {
            if (entry.Kind is not (RiftSpinEntryKind.NewPart or RiftSpinEntryKind.GuaranteedParts)) continue;
            if (!final.TryGetValue(entry.RiftNetworkId, out RiftPartsMask mask) ||
                !RiftCatalog.TryGet(entry.RiftNetworkId, out RiftDefinition? definition) ||
                entry.Parts.Count != PartCountOf(entry.Kind, entry.Quantity)) return false;
            for (int index = 0; index < entry.Parts.Count; index++)
            {
                int partIndex = entry.Parts[index];
                if (partIndex >= definition.Parts || !mask.Has(partIndex) || gained[entry.RiftNetworkId].Has(partIndex))
                    return false;
                gained[entry.RiftNetworkId] = gained[entry.RiftNetworkId].With(partIndex);
            }
        }
        // Removing the gained parts from the final masks gives the masks held before the spin.
        // Step then mutates these masks as it replays.
        var baseline = final.ToDictionary(pair => pair.Key, pair => pair.Value.Except(gained[pair.Key]));
        var state = new RiftGeneratorState(packet.ProgressBefore, packet.ArmedBefore);
        foreach (RiftSpinEntry entry in packet.Entries)
        {
            // Every entry must start while the pool is still incomplete, so no entry may follow
            // the one that completes the pool.
            if (RiftCatalog.Current.IsPoolComplete(pool, baseline) || !Step(generator, pool, baseline, ref state, entry))
                return false;
        }
        // The replay must end on the reported progress and armed flag, with every replayed mask
        // equal to the reported final mask.
        return state == new RiftGeneratorState(packet.ProgressAfter, packet.ArmedAfter) &&
               baseline.All(pair => pair.Value == final[pair.Key]);
    }

    private static bool Step(RiftGenerator generator, RiftPool pool, Dictionary<byte, RiftPartsMask> masks,
        ref RiftGeneratorState state, RiftSpinEntry entry)
    {
        // The multiplier comes from the progress before this entry, so entries depend on the order
        // they are replayed in.
        int multiplier = RiftGenerator.MultiplierOf(state.Progress);
        int parts = PartCountOf(entry.Kind, entry.Quantity);
        // Gli indici di parte sono validi soltanto se in forma canonica: tutti i byte non usati sono vuoti.
        if (parts < 0 || entry.Parts.Count != parts || entry.Parts.Packed >> 8 * RiftWire.MaximumGuaranteedParts != 0 ||
            parts < RiftWire.MaximumGuaranteedParts && entry.Parts.Packed >> 8 * parts != 0)
            return false;
        switch (entry.Kind)
        {
            case RiftSpinEntryKind.NewPart or RiftSpinEntryKind.GuaranteedParts or RiftSpinEntryKind.Duplicate:
                if (!masks.TryGetValue(entry.RiftNetworkId, out RiftPartsMask mask) ||
                    !RiftCatalog.TryGet(entry.RiftNetworkId, out RiftDefinition? definition) ||
                    entry.DefinitionId != 0 || entry.Booster != BoosterKind.None) return false;
                // Whether the generator applies to a part is decided from the state before this
                // entry, and it selects which part outcome is legal.
                bool applies = generator.AppliesToPart(state);
                if (entry.Kind == RiftSpinEntryKind.GuaranteedParts)
                {
                    // Assolvimento: esattamente le parti mancanti e richieste (cap a 6), tutte assenti dalla maschera.
                    int missing = mask.MissingCount(definition.Parts);
                    // With a multiplier of 4 and 2 missing parts, the quantity must be 2 with two
                    // new indices. The state then resets to empty, so progress after must be 0.
                    if (!applies || missing == 0 || entry.Multiplier != multiplier ||
                        entry.Quantity != Math.Min(multiplier, missing) || entry.ProgressAfter != 0)
                        return false;
                    for (int index = 0; index < entry.Parts.Count; index++)
                    {
                        if (mask.Has(entry.Parts[index])) return false;
                        mask = mask.With(entry.Parts[index]);
                    }
                    masks[entry.RiftNetworkId] = mask;
                    state = RiftGeneratorState.Empty;
                    return true;
                }
                int partIndex = entry.Parts[0];
                // NewPart and Duplicate always carry exactly one in-range index, with multiplier
                // and quantity both 1.
                if (partIndex >= definition.Parts || entry.Multiplier != 1 || entry.Quantity != 1) return false;
                if (entry.Kind == RiftSpinEntryKind.NewPart)
                {
                    // Parte nuova: ammessa solo se il generatore non si applica alla parte; il progresso resta invariato.
                    if (mask.Has(partIndex) || applies ||
                        entry.ProgressAfter != state.Progress) return false;
                    masks[entry.RiftNetworkId] = mask.With(partIndex);
                    return true;
                }
                // Parte già posseduta: il progresso avanza di uno fino al massimo del generatore.
                byte nextProgress = (byte)Math.Min(state.Progress + 1, generator.MaxProgress);
                // A duplicate must already be owned. While the generator applies, a duplicate is
                // legal only once the pool is complete. Progress then rises by one, capped at the
                // generator maximum.
                if (!mask.Has(partIndex) ||
                    applies && !RiftCatalog.Current.IsPoolComplete(pool, masks) ||
                    entry.ProgressAfter != nextProgress) return false;
                state = state with { Progress = nextProgress };
                return true;
            case RiftSpinEntryKind.Item or RiftSpinEntryKind.Booster or RiftSpinEntryKind.NanoHull:
                // When the generator applies to a reward, the entry must use the current
                // multiplier and the state resets to empty. Otherwise the multiplier is 1 and the
                // state is carried unchanged.
                bool applied = RiftGenerator.AppliesToReward(state);
                int expected = applied ? multiplier : 1;
                RiftGeneratorState after = applied ? RiftGeneratorState.Empty : state;
                // Reward entries carry no rift id and no part indices.
                if (entry.RiftNetworkId != 0 || entry.Parts.Packed != 0 ||
                    entry.Multiplier != expected || entry.ProgressAfter != after.Progress ||
                    !MatchesOutcome(generator, entry)) return false;
                state = after;
                return true;
            default: return false;
        }
    }

    /// <summary>Vero se un esito del generatore spiega kind/quantità/booster dell'entry.</summary>
    private static bool MatchesOutcome(RiftGenerator generator, RiftSpinEntry entry)
    {
        foreach (RiftSpinOutcome outcome in generator.Outcomes)
        {
            // The outcome quantity times the multiplier must equal the entry quantity, for example
            // 5 × 3 = 15. The product is computed in long so it cannot overflow.
            if (outcome.Quantity * (long)entry.Multiplier != entry.Quantity) continue;
            // Item entries must match the outcome's definition id. Booster entries must name a
            // booster listed by the outcome. NanoHull entries must carry neither a definition id
            // nor a booster.
            bool matched = entry.Kind switch
            {
                RiftSpinEntryKind.Item => outcome.Kind == RiftSpinOutcomeKind.Item &&
                    entry.DefinitionId == outcome.DefinitionId && entry.Booster == BoosterKind.None,
                RiftSpinEntryKind.Booster => outcome.Kind == RiftSpinOutcomeKind.Booster && entry.DefinitionId == 0 &&
                    entry.Booster != BoosterKind.None && outcome.Boosters.Contains(entry.Booster),
                RiftSpinEntryKind.NanoHull => outcome.Kind == RiftSpinOutcomeKind.NanoHull && entry.DefinitionId == 0 &&
                    entry.Booster == BoosterKind.None,
                _ => false,
            };
            if (matched) return true;
        }
        return false;
    }
}
