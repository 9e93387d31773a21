/*
 * Tracks sent move-to commands in increasing wrap-around sequence order, at most 64, dropping the
 * oldest. TryRecordSent appends each send. TryAcknowledge retires the acknowledged entry with
 * everything before it and remembers its destination. Only the newest entry is resent: TryGetRetry
 * offers it every 50 ms and MarkRetried stamps the resend. IsLatestUnconfirmedExpired reports it
 * once 3000 ms have passed since its first send. Timestamps are Stopwatch ticks.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;

namespace TorvaRia.Client.Networking;

/// <summary>
/// Strictly seq-ordered pending MoveTo history. Only the latest revision is
/// retried; older entries are retained until an acknowledgement retires the
/// whole prefix.
/// </summary>
public sealed class ClientMoveToHistory
{
    public const int Capacity = 64;
    public const double RetryIntervalMilliseconds = 50.0;
    public const double RetryTimeoutMilliseconds = 3000.0;

    private readonly List<ClientMoveToCommand> _commands = new(Capacity);
    /// <summary>
    /// Destination of the last acknowledged command, readable only through TryGetAcknowledgedTarget
    /// with that exact sequence.
    /// </summary>
    private Vector2 _acknowledgedTarget;

    public int Count => _commands.Count;
    public bool HasAcknowledgement { get; private set; }
    public uint LastAcknowledgedSequence { get; private set; }
    public ulong LastAcknowledgedServerTick { get; private set; }

    public bool TryGetAt(int index, out ClientMoveToCommand command)
    {
        if (index < 0 || index >= _commands.Count)
        {
            command = default;
            return false;
        }

        command = _commands[index];
        return true;
    }

    public bool TryRecordSent(
        uint sequence,
        float destinationX,
        float destinationZ,
        ulong observedServerTick,
        long sentTimestamp)
    {
        if (!float.IsFinite(destinationX) || !float.IsFinite(destinationZ)
            || sentTimestamp < 0)
            return false;

        // Each new entry must be strictly newer than the last one recorded, so duplicates and late
        // sequences are refused.
        if (_commands.Count > 0
            && !IsSequenceNewer(sequence, _commands[^1].InputSequence))
            return false;
        // With the list emptied by an acknowledgement, a sequence at or before the acknowledged
        // one cannot be recorded again.
        if (_commands.Count == 0
            && HasAcknowledgement
            && !IsSequenceNewer(sequence, LastAcknowledgedSequence))
            return false;

        _commands.Add(new ClientMoveToCommand(
            sequence,
            destinationX,
            destinationZ,
            observedServerTick,
            sentTimestamp,
            sentTimestamp));
        // Overflow drops the oldest entry, so a later acknowledgement of it finds nothing and
        // returns false.
        if (_commands.Count > Capacity)
            _commands.RemoveAt(0);
        return true;
    }

    public bool TryAcknowledge(uint sequence, ulong serverTick)
    {
        // Once any target has been acknowledged, an older sequence or server
        // tick is never rolled back.
        if (HasAcknowledgement)
        {
            // An equal server tick is accepted, but the sequence must be strictly newer than the
            // one already acknowledged.
            if (serverTick < LastAcknowledgedServerTick
                || !IsSequenceNewer(sequence, LastAcknowledgedSequence))
                return false;
        }

        // If the sequence is not in the list, nothing changes and the call returns false.
        for (int i = 0; i < _commands.Count; i++)
        {
            ClientMoveToCommand command = _commands[i];
            if (command.InputSequence != sequence)
                continue;

            HasAcknowledgement = true;
            LastAcknowledgedSequence = sequence;
            LastAcknowledgedServerTick = serverTick;
            _acknowledgedTarget = new Vector2(
                command.DestinationX,
                command.DestinationZ);
            // Retires the whole prefix: with pending 5, 6, 7, acknowledging 6 leaves only 7.
            _commands.RemoveRange(0, i + 1);
            return true;
        }

        return false;
    }

    public bool TryGetAcknowledgedTarget(uint sequence, out Vector2 target)
    {
        target = default;
        if (!HasAcknowledgement || sequence != LastAcknowledgedSequence)
            return false;

        target = _acknowledgedTarget;
        return true;
    }

    public bool TryGetLatestPending(long nowTimestamp, out ClientMoveToCommand command)
    {
        command = default;
        if (_commands.Count == 0)
            return false;

        ClientMoveToCommand latest = _commands[^1];
        if (HasAcknowledgement
            && !IsSequenceNewer(latest.InputSequence, LastAcknowledgedSequence))
            return false;

        double pendingMilliseconds =
            ElapsedMilliseconds(latest.FirstSentTimestamp, nowTimestamp);
        // No pending command when the clock reads earlier than the first send or more than 3000 ms
        // after it.
        if (pendingMilliseconds < 0
            || pendingMilliseconds > RetryTimeoutMilliseconds)
            return false;

        command = latest;
        return true;
    }

    public bool TryGetRetry(long nowTimestamp, out ClientMoveToCommand command)
    {
        if (!TryGetLatestPending(nowTimestamp, out command))
            return false;

        // Throttles resends: sent 30 ms ago gives no retry; 50 ms or more returns the command.
        if (ElapsedMilliseconds(command.LastSentTimestamp, nowTimestamp)
            < RetryIntervalMilliseconds)
        {
            command = default;
            return false;
        }

        return true;
    }

    public bool IsLatestUnconfirmedExpired(long nowTimestamp)
    {
        if (_commands.Count == 0)
            return false;

        ClientMoveToCommand latest = _commands[^1];
        if (HasAcknowledgement
            && !IsSequenceNewer(latest.InputSequence, LastAcknowledgedSequence))
            return false;

        // Strictly greater: at exactly 3000 ms the command is still pending and not yet expired.
        return ElapsedMilliseconds(latest.FirstSentTimestamp, nowTimestamp)
            > RetryTimeoutMilliseconds;
    }

    public void MarkRetried(uint sequence, long sentTimestamp)
    {
        if (_commands.Count == 0)
            return;

        int latestIndex = _commands.Count - 1;
        ClientMoveToCommand latest = _commands[latestIndex];
        // Updates only the newest entry, and only if the sequence matches and the time does not go
        // backwards.
        if (latest.InputSequence != sequence
            || sentTimestamp < latest.LastSentTimestamp)
            return;

        _commands[latestIndex] = latest.WithLastSentTimestamp(sentTimestamp);
    }

    public void Clear()
    {
        _commands.Clear();
        HasAcknowledgement = false;
        LastAcknowledgedSequence = 0;
        LastAcknowledgedServerTick = 0;
        _acknowledgedTarget = Vector2.Zero;
    }

    private static double ElapsedMilliseconds(long from, long to) =>
        (to - from) * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Wrap-around comparison. With candidate 2 and previous 0xFFFFFFFE, the difference is 4, so
    /// candidate counts as newer. A difference of 2^31 or more reads as negative, meaning older.
    /// </summary>
    private static bool IsSequenceNewer(uint candidate, uint previous) =>
        candidate != previous && unchecked((int)(candidate - previous)) > 0;
}
