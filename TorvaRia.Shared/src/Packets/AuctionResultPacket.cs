/*
 * Result code for one auction request, tied back by RequestId, under an AuctionResult header.
 */
using System;

namespace TorvaRia.Shared.Packets;

public readonly record struct AuctionResultPacket(
    Guid RequestId,
    long AuctionId,
    AuctionResultCode Code)
{
    public PacketHeader Header { get; } = new(
        PacketType.AuctionResult);
}
