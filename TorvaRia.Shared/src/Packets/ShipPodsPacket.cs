namespace TorvaRia.Shared.Packets;

/// <summary>One equipped pod in the per-pod loadout array. The client renders each
/// slot in the loadout panel from these values; the server stores the same
/// data per ShipComponent row.</summary>
public readonly record struct ShipPodEntry(
    byte Slot,           // 0..PodCapacityPerShipClass-1
    int  DefinitionId,
    byte Level       // 0 = empty / Tier 1 default
);

/// <summary>
/// Per-pod loadout state, server → owning client. Broadcast on spawn (after
/// the player row is created) and on every refit/equip event. Each entry
/// carries one equipped pod and its level. Slots absent from the list mean
/// the player's class has a bigger pod array than what's equipped — the
/// remaining slots render as empty in the UI and dispatch a Lance beam at
/// fire time per the per-pod slot rule.
///
/// <para>The header also carries an <see cref="ArrayId"/>
/// string so the client's loadout panel renders array-conditioned pods
/// against the player's currently-equipped array; <c>"standard_array"</c> is
/// the default (architecture.md &sect;16.5).</para>
/// </summary>
public readonly struct ShipPodsPacket
{
    public PacketHeader      Header         { get; }
    public uint              PlayerEntityId { get; }
    /// <summary>
    /// An empty array is valid; every slot of the class's pod array then renders as empty.
    /// </summary>
    public ShipPodEntry[]    Pods           { get; }

    /// <summary>Equipped array id; <c>"standard_array"</c> by default.</summary>
    public string            ArrayId        { get; }

    /// <summary>
    /// Pods keeps the caller's array reference; readonly only freezes the field, so later element
    /// changes by the caller show up here.
    /// </summary>
    public ShipPodsPacket(uint playerEntityId, ShipPodEntry[] pods, string arrayId = "standard_array")
    {
        Header         = new PacketHeader(PacketType.ShipPods);
        PlayerEntityId = playerEntityId;
        Pods           = pods;
        // Callers that omit arrayId always send "standard_array".
        ArrayId        = arrayId;
    }
}
