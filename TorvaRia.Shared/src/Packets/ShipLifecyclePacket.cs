using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Death / respawn lifecycle. Server sends on every state
/// transition (alive → dead_waiting → respawning → alive). Health & ship
/// state packets continue during DeadWaiting / Respawning so the client can
/// render the spectator overlay's last-known position; the lifecycle packet
/// adds the deadline / countdown context.
///
/// <para>Layout:</para>
/// <list type="number">
///   <item>Header: 1 byte</item>
///   <item>PlayerEntityId: 4</item>
///   <item>State: 1</item>
///   <item>ServerTick: 8</item>
///   <item>RespawnAtTick: 8 (0 if not in DeadWaiting/Respawning)</item>
///   <item>ProtectedUntilTick: 8</item>
///   <item>RespawnCostAetherium: 4</item>
///   <item>RespawnFreeReason: 1</item>
///   <item>Total: 35 bytes</item>
/// </list>
/// </summary>
public readonly struct ShipLifecyclePacket
{
    public PacketHeader       Header              { get; }
    public uint               PlayerEntityId      { get; }
    public ShipLifecycleState State               { get; }
    /// <summary>
    /// ServerTick lets the client turn the deadline ticks into countdowns: with ServerTick 1000 and
    /// RespawnAtTick 1300, 300 ticks remain before respawn.
    /// </summary>
    public ulong              ServerTick          { get; }
    public ulong              RespawnAtTick       { get; }
    public ulong              ProtectedUntilTick  { get; }

    /// <summary>Current respawn fee; updated live on every
    /// state transition so the death screen reflects the post-decay price.</summary>
    public uint               RespawnCostAetherium { get; }

    /// <summary>Surfaced alongside <see cref="RespawnCostAetherium"/>
    /// so the death screen can render "0 Aetherium (Combat Artillery
    /// promotion)" instead of just "0 Æ".</summary>
    public RespawnFreeReason RespawnFreeReason { get; }

    /// <summary>
    /// The fee and free reason default to 0 and None, so older call sites send a free respawn with
    /// no reason shown.
    /// </summary>
    public ShipLifecyclePacket(uint playerEntityId, ShipLifecycleState state,
        ulong serverTick, ulong respawnAtTick, ulong protectedUntilTick,
        uint respawnCostAetherium = 0,
        RespawnFreeReason respawnFreeReason = RespawnFreeReason.None)
    {
        // The header is always ShipLifecycle, whatever the arguments, so the packet type cannot
        // disagree with the payload.
        Header              = new PacketHeader(PacketType.ShipLifecycle);
        PlayerEntityId      = playerEntityId;
        State               = state;
        ServerTick          = serverTick;
        RespawnAtTick       = respawnAtTick;
        ProtectedUntilTick  = protectedUntilTick;
        RespawnCostAetherium = respawnCostAetherium;
        RespawnFreeReason   = respawnFreeReason;
    }
}
