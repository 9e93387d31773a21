/*
 * Handles the local ship's respawn while it is a wreck in the world: a quote pairs the server's
 * cost and free reason with the wait left, counted down locally from when the lifecycle arrived. A
 * request goes out only when nothing blocks it, and its timestamp holds off repeats for a retry
 * window. Each lifecycle update clears that timestamp, restamps the arrival time and, on a
 * respawn, bumps RespawnVersion.
 */
using System;
using System.Diagnostics;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    public readonly record struct LocalRespawnQuote(uint CostAetherium, double WaitSecondsLeft, TorvaRia.Shared.Data.RespawnFreeReason FreeReason)
    {
        public bool IsWaiting => WaitSecondsLeft > 0;
    }
    public bool TryGetLocalRespawnQuote(out LocalRespawnQuote quote)
    {
        quote = default;
        if (!IsLocalShipDestroyed || _localShipLifecycle is not { } lifecycle) return false;
        var waitSeconds = 0.0;
        if (lifecycle.RespawnAtTick > lifecycle.ServerTick)
        {
            // Server ticks left become seconds, minus the seconds since the lifecycle arrived,
            // clamped at 0; for example 100 ticks at 20 ticks per second is 5 s, and 2 s after
            // arrival gives 3 s. A zero arrival stamp subtracts nothing.
            waitSeconds = Math.Max(0, (lifecycle.RespawnAtTick - lifecycle.ServerTick) / ClientRenderClock.ServerTicksPerSecond
                - (_localLifecycleReceivedAt == 0 ? 0 : Stopwatch.GetElapsedTime(_localLifecycleReceivedAt).TotalSeconds));
        }
        quote = new LocalRespawnQuote(lifecycle.RespawnCostAetherium, waitSeconds, lifecycle.RespawnFreeReason);
        return true;
    }
    public bool IsLocalShipDestroyed => IsInWorld && _localShipLifecycle?.State == ShipLifecycleState.Wreck;
    /// <summary>
    /// The request counts as pending only for RespawnRequestRetrySeconds after sending, so with no
    /// reply a new request is allowed once that time passes.
    /// </summary>
    public bool HasPendingRespawnRequest => _respawnRequestTimestamp != 0 && Stopwatch.GetElapsedTime(_respawnRequestTimestamp).TotalSeconds < RespawnRequestRetrySeconds;
    public bool CanRequestRespawn => IsLocalShipDestroyed && !HasPendingRespawnRequest && !(TryGetLocalRespawnQuote(out var respawnQuote) && respawnQuote.IsWaiting)
        && CurrentState == ClientConnectionState.Connected && IsAuthenticated && _serverPeer?.ConnectionState == global::LiteNetLib.ConnectionState.Connected;
    public uint RespawnVersion { get; private set; }

    public bool SendRespawnRequest()
    {
        if (!CanRequestRespawn) return false;
        _serverPeer!.Send(RespawnRequestSerializer.Serialize(new RespawnRequestPacket()), 0, global::LiteNetLib.DeliveryMethod.ReliableOrdered);
        _respawnRequestTimestamp = Stopwatch.GetTimestamp();
        return true;
    }
    /// <summary>
    /// Any lifecycle update ends the pending request, whether or not the ship respawned.
    /// </summary>
    private void ObserveLocalLifecycle(bool respawned) { _respawnRequestTimestamp = 0; _localLifecycleReceivedAt = Stopwatch.GetTimestamp(); if (respawned) RespawnVersion++; }
    private void ResetRespawnRequest() => _respawnRequestTimestamp = 0;
}
