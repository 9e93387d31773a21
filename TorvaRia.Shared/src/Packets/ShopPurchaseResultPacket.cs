/*
 * Server reply to a ShopPurchaseRequestPacket, echoing its RequestId and OfferId with a result
 * code and Solaris and AetheriumCents balances.
 */
using System;

namespace TorvaRia.Shared.Packets;

public readonly record struct ShopPurchaseResultPacket(
    Guid             RequestId,
    ushort           OfferId,
    ShopPurchaseCode Code,
    long             Solaris,
    long             AetheriumCents
)
{
    public PacketHeader Header { get; } = new PacketHeader(PacketType.ShopPurchaseResult);
}
