/*
 * Immutable move-to command: its input sequence, a destination on the X/Z plane, the server tick
 * seen when issued, and when it was first and last sent. FirstSentTimestamp stays fixed across
 * resends so it can time out; LastSentTimestamp paces retries.
 */
namespace TorvaRia.Client.Networking;

/// <summary>Exact 2D destination revision sent over the reliable command channel.</summary>
public readonly struct ClientMoveToCommand
{
    public uint InputSequence { get; }
    public float DestinationX { get; }
    public float DestinationZ { get; }
    public ulong ObservedServerTick { get; }
    public long FirstSentTimestamp { get; }
    public long LastSentTimestamp { get; }

    public ClientMoveToCommand(
        uint inputSequence,
        float destinationX,
        float destinationZ,
        ulong observedServerTick,
        long firstSentTimestamp,
        long lastSentTimestamp)
    {
        InputSequence = inputSequence;
        DestinationX = destinationX;
        DestinationZ = destinationZ;
        ObservedServerTick = observedServerTick;
        FirstSentTimestamp = firstSentTimestamp;
        LastSentTimestamp = lastSentTimestamp;
    }

    /// <summary>
    /// Returns a copy that differs only in the last send time, which is how a resend is recorded.
    /// </summary>
    public ClientMoveToCommand WithLastSentTimestamp(long timestamp) =>
        new(
            InputSequence,
            DestinationX,
            DestinationZ,
            ObservedServerTick,
            FirstSentTimestamp,
            timestamp);
}
