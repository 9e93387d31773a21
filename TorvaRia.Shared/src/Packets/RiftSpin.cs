using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

// The server's answer to a spin, and what the client needs to replay it:
// one RiftSpinEntry per ticket of the batch.

/// <summary>One ticket of a spin batch, taken from its spin result.</summary>
public readonly record struct RiftSpinEntry(
    RiftSpinEntryKind Kind,
    byte RiftNetworkId,
    byte Multiplier,
    byte ProgressAfter,
    RiftPartIndices Parts,
    ushort DefinitionId,
    BoosterKind Booster,
    int Quantity)
{
    public static RiftSpinEntry From(RiftSpinResult spin)
    {
        ArgumentNullException.ThrowIfNull(spin);
        // The definition id cast is checked, so an id above 65535 throws instead of wrapping.
        return new RiftSpinEntry(
            spin.Kind,
            spin.RiftNetworkId,
            (byte)spin.AppliedMultiplier,
            spin.StateAfter.Progress,
            RiftPartIndices.Of(spin.Parts),
            checked((ushort)spin.DefinitionId),
            spin.Booster,
            spin.Quantity);
    }
}

/// <summary>
/// The server's answer to a spin request.
/// </summary>
public readonly record struct RiftSpinResultPacket(
    uint RequestNumber,
    byte RiftNetworkId,
    RiftSpinCode Code,
    byte Batch,
    byte TicketsUsed,
    ushort PriceAetherium,
    RiftDiscountFlags Discounts,
    uint AetheriumCentsSpent,
    byte ProgressBefore,
    bool ArmedBefore,
    byte ProgressAfter,
    bool ArmedAfter,
    IReadOnlyList<RiftPoolMask> PoolMasks,
    IReadOnlyList<RiftSpinEntry> Entries)
{
    public PacketHeader Header { get; } = new(PacketType.RiftSpinResult);

    /// <summary>
    /// One mask per rift in the selected rift's pool, or empty if it has no pool. A rift
    /// without a known mask gets the empty mask.
    /// </summary>
    public static IReadOnlyList<RiftPoolMask> PoolMasksOf(
        RiftDefinition selected,
        IReadOnlyDictionary<byte, RiftPartsMask> masks)
    {
        ArgumentNullException.ThrowIfNull(masks);
        // A rift outside any pool gets an empty list, not an error.
        if (!RiftCatalog.TryGetPool(selected, out var pool)) return [];

        // Masks keep the pool's order, and one entry is made per pool rift even without a known
        // mask.
        return [.. pool.RiftNetworkIds.Select(id =>
            new RiftPoolMask(id, masks.TryGetValue(id, out var m) ? m : RiftPartsMask.Empty))];
    }

    /// <summary>
    /// An accepted batch.
    /// </summary>
    public static RiftSpinResultPacket Accepted(
        uint requestNumber,
        RiftDefinition selected,
        byte batch,
        byte ticketsUsed,
        ushort priceAetherium,
        RiftDiscountFlags discounts,
        RiftGeneratorState before,
        RiftSpinBatchResult result)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(result);

        // Cost is in hundredths of Aetherium and counts only spins not covered by tickets.
        // Example: 5 spins, 2 tickets and price 30 give (5 - 2) * 30 * 100 = 9000. The checked
        // cast throws if ticketsUsed exceeds the spin count or the total exceeds uint.
        return new RiftSpinResultPacket(
            requestNumber,
            selected.NetworkId,
            RiftSpinCode.Ok,
            batch,
            ticketsUsed,
            priceAetherium,
            discounts,
            // Total spent: full price for every spin not covered by a ticket.
            checked((uint)((result.Spins.Count - ticketsUsed) * (long)priceAetherium * 100L)),
            before.Progress,
            before.Armed,
            result.StateAfter.Progress,
            result.StateAfter.Armed,
            PoolMasksOf(selected, result.MasksAfter),
            [.. result.Spins.Select(RiftSpinEntry.From)]);
    }

    /// <summary>A refusal. Nothing was rolled and nothing was spent.</summary>
    public static RiftSpinResultPacket Refused(
        uint requestNumber,
        RiftDefinition selected,
        RiftSpinCode code,
        byte batch,
        ushort priceAetherium,
        RiftDiscountFlags discounts,
        RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks)
    {
        ArgumentNullException.ThrowIfNull(selected);
        // InvalidBatch always reports batch 0. Tickets and cents are always zero, and the before
        // and after progress are the same state.
        return new RiftSpinResultPacket(
            requestNumber,
            selected.NetworkId,
            code,
            code == RiftSpinCode.InvalidBatch ? (byte)0 : batch,
            0,
            priceAetherium,
            discounts,
            0,
            state.Progress,
            state.Armed,
            state.Progress,
            state.Armed,
            PoolMasksOf(selected, masks),
            []);
    }
}
