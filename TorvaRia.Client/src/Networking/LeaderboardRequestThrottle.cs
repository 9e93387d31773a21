using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>Buffers the newest eligible leaderboard request while the previous one is within its interval.</summary>
internal sealed class LeaderboardRequestThrottle
{
    public const ulong IntervalMsec = 2100;

    private bool _sentOnce;
    private ulong _lastSentMsec;
    private LeaderboardRequestPacket? _pending;

    public bool HasPending => _pending is not null;

    public bool Request(
        LeaderboardRequestPacket request,
        ulong nowMsec,
        out LeaderboardRequestPacket ready)
    {
        // Only the newest request is retained; the older pending one is superseded.
        _pending = request;

        return TryTakeDue(nowMsec, out ready);
    }

    /// <summary>Releases a retained request once the interval since the last sent one has elapsed.</summary>
    public bool TryTakeDue(ulong nowMsec, out LeaderboardRequestPacket ready)
    {
        ready = _pending ?? default;
        // The first request is never held back, because _sentOnce stays false until one is
        // released. That is also why a clock reading of 0 is not taken as a recent send.
        if (_pending is null ||
            (_sentOnce && (nowMsec - _lastSentMsec) < IntervalMsec))
        {
            return false;
        }

        // The send time is recorded when the request is released, not when it was made. A request
        // held for 500 ms still starts a full 2100 ms interval.
        _pending = null;
        _sentOnce = true;
        _lastSentMsec = nowMsec;
        return true;
    }

    /// <summary>
    /// This drops only the pending request. The last send time is kept, so the interval still
    /// applies to the next request.
    /// </summary>
    public void Reset() => _pending = null;
}
