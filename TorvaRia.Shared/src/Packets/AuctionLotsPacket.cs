using System.Collections.Generic;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Record equality compares the Lots list by reference, not by its contents.
/// </summary>
public readonly record struct AuctionLotsPacket(
    IReadOnlyList<AuctionStatePacket> Lots)
{
    /// <summary>
    /// Numero massimo di lotti trasportati in un singolo pacchetto.
    /// </summary>
    public const int MaximumLots = 16;

    public PacketHeader Header { get; } = new(PacketType.AuctionState);
}
