/*
 * Godot control for the player's hangar and inventory: ships, warehouse, fitted modules, pod and
 * item sales, ammunition purchase, synthesis, upgrades, auction bids and faction choice. _Ready
 * resolves the scene nodes, builds the extra sale rows, attaches every handler and, outside the
 * world, asks the server for economy and auction data. _Process then polls version counters on the
 * network client each frame and refreshes only the parts whose counter moved. RefreshInventory
 * rebuilds the ship list first, because the warehouse, equipment, slots and hangar cards after it
 * all read the ship selection it restores. Selections survive a rebuild by id, not by list index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

public partial class InventoryManagementScreen : Control
{
    public event Action? CloseRequested;

    private NetworkService _service = null!;
    private Label _status = null!;
    private Label _warehouseTitle = null!;
    private ItemList _warehouse = null!, _ships = null!, _equipment = null!;
    private Label _equipmentComparison = null!, _shipStatsComparison = null!;
    private OptionButton _configDestination = null!, _podDestination = null!, _slot = null!;
    private Button _equip = null!, _unequip = null!, _sellPod = null!;
    private Label _podSaleStatus = null!;
    /// <summary>
    /// A non-zero id means a pod sale is armed and waiting for confirmation; _Process clears it
    /// once Time.GetTicksMsec passes _sellArmedUntil, so that field is a millisecond tick deadline.
    /// </summary>
    private long _sellArmedModuleId;
    private ulong _sellArmedUntil;
    /// <summary>
    /// Passed to DescribePodSale when a new pod sale result arrives, so the status line can name
    /// the sold pod.
    /// </summary>
    private int _soldPodDefinitionId;
    private const ulong SellConfirmMilliseconds = 4000;
    // Vendita diretta degli oggetti singoli al negozio di gioco.
    private Control _itemSaleRow = null!;
    private Button _sellItem = null!;
    private Label _itemSaleStatus = null!;
    /// <summary>
    /// Same arming scheme as the pod sale, for single items; ProcessItemSale reads these each
    /// visible frame.
    /// </summary>
    private long _itemSellArmedModuleId;
    private ulong _itemSellArmedUntil;
    internal const string SellPodText = "Vendi drone";
    internal const string PermanentPodText = "Permanente, non si vende";
    private const string PodSaleIdleText = "Scegli un drone nella baia o nel magazzino: venduto rende metà di quanto è costato.";
    internal const string SellItemText = "VENDI";
    internal const string ConfirmItemSaleText = "CONFERMA VENDITA";
    internal const string PodSaleRedirectText = "Per i droni usa «Vendi drone».";
    internal const string NotSellableText = "Non vendibile: listino in Aetherium o senza listino.";
    internal const string StackNotSellableText = "Non vendibile: munizioni, razzi e materiali per ora non si vendono.";
    internal const string ItemSalePendingText = "Vendita in attesa del server...";
    internal const string ItemSaleTimeoutText = "Il server non ha risposto: inventario riletto, controlla il magazzino prima di riprovare.";
    private const int ItemSaleFontSize = 13;
    private StyleBoxFlat _sellItemIdle = null!, _sellItemArmed = null!;
    private Button _refresh = null!;
    private Label _economyStatus = null!;
    private Button _activateShip = null!;
    private Label _laserPurchaseStatus = null!;
    private OptionButton _laserPurchaseType = null!;
    private LineEdit _laserPurchaseQuantity = null!;
    private Button _buyLaser = null!;
    private Label _synthesisStatus = null!;
    private OptionButton _synthesisRecipe = null!;
    private Button _synthesize = null!;
    private TechLabView? _techLab;
    private long _techLabModuleId;
    private ulong _techLabNextRefreshMs;
    private Label _upgradeStatus = null!;
    private Button _upgrade = null!;
    private ProgressBar _podExperienceBar = null!;
    private Label _auctionStatus = null!;
    internal const string PermanentPodOwnedCard = "Già posseduto: uno per tipo";
    internal const string PodBayFullCard = "Baia piena: vendi un drone";
    private TabContainer _sectionTabs = null!;
    private HFlowContainer _shipCards = null!, _ammoCards = null!;
    private HBoxContainer _configBar = null!;
    private VBoxContainer _auctionLots = null!, _lotRows = null!;
    private Label _noLots = null!, _auctionCountdown = null!;
    private Control _auctionView = null!;
    private Button _auctionBid = null!, _auctionRefresh = null!;
    private const float OfferColumn = 130f, BidColumn = 170f;
    private Button _configOne = null!, _configTwo = null!;
    private long _pickedShipId;
    private OptionButton _shipPicker = null!;
    /// <summary>
    /// False while the in-world panel is hidden; the first visible frame sets it and calls
    /// OnShownInWorld, so that call happens once per reopening.
    /// </summary>
    private bool _shownInWorld;
    private ulong _lastAuctionRefreshTicks;
    /// <summary>
    /// Ship id kept across RefreshInventory, which clears and refills the ship list and would
    /// otherwise lose the selection.
    /// </summary>
    private long _selectedShipId;
    /// <summary>
    /// Compared with CanManage in _Process so the controls refresh when connection or world state
    /// changes even if no inventory version moved.
    /// </summary>
    private bool _lastCanManage;
    private LineEdit _auctionAmount = null!;
    private Button _enter = null!;
    private Label _factionStatus = null!;
    private Button _factionOne = null!, _factionTwo = null!, _factionThree = null!;
    /// <summary>
    /// Cleared whenever the client's faction state version changes, whatever the outcome of the
    /// request.
    /// </summary>
    private bool _factionRequestPending;
    private bool _entering;

    public bool OpenedInWorld { get; set; }
    internal string? SettingsFilePath { get; set; }
    /// <summary>
    /// PodSlotIndex value for an entry not sitting in a pod slot; IsBayHoused treats any other
    /// index as housed.
    /// </summary>
    private const sbyte HullSlot = -1;
    /// <summary>
    /// ShipId value marking an entry as held in the pod bay rather than on a ship.
    /// </summary>
    private const long PodBay = -1;
    /// <summary>
    /// Read once from the shared catalog in the static initializer; every instance uses the same
    /// bay size and slots per pod.
    /// </summary>
    private static readonly int WingPodSlotCount = SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig").GetProperty("maxTotalPods").GetInt32();
    private static readonly int SlotsPerWingPod = SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig").GetProperty("slotsPerPod").GetInt32();
    /// <summary>
    /// Number of mounted modules that BuildWarehouse counts against warehouse capacity; added to
    /// the title's occupancy.
    /// </summary>
    private int _warehouseMounted;
    /// <summary>
    /// Module id of a warehouse pick that has no row in the visible list; set to 0 when the player
    /// picks a visible row, and TryGetWarehouseSelected falls back to it.
    /// </summary>
    private long _hiddenPick;
    /// <summary>
    /// Last config index reported by the server; a change makes _Process call FollowConfigInUse.
    /// </summary>
    private byte _lastConfigInUse;
    private long _configChoiceShipId;
    private static readonly CultureInfo ItalianCulture = CultureInfo.GetCultureInfo("it-IT");
    /// <summary>
    /// A pod in the bay is a WingPodModule with ShipId -1; a housed entry is any bay entry whose
    /// PodSlotIndex is not -1, so a pod can satisfy both tests.
    /// </summary>
    private static bool IsBayPod(InventoryEntryPacket item) => item.ShipId == PodBay && item.Kind == InventoryEntryKind.WingPodModule;
    private static bool IsBayHoused(InventoryEntryPacket item) => item.ShipId == PodBay && item.PodSlotIndex != HullSlot;

    public override void _Ready()
    {
        InterfaceTheme.Apply(this);
        Theme = HudStyle.WindowTheme;
        _service = GetNode<NetworkService>("/root/NetworkService");
        _status = GetNode<Label>("Margin/ContentScroll/Content/StatusLabel");
        _warehouseTitle = GetNode<Label>("Margin/ContentScroll/Content/Columns/Warehouse/Title");
        _warehouse = GetNode<ItemList>("Margin/ContentScroll/Content/Columns/Warehouse/Items");
        _ships = GetNode<ItemList>("Margin/ContentScroll/Content/Columns/Ships/Items");
        _equipment = GetNode<ItemList>("Margin/ContentScroll/Content/Columns/Equipment/Items");
        _equipmentComparison = GetNode<Label>("Margin/ContentScroll/Content/EquipmentComparison");
        _shipStatsComparison = GetNode<Label>("Margin/ContentScroll/Content/ShipStatsComparison");
        _configDestination = GetNode<OptionButton>("Margin/ContentScroll/Content/Actions/ConfigDestination");
        _podDestination = GetNode<OptionButton>("Margin/ContentScroll/Content/Actions/PodDestination");
        _slot = GetNode<OptionButton>("Margin/ContentScroll/Content/Actions/Slot");
        _equip = GetNode<Button>("Margin/ContentScroll/Content/Actions/Equip");
        _unequip = GetNode<Button>("Margin/ContentScroll/Content/Actions/Unequip");
        _refresh = GetNode<Button>("Margin/ContentScroll/Content/Actions/Refresh");
        _economyStatus = GetNode<Label>("Margin/ContentScroll/Content/EconomyStatus");
        _activateShip = GetNode<Button>("Margin/ContentScroll/Content/EconomyActions/ActivateShip");
        _laserPurchaseStatus = GetNode<Label>("Margin/ContentScroll/Content/LaserPurchaseStatus");
        _laserPurchaseType = GetNode<OptionButton>("Margin/ContentScroll/Content/LaserPurchaseActions/Type");
        _laserPurchaseQuantity = GetNode<LineEdit>("Margin/ContentScroll/Content/LaserPurchaseActions/Quantity");
        _buyLaser = GetNode<Button>("Margin/ContentScroll/Content/LaserPurchaseActions/Buy");
        _synthesisStatus = GetNode<Label>("Margin/ContentScroll/Content/SynthesisStatus");
        _synthesisRecipe = GetNode<OptionButton>("Margin/ContentScroll/Content/SynthesisActions/Recipe");
        _synthesize = GetNode<Button>("Margin/ContentScroll/Content/SynthesisActions/Synthesize");
        _upgradeStatus = GetNode<Label>("Margin/ContentScroll/Content/UpgradeStatus");
        _upgrade = GetNode<Button>("Margin/ContentScroll/Content/UpgradeActions/Upgrade");
        // Created in code rather than in the scene; MaxValue 1 with Step 0 lets it show a
        // fractional value, and it starts hidden.
        _podExperienceBar = new ProgressBar { Name = "PodExperienceBar", MinValue = 0, MaxValue = 1, Step = 0, CustomMinimumSize = new Vector2(0, 10), MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        HudStyle.ApplyBar(_podExperienceBar, HudStyle.Accent);
        // Inserted as a sibling of the upgrade status label, so it sits next to it in the same
        // container.
        _upgradeStatus.AddSibling(_podExperienceBar);
        _auctionStatus = GetNode<Label>("Margin/ContentScroll/Content/AuctionStatus");
        _auctionAmount = GetNode<LineEdit>("Margin/ContentScroll/Content/AuctionActions/Amount");
        _auctionBid = GetNode<Button>("Margin/ContentScroll/Content/AuctionActions/Bid");
        _auctionRefresh = GetNode<Button>("Margin/ContentScroll/Content/AuctionActions/Refresh");
        _enter = GetNode<Button>("Margin/ContentScroll/Content/Enter");
        _factionStatus = GetNode<Label>("Margin/ContentScroll/Content/FactionStatus");
        _factionOne = GetNode<Button>("Margin/ContentScroll/Content/FactionChoices/One");
        _factionTwo = GetNode<Button>("Margin/ContentScroll/Content/FactionChoices/Two");
        _factionThree = GetNode<Button>("Margin/ContentScroll/Content/FactionChoices/Three");
        // These run before the handlers below are attached to _sellPod and _sellItem, which no
        // GetNode call here resolves; attaching first would dereference unset fields.
        BuildPodSaleRow();
        BuildItemSaleRow();
        if (OpenedInWorld)
        {
            BuildWorldLayout();
        }
        else
        {
            // AddChild puts the hangar last; MoveChild to the Columns' index then shifts Columns
            // down by one, so the hangar appears just above it.
            var addedHangar = AddHangar(new HangarView { Name = "Hangar" });
            var columns = GetNode("Margin/ContentScroll/Content/Columns");
            columns.GetParent().AddChild(addedHangar);
            columns.GetParent().MoveChild(addedHangar, columns.GetIndex());
        }

        // Clearing the hidden pick first lets a visible warehouse row replace any remembered
        // off-list pick.
        _warehouse.ItemSelected += _ => { _hiddenPick = 0; OnWarehouseSelected(); };
        _ships.ItemSelected += _ => OnShipSelected();
        _equipment.ItemSelected += _ => RefreshControls();
        _configDestination.ItemSelected += _ => OnConfigDestinationSelected();
        _podDestination.ItemSelected += _ => OnPodDestinationSelected();
        _equip.Pressed += OnEquip;
        _unequip.Pressed += OnUnequip;
        _sellPod.Pressed += OnSellPod;
        _sellItem.Pressed += OnSellItem;
        _refresh.Pressed += OnRefresh;
        _activateShip.Pressed += OnActivateShip;
        _buyLaser.Pressed += OnBuyLaser;
        // Six ammunition types in a fixed order; each item id is the enum value, so the selection
        // maps back to the type by id rather than by position.
        foreach (var type in new[] { LaserAmmunitionType.X1, LaserAmmunitionType.X2, LaserAmmunitionType.X3, LaserAmmunitionType.X4, LaserAmmunitionType.Syp2, LaserAmmunitionType.X6 })
            _laserPurchaseType.AddItem(LaserAmmunitionRules.DisplayName(type), (int)type);
        _laserPurchaseType.Select(0);
        _laserPurchaseType.ItemSelected += _ => RefreshControls();
        _laserPurchaseQuantity.TextChanged += _ => RefreshControls();
        // One entry per recipe enum value; selecting index 0 assumes the enum has at least one
        // value.
        foreach (var recipe in Enum.GetValues<ItemSynthesisRecipe>()) _synthesisRecipe.AddItem(RecipeProductName(recipe), (int)recipe);
        _synthesisRecipe.Select(0);
        _synthesisRecipe.ItemSelected += _ => RefreshControls();
        _synthesize.Pressed += OnSynthesize;
        _upgrade.Pressed += OnUpgrade;
        _auctionBid.Pressed += OnAuctionBid;
        _auctionRefresh.Pressed += OnAuctionRefresh;
        _enter.Pressed += OnEnter;
        _factionOne.Pressed += () => OnChooseFaction(FactionId.One);
        _factionTwo.Pressed += () => OnChooseFaction(FactionId.Two);
        _factionThree.Pressed += () => OnChooseFaction(FactionId.Three);
        // In the world the same Enter button closes the panel instead of entering.
        if (OpenedInWorld)
        {
            _enter.Text = "Chiudi";
            GetNode<Label>("Margin/ContentScroll/Content/Title").Text = "Hangar · gestione nel mondo";
        }
        else
        {
            // Only the economy query's send result is checked; a failure leaves a message asking
            // the player to reload, while the auction query result is ignored.
            if (!_service.Client.SendEconomyQuery()) _localMessage = "Impossibile richiedere navi e crediti. Premi Ricarica.";
            _service.Client.SendAuctionQuery();
        }
        // First full build; until the inventory is complete it shows empty lists and the waiting
        // text.
        RefreshInventory();
    }

    // Nel mondo il pannello è un'istanza nascosta: si riaggiorna solo alla riapertura (OnShownInWorld),
    // altrimenti ogni cambio di nave o garage la riaggiorna mentre il pannello non si vede.
    public override void _Process(double delta)
    {
        var client = _service.Client;
        if (OpenedInWorld && !IsVisibleInTree())
        {
            // While hidden, only the auction view is kept current: on a new auction version, on a
            // change of the whole second, or at zero. For example 12 345 ms and 12 001 ms both
            // give second 12, and 11 999 ms gives 11 and triggers a refresh; at 0 ms it refreshes
            // every frame.
            if (_auctionView != null && _auctionView.IsVisibleInTree() && (_lastAuctionVersion != client.AuctionVersion
                || client.AuctionTurnRemainingMs / 1000 != _auctionShownSecond || client.AuctionTurnRemainingMs == 0))
            {
                _lastAuctionVersion = client.AuctionVersion;
                RefreshAuctionControls();
            }

            ProcessHiddenTechLab();
            // Reset so that the next visible frame counts as a reopening.
            _shownInWorld = false;
            return;
        }

        if (OpenedInWorld && !_shownInWorld)
        {
            _shownInWorld = true;
            OnShownInWorld();
        }

        // Each block stores the client's counter before refreshing, so every change is handled
        // once, on the first visible frame that sees it.
        if (_lastFactionVersion != client.FactionStateVersion)
        {
            _lastFactionVersion = client.FactionStateVersion;
            _factionRequestPending = false;
            RefreshControls();
        }

        if (_lastEconomyVersion != client.EconomyVersion)
        {
            _lastEconomyVersion = client.EconomyVersion;
            RefreshInventory();
        }

        if (_lastLaserPurchaseVersion != client.LaserPurchaseVersion)
        {
            _lastLaserPurchaseVersion = client.LaserPurchaseVersion;
            RefreshControls();
        }

        if (_lastItemCraftVersion != client.ItemCraftVersion)
        {
            _lastItemCraftVersion = client.ItemCraftVersion;
            RefreshControls();
        }

        if (_lastShipStatsVersion != client.ShipEffectiveStatsVersion)
        {
            _lastShipStatsVersion = client.ShipEffectiveStatsVersion;
            RefreshShipStatsComparison();
            RefreshSlots();
            RefreshHangar();
            RefreshControls();
        }

        if (_lastAuctionVersion != client.AuctionVersion)
        {
            _lastAuctionVersion = client.AuctionVersion;
            // The bid box is overwritten only when its text is not plain digits (NumberStyles.None
            // rejects signs, spaces and separators) or is below the minimum. Typing 500 with a
            // minimum of 800 becomes 800; typing 1.000 also becomes the minimum.
            if (client.TryGetAuctionState(out var auction) && (!long.TryParse(_auctionAmount.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var typed) || typed < auction.MinimumNextBid))
                _auctionAmount.Text = auction.MinimumNextBid.ToString(CultureInfo.InvariantCulture);
        }

        if (_lastPodSaleVersion != client.PodSaleVersion)
        {
            _lastPodSaleVersion = client.PodSaleVersion;
            // A new sale result wins over disarming: the armed timeout below is checked only on
            // frames with no new result.
            if (client.LastPodSaleResult is { } result) _podSaleStatus.Text = DescribePodSale(result, _soldPodDefinitionId);
            RefreshControls();
        }
        else if (_sellArmedModuleId != 0 && Time.GetTicksMsec() > _sellArmedUntil)
        {
            _sellArmedModuleId = 0;
            _podSaleStatus.Text = PodSaleHint();
            RefreshControls();
        }

        ProcessItemSale(client);

        // Without config state the index reads 0, so losing that state also counts as a change.
        var configInUse = client.TryGetConfigState(out var config) ? config.ConfigIndex : (byte)0;
        if (_lastConfigInUse != configInUse)
        {
            _lastConfigInUse = configInUse;
            FollowConfigInUse();
        }

        if (_lastVersion != client.Inventory.Version)
        {
            _lastVersion = client.Inventory.Version;
            // A new inventory version clears the local message before the rebuild; otherwise a
            // change in CanManage alone only refreshes the controls.
            _localMessage = string.Empty;
            RefreshInventory();
        }
        else if (_lastCanManage != CanManage(client)) RefreshControls();
        // Runs on every visible frame, unlike the version-gated refreshes above.
        RefreshAuctionControls();
    }

    /// <summary>
    /// Management requires a connected, authenticated client outside an active sector. Only
    /// NotInWorld, EnteringWorld and InWorld qualify.
    /// </summary>
    private static bool CanManage(NetworkClient client) => client.IsConnected && client.IsAuthenticated &&
        client.CurrentWorldState is ClientWorldState.NotInWorld or ClientWorldState.EnteringWorld or ClientWorldState.InWorld;

    /// <summary>
    /// Exactly four kinds count as modules; ships, materials and consumables do not.
    /// </summary>
    private static bool IsModule(InventoryEntryPacket item)
        => item.Kind is InventoryEntryKind.WeaponModule or InventoryEntryKind.EquipmentModule or InventoryEntryKind.CpuModule or InventoryEntryKind.WingPodModule;

    /// <summary>
    /// Returns the first selected index, or -1 when nothing is selected.
    /// </summary>
    private static int SelectedIndex(ItemList list)
    {
        var selected = list.GetSelectedItems();
        return selected.Length == 0 ? -1 : selected[0];
    }

    /// <summary>
    /// Consumable counts use Italian grouping, so 12000 shows as 12.000; modules show their id and
    /// upgrade level instead of a count.
    /// </summary>
    private static string ItemText(InventoryEntryPacket item) => item.Kind switch
    {
        InventoryEntryKind.Material => $"{MaterialName(item.DefinitionId)} ×{item.Quantity}",
        InventoryEntryKind.Consumable => $"{HangarItems.Name(item)} ×{item.Quantity.ToString("N0", CultureInfo.GetCultureInfo("it-IT"))}",
        _ => $"{ModuleName(item.DefinitionId)} · modulo #{item.ModuleId} · L{item.UpgradeLevel}",
    };

    /// <summary>
    /// The default branch gives "Generatore" to EquipmentModule and to any other kind.
    /// </summary>
    private static string SlotName(InventoryEntryPacket item) => item.Kind switch
    {
        InventoryEntryKind.WeaponModule => "Laser", InventoryEntryKind.WingPodModule => "Pod", InventoryEntryKind.CpuModule => "CPU", _ => "Generatore",
    };

    /// <summary>
    /// The index is checked against the backing list because the ItemList and the entry list are
    /// rebuilt in separate steps; on failure item is left at its default.
    /// </summary>
    private bool TryGetSelected(ItemList list, List<InventoryEntryPacket> entries, out InventoryEntryPacket item)
    {
        var index = SelectedIndex(list);
        item = default;
        if (index < 0 || index >= entries.Count) return false;
        item = entries[index];
        return true;
    }

    private void RefreshInventory()
    {
        // The ship id is captured before the lists are cleared, since the selection is gone
        // afterwards.
        if (TryGetSelected(_ships, _shipEntries, out var previousShip)) _selectedShipId = previousShip.ShipId;
        _ships.Clear();
        _shipEntries.Clear();
        var inventory = _service.Client.Inventory;
        var activeShip = _service.Client.TryGetEconomyState(out var economy) ? economy.ActiveShipId : 0;
        // Places are only worked out from a complete inventory; a partial one yields an empty map,
        // so no row is marked as mounted.
        _places = inventory.IsComplete ? EquipPlacement.DescribePlaces(inventory.Entries) : new Dictionary<long, IReadOnlyList<string>>();
        if (inventory.IsComplete)
        {
            foreach (var ship in inventory.Entries)
            {
                if (ship.Kind != InventoryEntryKind.OwnedShip) continue;
                _shipEntries.Add(ship);
                _ships.AddItem($"{ShipTypeName(ship.DefinitionId)} · nave #{ship.ShipId}{(ship.ShipId == activeShip ? " · ATTIVA" : string.Empty)}");
            }

            // In the world the selection always follows the active ship, overriding whatever the
            // player picked last.
            if (OpenedInWorld && activeShip != 0) _selectedShipId = WorldShipId(activeShip);
            for (var i = 0; i < _shipEntries.Count; i++) if (_shipEntries[i].ShipId == _selectedShipId) _ships.Select(i);
            // Falls back to the first ship when the remembered id is no longer owned.
            if (SelectedIndex(_ships) < 0 && _shipEntries.Count > 0) _ships.Select(0);
            if (TryGetSelected(_ships, _shipEntries, out var selectedShip)) _selectedShipId = selectedShip.ShipId;
        }
        // The order matters: config destinations, warehouse and equipment all read the ship
        // selection made above, and RefreshControls runs last to see everything rebuilt.
        RefreshConfigDestinations();
        RefreshWarehouse();
        RefreshEquipment();
        RefreshEquipmentComparison();
        RefreshShipStatsComparison();
        RefreshPodDestinations();
        RefreshSlots();
        RefreshHangar();
        RefreshOverview();
        RefreshShipPicker(activeShip);
        RefreshControls();
    }

    private void RefreshWarehouse()
    {
        // Il refresh ricostruisce l'ItemList: si ricorda il modulo selezionato prima e lo si riseleziona.
        // La matricola del pick nascosto vale come modulo ricordato.
        var rememberedModuleId = TryGetWarehouseSelected(out var remembered) ? remembered.ModuleId : 0;
        _warehouse.Clear();
        _warehouseEntries.Clear();
        _warehouseMounted = 0;
        var inventory = _service.Client.Inventory;
        if (inventory.IsComplete)
        {
            var selectedShipId = TryGetSelected(_ships, _shipEntries, out var ship) ? ship.ShipId : 0L;
            var warehouse = new List<InventoryEntryPacket>();
            // BuildWarehouse fills the list and returns the mounted count used in the title.
            _warehouseMounted = EquipPlacement.BuildWarehouse(inventory.Entries, selectedShipId, SelectedConfig(), warehouse);
            // OrderBy is stable, so entries keep their inventory order within each hangar tab
            // group.
            foreach (var entry in warehouse.OrderBy(entry => (int)HangarView.TabOf(entry)))
            {
                _warehouseEntries.Add(entry);
                _warehouse.AddItem(ItemText(entry) + (entry.ModuleId > 0 && _places.ContainsKey(entry.ModuleId) ? " · montato" : string.Empty));
            }

            // If the remembered module is now visible it is reselected and the hidden pick
            // dropped; otherwise the hidden pick is kept only when it was the remembered one.
            var restored = rememberedModuleId > 0 ? _warehouseEntries.FindIndex(item => item.ModuleId == rememberedModuleId) : -1;
            if (restored >= 0)
            {
                _warehouse.Select(restored);
                _hiddenPick = 0;
            }
            else if (_hiddenPick != rememberedModuleId) _hiddenPick = 0;
        }
        // For example 20 listed entries and 3 mounted show as "Magazzino (23/capacity slot) · 3
        // montati".
        _warehouseTitle.Text = $"Magazzino ({_warehouseEntries.Count + _warehouseMounted}/{EquipPlacement.WarehouseCapacity} slot)"
            + (_warehouseMounted > 0 ? $" · {_warehouseMounted} montati" : string.Empty);
    }

    /// <summary>
    /// The visible row wins; the hidden pick counts only while an inventory entry with that module
    /// id is still a warehouse entry.
    /// </summary>
    private bool TryGetWarehouseSelected(out InventoryEntryPacket item)
    {
        if (TryGetSelected(_warehouse, _warehouseEntries, out item)) return true;
        if (_hiddenPick != 0)
            foreach (var entry in _service.Client.Inventory.Entries)
                if (entry.ModuleId == _hiddenPick && EquipPlacement.IsWarehouseEntry(entry))
                {
                    item = entry;
                    return true;
                }

        item = default;
        return false;
    }

    /// <summary>
    /// The server's config index applies only when it is 1 or 2 and the ship is the active one.
    /// With config state 2 and active ship 7, ship 7 gives 2, while ship 9 gives its own stored
    /// ConfigIndex.
    /// </summary>
    private byte ConfigInUse(InventoryEntryPacket ship) =>
        _service.Client.TryGetConfigState(out var config) && config.ConfigIndex is 1 or 2
        && _service.Client.TryGetEconomyState(out var economy) && economy.ActiveShipId == ship.ShipId
            ? config.ConfigIndex
            : ship.ConfigIndex;

    // Quando il server conferma lo scambio di config del giocatore, la griglia segue pezzi e slot.
    private void FollowConfigInUse()
    {
        // The config choice is updated only when the selected ship is the active one; the rebuild
        // happens in every case.
        if (TryGetSelected(_ships, _shipEntries, out var ship) && _service.Client.TryGetEconomyState(out var economy)
            && economy.ActiveShipId == ship.ShipId)
        {
            _configChoiceShipId = ship.ShipId;
            _configChoice = ConfigInUse(ship);
        }

        RefreshInventory();
    }

    private static string ShipTypeName(int definitionId) =>
        ShipArt.Name((ShipType)definitionId) ?? "Nave sconosciuta";

    private void RefreshHangar()
    {
        var mounted = new List<InventoryEntryPacket>();
        var housed = new List<InventoryEntryPacket>();
        // This holds the ModuleId of the warehouse pick, which may be the hidden pick. It is 0 when
        // nothing is picked.
        var selectedModuleId = TryGetWarehouseSelected(out var moved) ? moved.ModuleId : 0L;
        // With no selected ship every card gets zero slots and empty fitted lists, but still
        // receives the warehouse entries and current pick.
        if (!TryGetSelected(_ships, _shipEntries, out var selected))
        {
            var selectionText = _service.Client.Inventory.IsComplete
                ? "HANGAR · nessuna nave"
                : "HANGAR · in attesa del server";
            foreach (var card in _hangars) card.Refresh(selectionText, 0, 0, 0, mounted, housed, _warehouseEntries, selectedModuleId, EquipPlacement.WarehouseCapacity, 0, _places, _warehouseMounted);
            return;
        }

        // The config read here filters both the housed bay entries and the modules fitted on the
        // selected ship in the loop below.
        var configId = SelectedConfig();
        foreach (var entry in _service.Client.Inventory.Entries)
        {
            // The first matching branch wins. Every pod in the bay is listed whatever its config.
            // Other bay entries sitting in a pod slot count only for the selected config. Modules
            // fitted on the selected ship in that config join the same list as the bay pods.
            if (IsBayPod(entry)) mounted.Add(entry);
            else if (IsBayHoused(entry) && entry.ConfigIndex == configId) housed.Add(entry);
            else if (IsModule(entry) && entry.ShipId == selected.ShipId && entry.ConfigIndex == configId) mounted.Add(entry);
        }

        // La nave selezionata esiste ma le sue statistiche non sono ancora arrivate:
        // gli slot si leggono a 0 finché il server non risponde.
        var hasStats = _service.Client.TryGetShipEffectiveStats(selected.ShipId, out var stats);
        // Weapon, equipment and CPU slots read 0 until the ship's stats arrive. The wing pod count
        // is the bay size of the shared catalog.
        foreach (var card in _hangars)
            card.Refresh($"HANGAR · {ShipTypeName(selected.DefinitionId).ToUpperInvariant()} · CONFIG {configId}{(hasStats ? string.Empty : " · statistiche in attesa")}",
                hasStats ? stats.WeaponSlots : 0, hasStats ? stats.EquipmentSlots : 0, WingPodSlotCount,
                mounted, housed, _warehouseEntries, selectedModuleId, EquipPlacement.WarehouseCapacity, hasStats ? stats.CpuSlots : 0, _places, _warehouseMounted);
    }
}
