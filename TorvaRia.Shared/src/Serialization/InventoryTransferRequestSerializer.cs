/*
 * Encodes and decodes the 26-byte request to equip or unequip one module, checking the target
 * place against the same catalog pod limits as the inventory page. Offsets: 0 type, 1 request id,
 * 5 action, 6 module id, 14 ship id, 22 slot index, 24 pod slot index, 25 config. Serialize throws
 * and TryDeserialize returns false for input that fails IsValid.
 */
using System.Buffers.Binary;
using System.Text.Json;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class InventoryTransferRequestSerializer
{
    public const int PacketSize = 26;

    /// <summary>
    /// Pod slot -1 means no pod slot: the target is a ship slot, or the pod itself when in the pod
    /// bay.
    /// </summary>
    private const sbyte HullPodSlot = -1;
    private const byte NoConfig = 0;

    /// <summary>
    /// Reads the catalog section again on each call; it only feeds the two static fields below,
    /// which are set once at type initialization.
    /// </summary>
    private static JsonElement PodRules() =>
        SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig");

    // I limiti dei pod vengono dal catalogo condiviso.
    private static readonly int WingPodSlotCount = PodRules().GetProperty("maxTotalPods").GetInt32();
    private static readonly int SlotsPerWingPod = PodRules().GetProperty("slotsPerPod").GetInt32();

    public static byte[] Serialize(InventoryTransferRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.InventoryTransferRequest ||
            !IsValid(
                packet.Action,
                packet.ModuleId,
                packet.ShipId,
                packet.SlotIndex,
                packet.PodSlotIndex,
                packet.ConfigIndex))
        {
            throw new ArgumentException("InventoryTransferRequest non valida.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.InventoryTransferRequest;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.RequestId);
        data[5] = (byte)packet.Action;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(6, 8), packet.ModuleId);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(14, 8), packet.ShipId);
        BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(22, 2), packet.SlotIndex);
        data[24] = (byte)packet.PodSlotIndex;
        data[25] = packet.ConfigIndex;
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out InventoryTransferRequestPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize ||
            !PacketHeaderSerializer.TryDeserialize(data, out var header) ||
            header.Type != PacketType.InventoryTransferRequest)
        {
            return false;
        }

        var action = (InventoryTransferAction)data[5];
        var moduleId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(6, 8));
        var shipId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(14, 8));
        var slotIndex = BinaryPrimitives.ReadInt16LittleEndian(data.Slice(22, 2));
        // The unchecked cast maps byte 255 back to -1, the value HullPodSlot uses.
        var podSlotIndex = unchecked((sbyte)data[24]);
        var configIndex = data[25];
        // Fields are validated before the request id is read and the packet is built, so a failed
        // check leaves packet at its default.
        if (!IsValid(action, moduleId, shipId, slotIndex, podSlotIndex, configIndex))
        {
            return false;
        }

        packet = new InventoryTransferRequestPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            action,
            moduleId,
            shipId,
            slotIndex,
            podSlotIndex,
            configIndex);
        return true;
    }

    private static bool IsValid(
        InventoryTransferAction action,
        long moduleId,
        long shipId,
        short slotIndex,
        sbyte podSlotIndex,
        byte configIndex)
    {
        // Every transfer needs a positive module id.
        if (moduleId <= 0)
        {
            return false;
        }

        // Equip and Unequip share one placement check, and no rule here allows an unplaced target,
        // so both must name a ship slot or a pod bay slot. Any other action byte fails.
        return action switch
        {
            InventoryTransferAction.Equip => IsValidPlace(shipId, slotIndex, podSlotIndex, configIndex),
            InventoryTransferAction.Unequip => IsValidPlace(shipId, slotIndex, podSlotIndex, configIndex),
            _ => false,
        };
    }

    private static bool IsValidPlace(long shipId, short slotIndex, sbyte podSlotIndex, byte configIndex)
    {
        // shipId -1 indica i pod: senza slot di pod è il pod stesso,
        // altrimenti un modulo montato su un pod.
        if (slotIndex >= 0 && shipId == InventoryEntryPacket.PodBayShipId)
        {
            return podSlotIndex == HullPodSlot
                ? slotIndex < WingPodSlotCount && configIndex == NoConfig
                : podSlotIndex >= 0 && podSlotIndex < WingPodSlotCount &&
                  slotIndex < SlotsPerWingPod && configIndex is 1 or 2;
        }

        // Anything else, including the pod bay id with a negative slot, is checked as a ship slot
        // with a positive ship id, no pod slot and config 1 or 2.
        return shipId > 0 && slotIndex >= 0 && podSlotIndex == HullPodSlot &&
               configIndex is 1 or 2;
    }
}
