/*
 * Auction action, request id, auction id and amount under an AuctionRequest header.
 */
using System;

namespace TorvaRia.Shared.Packets;

public readonly record struct AuctionRequestPacket(
    AuctionAction Action,
    Guid RequestId,
    long AuctionId,
    long Amount)
{
    public PacketHeader Header { get; } = new(
        PacketType.AuctionRequest);
}
