using System;
using System.Collections.Generic;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>
/// The local Galaxy Rift state: run membership, timers and spin results.
/// Pending spin and enter/leave requests time out after ten seconds.
/// </summary>
public sealed class ClientRiftState
{
    /// <summary>
    /// A request counts as pending only this long after it was sent; its late answer is still
    /// accepted afterwards.
    /// </summary>
    public const double PendingTimeoutSeconds = 10.0;
    public const int SpinLogCapacity = 5;

    private RiftStatePacket? _state;
    private double _stateAtSeconds;
    private RiftSpinResultPacket? _lastSpin;
    private readonly List<RiftSpinResultPacket> _spinLog = new();
    private RiftEnterResultPacket? _lastEnter;
    private RiftCompletionResultPacket? _lastCompletion;
    private uint _lastAcceptedSpinNumber;
    private uint _sentSpinNumber;
    /// <summary>
    /// Negative infinity keeps HasPendingSpin false before any send, since the elapsed time is then
    /// infinite.
    /// </summary>
    private double _spinSentAtSeconds = double.NegativeInfinity;
    private bool _spinPending;
    private (uint Number, RiftAction Action, byte RiftNetworkId, uint MaxPrice)? _sentAction;
    /// <summary>
    /// Starts as answered so that no action number is reused before one has been sent.
    /// </summary>
    private bool _sentActionAnswered = true;
    private uint _highestActionNumber;
    private double _actionSentAtSeconds = double.NegativeInfinity;
    private bool _actionPending;

    public uint Version { get; private set; }
    public uint SpinResultVersion { get; private set; }
    public uint CompletionVersion { get; private set; }
    public RiftSpinResultPacket? LastSpinResult => _lastSpin;
    public IReadOnlyList<RiftSpinResultPacket> RecentSpins => _spinLog;
    public RiftEnterResultPacket? LastEnterResult => _lastEnter;
    public RiftCompletionResultPacket? LastCompletion => _lastCompletion;
    public byte LastRiftNetworkId { get; private set; }

    public void Apply(RiftStatePacket packet, double nowSeconds)
    {
        _state = packet;
        _stateAtSeconds = nowSeconds;
        // A closed run keeps its id in the packet (it names the last rift for the completion line),
        // but the client no longer has a run in it.
        if (packet.Active.Phase != RiftRunPhase.Closed && packet.Active.RiftNetworkId != 0)
        {
            LastRiftNetworkId = packet.Active.RiftNetworkId;
        }
        Version++;
    }

    public bool TryGet(out RiftStatePacket packet)
    {
        packet = _state ?? default;
        return _state is not null;
    }

    public bool TryGetGate(byte riftNetworkId, out RiftGateState gate)
    {
        gate = default;
        if (_state is not { } state)
        {
            return false;
        }
        foreach (RiftGateState candidate in state.Gates)
        {
            if (candidate.RiftNetworkId == riftNetworkId)
            {
                gate = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>The active run with the countdown already advanced by <paramref name="nowSeconds"/>.</summary>
    public bool TryGetActive(double nowSeconds, out RiftActiveRun run, out int secondsToNext)
    {
        run = default;
        secondsToNext = 0;
        if (_state is not { } state || state.Active.Phase == RiftRunPhase.Closed)
        {
            return false;
        }
        run = state.Active;
        // Elapsed time is clamped at zero in case the clock reads earlier than the packet. For
        // example, SecondsToNext 30 after 4.2 s gives 25.8, shown as 26.
        double remaining = run.SecondsToNext - Math.Max(0.0, nowSeconds - _stateAtSeconds);
        secondsToNext = (int)Math.Max(0.0, Math.Ceiling(remaining));
        return true;
    }

    public bool HasPendingSpin(double nowSeconds) => _spinPending && nowSeconds - _spinSentAtSeconds < PendingTimeoutSeconds;

    public bool HasPendingAction(double nowSeconds) => _actionPending && nowSeconds - _actionSentAtSeconds < PendingTimeoutSeconds;

    /// <summary>The unanswered gate action, if one is still in flight.</summary>
    public bool TryGetPendingAction(double nowSeconds, out RiftAction action, out byte riftNetworkId)
    {
        action = default;
        riftNetworkId = 0;
        if (HasPendingAction(nowSeconds) && _sentAction is { } sent)
        {
            action = sent.Action;
            riftNetworkId = sent.RiftNetworkId;
            return true;
        }
        return false;
    }

    /// <summary>The next spin request number, or false when the counter is spent.</summary>
    public bool TryGetNextSpinNumber(out uint number)
    {
        number = 0;
        if (_state is not { } state)
        {
            return false;
        }
        // Taking the larger value means a state packet that lags a local answer cannot hand out a
        // number already accepted. Only Ok and NotExtractable answers advance the local count.
        uint latest = Math.Max(state.LastSpinRequestNumber, _lastAcceptedSpinNumber);
        // Adding one at the maximum would wrap to zero, which ApplySpinResult reads as "nothing
        // sent".
        if (latest == uint.MaxValue)
        {
            return false;
        }
        number = latest + 1;
        return true;
    }

    public void MarkSpinSent(uint requestNumber, double nowSeconds)
    {
        _sentSpinNumber = requestNumber;
        _spinSentAtSeconds = nowSeconds;
        _spinPending = true;
        Version++;
    }

    /// <summary>Stale spin results are ignored; true when this one was the answer awaited.</summary>
    public bool ApplySpinResult(RiftSpinResultPacket result)
    {
        // Zero means no spin has been sent since creation or Reset. Other numbers are answers to
        // earlier requests.
        if (_sentSpinNumber == 0 || result.RequestNumber != _sentSpinNumber)
        {
            return false;
        }
        _spinPending = false;
        _lastSpin = result;
        if (result.Code == RiftSpinCode.Ok || result.Code == RiftSpinCode.NotExtractable)
        {
            _lastAcceptedSpinNumber = Math.Max(_lastAcceptedSpinNumber, result.RequestNumber);
        }
        if (result.Code == RiftSpinCode.Ok)
        {
            _spinLog.Add(result);
            // Keeps the five latest successful spins, dropping the oldest first.
            if (_spinLog.Count > SpinLogCapacity)
            {
                _spinLog.RemoveAt(0);
            }
        }
        SpinResultVersion++;
        Version++;
        return true;
    }

    /// <summary>The next gate action number; false when no state is known or the counter is spent.</summary>
    public bool TryGetNextActionNumber(RiftAction action, byte riftNetworkId, uint maxPrice, out uint number)
    {
        number = 0;
        if (_state is not { } state)
        {
            return false;
        }
        // Re-sending an action the server left unanswered reuses its number, so the number of a
        // timed-out action is only retired by an answer.
        if (!_sentActionAnswered && _sentAction is { } sent && sent.Action == action
            && sent.RiftNetworkId == riftNetworkId && sent.MaxPrice == maxPrice
            && sent.Number > state.LastActionRequestNumber)
        {
            number = sent.Number;
            return true;
        }
        // A new action takes one more than the highest number seen by either side. For example,
        // server 7 and local 9 give 10.
        uint latest = Math.Max(state.LastActionRequestNumber, _highestActionNumber);
        if (latest == uint.MaxValue)
        {
            return false;
        }
        number = latest + 1;
        return true;
    }

    public void MarkActionSent(uint requestNumber, RiftAction action, byte riftNetworkId, uint maxPrice, double nowSeconds)
    {
        _sentAction = (requestNumber, action, riftNetworkId, maxPrice);
        _sentActionAnswered = false;
        _highestActionNumber = Math.Max(_highestActionNumber, requestNumber);
        _actionSentAtSeconds = nowSeconds;
        _actionPending = true;
        // Clears the previous answer so it is not shown against the new request.
        _lastEnter = null;
        Version++;
    }

    /// <summary>Accepts only the answer to the last sent gate action.</summary>
    public bool ApplyEnterResult(RiftEnterResultPacket result)
    {
        // Action and rift must match as well as the number, so an answer to a different request
        // with a reused number is rejected.
        if (_sentAction is not { } sent || result.RequestNumber != sent.Number
            || result.Action != sent.Action || result.RiftNetworkId != sent.RiftNetworkId)
        {
            return false;
        }
        _actionPending = false;
        // Once answered, the number is retired and TryGetNextActionNumber will not reuse it.
        _sentActionAnswered = true;
        _lastEnter = result;
        Version++;
        return true;
    }

    public void ApplyCompletion(RiftCompletionResultPacket result)
    {
        _lastCompletion = result;
        CompletionVersion++;
        Version++;
    }

    public void Reset()
    {
        _state = null;
        _stateAtSeconds = 0.0;
        LastRiftNetworkId = 0;
        _lastSpin = null;
        _spinLog.Clear();
        _lastEnter = null;
        _lastCompletion = null;
        _lastAcceptedSpinNumber = 0;
        _sentSpinNumber = 0;
        _spinSentAtSeconds = double.NegativeInfinity;
        _spinPending = false;
        _sentAction = null;
        _sentActionAnswered = true;
        _highestActionNumber = 0;
        _actionSentAtSeconds = double.NegativeInfinity;
        _actionPending = false;
        // The result counters are bumped even on reset so views that track them redraw empty.
        SpinResultVersion++;
        CompletionVersion++;
        Version++;
    }
}
