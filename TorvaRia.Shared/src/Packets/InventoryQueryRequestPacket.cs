/*
 * Asks for one inventory page by ushort index; the constructor stamps the InventoryQueryRequest
 * header type.
 */
namespace TorvaRia.Shared.Packets
{
    public readonly struct InventoryQueryRequestPacket
    {
        public PacketHeader Header { get; }
        public ushort PageIndex { get; }

        public InventoryQueryRequestPacket(ushort pageIndex)
        {
            Header = new PacketHeader(PacketType.InventoryQueryRequest);
            PageIndex = pageIndex;
        }
    }
}
