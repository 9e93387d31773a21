/*
 * Turns hangar drag gestures into equipment placements and sends them as inventory transfers to
 * the server. It also fills the read-only equipment list with per-config sections and shared wing
 * pods, and writes text comparing the selected ship with the active one. It rebuilds the config,
 * pod and slot pickers and sets the enabled state and status lines of every control. Hangar
 * callbacks get an EquipPlace from TryHangarPlace, then either ask EquipPlacement for a refusal
 * reason or send the transfer, and finish with RefreshControls. RefreshSlots reads the pod
 * picker's current row, so it reflects whatever RefreshPodDestinations last built.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace TorvaRia.Client.UI;

public partial class InventoryManagementScreen : Control
{
    /// <summary>
    /// Builds the EquipPlace for a hangar slot from the selected ship and the destination config
    /// picker, and returns false when no ship is selected. slotIndex and podSlot are cast to short
    /// and sbyte to fit the place fields.
    /// </summary>
    bool TryHangarPlace(HangarSlotKind kind, int slotIndex, int podSlot, out EquipPlace place)
    {
        // An out parameter must be assigned before the early return, so a failed lookup hands back
        // the default place.
        place = default;
        if (!TryGetSelected(_ships, _shipEntries, out var ship)) return false;
        // Wing pods and the modules fitted into them are placed with ShipId -1, the shared bay, not
        // on the selected ship, so they move with the pod rather than with a hull. The pod itself
        // goes in with config 0, and everything else takes the config chosen in the destination
        // picker.
        var inPod = kind is HangarSlotKind.Pod or HangarSlotKind.PodHousing;
        place = new(inPod ? PodBay : ship.ShipId, (short)slotIndex, (sbyte)podSlot,
            kind == HangarSlotKind.Pod ? (byte)0 : SelectedConfig());
        return true;
    }
    /// <summary>
    /// Only the no-ship case is decided here; every other answer is whatever
    /// EquipPlacement.EquipRefusal returns for the current inventory entries and the computed
    /// place.
    /// </summary>
    string? HangarEquipRefusal(long moduleId, HangarSlotKind kind, int slotIndex, int podSlot)
    {
        if (!TryHangarPlace(kind, slotIndex, podSlot, out var place)) return "Nessuna nave scelta.";
        return EquipPlacement.EquipRefusal(_service!.Client.Inventory.Entries, moduleId, place);
    }
    /// <summary>
    /// Mirrors HangarEquipRefusal for removal and uses the same no-ship message, so both drag
    /// directions report a missing ship the same way.
    /// </summary>
    string? HangarUnequipRefusal(HangarSlotKind kind, int slotIndex, int podSlot)
    {
        if (!TryHangarPlace(kind, slotIndex, podSlot, out var place)) return "Nessuna nave scelta.";
        return EquipPlacement.UnequipRefusal(_service!.Client.Inventory.Entries, place);
    }
    void OnHangarMoveRefused(string reason)
    {
        // Returns early when the reason has not changed, so the label is not rewritten each time
        // the same refusal is reported again.
        if (_localMessage == reason) return;
        // The reason is also kept in _localMessage, because RefreshControls shows a non-empty
        // local message before any server status.
        _localMessage = reason;
        _status.Text = reason;
    }
    void OnHangarEquip(long moduleId, HangarSlotKind kind, int slotIndex, int podSlot)
    {
        // Cleared first so that, on success, RefreshControls falls through to the server's
        // transfer status. Because of the short-circuit, SendPlaceTransfer is never called when no
        // ship is selected.
        _localMessage = string.Empty;
        if (!TryHangarPlace(kind, slotIndex, podSlot, out var place)
            || !SendPlaceTransfer(InventoryTransferAction.Equip, moduleId, place))
            _localMessage = "Impossibile inviare Equip. Riprova.";
        RefreshControls();
    }
    void OnHangarUnequip(long moduleId, HangarSlotKind kind, int slotIndex, int podSlot)
    {
        // Same flow as OnHangarEquip with the Unequip action: the local message is set only when
        // no place could be built or the send returned false.
        _localMessage = string.Empty;
        if (!TryHangarPlace(kind, slotIndex, podSlot, out var place)
            || !SendPlaceTransfer(InventoryTransferAction.Unequip, moduleId, place))
            _localMessage = "Impossibile inviare Unequip. Riprova.";
        RefreshControls();
    }
    /// <summary>
    /// Passes the four EquipPlace fields to the client in the order SendInventoryTransfer takes
    /// them, and returns its result.
    /// </summary>
    bool SendPlaceTransfer(InventoryTransferAction action, long moduleId, EquipPlace place)
        => _service!.Client.SendInventoryTransfer(action, moduleId, place.ShipId,
            place.SlotIndex, place.PodSlot, place.Config);
    void OnHangarWarehouseSelected(long moduleId)
    {
        // Evidenzia quando viene cliccato uno slot del grafico, anche se la lista
        // nascosta magazzino non cambia selezione (o e gia in quello scelto).
        var index = _warehouseEntries.FindIndex(item => item.ModuleId == moduleId);
        // A visible row wins: _hiddenPick is reset to 0 so an earlier pick made from the graphic
        // no longer stands in for the list selection.
        if (index >= 0) { _hiddenPick = 0; _warehouse.Select(index); }
        else
        {
            // Un modulo parcheggiato nel Pod alare non appare nella lista filtrata
            // magazzino/stiva, ma rimane selezionabile dal grafico per trascinarlo
            // (moduli) o cancellarlo (drone). Tiene la selezione anche tornando alla
            // nave: e un pick dello Store, come quando si seleziona dalla lista.
            if (!_service!.Client.Inventory.Entries.Any(item =>
                    item.ModuleId == moduleId && EquipPlacement.IsWarehouseEntry(item)))
                return;
            _hiddenPick = moduleId;
            _warehouse.DeselectAll();
        }
        // Both branches end here, so the normal warehouse-selection handling runs whether the pick
        // came from the list or from the graphic.
        OnWarehouseSelected();
    }
    void RefreshEquipment()
    {
        // _equipment rows and _equipmentEntries stay in lockstep by index. Header rows get a
        // default entry, so every row maps to exactly one entry.
        _equipment.Clear();
        _equipmentEntries.Clear();
        if (!TryGetSelected(_ships, _shipEntries, out var ship)) return;
        var current = new List<InventoryEntryPacket>();
        var bay = new List<InventoryEntryPacket>();
        // Elenco solo informativo: scafo, montato e stiva sono mostrati dai
        // pannelli grafici di Hangar e Store.
        foreach (var e in _service!.Client.Inventory.Entries)
        {
            if (!IsModule(e)) continue;
            // Entries on the shared bay go to the pod section, and those on the selected ship go
            // to the config sections. Modules on any other ship are skipped.
            if (e.ShipId == PodBay) bay.Add(e);
            else if (e.ShipId == ship.ShipId) current.Add(e);
        }
        var active = ConfigInUse(ship);
        // The stored config is the other one of the two. For example, active 2 gives stored 1, and
        // any active value other than 1 also gives 1.
        var stored = active == 1 ? (byte)2 : (byte)1;
        // The active config is listed first and the stored one second; the wing pods follow both.
        AddConfigEquipment(current, active, true);
        AddConfigEquipment(current, stored, false);
        AddSharedPods(bay, active);
    }
    // I Pod alari sono ora risorse condivise: nessuna sezione di config.
    void AddSharedPods(List<InventoryEntryPacket> bay, byte active)
    {
        // Sorts the caller's list in place so pods and their fitted modules appear in ascending
        // slot order.
        bay.Sort((a, b) => a.SlotIndex.CompareTo(b.SlotIndex));
        // Niente bracci vuoti sotto l'elenco: mostra i Pod alari solo se presenti.
        if (!bay.Exists(IsBayPod)) return;
        // The header row is paired with a default entry and made unselectable. Its ModuleId is not
        // positive, so TryGetSelectedEquipment also rejects it.
        _equipmentEntries.Add(default);
        _equipment.AddItem("— WING-POD · condivisi con tutte le navi —");
        _equipment.SetItemSelectable(_equipment.ItemCount - 1, false);
        foreach (var pod in bay)
        {
            if (!IsBayPod(pod)) continue;
            _equipmentEntries.Add(pod);
            // Displayed numbers are one-based: a pod with SlotIndex 0 is shown as Pod 1.
            _equipment.AddItem($"Pod {pod.SlotIndex + 1}: {ItemText(pod)}");
            // Quale config servirebbe qui: indentazione e dicitura distinte.
            foreach (var cfg in new[] { active, active == 1 ? (byte)2 : (byte)1 })
                foreach (var fitted in bay)
                    if (fitted.PodSlotIndex == pod.SlotIndex && fitted.ConfigIndex == cfg)
                    {
                        _equipmentEntries.Add(fitted);
                        _equipment.AddItem(
                            $"    └ config {cfg}{(cfg == active ? " in uso" : string.Empty)} · " +
                            $"{SlotName(fitted)} {fitted.SlotIndex + 1}: {ItemText(fitted)}");
                    }
        }
    }
    void AddConfigEquipment(List<InventoryEntryPacket> mounted, byte configIndex, bool isActive)
    {
        // An empty config adds nothing at all, not even a header, so a ship with only config 1
        // fitted shows a single section.
        if (!mounted.Exists(item => item.ConfigIndex == configIndex)) return;
        _equipmentEntries.Add(default);
        // isActive changes only the header label; every entry of that config is listed either way.
        _equipment.AddItem($"— CONFIG {configIndex}{(isActive ? " · in uso —" : " —")}");
        _equipment.SetItemSelectable(_equipment.ItemCount - 1, false);
        foreach (var entry in mounted)
        {
            if (entry.ConfigIndex != configIndex) continue;
            _equipmentEntries.Add(entry);
            _equipment.AddItem($"{SlotName(entry)} {entry.SlotIndex + 1}: {ItemText(entry)}");
        }
    }
    /// <summary>
    /// Rejects header rows and empty selections by requiring a positive ModuleId on the entry
    /// paired with the selected row.
    /// </summary>
    bool TryGetSelectedEquipment(out InventoryEntryPacket item)
        => TryGetSelected(_equipment, _equipmentEntries, out item) && item.ModuleId > 0;
    /// <summary>
    /// Works through early exits in a fixed order: inventory complete, ship selected, economy state
    /// known, selected ship not already active, active ship present in the ship list. Only then
    /// does it count modules for both ships.
    /// </summary>
    void RefreshEquipmentComparison()
    {
        var inventory = _service!.Client.Inventory;
        // Se l'inventario non è ancora pronto, mostra uno stato esplicito.
        if (!inventory.IsComplete)
        {
            _equipmentComparison.Text = "Confronto equipaggiamento: in attesa dell'inventario server...";
            return;
        }
        if (!TryGetSelected(_ships, _shipEntries, out var ship))
        {
            _equipmentComparison.Text = "Confronto equipaggiamento: nessuna nave selezionata.";
            return;
        }
        var selectedCounts = CountEquippedModules(inventory, ship.ShipId);
        var selectedWeapons = selectedCounts.Weapons;
        var selectedEquipment = selectedCounts.Equipment;
        var selectedPods = selectedCounts.Pods;
        var selectedSummary =
            $"Selezionata #{ship.ShipId}: {selectedWeapons} {(selectedWeapons == 1 ? "arma" : "armi")}, " +
            $"{selectedEquipment} moduli equip., {selectedPods} Wing-Pod";
        // Se lo stato economico (nave attiva) non è ancora disponibile.
        if (!_service.Client.TryGetEconomyState(out var economy))
        {
            _equipmentComparison.Text = selectedSummary + "\nNave attiva: in attesa dello stato server...";
            return;
        }
        // Evita un confronto duplicato se la nave selezionata è già attiva.
        if (economy.ActiveShipId == ship.ShipId)
        {
            _equipmentComparison.Text = selectedSummary + " (attiva)";
            return;
        }
        // Se la nave attiva non è tra quelle nella lista, mostra un messaggio esplicito.
        if (!_shipEntries.Exists(item => item.ShipId == economy.ActiveShipId))
        {
            _equipmentComparison.Text = selectedSummary + "\nNave attiva: non presente nell'inventario ricevuto.";
            return;
        }
        var activeCounts = CountEquippedModules(inventory, economy.ActiveShipId);
        var activeWeapons = activeCounts.Weapons;
        var activeEquipment = activeCounts.Equipment;
        var activePods = activeCounts.Pods;
        _equipmentComparison.Text =
            $"{selectedSummary}\nAttiva #{economy.ActiveShipId}: " +
            $"{activeWeapons} {(activeWeapons == 1 ? "arma" : "armi")}, " +
            $"{activeEquipment} moduli equip., {activePods} Wing-Pod";
    }
    /// <summary>
    /// Takes the ConfigIndex of the first owned-ship entry with this id. A ship that is not in the
    /// inventory falls back to config 1.
    /// </summary>
    static byte ActiveConfigOf(ClientInventoryState inventory, long shipId)
    {
        foreach (var ship in inventory.Entries)
            if (ship.Kind == InventoryEntryKind.OwnedShip && ship.ShipId == shipId)
                return ship.ConfigIndex;
        return 1;
    }
    // Conta solo cio che e fisicamente montato su scafo o Pod nella config attiva.
    static (int Weapons, int Equipment, int Pods) CountEquippedModules(
        ClientInventoryState inventory, long shipId)
    {
        var weaponCount = 0;
        var equipmentCount = 0;
        var podCount = 0;
        var activeConfig = ActiveConfigOf(inventory, shipId);
        foreach (var item in inventory.Entries)
        {
            // Bay pods pass this test unconditionally, so every ship's count includes every shared
            // pod. Other entries must sit on the bay when housed in a bay pod, or on this ship
            // otherwise, and must be in the active config. For example, a weapon housed in a pod
            // under config 2 is skipped while config 1 is active.
            if (!IsBayPod(item) && (item.ShipId != (IsBayHoused(item) ? PodBay : shipId)
                || item.ConfigIndex != activeConfig)) continue;
            // Entries of any other kind pass the location test but increase no counter.
            if (item.Kind == InventoryEntryKind.WeaponModule) weaponCount++;
            else if (item.Kind == InventoryEntryKind.EquipmentModule) equipmentCount++;
            else if (item.Kind == InventoryEntryKind.WingPodModule) podCount++;
        }
        return (weaponCount, equipmentCount, podCount);
    }
    /// <summary>
    /// Uses the same order of early exits as RefreshEquipmentComparison, but shows server-computed
    /// stats instead of module counts.
    /// </summary>
    void RefreshShipStatsComparison()
    {
        var client = _service!.Client;
        if (!client.Inventory.IsComplete)
        {
            _shipStatsComparison.Text = "Statistiche navi: in attesa dell'inventario server...";
            return;
        }
        if (!TryGetSelected(_ships, _shipEntries, out var ship))
        {
            _shipStatsComparison.Text = "Statistiche navi: nessuna nave selezionata.";
            return;
        }
        var selected = FormatShipStats("Selezionata", ship.ShipId);
        if (!client.TryGetEconomyState(out var economy))
        {
            _shipStatsComparison.Text = selected + "\nNave attiva: in attesa dello stato server...";
            return;
        }
        if (economy.ActiveShipId == ship.ShipId)
        {
            _shipStatsComparison.Text = selected + " (attiva)";
            return;
        }
        if (!_shipEntries.Exists(candidate => candidate.ShipId == economy.ActiveShipId))
        {
            _shipStatsComparison.Text =
                selected + "\nNave attiva: non presente nell'inventario ricevuto.";
            return;
        }
        _shipStatsComparison.Text =
            selected + "\n" + FormatShipStats("Attiva", economy.ActiveShipId);
    }
    string FormatShipStats(string label, long shipId)
    {
        // Stats are fetched per ship, so the selected and the active line can each independently
        // show the waiting text.
        if (!_service!.Client.TryGetShipEffectiveStats(shipId, out var stats))
            return $"{label} #{shipId}: in attesa delle statistiche server...";
        // it-IT formatting uses a dot for thousands and a comma for decimals. For example, N0
        // turns 12000 into 12.000, and 0.## turns 2.5 into 2,5 and 3.0 into 3.
        var italian = CultureInfo.GetCultureInfo("it-IT");
        return $"{label} #{shipId}: " +
               $"scafo max {stats.MaximumHull.ToString("N0", italian)} · " +
               $"scudo max {stats.MaximumShield.ToString("N0", italian)} · " +
               $"velocità max {stats.MaximumSpeed.ToString("0.##", italian)} u/s · " +
               $"laser {stats.LaserDamage.ToString("0.##", italian)}/colpo · " +
               $"slot armi/equip./CPU {stats.WeaponSlots}/{stats.EquipmentSlots}/{stats.CpuSlots}";
    }
    void RefreshConfigDestinations()
    {
        // Without a selected ship, config 1 is treated as the one in use.
        var activeConfig = TryGetSelected(_ships, _shipEntries, out var ship)
            ? ConfigInUse(ship) : (byte)1;
        // The picked config resets to the ship's active config only when a different ship is
        // selected, so the user's choice survives refreshes on the same ship.
        if (TryGetSelected(_ships, _shipEntries, out var current) && current.ShipId != _configChoiceShipId)
        { _configChoiceShipId = current.ShipId; _configChoice = activeConfig; }
        _configDestination.Clear();
        for (byte config = 1; config <= 2; config++)
            _configDestination.AddItem($"Config {config}{(config == activeConfig ? " · in uso" : string.Empty)}");
        // Row 0 is config 1 and row 1 is config 2. Any stored choice other than 2 selects row 0.
        _configDestination.Select(_configChoice == 2 ? 1 : 0);
        SyncConfigBar(activeConfig);
    }
    /// <summary>
    /// Returns 2 only when row 1 is selected. An empty picker or no selection yields 1.
    /// </summary>
    byte SelectedConfig() => _configDestination.ItemCount > 0 && _configDestination.Selected == 1 ? (byte)2 : (byte)1;
    void RefreshPodDestinations()
    {
        // The previous slot is read before clearing, so the same destination can be restored after
        // the rebuild.
        var previous = SelectedPodSlot();
        _podDestination.Clear();
        _podDestinations.Clear();
        // Row 0 is always the hull, and _podDestinations holds the slot value for each picker row
        // at the same index.
        _podDestination.AddItem("Scafo");
        _podDestinations.Add(HullSlot);
        // Pod rows are offered only when a ship is selected and the warehouse pick is a weapon or
        // equipment module; for anything else the hull is the only destination.
        var selectedModule = TryGetSelected(_ships, _shipEntries, out _)
            && TryGetWarehouseSelected(out var item)
            && item.Kind is InventoryEntryKind.WeaponModule or InventoryEntryKind.EquipmentModule;
        if (selectedModule)
            foreach (var pod in _service!.Client.Inventory.Entries)
                if (IsBayPod(pod))
                {
                    _podDestination.AddItem($"Pod {pod.SlotIndex + 1}");
                    _podDestinations.Add((sbyte)pod.SlotIndex);
                }
        // IndexOf returns -1 when the earlier destination is gone, and Math.Max turns that into
        // row 0, the hull. For example, a previous choice of pod 3 that is no longer offered falls
        // back to the hull.
        _podDestination.Select(Math.Max(0, _podDestinations.IndexOf(previous)));
    }
    sbyte SelectedPodSlot()
    {
        var index = _podDestination.Selected;
        // Indices outside the list, including -1 when nothing is selected, resolve to the hull
        // slot.
        return index < 0 || index >= _podDestinations.Count ? HullSlot : _podDestinations[index];
    }
    void RefreshSlots()
    {
        _slot.Clear();
        // Any missing precondition leaves the slot list empty. RefreshControls then disables
        // equipping because _slot.ItemCount is 0.
        if (!TryGetSelected(_ships, _shipEntries, out var ship)
            || !TryGetWarehouseSelected(out var item)
            || !IsModule(item)
            || !_service!.Client.TryGetShipEffectiveStats(ship.ShipId, out var stats)) return;
        // I moduli dei Pod alari alloggiano ora su ogni Pod presente, condiviso
        // tra le navi: il target e il Pod stesso, non piu una sezione di config.
        // La capacita di ogni alloggiamento deriva dal grado del suo Pod
        // (via ItemCraftCatalog), indipendentemente dalla nave.
        var podSlot = SelectedPodSlot();
        if (podSlot != HullSlot)
        {
            // Keeps the default capacity when no bay pod has this slot index, and otherwise uses
            // the catalog capacity for the first matching pod's definition.
            var capacity = SlotsPerWingPod;
            foreach (var pod in _service!.Client.Inventory.Entries)
                if (IsBayPod(pod) && pod.SlotIndex == podSlot)
                {
                    capacity = ItemCraftCatalog.WingPodSlots(pod.DefinitionId);
                    break;
                }
            // Each row's id equals its zero-based position, while the label shows position plus
            // one.
            for (var position = 0; position < capacity; position++) _slot.AddItem($"Alloggiamento {position + 1}", position);
            _slot.Select(0);
            return;
        }
        // Hull slot counts come from the ship's effective stats, except wing-pod modules, which
        // use a fixed count. Every kind not named here uses the equipment slot count.
        var slotCount = item.Kind switch
        { InventoryEntryKind.WeaponModule => stats.WeaponSlots, InventoryEntryKind.WingPodModule => WingPodSlotCount,
            InventoryEntryKind.CpuModule => stats.CpuSlots, _ => stats.EquipmentSlots };
        for (var position = 0; position < slotCount; position++) _slot.AddItem($"{SlotName(item)} {position + 1}", position);
        _slot.Select(0);
    }
    void RefreshControls()
    {
        var client = _service!.Client;
        var inventory = client.Inventory;
        var canManage = CanManage(client);
        _lastCanManage = canManage;
        // ready means the session can manage the inventory, the inventory is complete and not
        // reloading, and no transfer is awaiting a reply. economyReady adds a known economy state
        // and no pending economy action.
        var ready = canManage && inventory.IsComplete
            && !inventory.IsLoading && !inventory.HasPendingTransfer;
        var economyAvailable = client.TryGetEconomyState(out var economy);
        var economyReady = ready && economyAvailable && !client.HasPendingEconomyAction;
        // Activation also stays disabled when the selected ship is already the active one.
        _activateShip.Disabled = !economyReady || !TryGetSelected(_ships, _shipEntries, out var selectedShip)
            || selectedShip.ShipId == economy.ActiveShipId;
        // NumberStyles.None accepts digits only, so a sign, surrounding spaces or separators make
        // parsing fail. "0" parses but is rejected by the positive check.
        var purchaseQuantityValid = int.TryParse(
            _laserPurchaseQuantity.Text,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var purchaseQuantity) && purchaseQuantity > 0;
        _buyLaser.Disabled = !economyReady || !purchaseQuantityValid || client.HasPendingLaserPurchase;
        var purchaseType = (LaserAmmunitionType)(byte)_laserPurchaseType.GetSelectedId();
        LaserAmmunitionRules.TryGet(purchaseType, out var purchaseRule);
        // A positive credit price is shown first. Otherwise the premium price is in cents and is
        // divided by 100; for example, 250 becomes 2,5 Vanadium.
        var purchasePrice = purchaseRule.CreditPrice > 0
            ? $"{purchaseRule.CreditPrice} crediti"
            : ((decimal)purchaseRule.PremiumCentPrice / 100m).ToString("0.##", CultureInfo.GetCultureInfo("it-IT")) + " Vanadium";
        _laserPurchaseStatus.Text = $"{purchaseType}: {purchasePrice}/unità";
        // A pending purchase hides the last result, which is shown only once no purchase is
        // awaiting the server.
        if (client.HasPendingLaserPurchase)
            _laserPurchaseStatus.Text += " · Acquisto in attesa del server...";
        else if (client.LastLaserPurchaseResult is { } purchaseResult)
            _laserPurchaseStatus.Text += purchaseResult.Code switch
            {
                LaserPurchaseCode.Accepted =>
                    $" · Acquistate. Scorta {purchaseResult.RemainingAmmunition}, crediti {purchaseResult.Credits}.",
                LaserPurchaseCode.InsufficientCredits => " · Crediti insufficienti.",
                LaserPurchaseCode.InsufficientVanadium => " · Vanadium insufficiente.",
                LaserPurchaseCode.InventoryFull => " · Magazzino o stack pieno.",
                LaserPurchaseCode.InCombat => " · In combattimento: potrai comprare 10 s dopo l'ultimo scontro.",
                LaserPurchaseCode.NotAvailable => " · " + ShopScreen.NotAvailableText(client.IsInWorld),
                _ => " · Errore server. Riprova.",
            };
        // The session-unavailable text applies only outside the world. Vanadium is also held in
        // cents, so 1234 is shown as 12,34.
        _economyStatus.Text = !canManage && !OpenedInWorld
            ? "Economia: sessione non disponibile."
            : economyAvailable
                ? $"Crediti: {economy.Credits} · Vanadium: " +
                  $"{((decimal)economy.VanadiumCents / 100m).ToString("0.##", CultureInfo.GetCultureInfo("it-IT"))} · " +
                  $"Nave attiva #{economy.ActiveShipId}"
                : "Economia: in attesa dello stato server...";
        if (client.HasPendingEconomyAction)
            _economyStatus.Text += " · Operazione in attesa del server...";
        else if (client.LastEconomyResult is { } result)
            _economyStatus.Text += result.Code switch
            {
                EconomyResultCode.Accepted => " · Operazione confermata.",
                EconomyResultCode.AlreadyOwned => " · Nave già posseduta.",
                EconomyResultCode.InsufficientCredits => " · Crediti insufficienti.",
                EconomyResultCode.NotOwned => " · Nave non posseduta.",
                EconomyResultCode.NotAvailable => " · Ferma la nave e attendi 10 s fuori combattimento.",
                _ => " · Errore server. Riprova.",
            };
        var factionAvailable = client.TryGetAccountFaction(out var accountFaction);
        var hasFaction = factionAvailable
            && accountFaction.Faction != FactionId.None;
        // Refresh ignores completeness and economy state, so it stays usable to load an incomplete
        // inventory as long as nothing is loading or pending.
        _refresh.Disabled = !canManage || inventory.IsLoading
            || inventory.HasPendingTransfer;
        // When the screen was opened in the world, Enter is never disabled by these checks.
        // Otherwise it needs ready, a confirmed faction and no entry already in progress.
        _enter.Disabled = !OpenedInWorld && (!ready || !hasFaction || _entering);
        // The faction buttons are enabled only while the faction state is known, no faction is set
        // yet and no request is pending.
        var factionReady = canManage && factionAvailable
            && !hasFaction && !_factionRequestPending;
        _factionOne.Disabled = !factionReady;
        _factionTwo.Disabled = !factionReady;
        _factionThree.Disabled = !factionReady;
        _factionStatus.Text = !canManage && !OpenedInWorld
            ? "Fazione: sessione non disponibile."
            : !factionAvailable
                ? "Fazione: in attesa dello stato server..."
            : hasFaction
                ? $"Fazione {(byte)accountFaction.Faction} confermata dal server · " +
                  $"settore iniziale {(byte)accountFaction.HomeSector}."
                : _factionRequestPending
                    ? "Scelta fazione in attesa del server..."
                    : accountFaction.Status switch
                    {
                        FactionChoiceStatus.InvalidRequest =>
                            "Scelta rifiutata. Seleziona una fazione valida.",
                        FactionChoiceStatus.ServerError =>
                            "Errore server nella scelta. Riprova.",
                        _ => "Scegli una fazione una sola volta prima di entrare.",
                    };
        // Equipping also needs a non-empty slot list, which RefreshSlots fills only when its own
        // preconditions hold.
        _equip.Disabled = !ready || !TryGetWarehouseSelected(out var moduleItem)
            || !IsModule(moduleItem) || !TryGetSelected(_ships, _shipEntries, out _)
            || _slot.ItemCount == 0;
        _unequip.Disabled = !ready || !TryGetSelectedEquipment(out _);
        var warehousePicked = TryGetWarehouseSelected(out var shopPod);
        var shopReady = warehousePicked && IsShopPod(shopPod);
        var permanentPod = warehousePicked && IsPermanentPod(shopPod);
        // Selling is two-step: the label becomes a confirmation once the picked pod's id matches
        // _sellArmedModuleId. A permanent pod shows its own label instead, and the button stays
        // disabled unless the pick is a shop pod.
        _sellPod.Disabled = !ready || client.HasPendingPodSale || !shopReady;
        _sellPod.Text = permanentPod ? PermanentPodText
            : shopReady && shopPod.ModuleId == _sellArmedModuleId
                ? "Conferma vendita" : SellPodText;
        RefreshItemSaleControls(ready);
        // Hangar dragging is allowed only while ready, matching the gate on the equip and unequip
        // buttons.
        foreach (var hangar in _hangars) hangar.Interactive = ready;
        // Synthesis and upgrades receive economyReady, since they depend on the economy state as
        // well as the inventory.
        RefreshSynthesisControls(economyReady);
        RefreshUpgradeControls(economyReady);
        RefreshTechLab();
        RefreshAuctionControls();
        // Status messages follow a strict priority: no session, local message, pending transfer,
        // loading, last transfer result, reply timeout, then the default hint.
        if (!canManage) { _status.Text = "Sessione non disponibile per la gestione."; return; }
        if (_localMessage.Length > 0) { _status.Text = _localMessage; return; }
        if (inventory.HasPendingTransfer) { _status.Text = "Trasferimento in attesa del server..."; return; }
        if (inventory.IsLoading) { _status.Text = "Caricamento inventario dal server..."; return; }
        if (inventory.LastTransferResult is { } transferResult)
        {
            // Se rifiutato, mostriamo il motivo.
            _status.Text = transferResult.Accepted
                ? "Trasferimento confermato dal server."
                : EquipPlacement.RejectText(transferResult.RejectReason) ?? "Trasferimento rifiutato dal server.";
            return;
        }
        if (inventory.ReplyTimedOut) { _status.Text = "Il server non ha risposto: inventario riletto, riprova."; return; }
        _status.Text = inventory.IsComplete
            ? OpenedInWorld
                ? "Nave ferma e 10 s fuori combattimento: trascina i moduli per montarli o smontarli."
                : "Seleziona un modulo e una nave, oppure entra nel mondo."
            : "Premi Ricarica per consultare l'inventario.";
    }
    /// <summary>
    /// Resolves a recipe to a display id. An unknown recipe shows its enum name, a hull product
    /// resolves through the ship data, and an equipment product without a data id shows as #id.
    /// </summary>
    static string RecipeProductName(ItemSynthesisRecipe recipe)
    {
        if (!ItemCraftCatalog.TryGetRecipe(recipe, out var craft))
            return recipe.ToString();
        if (craft.ProducesHull) return HullDataId(craft.ProductHull);
        return ItemCraftCatalog.TryGetEquipmentDataId(craft.ProductDefinitionId, out var dataId)
            ? dataId : $"#{craft.ProductDefinitionId}";
    }
    /// <summary>
    /// Scans the shared ship data for the entry whose legacyShipType equals the enum's byte value.
    /// It returns that entry's id, or the enum name when no entry matches or the id is null.
    /// </summary>
    static string HullDataId(ShipType type)
    {
        foreach (var ship in SharedDataCatalog.Current.Ships.EnumerateArray())
            if (ship.TryGetProperty("legacyShipType", out var legacy)
                && legacy.GetInt32() == (byte)type)
                return ship.GetProperty("id").GetString() ?? type.ToString();
        return type.ToString();
    }
    /// <summary>
    /// The Rift ticket is matched before the catalog lookup, and unknown materials show their
    /// numeric definition id.
    /// </summary>
    static string MaterialName(int definitionId)
        => definitionId switch
        {
            ItemCraftCatalog.RiftTicketId => "Ticket Rift",
            _ => ItemCraftCatalog.TryGetMaterialDataId(definitionId, out var dataId)
                ? dataId : $"materiale #{definitionId}",
        };
    /// <summary>
    /// Returns the quantity of the first material entry with this definition and ShipId 0, or 0
    /// when there is none. Any later stacks of the same definition are not added.
    /// </summary>
    int OwnedMaterial(int definitionId)
    {
        foreach (var item in _service!.Client.Inventory.Entries)
            if (item.Kind == InventoryEntryKind.Material && item.DefinitionId == definitionId && item.ShipId == 0)
                return item.Quantity;
        return 0;
    }
}
