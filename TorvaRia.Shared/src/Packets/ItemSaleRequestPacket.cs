/*
 * Sale request for one module by id, tagged with a Guid request id.
 */
using System;

namespace TorvaRia.Shared.Packets
{
    public readonly record struct ItemSaleRequestPacket(Guid RequestId, long ModuleId)
    {
        public PacketHeader Header { get; } = new(PacketType.ItemSaleRequest);
    }
}
