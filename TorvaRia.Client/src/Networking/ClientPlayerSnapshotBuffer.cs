/*
 * Keeps up to 8 snapshots of one entity in strictly increasing server-tick order and turns a
 * fractional tick into a position. Non-finite samples and ticks older than the newest are
 * rejected. A repeated tick overwrites the newest sample, and overflow drops the oldest. Positions
 * between samples are linearly interpolated; stored velocity plays no part.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace TorvaRia.Client.Networking;

/// <summary>Bounded timestamp-ordered remote-player snapshot timeline.</summary>
public sealed class ClientPlayerSnapshotBuffer
{
    public const int Capacity = 8;

    private readonly List<ClientPlayerSnapshotSample> _samples = new(Capacity);

    public int Count => _samples.Count;

    public bool TryAdd(ulong serverTick, Vector3 position, Vector3 velocity)
    {
        if (!IsFinite(position) || !IsFinite(velocity))
            return false;

        var candidate = new ClientPlayerSnapshotSample(serverTick, position, velocity);
        if (_samples.Count == 0)
        {
            _samples.Add(candidate);
            return true;
        }

        int lastIndex = _samples.Count - 1;
        ulong lastTick = _samples[lastIndex].ServerTick;
        // A late tick is refused even if it would fit between earlier samples.
        if (serverTick < lastTick)
            return false;
        // Same tick: the newest sample is replaced, not duplicated.
        if (serverTick == lastTick)
        {
            _samples[lastIndex] = candidate;
            return true;
        }

        _samples.Add(candidate);
        if (_samples.Count > Capacity)
            _samples.RemoveAt(0);
        return true;
    }

    public bool TryGetLatest(out ClientPlayerSnapshotSample sample)
    {
        if (_samples.Count == 0)
        {
            sample = default;
            return false;
        }

        sample = _samples[^1];
        return true;
    }

    public bool TryGetAt(int index, out ClientPlayerSnapshotSample sample)
    {
        if (index < 0 || index >= _samples.Count)
        {
            sample = default;
            return false;
        }

        sample = _samples[index];
        return true;
    }

    /// <summary>
    /// Interpolates inside the buffer. Targets older than the oldest sample
    /// clamp to it; newer targets hold the latest authoritative sample.
    /// </summary>
    public bool TryGetInterpolatedPosition(double targetTick, out Vector3 position)
    {
        position = default;
        if (!double.IsFinite(targetTick) || _samples.Count == 0)
            return false;

        ClientPlayerSnapshotSample older = _samples[0];
        if (targetTick <= older.ServerTick)
        {
            position = older.Position;
            return true;
        }

        for (int i = 1; i < _samples.Count; i++)
        {
            ClientPlayerSnapshotSample newer = _samples[i];
            // Scans for the first sample at or after the target; the sample before it forms the
            // pair.
            if (targetTick > newer.ServerTick)
                continue;

            ClientPlayerSnapshotSample previous = _samples[i - 1];
            // Span is never zero because ticks strictly increase. For ticks 10 and 12 and target
            // 11.5, t = 0.75.
            double span = newer.ServerTick - previous.ServerTick;
            double t = (targetTick - previous.ServerTick) / span;
            position = Vector3.Lerp(previous.Position, newer.Position, (float)Math.Clamp(t, 0d, 1d));
            return true;
        }

        // A target past the newest sample holds its position; there is no extrapolation.
        position = _samples[^1].Position;
        return true;
    }

    public void Clear() => _samples.Clear();

    private static bool IsFinite(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}

/// <summary>
/// Immutable sample: server tick, position and velocity as received.
/// </summary>
public readonly struct ClientPlayerSnapshotSample
{
    public ulong ServerTick { get; }
    public Vector3 Position { get; }
    public Vector3 Velocity { get; }

    public ClientPlayerSnapshotSample(ulong serverTick, Vector3 position, Vector3 velocity)
    {
        ServerTick = serverTick;
        Position = position;
        Velocity = velocity;
    }
}
