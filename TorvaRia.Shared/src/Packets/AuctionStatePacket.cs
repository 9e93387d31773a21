/*
 * Immutable auction snapshot with server and end times in Unix milliseconds, the bid amounts and a
 * leader flag.
 */
using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

public readonly record struct AuctionStatePacket(
    long AuctionId, long ServerUnixMs, long EndsUnixMs,
    int DefinitionId, long HighestBid, long MinimumNextBid, bool IsLeader)
{
    public PacketHeader Header { get; } = new(PacketType.AuctionState);
}
