using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// One gate of the rift state, in catalogue order; 24 bytes on the wire (see RiftStateSerializer).
/// An unplaced gate carries no lives and no wave progress.
/// </summary>
public readonly record struct RiftGateState(
    byte RiftNetworkId,
    RiftPartsMask Parts,
    bool Placed,
    byte LivesLeft,
    byte LivesBought,
    byte Wave,
    byte SubWave,
    ushort CompletedCount);
