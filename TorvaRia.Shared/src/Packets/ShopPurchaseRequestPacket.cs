using System;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Client → server request to buy from the Depot. Server validates the
/// offer id against the catalog, runs the per-code gate, debits the
/// per-currency balance via the existing withdraw services, and replies
/// with a <see cref="ShopPurchaseResultPacket"/>.
///
/// <para>Layout: Header(1) + RequestId(16) + OfferId(2) + Quantity(4) = 23 bytes.</para>
///
/// <para>OfferId range: 1–999 stackables, 1000–9998 arrays. RequestId lets the
/// client correlate the result packet with the in-flight BUY command,
/// even when several offers are queued.</para>
/// </summary>
public readonly record struct ShopPurchaseRequestPacket(
    Guid   RequestId,
    ushort OfferId,
    int    Quantity
)
{
    /// <summary>
    /// Header is not a positional parameter, so every request carries ShopPurchaseRequest and
    /// callers cannot set another type.
    /// </summary>
    public PacketHeader Header { get; } = new PacketHeader(PacketType.ShopPurchaseRequest);
}
