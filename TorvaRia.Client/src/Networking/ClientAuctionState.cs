/*
 * Caches the auction lots the server sends and tracks at most one outstanding bid on the client.
 * ApplyLots and ApplyState replace the whole lot list, TryBeginBid records a pending request id
 * and hands back the packet to send, and ApplyResult accepts only the result carrying that same
 * id. CheckBidTimeout must be polled: five seconds without a matching result drops the bid and the
 * lots. The booster class keeps expiry times from server packets plus one grant that can be taken
 * once. Each state change raises Version so readers can spot updates.
 */
using System.Diagnostics;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>Cached public and private auction state, including one request.</summary>
internal sealed class ClientAuctionState
{
    /// <summary>
    /// Guid.Empty means no bid is in flight; HasPendingBid and ApplyResult both key off this value.
    /// </summary>
    private Guid _pendingRequestId;
    /// <summary>
    /// Stopwatch tick at which the pending bid began; CheckBidTimeout measures from it, and it is
    /// zeroed when the bid ends.
    /// </summary>
    private long _bidStartedTimestamp;
    /// <summary>
    /// Stopwatch tick when the current lots arrived; zero until the first ApplyLots, which
    /// TurnRemainingMs treats as no elapsed time.
    /// </summary>
    private long _lotsTimestamp;
    public IReadOnlyList<AuctionStatePacket> Lots { get; private set; } =
        Array.Empty<AuctionStatePacket>();
    /// <summary>
    /// Null when no lots are cached. Example: lots with MinimumNextBid 200 (id 7) and 150 (id 9)
    /// select id 9; two at 150 with ids 4 and 9 select id 4.
    /// </summary>
    public AuctionStatePacket? State
    {
        get
        {
            // The panel has one bid field; show the least-advanced lot and
            // id-order ties deterministically.
            AuctionStatePacket? selected = null;
            foreach (var candidate in Lots)
            {
                if (selected is not { } current ||
                    candidate.MinimumNextBid < current.MinimumNextBid ||
                    candidate.MinimumNextBid == current.MinimumNextBid &&
                    candidate.AuctionId < current.AuctionId)
                    selected = candidate;
            }
            return selected;
        }
    }
    public bool HasPendingBid => _pendingRequestId != Guid.Empty;
    public long PendingAuctionId { get; private set; }
    public AuctionResultPacket? LastResult { get; private set; }
    public bool BidTimedOut { get; private set; }
    public uint Version { get; private set; }

    /// <summary>
    /// Bids on whichever lot State selects; returns false with a default request when no lots are
    /// cached.
    /// </summary>
    public bool TryBeginBid(
        long amount,
        out AuctionRequestPacket request)
    {
        request = default;
        return State is { } state &&
            TryBeginBid(state.AuctionId, amount, out request);
    }

    public bool TryBeginBid(
        long auctionId,
        long amount,
        out AuctionRequestPacket request)
    {
        request = default;
        var exists = false;
        foreach (var lot in Lots)
            exists |= lot.AuctionId == auctionId;
        // Refuses while another bid is pending, when the id is not among the cached lots, or when
        // the amount is zero or negative; the request then stays default.
        if (HasPendingBid || !exists || amount <= 0)
            return false;
        // A fresh id per request means a result for any other request no longer matches in
        // ApplyResult.
        var requestId = Guid.NewGuid();
        _pendingRequestId = requestId;
        PendingAuctionId = auctionId;
        _bidStartedTimestamp = Stopwatch.GetTimestamp();
        BidTimedOut = false;
        LastResult = null;
        Version++;
        request = new AuctionRequestPacket(
            AuctionAction.Bid, requestId, auctionId, amount);
        return true;
    }

    /// <summary>
    /// A single lot replaces the entire list rather than merging into it.
    /// </summary>
    public void ApplyState(AuctionStatePacket state) =>
        ApplyLots(new AuctionLotsPacket(new[] { state }));

    public void ApplyLots(AuctionLotsPacket lots)
    {
        // Cache a deterministic nearest-first order: earliest end first,
        // ties by auction id.
        var ordered = new List<AuctionStatePacket>(lots.Lots);
        // Example: (ends 5000, id 3), (ends 4000, id 8), (ends 4000, id 2) are cached as id 2, id
        // 8, id 3.
        ordered.Sort((left, right) =>
            left.EndsUnixMs == right.EndsUnixMs
                ? left.AuctionId.CompareTo(right.AuctionId)
                : left.EndsUnixMs.CompareTo(right.EndsUnixMs));
        Lots = ordered;
        _lotsTimestamp = Stopwatch.GetTimestamp();
        BidTimedOut = false;
        Version++;
    }

    public long TurnRemainingMs
    {
        get
        {
            if (Lots.Count == 0)
                return 0;
            // Shortest server-reported time left among lots, minus local time since they arrived,
            // floored at zero. Example: ends 10000, server 4000 gives 6000; 2500 ms later this
            // returns 3500.
            long left = long.MaxValue;
            foreach (var lot in Lots)
                left = Math.Min(left, lot.EndsUnixMs - lot.ServerUnixMs);
            long elapsed = _lotsTimestamp == 0
                ? 0
                : (long)Stopwatch.GetElapsedTime(
                    _lotsTimestamp).TotalMilliseconds;
            return Math.Max(0, left - elapsed);
        }
    }

    public void ApplyResult(AuctionResultPacket result)
    {
        // Only the result matching the pending request id is taken; others are ignored.
        if (result.RequestId != _pendingRequestId)
            return;
        _pendingRequestId = Guid.Empty;
        _bidStartedTimestamp = 0;
        LastResult = result;
        Version++;
    }

    public void CheckBidTimeout()
    {
        if (!HasPendingBid || Stopwatch.GetElapsedTime(_bidStartedTimestamp).TotalSeconds < 5.0)
            return;
        _pendingRequestId = Guid.Empty;
        _bidStartedTimestamp = 0;
        // Lots are cleared as well, so nothing is biddable until fresh lots arrive; ApplyLots
        // clears BidTimedOut again.
        Lots = Array.Empty<AuctionStatePacket>();
        BidTimedOut = true;
        Version++;
    }

    public void Reset()
    {
        Lots = Array.Empty<AuctionStatePacket>();
        LastResult = null;
        _pendingRequestId = Guid.Empty;
        _bidStartedTimestamp = 0;
        BidTimedOut = false;
        Version++;
    }
}

/// <summary>Cached server-owned booster timers; no economy state is implied.</summary>
public sealed class ClientBoosterState
{
    /// <summary>
    /// Absolute expiry per booster in the caller's seconds clock, so Apply and SecondsLeft must be
    /// given now values from the same clock.
    /// </summary>
    private readonly Dictionary<BoosterKind, double> _expiresAtSeconds = new();
    private (BoosterKind Kind, int Seconds)? _pendingGrant;

    public uint Version { get; private set; }

    public List<BoosterTimer> Active(double nowSeconds)
    {
        var result = new List<BoosterTimer>();
        foreach (var definition in BoosterCatalog.All)
        {
            // Ceiling rounds a partial second up, so 0.2 s left shows as 1 and the timer
            // disappears only at zero.
            int seconds = (int)Math.Ceiling(
                SecondsLeft(definition.Kind, nowSeconds));
            if (seconds > 0)
                result.Add(new BoosterTimer(definition.Kind, seconds));
        }
        result.Sort((BoosterTimer a, BoosterTimer b) =>
            a.Kind.CompareTo(b.Kind));
        return result;
    }

    public double SecondsLeft(BoosterKind kind, double nowSeconds) =>
        _expiresAtSeconds.TryGetValue(kind, out double expiresAt)
        && expiresAt > nowSeconds
            ? expiresAt - nowSeconds
            : 0d;

    public void Apply(BoosterStatePacket packet, double nowSeconds)
    {
        // Each packet replaces every timer; a booster absent from it counts as expired.
        _expiresAtSeconds.Clear();
        foreach (var timer in packet.Active)
            _expiresAtSeconds[timer.Kind] = nowSeconds + timer.SecondsLeft;
        if (packet.GrantedKind != BoosterKind.None)
            _pendingGrant = (packet.GrantedKind, packet.GrantedSeconds);
        Version++;
    }

    public bool TryTakeGrant(out BoosterKind kind, out int seconds)
    {
        (kind, seconds) = _pendingGrant.GetValueOrDefault();
        // Returns the grant at most once, since it clears the pending grant on success.
        if (_pendingGrant is null)
            return false;

        _pendingGrant = null;
        return true;
    }

    public void Reset()
    {
        _expiresAtSeconds.Clear();
        _pendingGrant = null;
        Version++;
    }
}
