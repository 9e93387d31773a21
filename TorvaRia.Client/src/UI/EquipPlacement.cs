using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>Dove sta un oggetto: nave, slot, slot pod e configurazione.</summary>
internal readonly record struct EquipPlace(long ShipId, short SlotIndex, sbyte PodSlot, byte Config);

/// <summary>
/// ShipId 0 marks the warehouse, -1 the drone bay, and any other value a ship.
/// </summary>
internal static class EquipPlacement
{
    /// <summary>Capienza del magazzino mostrata al client.</summary>
    public const int WarehouseCapacity = 100;
    /// <summary>ShipId convenzionale della baia dei droni.</summary>
    private const long PodBay = -1;

    /// <summary>Un drone non si smonta dalla baia.</summary>
    public const string WingPodNotRemovableText = "Un drone non si smonta: puoi solo venderlo.";

    /// <summary>
    /// The bay (-1) counts as mounted as well.
    /// </summary>
    public static bool IsMountedEntry(InventoryEntryPacket item)
        => item.ShipId != 0 && HangarItems.IsModule(item);

    /// <summary>
    /// Ship entries themselves are never warehouse items.
    /// </summary>
    public static bool IsWarehouseEntry(InventoryEntryPacket item)
        => item.ShipId == 0 && item.Kind != InventoryEntryKind.OwnedShip;

    public static bool IsMounted(IReadOnlyList<InventoryEntryPacket> entries, long moduleId)
    {
        foreach (var entry in entries)
        {
            if (entry.ModuleId == moduleId && IsMountedEntry(entry))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Magazzino = tutto ciò che non è già montato nella baia o sulla
    /// nave e configurazione mostrate. Popola visible e conta i nascosti per
    /// l'avviso. Nessun Godot: dimostrabile da console.</summary>
    public static int BuildWarehouse(
        IReadOnlyList<InventoryEntryPacket> entries, long shownShipId, byte shownConfig,
        List<InventoryEntryPacket> visible)
    {
        // Moduli montati nella baia o sulla nave/configurazione mostrata:
        // le loro copie da magazzino non vanno elencate.
        var mountedHere = new HashSet<long>();
        // First pass: modules mounted in the bay (any config) or on the shown ship in the shown
        // config.
        foreach (var entry in entries)
        {
            if (!IsMountedEntry(entry))
            {
                continue;
            }
            // With shownShipId 0 only bay mounts hide warehouse copies.
            if (entry.ShipId == PodBay || (shownShipId != 0 && entry.ShipId == shownShipId && entry.ConfigIndex == shownConfig))
            {
                mountedHere.Add(entry.ModuleId);
            }
        }

        // visible is appended to, not cleared; the caller empties it first.
        var hidden = 0;
        foreach (var entry in entries)
        {
            if (!IsWarehouseEntry(entry))
            {
                continue;
            }
            // Entries without a module id, or that are not modules, are always listed.
            if (entry.ModuleId > 0 && HangarItems.IsModule(entry) && mountedHere.Contains(entry.ModuleId))
            {
                hidden++;
                continue;
            }
            visible.Add(entry);
        }
        return hidden;
    }

    /// <summary>Ogni oggetto montato con il suo posto scritto per intero.</summary>
    public static Dictionary<long, IReadOnlyList<string>> DescribePlaces(IReadOnlyList<InventoryEntryPacket> entries)
    {
        // Only the first mounted entry per module is kept, as a one-item list.
        var ships = ShipNames(entries);
        var places = new Dictionary<long, IReadOnlyList<string>>();
        foreach (var entry in entries)
        {
            if (!IsMountedEntry(entry) || places.ContainsKey(entry.ModuleId))
            {
                continue;
            }
            string place;
            if (entry.ShipId != PodBay)
            {
                // Slots are shown 1-based: SlotIndex 0 reads "slot 1".
                place = $"{(ships.TryGetValue(entry.ShipId, out var name) ? name : $"Nave #{entry.ShipId}")} · Config {entry.ConfigIndex} · slot {entry.SlotIndex + 1}";
            }
            else
            {
                // A negative PodSlotIndex means the drone itself sits in a bay slot; otherwise the
                // entry is a module inside drone PodSlotIndex.
                place = entry.PodSlotIndex < 0
                    ? $"Baia · slot pod {entry.SlotIndex + 1}"
                    : $"Baia · pod {entry.PodSlotIndex + 1} · Config {entry.ConfigIndex}";
            }
            places[entry.ModuleId] = new[] { place };
        }
        return places;
    }

    /// <summary>Le etichette sono prese dagli skin delle navi.
    /// L'Id si aggiunge SOLO quando lo stesso modello compare più volte.</summary>
    private static Dictionary<long, string> ShipNames(IReadOnlyList<InventoryEntryPacket> entries)
    {
        var countPerModel = new Dictionary<int, int>();
        foreach (var entry in entries)
        {
            if (entry.Kind == InventoryEntryKind.OwnedShip)
            {
                countPerModel[entry.DefinitionId] = countPerModel.GetValueOrDefault(entry.DefinitionId) + 1;
            }
        }

        var names = new Dictionary<long, string>();
        foreach (var entry in entries)
        {
            if (entry.Kind != InventoryEntryKind.OwnedShip)
            {
                continue;
            }
            var skin = ShipArt.Name((ShipType)(byte)entry.DefinitionId) ?? "Nave";
            // Example: two ships of one model, ids 12 and 40, read "<skin> #12" and "<skin> #40";
            // a lone model gets just the skin name.
            names[entry.ShipId] = countPerModel[entry.DefinitionId] > 1 ? $"{skin} #{entry.ShipId}" : skin;
        }
        return names;
    }

    /// <summary>Verifica di fattibilità per l'equip. Serve a disabilitare la freccia,
    /// non a validare: il server risponde comunque in modo autorevole.</summary>
    public static string? EquipRefusal(IReadOnlyList<InventoryEntryPacket> entries, long moduleId, EquipPlace target)
    {
        // The module must still have a warehouse copy, or nothing can be equipped.
        var found = false;
        foreach (var entry in entries)
        {
            if (entry.ModuleId == moduleId && IsWarehouseEntry(entry) && HangarItems.IsModule(entry))
            {
                found = true;
                break;
            }
        }
        if (!found)
        {
            return "Oggetto non più nel magazzino.";
        }

        // Destinazione: il posto di un drone nella baia (ShipId == -1, PodSlot < 0),
        // non un posto dentro il drone.
        var toBayPod = target.ShipId == PodBay && target.PodSlot < 0;
        foreach (var entry in entries)
        {
            if (!IsMountedEntry(entry))
            {
                continue;
            }
            var same = entry.ShipId == target.ShipId
                && entry.SlotIndex == target.SlotIndex
                && entry.PodSlotIndex == target.PodSlot
                && entry.ConfigIndex == target.Config;
            // The module's own mounts block only when they are this exact place or a bay drone
            // slot; mounts elsewhere don't stop the move.
            if (entry.ModuleId == moduleId)
            {
                if (same)
                {
                    return "Già montato qui.";
                }
                if (entry.ShipId == PodBay && entry.PodSlotIndex < 0)
                {
                    return "Questo drone è già nella baia.";
                }
                continue;
            }
            // Another module at the target blocks only a bay drone slot; other occupied slots are
            // left to the server's SlotOccupied reply.
            if (same && toBayPod)
            {
                return "Slot occupato da un drone: un drone della baia non si sposta.";
            }
        }
        return null;
    }

    /// <summary>Verifica di non-smontabilità di un drone.
    /// Null se l'unequip non va fermato qui.</summary>
    public static string? UnequipRefusal(IReadOnlyList<InventoryEntryPacket> entries, EquipPlace source)
    {
        // Only a drone in a bay slot is refused; everything else is left to the server.
        if (source.ShipId != PodBay || source.PodSlot >= 0)
        {
            return null;
        }
        return WingPodNotRemovableText;
    }

    /// <summary>Testo unico per ogni motivo di rifiuto di un trasferimento
    /// d'inventario; null per i motivi sconosciuti.</summary>
    public static string? RejectText(InventoryTransferRejectReason reason) => reason switch
    {
        InventoryTransferRejectReason.InvalidRequest => "Richiesta non valida: inventario da rileggere.",
        InventoryTransferRejectReason.NotAvailable => "Ferma la nave e attendi 10 s fuori combattimento.",
        InventoryTransferRejectReason.Rejected => "Trasferimento rifiutato dal server.",
        InventoryTransferRejectReason.ServerError => "Errore server. Riprova.",
        InventoryTransferRejectReason.SlotOccupied => "Posto occupato: smonta prima l'oggetto che c'è.",
        InventoryTransferRejectReason.NotOwned => "Oggetto non più nel magazzino.",
        InventoryTransferRejectReason.WrongPlace => "Questo oggetto non entra in quel posto.",
        InventoryTransferRejectReason.AlreadyMountedHere => "Già montato qui.",
        InventoryTransferRejectReason.PodAndHullSameConfig => "Già sullo scafo o in un drone nella stessa configurazione: conterebbe due volte.",
        InventoryTransferRejectReason.WingPodNotRemovable => WingPodNotRemovableText,
        InventoryTransferRejectReason.NoWingPodThere => "In quello slot non c'è un drone.",
        InventoryTransferRejectReason.WingPodFull => "Il drone è pieno in questa configurazione.",
        InventoryTransferRejectReason.NotMountedThere => "L'oggetto non è più montato lì.",
        _ => null,
    };
}
