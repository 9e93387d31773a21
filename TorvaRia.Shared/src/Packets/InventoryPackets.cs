/*
 * Inventory entries, and the page packet that bundles them with a page index and a flag for
 * further pages.
 */
namespace TorvaRia.Shared.Packets
{
    public readonly record struct InventoryEntryPacket(
        InventoryEntryKind Kind,
        int DefinitionId,
        int Quantity,
        long ModuleId,
        long ShipId,
        short SlotIndex,
        byte UpgradeLevel = 0,
        sbyte PodSlotIndex = -1,
        byte ConfigIndex = 0,
        uint Experience = 0)
    {
        /// <summary>
        /// ShipId value that marks a pod-bay entry rather than a ship.
        /// </summary>
        public const long PodBayShipId = -1;
    }

    public readonly struct InventoryPagePacket
    {
        public PacketHeader Header { get; }
        public ushort PageIndex { get; }
        public bool HasMore { get; }
        public InventoryEntryPacket[] Entries { get; }

        public InventoryPagePacket(ushort pageIndex, bool hasMore, InventoryEntryPacket[] entries)
        {
            Header = new PacketHeader(PacketType.InventoryPage);
            PageIndex = pageIndex;
            HasMore = hasMore;
            // Stores the caller's array reference, so later edits to that array show through.
            Entries = entries;
        }
    }
}
