/*
 * Converts Stopwatch time into server-tick units (20 per second) and yields a render target tick 4
 * ticks (0.2 s) behind the estimated server time. ObserveSnapshot updates a smoothed estimate of
 * the server-minus-local offset. TryGetTargetTick moves the applied offset toward that estimate at
 * no more than 5% of elapsed time, and jumps when the two differ by over 4 ticks. The result is
 * clamped to the newest received tick and never decreases.
 */
using System;
using System.Diagnostics;

namespace TorvaRia.Client.Networking;

/// <summary>
/// Maps local monotonic time into an interpolation timeline without visually
/// stopping or jumping despite network jitter and server tick jitter.
/// </summary>
public sealed class ClientRenderClock
{
    public const double ServerTicksPerSecond = 20.0;
    public const double InterpolationDelaySeconds = 0.200;
    public const double OffsetSmoothing = 0.1;
    public const double MaximumRateAdjustment = 0.05;
    public const double ResyncTicks = 4.0;

    private ulong _latestServerTick;
    private double _estimatedOffset;
    private double _appliedOffset;
    private long _lastQueryTimestamp;
    private double _lastTargetTick;
    private bool _hasSnapshot;

    public bool HasSnapshot => _hasSnapshot;

    public void ObserveSnapshot(ulong serverTick) =>
        ObserveSnapshot(serverTick, Stopwatch.GetTimestamp());

    public void ObserveSnapshot(ulong serverTick, long timestamp)
    {
        // Older or duplicate UDP datagrams never move the timeline.
        if (_hasSnapshot && serverTick <= _latestServerTick)
            return;

        // Server tick minus local tick: tick 1000 arriving at local tick 800 gives 200.
        double rawOffset = serverTick - LocalTicks(timestamp);
        // The first snapshot, or a gap over 4 ticks, resets both offsets at once instead of
        // drifting.
        if (!_hasSnapshot || Math.Abs(rawOffset - _estimatedOffset) > ResyncTicks)
        {
            _estimatedOffset = rawOffset;
            _appliedOffset = rawOffset;
        }
        else
        {
            // Moves the estimate 10% toward the new reading: 200 and 202 give 200.2.
            _estimatedOffset += (rawOffset - _estimatedOffset) * OffsetSmoothing;
        }

        _latestServerTick = serverTick;
        _hasSnapshot = true;
    }

    public bool TryGetTargetTick(out double targetTick) =>
        TryGetTargetTick(Stopwatch.GetTimestamp(), out targetTick);

    public bool TryGetTargetTick(long timestamp, out double targetTick)
    {
        targetTick = 0;
        if (!_hasSnapshot)
            return false;

        // The first query has no prior timestamp, so it allows no gradual adjustment.
        double elapsedTicks = _lastQueryTimestamp == 0
            ? 0
            : Math.Max(0, LocalTicks(timestamp) - LocalTicks(_lastQueryTimestamp));
        _lastQueryTimestamp = timestamp;

        double estimateError = _estimatedOffset - _appliedOffset;
        if (Math.Abs(estimateError) > ResyncTicks)
        {
            _appliedOffset = _estimatedOffset;
        }
        else
        {
            // Over 2 elapsed ticks (100 ms) the offset may change by at most 0.1 tick, so rendered
            // time runs between 0.95 and 1.05 of real speed.
            double maximumStep = elapsedTicks * MaximumRateAdjustment;
            _appliedOffset += Math.Clamp(estimateError, -maximumStep, maximumStep);
        }

        double serverTime = LocalTicks(timestamp) + _appliedOffset;
        // 0.2 s * 20 = 4 ticks behind the estimated server time, never below 0 nor past the newest
        // received tick.
        double delayedTargetTick = Math.Clamp(
            serverTime - InterpolationDelaySeconds * ServerTicksPerSecond,
            0,
            _latestServerTick);

        // A lowered clock estimate may momentarily lag the previous target.
        // Never reverse the rendered timeline.
        targetTick = Math.Max(delayedTargetTick, _lastTargetTick);
        _lastTargetTick = targetTick;
        return true;
    }

    public void Reset()
    {
        _latestServerTick = 0;
        _estimatedOffset = 0;
        _appliedOffset = 0;
        _lastQueryTimestamp = 0;
        _lastTargetTick = 0;
        _hasSnapshot = false;
    }

    /// <summary>
    /// Stopwatch ticks to seconds, then to server ticks.
    /// </summary>
    private static double LocalTicks(long timestamp) =>
        timestamp / (double)Stopwatch.Frequency * ServerTicksPerSecond;
}
