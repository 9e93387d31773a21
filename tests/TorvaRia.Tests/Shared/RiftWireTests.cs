/*
 * Round-trips the rift packets (actions and their results, gate state, completion counts in the
 * player identity, and spin batches) using entries and prices from the loaded rift catalogue. Each
 * test then corrupts one field and checks that the reader or writer refuses it.
 */
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Xunit;

namespace TorvaRia.Tests.Shared;

/// <summary>The rift packets over the catalogue in rifts.json.</summary>
public class RiftWireTests
{
    /// <summary>
    /// Price is the generator's price with no discount, narrowed to ushort so that it fits the
    /// packet fields that take it.
    /// </summary>
    private static ushort Price => (ushort)RiftCatalog.Generator.Pricing.PriceFor(RiftDiscountFlags.None);

    [Fact]
    public void RiftActionAndItsResultGoThereAndBack()
    {
        var rift = RiftCatalog.All[0].NetworkId;
        // The last field, MaxPriceAetherium, is 0, because an Enter carries no price.
        var request = new RiftActionRequestPacket(3, RiftAction.Enter, rift, 0);
        Assert.True(RiftEnterSerializer.TryDeserialize(RiftEnterSerializer.Serialize(request), out RiftActionRequestPacket readRequest));
        Assert.Equal(request, readRequest);
        var result = new RiftEnterResultPacket(3, RiftAction.Enter, rift, RiftEnterCode.SlotsFull);
        Assert.True(RiftEnterSerializer.TryDeserialize(RiftEnterSerializer.Serialize(result), out RiftEnterResultPacket readResult));
        Assert.Equal(result, readResult);
        // Only BuyLife carries a price, and a code the action cannot produce is refused.
        Assert.Throws<ArgumentException>(() => RiftEnterSerializer.Serialize(request with { MaxPriceAetherium = 100 }));
        Assert.Throws<ArgumentException>(() => RiftEnterSerializer.Serialize(result with { Code = RiftEnterCode.NotInChoice }));
    }

    [Fact]
    public void RiftStateGoesThereAndBackAndAnUnplacedGateHasNoLives()
    {
        // Only the first gate is placed, with its full parts mask and the initial lives; every
        // other gate is unplaced with an empty mask and zero lives.
        var gates = RiftCatalog.All.Select((r, i) => i == 0
            ? new RiftGateState(r.NetworkId, r.FullMask, true, (byte)RiftCatalog.Lives.Initial, 0, 1, 1, 2)
            : new RiftGateState(r.NetworkId, RiftPartsMask.Empty, false, 0, 0, 0, 0, 0)).ToList();
        var frame = RiftStateSerializer.Serialize(new RiftStatePacket(4, 1, 2, 0, false, Price,
            RiftDiscountFlags.None, gates, RiftActiveRun.None));
        Assert.True(RiftStateSerializer.TryDeserialize(frame, out var read));
        Assert.Equal(gates, read.Gates);
        // Lives left (offset 18) on the last, unplaced gate.
        frame[RiftStateSerializer.HeaderSize + RiftStateSerializer.GateSize * (gates.Count - 1) + 18] = 1;
        Assert.False(RiftStateSerializer.TryDeserialize(frame, out _));
    }

    [Fact]
    public void RiftCompletionsSaturateAndTravelInThePlayerIdentity()
    {
        // A count of 999 saturates at 255 rather than wrapping.
        var counts = RiftCompletionCounts.None.With(0, 999).With(1, 3);
        Assert.Equal((255, 3, 0), (counts[0], counts[1], counts[2]));
        var identity = new PlayerIdentityPacket(7, "Pilota_1", "ACE", 1000f, 500f, Faction: FactionId.One, RiftCompletions: counts);
        Assert.True(PlayerIdentitySerializer.TryDeserialize(PlayerIdentitySerializer.Serialize(identity), out var read));
        Assert.Equal(counts, read.RiftCompletions);
        // A count in the last slot, Capacity − 1, is valid only when the catalogue fills every
        // slot.
        Assert.Equal(RiftCatalog.All.Count == RiftCompletionCounts.Capacity,
            PlayerIdentitySerializer.IsValidRiftCompletions(counts.With(RiftCompletionCounts.Capacity - 1, 1)));
    }

    [Fact]
    public void RiftSpinBatchGoesThereAndBackWithCanonicalPartIndices()
    {
        // Every rift in the pool starts with an empty mask, the batch takes the largest allowed
        // size, and Random(7) makes the spins the same on each run.
        var rift = RiftCatalog.All.First(r => r.Extractable);
        Assert.True(RiftCatalog.TryGetPool(rift, out var pool));
        var masks = pool.RiftNetworkIds.ToDictionary(id => id, _ => RiftPartsMask.Empty);
        var batch = RiftCatalog.Generator.BatchSizes.Max();
        var spins = RiftCatalog.SpinBatch(rift, batch, RiftGeneratorState.Empty, masks, new Random(7));
        var packet = RiftSpinResultPacket.Accepted(1, rift, (byte)batch, 0, Price, RiftDiscountFlags.None,
            RiftGeneratorState.Empty, spins);
        var frame = RiftSpinSerializer.Serialize(packet);
        Assert.True(RiftSpinSerializer.TryDeserialize(frame, out RiftSpinResultPacket read));
        Assert.Equal(packet.Entries, read.Entries);
        // A new part names one index; a second part byte makes the entry non-canonical.
        var index = read.Entries.ToList().FindIndex(e => e.Kind == RiftSpinEntryKind.NewPart);
        // The entry read back holds exactly one part, the one the spin produced.
        Assert.Equal([spins.Spins[index].Parts[0]], read.Entries[index].Parts.ToArray());
        frame[RiftSpinSerializer.ResultHeaderSize + RiftSpinSerializer.PoolMaskSize * read.PoolMasks.Count
            + RiftSpinSerializer.EntrySize * index + 5] = 1;
        Assert.False(RiftSpinSerializer.TryDeserialize(frame, out RiftSpinResultPacket _));
    }
}
