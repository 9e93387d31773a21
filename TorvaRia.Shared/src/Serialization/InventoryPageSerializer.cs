/*
 * Encodes one page of a player's inventory as a 5-byte header followed by fixed 34-byte entries,
 * and decodes it back. Serialize checks the page shape, then validates and writes each entry in
 * turn. TryDeserialize checks the header and the exact length before decoding any entry, then
 * validates each one. The shared IsValid rules tie each entry kind to where it may sit: unplaced,
 * on a ship slot, in the pod bay as a pod, or on a pod slot. The pod limits are read once from
 * SharedDataCatalog.
 */
using System.Buffers.Binary;
using System.Text.Json;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class InventoryPageSerializer
{
    /// <summary>
    /// A page holds at most 24 entries, which also bounds the count byte in TryDeserialize.
    /// </summary>
    public const int MaximumEntries = 24;

    public const int HeaderSize = 5; // opcode, u16 pagina, u8 più, u8 conteggio

    // 34: l'esperienza del pod chiude la riga.
    public const int EntrySize = 34;

    // Una pagina piena è 821 byte.
    public const int MaximumPacketSize = HeaderSize + MaximumEntries * EntrySize;

    /// <summary>
    /// Config index 0 marks an entry with no loadout config; placed items must use 1 or 2, as
    /// IsConfig checks.
    /// </summary>
    public const byte NoConfig = 0;

    // I limiti dei pod vengono dal catalogo condiviso, non dal pacchetto.
    private static readonly int WingPodSlotCount =
        SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig").GetProperty("maxTotalPods").GetInt32();

    /// <summary>
    /// Both pod limits are read during type initialization, so a catalog missing these properties
    /// makes the first use of the class fail with TypeInitializationException.
    /// </summary>
    private static readonly int SlotsPerWingPod =
        SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig").GetProperty("slotsPerPod").GetInt32();

    private static bool IsConfig(byte configIndex) => configIndex is 1 or 2;

    public static byte[] Serialize(InventoryPagePacket packet)
    {
        if (packet.Header.Type != PacketType.InventoryPage ||
            packet.Entries is null ||
            packet.Entries.Length > MaximumEntries)
        {
            throw new ArgumentException("InventoryPage non valida.", nameof(packet));
        }

        // The buffer is sized exactly: two entries give 5 + 2 * 34 = 73 bytes.
        var data = new byte[HeaderSize + packet.Entries.Length * EntrySize];
        data[0] = (byte)PacketType.InventoryPage;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(1, 2), packet.PageIndex);
        data[3] = packet.HasMore ? (byte)1 : (byte)0;
        data[4] = (byte)packet.Entries.Length;
        for (var index = 0; index < packet.Entries.Length; index++)
        {
            var entry = packet.Entries[index];
            // An invalid entry throws partway through, and the partly written buffer is discarded.
            if (!IsValid(entry))
            {
                throw new ArgumentException("Entry inventario non valida.", nameof(packet));
            }

            WriteEntry(data.AsSpan(HeaderSize + index * EntrySize, EntrySize), entry);
        }

        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out InventoryPagePacket packet)
    {
        packet = default;
        // Length bounds are checked before the header is parsed. The total must then equal the
        // header plus count times 34, so a 74-byte packet with count 2 fails.
        if (data.Length < HeaderSize ||
            data.Length > MaximumPacketSize ||
            !PacketHeaderSerializer.TryDeserialize(data, out var header) ||
            header.Type != PacketType.InventoryPage ||
            data[3] > 1 ||
            data[4] > MaximumEntries ||
            data.Length != HeaderSize + data[4] * EntrySize)
        {
            return false;
        }

        var entries = new InventoryEntryPacket[data[4]];
        for (var index = 0; index < entries.Length; index++)
        {
            // Each entry is decoded and validated in order, and the first bad one rejects the
            // whole page.
            entries[index] = ReadEntry(data.Slice(HeaderSize + index * EntrySize, EntrySize));
            if (!IsValid(entries[index]))
            {
                return false;
            }
        }

        packet = new InventoryPagePacket(
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1, 2)),
            data[3] == 1,
            entries);
        return true;
    }

    /// <summary>
    /// Entry offsets: 0 kind, 1 definition id, 5 quantity, 9 module id, 17 ship id, 25 slot index
    /// (i16), 27 upgrade level, 28 pod slot index, 29 config, 30 experience.
    /// </summary>
    private static void WriteEntry(Span<byte> data, InventoryEntryPacket entry)
    {
        data[0] = (byte)entry.Kind;
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(1, 4), entry.DefinitionId);
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(5, 4), entry.Quantity);
        BinaryPrimitives.WriteInt64LittleEndian(data.Slice(9, 8), entry.ModuleId);
        BinaryPrimitives.WriteInt64LittleEndian(data.Slice(17, 8), entry.ShipId);
        BinaryPrimitives.WriteInt16LittleEndian(data.Slice(25, 2), entry.SlotIndex);
        data[27] = entry.UpgradeLevel;
        // The signed pod slot goes on the wire as its byte pattern, so -1 is stored as 255 and the
        // sbyte cast in ReadEntry turns it back into -1.
        data[28] = (byte)entry.PodSlotIndex;
        data[29] = entry.ConfigIndex;
        BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(30, 4), entry.Experience);
    }

    private static InventoryEntryPacket ReadEntry(ReadOnlySpan<byte> data) => new(
        (InventoryEntryKind)data[0],
        BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1, 4)),
        BinaryPrimitives.ReadInt32LittleEndian(data.Slice(5, 4)),
        BinaryPrimitives.ReadInt64LittleEndian(data.Slice(9, 8)),
        BinaryPrimitives.ReadInt64LittleEndian(data.Slice(17, 8)),
        BinaryPrimitives.ReadInt16LittleEndian(data.Slice(25, 2)),
        data[27],
        (sbyte)data[28],
        data[29],
        BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(30, 4)));

    private static bool IsValid(InventoryEntryPacket entry)
    {
        // Every entry kind needs a positive definition id.
        if (entry.DefinitionId <= 0)
        {
            return false;
        }

        // L'esperienza sta solo sul pod, entro il tetto atteso.
        if (entry.Experience != 0 &&
            (entry.Kind != InventoryEntryKind.WingPodModule ||
             entry.Experience > WingPodExperience.MaximumExperience))
        {
            return false;
        }

        // Materials and consumables are plain stacks, with no module id, placement, upgrade or
        // config.
        if (entry.Kind is InventoryEntryKind.Material or InventoryEntryKind.Consumable)
        {
            return entry.Quantity > 0 && entry.ModuleId == 0 && entry.ShipId == 0 &&
                   entry.SlotIndex == -1 && entry.UpgradeLevel == 0 &&
                   entry.PodSlotIndex == -1 && entry.ConfigIndex == NoConfig;
        }

        if (entry.Kind is InventoryEntryKind.WeaponModule or InventoryEntryKind.EquipmentModule or
            InventoryEntryKind.CpuModule or InventoryEntryKind.WingPodModule)
        {
            // La CPU è la sola unità fungibile: una riga conta 1..65535 pezzi.
            // Qualsiasi altro tipo resta un bene unico a 1.
            var uniqueness = entry.Kind == InventoryEntryKind.CpuModule
                ? entry.Quantity is >= 1 and <= ushort.MaxValue
                : entry.Quantity == 1;
            // Every module also needs a positive module id and an upgrade level inside the
            // ItemCraftCatalog bounds; a CPU row with quantity 70000 fails the first check.
            if (!uniqueness || entry.ModuleId <= 0 || entry.UpgradeLevel is < ItemCraftCatalog.MinimumUpgradeLevel or > ItemCraftCatalog.MaximumUpgradeLevel)
            {
                return false;
            }

            // Ship id 0 is an unplaced module, so it must carry no slot, no pod slot and no
            // config.
            if (entry.ShipId == 0)
            {
                return entry.SlotIndex == -1 && entry.PodSlotIndex == -1 && entry.ConfigIndex == NoConfig;
            }

            // shipId -1: il modulo sta sui pod, o è il pod stesso.
            if (entry.ShipId == InventoryEntryPacket.PodBayShipId)
            {
                // CPU modules cannot go into the pod bay at all.
                if (entry.Kind == InventoryEntryKind.CpuModule)
                {
                    return false;
                }

                // A wing pod in the bay uses SlotIndex as its pod position. Any other module uses
                // PodSlotIndex to pick the pod and SlotIndex for the slot inside it, plus config 1
                // or 2.
                return entry.Kind == InventoryEntryKind.WingPodModule
                    ? entry.SlotIndex >= 0 && entry.SlotIndex < WingPodSlotCount &&
                      entry.PodSlotIndex == -1 && entry.ConfigIndex == NoConfig
                    : entry.PodSlotIndex >= 0 && entry.PodSlotIndex < WingPodSlotCount &&
                      entry.SlotIndex >= 0 && entry.SlotIndex < SlotsPerWingPod &&
                      IsConfig(entry.ConfigIndex);
            }

            // Otherwise the module sits on a ship slot: any ship id not above 0 fails, wing pods
            // cannot go here, and a CPU slot must stay below CpuCatalog.MaximumSlots.
            return entry.ShipId > 0 && entry.SlotIndex >= 0 &&
                   entry.Kind != InventoryEntryKind.WingPodModule &&
                   (entry.Kind != InventoryEntryKind.CpuModule || entry.SlotIndex < CpuCatalog.MaximumSlots) &&
                   entry.PodSlotIndex == -1 && IsConfig(entry.ConfigIndex);
        }

        // The only remaining valid kind is an owned ship, whose definition id must be a defined
        // ShipType value that fits in one byte. The byte check comes first so the cast cannot
        // wrap; for example, 257 fails instead of turning into 1.
        return entry.Kind == InventoryEntryKind.OwnedShip &&
               entry.DefinitionId <= byte.MaxValue &&
               Enum.IsDefined((ShipType)(byte)entry.DefinitionId) &&
               entry.Quantity == 1 && entry.ModuleId == 0 && entry.ShipId > 0 &&
               entry.SlotIndex == -1 && entry.UpgradeLevel == 0 &&
               entry.PodSlotIndex == -1 && IsConfig(entry.ConfigIndex);
    }
}
