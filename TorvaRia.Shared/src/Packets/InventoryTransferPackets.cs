/*
 * Request and result for an inventory transfer, linked by a uint RequestId of the same type on
 * both sides. The request names the action, the module, a ship and slot, plus an optional pod slot
 * and config index. The result reports acceptance and a reject reason.
 */
using System;

namespace TorvaRia.Shared.Packets
{
    public readonly struct InventoryTransferRequestPacket
    {
        public PacketHeader Header { get; }

        public uint RequestId { get; }
        public InventoryTransferAction Action { get; }

        public long ModuleId { get; }

        public long ShipId { get; }

        public short SlotIndex { get; }

        public sbyte PodSlotIndex { get; }

        public byte ConfigIndex { get; }

        /// <summary>
        /// The defaults of -1 for podSlotIndex and 0 for configIndex match the PodSlotIndex and
        /// ConfigIndex defaults in InventoryEntryPacket.
        /// </summary>
        public InventoryTransferRequestPacket(
            uint requestId,
            InventoryTransferAction action,
            long moduleId,
            long shipId,
            short slotIndex,
            sbyte podSlotIndex = -1,
            byte configIndex = 0)
        {
            Header = new PacketHeader(PacketType.InventoryTransferRequest);
            RequestId = requestId;
            Action = action;
            ModuleId = moduleId;
            ShipId = shipId;
            SlotIndex = slotIndex;
            PodSlotIndex = podSlotIndex;
            ConfigIndex = configIndex;
        }
    }

    public readonly struct InventoryTransferResultPacket
    {
        public PacketHeader Header { get; }

        /// <summary>
        /// Carrying the same RequestId lets a caller pair this result with the request it sent.
        /// </summary>
        public uint RequestId { get; }
        public bool Accepted { get; }
        /// <summary>
        /// Accepted and RejectReason are separate fields, and nothing here forces them to agree.
        /// </summary>
        public InventoryTransferRejectReason RejectReason { get; }

        public InventoryTransferResultPacket(
            uint requestId,
            bool accepted,
            InventoryTransferRejectReason rejectReason)
        {
            Header = new PacketHeader(PacketType.InventoryTransferResult);
            RequestId = requestId;
            Accepted = accepted;
            RejectReason = rejectReason;
        }
    }
}
