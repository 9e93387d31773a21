/*
 * Carries one read-only snapshot of rift menu state, built with init-only properties: the server
 * packets last received, pending flags, and player details.
 */
using System;
using System.Collections.Generic;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>One immutable rift menu snapshot.</summary>
internal sealed class RiftPanelData
{
    public RiftStatePacket? State { get; init; }

    public RiftSpinResultPacket? LastSpin { get; init; }

    public uint SpinResultVersion { get; init; }

    /// <summary>
    /// Defaults to an empty array, so it is not null when left unset.
    /// </summary>
    public IReadOnlyList<RiftSpinResultPacket> RecentSpins { get; init; } = Array.Empty<RiftSpinResultPacket>();

    public RiftEnterResultPacket? LastEnter { get; init; }

    public bool SpinPending { get; init; }

    public bool ActionPending { get; init; }

    public int? Level { get; init; }

    public long? AetheriumCents { get; init; }

    public bool InWorld { get; init; }

    public SectorId Sector { get; init; }
}
