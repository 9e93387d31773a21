using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Xunit;

namespace TorvaRia.Tests.Inventory;

public class TradeRulesTests
{
    // The shop's drone ladder is priced by the pods owned and stops at its last step.
    [Theory]
    [InlineData(0, 1, true, 100)]
    [InlineData(2, 1, true, 300)]
    [InlineData(3, 1, false, 0)]
    [InlineData(0, 2, false, 0)]
    public void PodLadderSellsOneAtATimeUntilTheLastStep(int owned, int quantity, bool reachable, long total)
    {
        var offer = new ShopOffer(1, ShopCategory.WingPod, "Reaper", ShopCurrency.Aetherium, [100, 200, 300], 5003, default, "", 5);
        Assert.Equal(reachable, offer.TryGetTotal(owned, quantity, out var price));
        Assert.Equal(total, price);
    }

    // Drones go to their own sale and stacks are never sold, before any catalog lookup.
    [Theory]
    [InlineData(InventoryEntryKind.WingPodModule, InventoryManagementScreen.PodSaleRedirectText)]
    [InlineData(InventoryEntryKind.Material, InventoryManagementScreen.StackNotSellableText)]
    [InlineData(InventoryEntryKind.Consumable, InventoryManagementScreen.StackNotSellableText)]
    public void ItemSaleRefusesDronesAndStacks(InventoryEntryKind kind, string refusal)
    {
        Assert.Equal(refusal, InventoryManagementScreen.ItemSaleRefusal(new(kind, 5003, 1, 40, 0, -1), null, out var refund));
        Assert.Equal(0, refund);
    }

    // A pod recipe is blocked by its permanent twin already owned, then by a full bay.
    [Theory]
    [InlineData(5001, 1, InventoryManagementScreen.PermanentPodOwnedCard)]
    [InlineData(5002, 1, null)]
    [InlineData(5002, 10, InventoryManagementScreen.PodBayFullCard)]
    [InlineData(3007, 10, null)]
    public void PodRecipeNeedsNoTwinAndAFreeBay(int product, int pods, string? block)
    {
        var entries = Enumerable.Range(0, pods).Select(i => new InventoryEntryPacket(
            InventoryEntryKind.WingPodModule, i == 0 ? 5001 : 5004, 1, 10 + i, 0, -1)).ToList();
        Assert.Equal(block, InventoryManagementScreen.RecipeBlock(product, entries));
    }

    // One bid at a time, only on a cached lot, and only its own reply ends it.
    [Fact]
    public void AuctionBidWaitsForItsOwnResult()
    {
        var auction = new ClientAuctionState();
        Assert.False(auction.TryBeginBid(500, out _));
        auction.ApplyState(new AuctionStatePacket(4, 1_000, 61_000, 3002, 400, 500, false));
        Assert.False(auction.TryBeginBid(9, 500, out _));
        Assert.True(auction.TryBeginBid(500, out var bid));
        Assert.Equal((AuctionAction.Bid, 4L, 500L), (bid.Action, bid.AuctionId, bid.Amount));
        Assert.False(auction.TryBeginBid(4, 600, out _));
        auction.ApplyResult(new AuctionResultPacket(Guid.NewGuid(), 4, AuctionResultCode.Accepted));
        Assert.True(auction.HasPendingBid);
        auction.ApplyResult(new AuctionResultPacket(bid.RequestId, 4, AuctionResultCode.TooLow));
        Assert.False(auction.HasPendingBid);
        Assert.Equal(AuctionResultCode.TooLow, auction.LastResult?.Code);
    }
}
