using System;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Networking;

/// <summary>
/// The local player's three hardpoint refinement pieces. The server sends the
/// remaining amount per piece; the local receive time is recorded so timed
/// pieces count down locally.
///
/// Godot-free deliberately (matches the other ClientXState) so the state is
/// unit tested synchronously.
/// </summary>
public sealed class ClientRefinementPiecesState
{
    private RefinementPiecesStatePacket? _state;
    private double _receivedAtSeconds;

    public bool HasState => _state.HasValue;
    /// <summary>
    /// Reports 0 when no state has been received.
    /// </summary>
    public long ShipId => _state?.ShipId ?? 0;

    public ResourceType Mineral(RefinementPiece piece) =>
        _state?.Get(piece).Mineral ?? default(ResourceType);

    /// <summary>Server-reported remaining amount, reduced by local elapsed milliseconds for timed pieces.</summary>
    public long Remaining(RefinementPiece piece, double nowSeconds)
    {
        if (!_state.HasValue)
            return 0;
        RefinementPieceCharge charge = _state.Value.Get(piece);
        if (charge.IsEmpty)
            return 0;
        if (!FoundryRefinement.IsTimed(piece))
            return charge.Remaining; // one-shots: configured amount, no countdown
        // For example, a Remaining of 5000 received at 10.0 s and read at 12.5 s leaves 2500. If
        // now is before the receive time, elapsed clamps to 0, so the value never grows, and the
        // result never goes below 0.
        long elapsedMilliseconds = (long)((nowSeconds - _receivedAtSeconds) * 1000.0);
        return Math.Max(0L, charge.Remaining - Math.Max(0L, elapsedMilliseconds));
    }

    /// <summary>A piece the refiner may actually consume from.</summary>
    public bool IsLoaded(RefinementPiece piece, double nowSeconds) =>
        Mineral(piece) != default(ResourceType) && Remaining(piece, nowSeconds) > 0;

    public void Apply(RefinementPiecesStatePacket packet, double nowSeconds)
    {
        _state = packet;
        // Each packet restarts the local countdown from its receive time.
        _receivedAtSeconds = nowSeconds;
    }

    public void Reset()
    {
        _state = null;
        _receivedAtSeconds = 0d;
    }
}
