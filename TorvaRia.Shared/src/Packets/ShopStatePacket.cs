using System.Collections.Generic;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Player-state-headered shop snapshot. Server → client on connect.
///
/// <para>Layout: Header(1) + StandardPods(1) + count(4) + offerIds × N.</para>
/// </summary>
public readonly record struct ShopStatePacket(
    byte                StandardPods,
    IReadOnlyList<ushort> OwnedArrayOffers
)
{
    /// <summary>
    /// With three owned offers the layout is 1 + 1 + 4 + 3 × 2 = 12 bytes.
    /// </summary>
    public PacketHeader Header { get; } = new PacketHeader(PacketType.ShopState);
}
