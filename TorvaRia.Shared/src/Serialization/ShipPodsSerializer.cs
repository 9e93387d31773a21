/*
 * Encodes a player's wing pod loadout as a 7-byte header (type, player entity id, array index, pod
 * count) followed by 4-byte entries of slot, 16-bit definition id and level. The pod-count and
 * level limits are read once from the shared data catalog in the static constructor and apply to
 * every call after that. Serialize throws ArgumentException and TryDeserialize returns false when
 * IsValid fails or the array id has no catalog entry.
 */
using System;
using System.Buffers.Binary;
using System.Text.Json;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ShipPodsSerializer
{
    public const int HeaderSize = 7;
    public const int EntrySize = 4;
    /// <summary>
    /// Caps the pod count, sizes the slot bitmap and bounds slot numbers.
    /// </summary>
    private static readonly int MaximumPods;
    private static readonly int MaximumLevel;

    public static byte[] Serialize(ShipPodsPacket packet)
    {
        if (packet.Header.Type != PacketType.ShipPods
            || !IsValid(packet.PlayerEntityId, packet.Pods, packet.ArrayId)
            || !ArrayCatalog.TryGetIndex(packet.ArrayId, out var arrayIndex))
        {
            throw new ArgumentException("ShipPods non valido.", nameof(packet));
        }

        // Example: three pods give 7 + 3 * 4 = 19 bytes.
        var data = new byte[HeaderSize + packet.Pods.Length * EntrySize];
        data[0] = (byte)PacketType.ShipPods;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.PlayerEntityId);
        // The array travels as its catalog index; TryDeserialize maps it back to an id through
        // ArrayCatalog.TryGetId.
        data[5] = arrayIndex;
        data[6] = (byte)packet.Pods.Length;
        for (var i = 0; i < packet.Pods.Length; i++)
        {
            var offset = HeaderSize + i * EntrySize;
            data[offset] = packet.Pods[i].Slot;
            BinaryPrimitives.WriteUInt16LittleEndian(
                data.AsSpan(offset + 1, 2), (ushort)packet.Pods[i].DefinitionId);
            data[offset + 3] = packet.Pods[i].Level;
        }

        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ShipPodsPacket packet)
    {
        packet = default;
        if (data.Length < HeaderSize || data[0] != (byte)PacketType.ShipPods)
        {
            return false;
        }

        var count = data[6];
        // Count and exact length are checked before any entry is read, so an oversized or
        // truncated buffer never allocates the pod array.
        if (count > MaximumPods || data.Length != HeaderSize + count * EntrySize)
        {
            return false;
        }

        var playerEntityId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        var pods = new ShipPodEntry[count];
        for (var i = 0; i < count; i++)
        {
            var offset = HeaderSize + i * EntrySize;
            pods[i] = new ShipPodEntry(
                data[offset],
                BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset + 1, 2)),
                data[offset + 3]);
        }

        if (!ArrayCatalog.TryGetId(data[5], out var arrayId)
            || !IsValid(playerEntityId, pods, arrayId))
        {
            return false;
        }

        packet = new ShipPodsPacket(playerEntityId, pods, arrayId);
        return true;
    }

    private static bool IsValid(
        uint playerEntityId,
        ShipPodEntry[]? pods,
        string arrayId)
    {
        // An empty loadout is accepted only with the "standard_array" array.
        if (playerEntityId == 0
            || pods is null
            || pods.Length > MaximumPods
            || !ArrayCatalog.Exists(arrayId)
            || (pods.Length == 0 && arrayId != "standard_array"))
        {
            return false;
        }

        // One flag per slot index marks slots already used, so a second pod in the same slot
        // fails.
        Span<bool> seen = stackalloc bool[MaximumPods];
        foreach (var pod in pods)
        {
            // Each pod must sit in a slot below MaximumPods, reference a WingPod-group definition
            // and have a level from 1 to MaximumLevel.
            if (pod.Slot >= MaximumPods || seen[pod.Slot]
                || ItemCraftCatalog.GroupOf(pod.DefinitionId)
                    != ItemCraftCatalog.EquipmentGroup.WingPod
                || pod.Level is < 1 || pod.Level > MaximumLevel)
            {
                return false;
            }

            seen[pod.Slot] = true;
        }

        return true;
    }

    static ShipPodsSerializer()
    {
        // JsonElement.GetProperty throws if a property is missing, which surfaces as a type
        // initialisation failure on first use of the class.
        var config = SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig");
        MaximumPods = config.GetProperty("maxTotalPods").GetInt32();
        MaximumLevel = config.GetProperty("maxPodLevel").GetInt32();
    }
}
