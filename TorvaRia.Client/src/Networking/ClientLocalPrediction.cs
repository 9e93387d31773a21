/*
 * Predicts the local ship's straight-line movement toward a clicked point in fixed 20 Hz ticks,
 * moving at MaximumSpeed and snapping onto the target once it is within one step.
 * TrySetMaximumSpeed must succeed first, because every other method refuses or does nothing while
 * the speed is unset, and Reset unsets it again. TrySetTarget starts or redirects prediction,
 * Update turns elapsed Stopwatch time into whole ticks, and TryGetVisualPosition adds the
 * unfinished part of a tick for rendering. TryReconcile rebuilds the state from a server snapshot
 * by replaying the acknowledged Move To history over half the round trip. Advance also records the
 * last heading, which ConstrainVisualPosition uses to trim overshoot.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>
/// Local-only circle approximation of the server's fixed 20 Hz strafe movement.
/// </summary>
public sealed class ClientLocalPrediction
{
    public const int TickRate = 20;

    /// <summary>
    /// Computed once when the type is first used; if the Dart entry is missing, the exception
    /// thrown in ResolveMovementSpeed surfaces as a TypeInitializationException.
    /// </summary>
    public static readonly float MovementSpeed = ResolveMovementSpeed();
    public float MaximumSpeed { get; private set; }
    public bool HasMaximumSpeed => MaximumSpeed > 0;

    /// <summary>
    /// Rejects NaN, infinity, zero and negative values and keeps the previous speed in that case.
    /// </summary>
    public bool TrySetMaximumSpeed(float maximumSpeed)
    {
        if (!float.IsFinite(maximumSpeed) || maximumSpeed <= 0)
        {
            return false;
        }

        MaximumSpeed = maximumSpeed;
        return true;
    }
    public const float MaximumTargetCoordinate = 1_000_000f;

    private const double TickIntervalSeconds = 1.0 / TickRate;
    /// <summary>
    /// Caps one Update at 5 ticks, which is 0.25 s of simulated movement.
    /// </summary>
    private const int MaxCatchUpTicks = 5;

    private Vector3 _position;
    private Vector2 _target;
    private long _lastTimestamp;
    private double _accumulatorSeconds;
    private ulong _lastReconciledServerTick;
    private bool _hasReconciledSnapshot;
    /// <summary>
    /// Unit heading in the XZ plane taken from the latest Advance call that moved a non-zero
    /// distance; it stays zero after Reset.
    /// </summary>
    private Vector3 _lastTravelDirection;

    /// <summary>
    /// Whether normal authoritative and predicted geometry has been established.
    /// </summary>
    public bool HasState { get; private set; }

    public bool IsActive { get; private set; }

    /// <summary>
    /// Starts independent prediction after an acknowledged player click.
    /// </summary>
    public bool TrySetTarget(Vector3 authoritativePosition, float destinationX, float destinationZ, long nowTimestamp)
    {
        if (!HasMaximumSpeed || !IsFinite(authoritativePosition) ||
            !float.IsFinite(destinationX) || !float.IsFinite(destinationZ) ||
            MathF.Abs(destinationX) > MaximumTargetCoordinate ||
            MathF.Abs(destinationZ) > MaximumTargetCoordinate || nowTimestamp < 0)
        {
            return false;
        }

        // A fresh start snaps to the server position; a running prediction is redirected from its
        // current smoothed position so the ship does not jump, and the partial tick is folded into
        // that position before the accumulator is zeroed.
        if (!HasState || !IsActive)
        {
            _position = authoritativePosition;
            _accumulatorSeconds = 0;
            _lastTimestamp = nowTimestamp;
            HasState = true;
        }
        else
        {
            Update(nowTimestamp);
            if (TryGetVisualPosition(out Vector3 smoothed))
            {
                _position = smoothed;
            }

            _accumulatorSeconds = 0;
        }

        _target = ClampTarget(new Vector2(destinationX, destinationZ));
        IsActive = true;
        return true;
    }

    /// <summary>
    /// Advances predicted fixed ticks while prediction is active.
    /// </summary>
    public void Update(long nowTimestamp)
    {
        if (!HasMaximumSpeed || !IsActive || nowTimestamp <= _lastTimestamp)
        {
            return;
        }

        // Converts Stopwatch ticks to seconds; for example, a 120 ms gap runs two 50 ms ticks and
        // carries 20 ms forward.
        double seconds = (nowTimestamp - _lastTimestamp) / (double)Stopwatch.Frequency;
        _lastTimestamp = nowTimestamp;
        _accumulatorSeconds += seconds;

        int ticks = 0;
        while (_accumulatorSeconds >= TickIntervalSeconds && ticks < MaxCatchUpTicks)
        {
            _position = Advance(_position, _target, (float)TickIntervalSeconds);
            _accumulatorSeconds -= TickIntervalSeconds;
            ticks++;
        }

        // After a long stall the leftover backlog is dropped rather than replayed; a 1 s gap runs
        // 5 ticks and discards the remaining 0.75 s.
        if (ticks == MaxCatchUpTicks && _accumulatorSeconds >= TickIntervalSeconds)
        {
            _accumulatorSeconds = 0;
        }
    }

    /// <summary>
    /// Simulates across the remainder of a partial fixed tick for rendering. The stored
    /// fixed-tick position remains unchanged for reconciliation math.
    /// </summary>
    public bool TryGetVisualPosition(out Vector3 position)
    {
        position = default;
        if (!HasMaximumSpeed || !IsActive)
        {
            return false;
        }

        // The partial step is at most one tick and leaves _position unchanged, although Advance
        // still updates the heading.
        position = Advance(
            _position, _target, (float)Math.Min(_accumulatorSeconds, TickIntervalSeconds));
        return true;
    }

    /// <summary>
    /// Rebuilds the prediction from the authoritative position and the monotonic
    /// acknowledged Move To history, advancing by the ticks elapsed over half the round trip.
    /// </summary>
    public bool TryReconcile(
        Vector3 authoritativePosition,
        Vector2 acknowledgedTarget,
        ClientMoveToHistory history,
        ulong serverTick,
        long receivedTimestamp,
        double rttMilliseconds)
    {
        // Once a snapshot has been applied, snapshots with the same or an older server tick are
        // refused.
        if (!HasMaximumSpeed || history is null || !IsFinite(authoritativePosition) ||
            !float.IsFinite(acknowledgedTarget.X) || !float.IsFinite(acknowledgedTarget.Y) ||
            receivedTimestamp < 0 ||
            (_hasReconciledSnapshot && serverTick <= _lastReconciledServerTick))
        {
            return false;
        }

        // The RTT is clamped to 0–500 ms and halved into seconds; 180 ms gives 0.09 s, which is
        // one whole tick, leaving 0.04 s for the accumulator. The 1e-9 keeps exact multiples such
        // as 0.05 s from rounding down a tick.
        double halfRttSeconds = double.IsFinite(rttMilliseconds)
            ? Math.Clamp(rttMilliseconds, 0, 500) / 2000
            : 0;
        int ticksElapsed = (int)Math.Floor(halfRttSeconds / TickIntervalSeconds + 1e-9);
        _position = authoritativePosition;
        _target = ClampTarget(acknowledgedTarget);

        int index = 0;
        for (int tick = 1; tick <= ticksElapsed; tick++)
        {
            // Commands are taken in history order, and each one takes effect at its estimated
            // server arrival: its send time relative to the snapshot's receipt plus half the RTT,
            // but never earlier than the first tick.
            while (history.TryGetAt(index, out ClientMoveToCommand arrived) &&
                   Math.Max(TickIntervalSeconds,
                       (arrived.FirstSentTimestamp - receivedTimestamp) / (double)Stopwatch.Frequency + halfRttSeconds)
                   <= tick * TickIntervalSeconds + 1e-9)
            {
                _target = ClampTarget(new Vector2(arrived.DestinationX, arrived.DestinationZ));
                index++;
            }

            _position = Advance(_position, _target, (float)TickIntervalSeconds);
        }

        // After the replay, the newest history command becomes the target even if it has not yet
        // arrived within the replayed window.
        if (history.TryGetAt(history.Count - 1, out ClientMoveToCommand active))
        {
            _target = ClampTarget(new Vector2(active.DestinationX, active.DestinationZ));
        }

        // The unreplayed fraction of half the RTT becomes the partial tick, and later Update calls
        // measure elapsed time from the snapshot's receipt.
        _accumulatorSeconds = Math.Clamp(
            halfRttSeconds - ticksElapsed * TickIntervalSeconds, 0, TickIntervalSeconds);
        _lastTimestamp = receivedTimestamp;
        _lastReconciledServerTick = serverTick;
        _hasReconciledSnapshot = true;
        HasState = true;
        IsActive = true;
        return true;
    }

    /// <summary>Returns normal prediction to acknowledged server geometry.</summary>
    public void Suspend()
    {
        IsActive = false;
    }

    /// <summary>
    /// Removes overshoot past the target along the last heading and clamps the position
    /// to the world bounds.
    /// </summary>
    public Vector3 ConstrainVisualPosition(Vector3 position)
    {
        // The target point, at the position's height.
        var targetPoint = new Vector3(_target.X, position.Y, _target.Y);
        // Projects the position's offset from the target onto the last heading; a positive value
        // means the position lies past the target, and only that component is removed while
        // sideways offset is kept.
        float overshoot = Vector3.Dot(position - targetPoint, _lastTravelDirection);
        if (overshoot > 0.0f)
        {
            position -= _lastTravelDirection * overshoot;
        }

        // These are the same world bounds that ClampTarget applies to targets.
        position.X = Math.Clamp(position.X, -14_500.0f, 14_500.0f);
        position.Z = Math.Clamp(position.Z, -10_500.0f, 10_500.0f);
        return position;
    }

    /// <summary>Clears all prediction state.</summary>
    public void Reset()
    {
        // Clearing the speed means TrySetMaximumSpeed must be called again before prediction can
        // resume.
        MaximumSpeed = 0f;
        _position = Vector3.Zero;
        _target = Vector2.Zero;
        _lastTimestamp = 0;
        _accumulatorSeconds = 0;
        _lastReconciledServerTick = 0;
        _hasReconciledSnapshot = false;
        HasState = false;
        IsActive = false;
        _lastTravelDirection = Vector3.Zero;
    }

    private static Vector2 ClampTarget(Vector2 target)
    {
        return new Vector2(
            Math.Clamp(target.X, -14_500.0f, 14_500.0f),
            Math.Clamp(target.Y, -10_500.0f, 10_500.0f));
    }

    private Vector3 Advance(Vector3 position, Vector2 target, float deltaTime)
    {
        double dx = target.X - position.X;
        double dz = target.Y - position.Z;
        double distance = Math.Sqrt(dx * dx + dz * dz);
        // For example, a speed of 200 over a 0.05 s tick gives a 10-unit step, so a target within
        // 10 units is reached exactly with the height kept.
        double maxStep = MaximumSpeed * deltaTime;
        if (distance > 1e-6)
        {
            _lastTravelDirection = new Vector3((float)(dx / distance), 0f, (float)(dz / distance));
        }

        if (distance <= maxStep)
        {
            return new Vector3(target.X, position.Y, target.Y);
        }

        var velocity = new Vector3(
            (float)(dx / distance * MaximumSpeed), 0, (float)(dz / distance * MaximumSpeed));
        return position + velocity * deltaTime;
    }

    private static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
    }

    private static float ResolveMovementSpeed()
    {
        if (!SharedDataCatalog.Current.TryGetLegacyShip(ShipType.Dart, out var ship))
        {
            throw new InvalidOperationException("Dati nave Dart assenti nei cataloghi condivisi.");
        }

        const int ClientSimulationTickRate = 600;
        // The Dart's DisplaySpeed is divided by 600 and then by its TickModulo; for example, 1200
        // with a modulo of 2 gives 1.0.
        return ship.DisplaySpeed / ClientSimulationTickRate * (1f / ship.TickModulo);
    }
}
