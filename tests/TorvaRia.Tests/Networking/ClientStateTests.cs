/*
 * Drives the client's networking state holders with hand-built packets and explicit times, so each
 * test checks one rule without a socket or the engine. The states covered are auction bids, the
 * connection plan from a build file, rift spin and action numbering, paged inventory, leaderboard
 * spacing, move-to history, the smoothness meter and local prediction. Times are plain numbers or
 * Stopwatch ticks from Ms, depending on what each state takes.
 */
using System.Diagnostics;
using System.Numerics;
using TorvaRia.Client.Networking;
using TorvaRia.Shared;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Xunit;

namespace TorvaRia.Tests.Networking;

public class ClientStateTests
{
    /// <summary>
    /// Turns milliseconds into Stopwatch ticks; with a 10 MHz frequency, Ms(50) is 10000000 * 50 /
    /// 1000 = 500000 ticks.
    /// </summary>
    private static long Ms(double milliseconds) => (long)(milliseconds * Stopwatch.Frequency / 1000.0);

    [Fact]
    public void AuctionBidGoesOutOnTheCheapestLotAndReadsBackWhole()
    {
        var auction = new ClientAuctionState();
        Assert.False(auction.TryBeginBid(100, out _));
        auction.ApplyLots(new AuctionLotsPacket(new[]
        {
            new AuctionStatePacket(7, 0, 9000, 1, 500, 600, false),
            new AuctionStatePacket(3, 0, 5000, 2, 100, 200, false),
        }));
        // With two lots cached, a bid without an id goes to auction 3, the lot with the lower
        // values. The request read back from its serialized form must keep its action, request id,
        // auction id and amount.
        Assert.True(auction.TryBeginBid(250, out var request));
        Assert.True(AuctionRequestSerializer.TryDeserialize(AuctionRequestSerializer.Serialize(request), out var read));
        Assert.Equal((AuctionAction.Bid, request.RequestId, 3L, 250L), (read.Action, read.RequestId, read.AuctionId, read.Amount));

        // While that bid is pending, a bid on another lot is refused. A result with a different
        // request id leaves the bid pending; only the reply with its own request id ends it and
        // sets LastResult.
        Assert.False(auction.TryBeginBid(7, 700, out _));
        auction.ApplyResult(new AuctionResultPacket(Guid.NewGuid(), 3, AuctionResultCode.Accepted));
        Assert.True(auction.HasPendingBid);
        auction.ApplyResult(new AuctionResultPacket(request.RequestId, 3, AuctionResultCode.TooLow));
        Assert.Equal(AuctionResultCode.TooLow, auction.LastResult?.Code);
        // Auction 99 is not among the cached lots, so this bid is refused even though no bid is
        // pending.
        Assert.False(auction.TryBeginBid(99, 700, out _));
    }

    [Fact]
    public void ConnectionPlanTakesThePublicFileOnlyAndDevelopmentSettingsOtherwise()
    {
        // The build file's protocol version matches the one asked for, so parsing succeeds; asking
        // for the next version fails on the same text.
        var json = $$"""{"version":"1.2.3","protocolVersion":{{ProtocolConstants.CurrentProtocolVersion}},"wssUrl":"wss://game.example/ws"}""";
        Assert.True(BuildInfo.TryParse(json, ProtocolConstants.CurrentProtocolVersion, out var info, out _));
        Assert.False(BuildInfo.TryParse(json, ProtocolConstants.CurrentProtocolVersion + 1, out _, out _));

        // With true, the plan takes the build file's endpoint, turns UDP off and reports that the
        // outside URL was ignored. With no file it carries MissingServerMessage as its error.
        var plan = BuildInfo.Plan(true, info, "wss://other.example/", null, []);
        Assert.Equal((info!.WssEndpoint, false, true), (plan.Wss, plan.Udp, plan.IgnoredOutsideSettings));
        Assert.Equal(BuildInfo.MissingServerMessage, BuildInfo.Plan(true, null, null, null, []).Error);

        Assert.True(BuildInfo.Plan(false, info, null, null, []).Udp);
        // With false, the command-line argument wins over the URL passed before it, and UDP is off
        // without a build file. An unparseable URL gives a non-empty error.
        plan = BuildInfo.Plan(false, null, "wss://env.example/", null, [BuildInfo.WssUrlArgument + "wss://arg.example/"]);
        Assert.Equal(("arg.example", false), (plan.Wss?.Host, plan.Udp));
        Assert.NotEmpty(BuildInfo.Plan(false, null, "not a url", null, []).Error);
    }

    [Fact]
    public void RiftNumbersFollowTheServerAndOnlyTheAwaitedAnswerCounts()
    {
        var rift = new ClientRiftState();
        Assert.False(rift.TryGetNextSpinNumber(out _));
        // From this state the next spin number is expected to be 8, and the next Enter action
        // number to be 4.
        rift.Apply(new RiftStatePacket(0, 7, 3, 0, false, 100, default, [], default), 0);
        Assert.True(rift.TryGetNextSpinNumber(out var spin) && spin == 8);
        // Sent at time 0, the spin counts as pending at 9.9 but no longer at 10.
        rift.MarkSpinSent(spin, 0);
        Assert.True(rift.HasPendingSpin(9.9) && !rift.HasPendingSpin(10));
        // A result for 9 is not applied while 8 is awaited; 8's result is applied and moves the
        // next number to 9.
        Assert.False(rift.ApplySpinResult(Spin(9, RiftSpinCode.Ok)));
        Assert.True(rift.ApplySpinResult(Spin(8, RiftSpinCode.Ok)));
        Assert.True(rift.TryGetNextSpinNumber(out spin) && spin == 9);
        rift.MarkSpinSent(spin, 1);
        // A Busy result for 9 is applied yet leaves the next number at 9, so the spin goes out
        // again under the same number.
        Assert.True(rift.ApplySpinResult(Spin(9, RiftSpinCode.Busy)));
        Assert.True(rift.TryGetNextSpinNumber(out spin) && spin == 9);

        Assert.True(rift.TryGetNextActionNumber(RiftAction.Enter, 1, 0, out var action) && action == 4);
        rift.MarkActionSent(action, RiftAction.Enter, 1, 0, 0);
        // Marking the action sent does not use up its number: asking again still gives 4. A result
        // with number 4 but Continue is refused, and only the matching Enter result moves the
        // number to 5.
        Assert.True(rift.TryGetNextActionNumber(RiftAction.Enter, 1, 0, out var again) && again == 4);
        Assert.False(rift.ApplyEnterResult(new RiftEnterResultPacket(4, RiftAction.Continue, 1, RiftEnterCode.Ok)));
        Assert.True(rift.ApplyEnterResult(new RiftEnterResultPacket(4, RiftAction.Enter, 1, RiftEnterCode.Ok)));
        Assert.True(rift.TryGetNextActionNumber(RiftAction.Enter, 1, 0, out again) && again == 5);
    }

    private static RiftSpinResultPacket Spin(uint number, RiftSpinCode code) =>
        new(number, 1, code, 1, 0, 100, default, 0, 0, false, 0, false, [], []);

    [Fact]
    public void InventoryPagesAssembleInOrderAndTransfersMatchTheirId()
    {
        var inventory = new ClientInventoryState();
        var two = new InventoryEntryPacket[2];
        // Pages are refused before BeginRefresh. After it, page 1 is refused until page 0 arrives,
        // and page 0 reports 1 as the next page.
        Assert.False(inventory.TryApplyPage(new InventoryPagePacket(0, false, two), out _));
        inventory.BeginRefresh();
        Assert.False(inventory.TryApplyPage(new InventoryPagePacket(1, false, two), out _));
        Assert.True(inventory.TryApplyPage(new InventoryPagePacket(0, true, two), out var next) && next == 1);
        Assert.True(inventory.TryApplyPage(new InventoryPagePacket(1, false, two), out _));
        Assert.True(inventory.IsComplete && inventory.Entries.Count == 4);

        inventory.BeginRefresh();
        // An empty first page is refused and leaves the inventory neither loading nor complete.
        Assert.False(inventory.TryApplyPage(new InventoryPagePacket(0, true, []), out _));
        Assert.False(inventory.IsLoading || inventory.IsComplete);

        // Transfer ids start at 1, and only one transfer may be pending. A default result does not
        // end it.
        Assert.True(inventory.TryBeginTransfer(out var id) && id == 1);
        Assert.False(inventory.TryBeginTransfer(out _));
        Assert.False(inventory.TryApplyTransferResult(default));
        Assert.True(inventory.HasPendingTransfer);
    }

    [Fact]
    public void LeaderboardRequestsAreSpacedAndTheNewestWins()
    {
        var throttle = new LeaderboardRequestThrottle();
        var first = new LeaderboardRequestPacket(LeaderboardCategory.HonorLifetime, LeaderboardScope.Server);
        var newest = new LeaderboardRequestPacket(LeaderboardCategory.Experience, LeaderboardScope.Faction);
        // The first request goes out at 0. Those at 100 and 200 are held, with the newest
        // replacing the older one; it becomes due at 2100, not 2099, and taking it clears the
        // pending slot.
        Assert.True(throttle.Request(first, 0, out _));
        Assert.False(throttle.Request(first, 100, out _));
        Assert.False(throttle.Request(newest, 200, out _));
        Assert.False(throttle.TryTakeDue(2099, out _));
        Assert.True(throttle.TryTakeDue(2100, out var ready) && ready == newest);
        Assert.False(throttle.HasPending);
    }

    [Fact]
    public void MoveToHistoryRetiresAcknowledgedPrefixAndRetriesOnlyTheLatest()
    {
        var history = new ClientMoveToHistory();
        // Sequences 1 to 3 are recorded, each with an X equal to its sequence. Recording sequence
        // 3 a second time is refused.
        for (uint sequence = 1; sequence <= 3; sequence++)
            Assert.True(history.TryRecordSent(sequence, sequence, 0, 0, Ms(0)));
        Assert.False(history.TryRecordSent(3, 9, 9, 0, Ms(0)));
        // Acknowledging 2 retires 1 and 2 together and leaves only 3. Sequence 2's target stays
        // readable, and an older acknowledgment after it is refused.
        Assert.True(history.TryAcknowledge(2, 10));
        Assert.Equal(1, history.Count);
        Assert.True(history.TryGetAcknowledgedTarget(2, out var target) && target.X == 2);
        Assert.False(history.TryAcknowledge(1, 11));

        // A retry comes 50 ms after sending, and only for the latest unconfirmed move, 3. After
        // MarkRetried at 50 ms there is none at 60 ms.
        Assert.False(history.TryGetRetry(Ms(49), out _));
        Assert.True(history.TryGetRetry(Ms(50), out var retry) && retry.InputSequence == 3);
        history.MarkRetried(3, Ms(50));
        Assert.False(history.TryGetRetry(Ms(60), out _));
        // The latest unconfirmed move expires just after 3000 ms, and once it has expired it is no
        // longer retried.
        Assert.False(history.IsLatestUnconfirmedExpired(Ms(3000)));
        Assert.True(history.IsLatestUnconfirmedExpired(Ms(3001)) && !history.TryGetRetry(Ms(3001), out _));
    }

    [Fact]
    public void SmoothnessReportCountsLostAndStaleSnapshots()
    {
        var meter = new SmoothnessMeter();
        meter.OnWorldSnapshot(10, Ms(1000));
        meter.OnWorldSnapshot(12, Ms(1050));
        meter.OnWorldSnapshot(12, Ms(1100));
        meter.OnWorldSnapshot(18, Ms(1300));
        // Half a second of frames does not close a one-second window; the second half-second
        // closes it and yields the report text.
        meter.OnFrame(0.5, false, 0, 0, 0);
        Assert.False(meter.TryCloseWindow(1, 0, out _));
        meter.OnFrame(0.5, false, 0, 0, 0);
        Assert.True(meter.TryCloseWindow(1, 0, out var report));
        Assert.Contains("snap 2 ", report);
        Assert.Contains("late 1, lost 2, stale 1", report);
    }

    [Fact]
    public void PredictionAdvancesFixedTicksCapsCatchUpAndNeverRewinds()
    {
        var prediction = new ClientLocalPrediction();
        // A target is refused until a maximum speed is set.
        Assert.False(prediction.TrySetTarget(Vector3.Zero, 1000, 0, 0));
        Assert.True(prediction.TrySetMaximumSpeed(100));
        Assert.True(prediction.TrySetTarget(Vector3.Zero, 1000, 0, 0));
        // At speed 100, 100 ms of fixed ticks moves the ship 10 along X. After the jump to 2100 ms
        // it is only at 35, so catch-up after a long gap is capped and does not reach the 1000
        // target.
        prediction.Update(Ms(100));
        Assert.True(prediction.TryGetVisualPosition(out var position));
        Assert.Equal(10f, position.X, 3);
        prediction.Update(Ms(2100));
        prediction.TryGetVisualPosition(out position);
        Assert.Equal(35f, position.X, 3);

        var history = new ClientMoveToHistory();
        // Reconciling to 50 leaves the visual position at 60, not back at 50. A second reconcile
        // toward zero returns false instead of rewinding.
        Assert.True(prediction.TryReconcile(new Vector3(50, 0, 0), new Vector2(1000, 0), history, 7, Ms(3000), 200));
        prediction.TryGetVisualPosition(out position);
        Assert.Equal(60f, position.X, 3);
        Assert.False(prediction.TryReconcile(Vector3.Zero, Vector2.Zero, history, 7, Ms(3100), 0));
    }
}
