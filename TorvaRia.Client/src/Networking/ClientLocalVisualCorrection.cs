/*
 * Keeps a visual-only offset that slides the rendered local player from where it was drawn to the
 * new reconciled position, shrinking linearly to zero. OnReconciled measures that offset,
 * including whatever is left of a running correction. Each frame, Apply adds the remaining part to
 * the predicted position. A correction lasts at least 100 ms, and longer for big offsets so the
 * drift never exceeds half the maximum speed. Offsets beyond MaximumSmoothedDistance are not
 * smoothed: they count as snaps and clear the correction. Timestamps are Stopwatch ticks.
 */
using System;
using System.Diagnostics;
using System.Numerics;

namespace TorvaRia.Client.Networking;

/// <summary>
/// Visual-only linearly decaying offset from the previous predicted frame to the new
/// reconciled baseline. Gameplay truth is never modified to hide the jerk.
/// </summary>
public sealed class ClientLocalVisualCorrection
{
    public const double DurationMilliseconds = 100.0;
    public static readonly float MaximumSmoothedDistance = 61.37857f;

    private double _durationMilliseconds = DurationMilliseconds;
    private Vector3 _initialOffset;
    private long _startTimestamp;

    public bool IsActive { get; private set; }
    public int Snaps { get; private set; }

    /// <summary>
    /// Uses ClientLocalPrediction.MovementSpeed as the speed that limits how fast the offset may
    /// close.
    /// </summary>
    public void OnReconciled(
        Vector3 beforePrediction,
        Vector3 afterPrediction,
        long nowTimestamp) =>
        OnReconciled(
            beforePrediction,
            afterPrediction,
            nowTimestamp,
            ClientLocalPrediction.MovementSpeed);

    public void OnReconciled(
        Vector3 beforePrediction,
        Vector3 afterPrediction,
        long nowTimestamp,
        float maximumSpeed)
    {
        // Any non-finite position, negative timestamp or non-positive speed drops an active
        // correction rather than keeping a stale one.
        if (!IsFinite(beforePrediction) || !IsFinite(afterPrediction)
            || nowTimestamp < 0 || !float.IsFinite(maximumSpeed)
            || maximumSpeed <= 0f)
        {
            Reset();
            return;
        }

        Vector3 rawDistance = beforePrediction - afterPrediction;
        // A change shorter than 0.001 units (squared 1e-6) starts nothing and leaves any running
        // correction untouched.
        if (rawDistance.LengthSquared() < 0.000001f)
            return;
        if (rawDistance.LengthSquared() > MaximumSmoothedDistance * MaximumSmoothedDistance)
        {
            ++Snaps;
            Reset();
            return;
        }

        // Passing the previous position through Apply gives where it is actually drawn, so a new
        // correction starts from the screen position instead of jumping. Apply may also reset an
        // expired correction here.
        Vector3 remainingOffset = Apply(beforePrediction, nowTimestamp) - afterPrediction;
        if (remainingOffset.LengthSquared() > MaximumSmoothedDistance * MaximumSmoothedDistance)
        {
            ++Snaps;
            Reset();
            return;
        }

        _initialOffset = remainingOffset;
        // Duration in ms for the offset to close at half speed, but never under 100 ms. With an
        // offset of 10 and speed 20: 10 / 10 * 1000 = 1000 ms; an offset of 0.5 gives 50 ms,
        // raised to 100.
        _durationMilliseconds = Math.Max(
            DurationMilliseconds,
            remainingOffset.Length() / (maximumSpeed * 0.5f) * 1000.0);
        _startTimestamp = nowTimestamp;
        IsActive = true;
    }

    public Vector3 Apply(Vector3 predictedPosition, long nowTimestamp)
    {
        if (!IsActive || !IsFinite(predictedPosition))
            return predictedPosition;

        // Converts Stopwatch ticks since the start into milliseconds.
        double elapsed = (nowTimestamp - _startTimestamp) * 1000.0 / Stopwatch.Frequency;
        // A clock earlier than the start, or a finished correction, ends it and returns the
        // position unchanged.
        if (elapsed < 0.0 || elapsed >= _durationMilliseconds)
        {
            Reset();
            return predictedPosition;
        }

        // Fraction still shown, falling from 1 to 0; at 25 ms of 100 the offset is scaled by 0.75.
        float remaining = (float)(1.0 - elapsed / _durationMilliseconds);
        return predictedPosition + _initialOffset * remaining;
    }

    public void Reset()
    {
        _initialOffset = Vector3.Zero;
        _startTimestamp = 0;
        IsActive = false;
    }

    private static bool IsFinite(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
