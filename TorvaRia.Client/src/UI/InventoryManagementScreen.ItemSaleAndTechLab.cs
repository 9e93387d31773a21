/*
 * Runs the warehouse sale strip, the tech lab panel, the in-world tab layout and the ship picker
 * of the inventory screen. A sale takes two presses. OnSellItem arms the chosen module for
 * SellConfirmMilliseconds, and a second press inside that window sends the request.
 * ProcessItemSale then turns the client's result or timeout into a message, once for each change
 * of ItemSaleVersion. RefreshItemSaleControls and RefreshTechLab rebuild what the controls show
 * from the client's inventory and economy state whenever RefreshControls runs. The lab view
 * reports its requests back through events that reuse the screen's recipe list and upgrade
 * handler. BuildWorldLayout needs the row built by BuildItemSaleRow to exist first.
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

public partial class InventoryManagementScreen
{
    /// <summary>
    /// Inside the world, Enter only closes the screen. Otherwise it switches to the post-login
    /// scene, and _entering blocks repeated presses until a switch fails.
    /// </summary>
    private void OnEnter()
    {
        if (OpenedInWorld)
        {
            CloseRequested?.Invoke();
            return;
        }

        if (_entering || _enter.Disabled)
        {
            return;
        }

        _entering = true;
        // Any result other than Ok clears the flag so the player can retry, and the error code is
        // shown in the local message.
        Error changed = GetTree().ChangeSceneToFile("res://Scenes/UI/PostLoginScreen.tscn");
        if (changed != Error.Ok)
        {
            _entering = false;
            _localMessage = $"Impossibile aprire il mondo: {changed}.";
            RefreshControls();
        }
    }

    /// <summary>Testo guida del riquadro di vendita nel magazzino, visibile prima di scegliere.</summary>
    internal static string ItemSaleIdleText =>
        "Scegli un laser, un generatore o una CPU nel magazzino: venduto rende il " +
        ShopCatalog.ItemSaleRefundPercent + "% del listino in Solaris.";

    /// <summary>
    /// The button's width is measured for the longer confirm text, so it does not jump when armed.
    /// For example, a text measuring 140 px gives 168 px, while one measuring 100 px gives 128 px,
    /// raised to the 150 px floor.
    /// </summary>
    private void BuildItemSaleRow()
    {
        HBoxContainer row = new();
        row.Name = "ItemSale";
        row.AddThemeConstantOverride("separation", 10);
        _sellItem = new Button();
        _sellItem.Name = "SellItem";
        _sellItem.Text = SellItemText;
        _sellItem.Disabled = true;
        _sellItem.FocusMode = Control.FocusModeEnum.None;
        _sellItem.TooltipText = "Vende l'oggetto scelto nel magazzino: due pressioni entro 4 s.";
        HudStyle.ApplyButton(_sellItem, HudStyle.Fire, ItemSaleFontSize);
        _sellItemIdle = HudStyle.Slot();
        _sellItemArmed = HudStyle.Slot(HudStyle.Fire);
        float wanted = HudStyle.TitleFont.GetStringSize(
            ConfirmItemSaleText, HorizontalAlignment.Left, -1f, ItemSaleFontSize).X + 28f;
        _sellItem.CustomMinimumSize = new Vector2(Mathf.Max(150f, wanted), 36f);
        TouchScroll.FingerSize(_sellItem, 150f, 44f);
        TouchScroll.Pass(_sellItem);
        _itemSaleStatus = new Label
        {
            Name = "ItemSaleStatus",
            Text = ItemSaleIdleText,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        row.AddChild(_sellItem);
        row.AddChild(_itemSaleStatus);
        _itemSaleRow = row;

        // The PodSale node must already exist at this path. Inserting at its index + 1 places the
        // row directly below it in the same parent.
        Node anchor = GetNode("Margin/ContentScroll/Content/PodSale");
        anchor.GetParent().AddChild(row);
        anchor.GetParent().MoveChild(row, anchor.GetIndex() + 1);
    }

    /// <summary>
    /// Il motivo per cui l'oggetto non si vende, oppure null se si può.
    /// </summary>
    internal static string? ItemSaleRefusal(InventoryEntryPacket item, string? mountedPlace, out long refund)
    {
        // Checks run in a fixed order and the first match wins: wing pods go to the pod sale,
        // stacks are refused, and non-modules or entries without a module id get the idle guide.
        // Then come the catalog refund lookup and the mounted check.
        refund = 0;
        if (item.Kind == InventoryEntryKind.WingPodModule)
        {
            return PodSaleRedirectText;
        }

        if (item.Kind is InventoryEntryKind.Material or InventoryEntryKind.Consumable)
        {
            return StackNotSellableText;
        }

        if (!IsModule(item) || item.ModuleId <= 0)
        {
            return ItemSaleIdleText;
        }

        if (!ShopCatalog.TryItemSaleRefund(item.DefinitionId, out refund))
        {
            return NotSellableText;
        }

        if (mountedPlace != null)
        {
            // TryItemSaleRefund has already filled refund, so it is cleared here to keep a mounted
            // item from showing a payout.
            refund = 0;
            return $"Montato ({mountedPlace}): smontalo prima di venderlo.";
        }

        return null;
    }

    /// <summary>La guida con il rimborso dell'oggetto scelto.</summary>
    internal static string ItemSaleHintText(string name, long refund) =>
        $"{name}: rende {Solaris(refund)} ({ShopCatalog.ItemSaleRefundPercent}% del listino).";

    internal static string ItemSaleConfirmText(string name, long refund) =>
        $"Premi di nuovo entro 4 s per vendere {name} per {Solaris(refund)} (il potenziamento si perde).";

    /// <summary>
    /// An accepted sale shows the refund reported by the server, not the locally computed one. Any
    /// code that ItemSaleCodeText does not know falls back to the generic server error text.
    /// </summary>
    internal static string DescribeItemSale(ItemSaleResultPacket sale, string name)
    {
        return sale.Code == ItemSaleCode.Accepted
            ? $"{name} venduto: +{Solaris(sale.Refund)}."
            : ItemSaleCodeText(sale.Code) ?? "Errore server nella vendita. Riprova.";
    }

    /// <summary>
    /// Returns null for codes missing from this list, and DescribeItemSale turns that null into the
    /// server error message.
    /// </summary>
    internal static string? ItemSaleCodeText(ItemSaleCode code) => code switch
    {
        ItemSaleCode.Accepted => "Oggetto venduto.",
        ItemSaleCode.NotOwned => "L'oggetto non è più tuo.",
        ItemSaleCode.Mounted => "Montato: smontalo prima di venderlo.",
        ItemSaleCode.NotSellable => NotSellableText,
        ItemSaleCode.InCombat => "Attendi 10 s fuori combattimento per vendere.",
        ItemSaleCode.NotAvailable => "Ora non si vende: nave distrutta o sessione non pronta.",
        ItemSaleCode.ServerError => "Errore server nella vendita. Riprova.",
        _ => null
    };

    /// <summary>
    /// Uses it-IT grouping whatever the device culture is, so 12500 is shown as "12.500 Solaris".
    /// </summary>
    private static string Solaris(long amount) =>
        amount.ToString("N0", CultureInfo.GetCultureInfo("it-IT")) + " Solaris";

    /// <summary>
    /// Only the first recorded place is returned. A module id of zero or less, or one with no
    /// places, counts as not mounted.
    /// </summary>
    private string? MountedPlace(InventoryEntryPacket item) =>
        item.ModuleId > 0 && _places.TryGetValue(item.ModuleId, out IReadOnlyList<string>? places) &&
        places.Count > 0
            ? places[0]
            : null;

    /// <summary>
    /// The button is disabled while not ready, while a sale is pending, or while there is a
    /// refusal. The status label follows this priority: armed confirmation, pending, last sale
    /// message, refusal, then the refund hint.
    /// </summary>
    private void RefreshItemSaleControls(bool ready)
    {
        NetworkClient client = _service.Client;
        bool selected = TryGetWarehouseSelected(out InventoryEntryPacket item);
        long refund = 0;
        string? refusal = selected ? ItemSaleRefusal(item, MountedPlace(item), out refund) : ItemSaleIdleText;
        // The armed look applies only while the selected module is the armed one. Picking another
        // item drops the look without clearing the armed id.
        bool armed = refusal == null && item.ModuleId == _itemSellArmedModuleId;

        _sellItem.Disabled = !ready || client.HasPendingItemSale || refusal != null;
        _sellItem.Text = armed ? ConfirmItemSaleText : SellItemText;
        _sellItem.AddThemeStyleboxOverride("normal", armed ? _sellItemArmed! : _sellItemIdle!);
        _sellItem.AddThemeColorOverride("font_color", armed ? HudStyle.Fire : Colors.White);
        // The name is empty when nothing is selected. In that case refusal holds the idle text, so
        // the hint that uses the name is never reached.
        string name = selected ? HangarItems.Name(item) : string.Empty;
        _itemSaleStatus.Text = armed
            ? ItemSaleConfirmText(name, refund)
            : client.HasPendingItemSale
                ? ItemSalePendingText
                : _itemSaleMessage.Length > 0
                    ? _itemSaleMessage
                    : refusal ?? ItemSaleHintText(name, refund);
    }

    // Esito di una vendita: rientrano anche i rifiuti e la risposta persa del server, così il
    // messaggio non resta appeso e il riquadro si riapre.
    private void ProcessItemSale(NetworkClient client)
    {
        // Comparing against the stored version handles each result or timeout once. If there is
        // neither a result nor a timeout, the previous message is kept.
        if (_lastItemSaleVersion != client.ItemSaleVersion)
        {
            _lastItemSaleVersion = client.ItemSaleVersion;
            if (client.LastItemSaleResult is { } sale)
            {
                _itemSaleMessage = DescribeItemSale(sale, _soldItemName);
            }
            else if (client.ItemSaleTimedOut)
            {
                _itemSaleMessage = ItemSaleTimeoutText;
            }

            RefreshControls();
            return;
        }

        // An armed sale expires here, because no button press comes along to clear it once the
        // window has passed.
        if (_itemSellArmedModuleId != 0 &&
            Time.GetTicksMsec() > _itemSellArmedUntil)
        {
            _itemSellArmedModuleId = 0;
            RefreshControls();
        }
    }

    /// <summary>
    /// The conditions are checked again because the selection or inventory may have changed since
    /// the last refresh. A press on a new module, or after expiry, only arms the sale.
    /// </summary>
    private void OnSellItem()
    {
        NetworkClient client = _service.Client;
        if (client.HasPendingItemSale || !TryGetWarehouseSelected(out InventoryEntryPacket item) ||
            ItemSaleRefusal(item, MountedPlace(item), out _) != null)
        {
            RefreshControls();
            return;
        }

        ulong now = Time.GetTicksMsec();
        if (_itemSellArmedModuleId != item.ModuleId || now > _itemSellArmedUntil)
        {
            _itemSellArmedModuleId = item.ModuleId;
            // If SellConfirmMilliseconds is 4000, a press at 10000 ms arms until 14000. A second
            // press at 13500 sends the sale, while one at 14100 arms it again.
            _itemSellArmedUntil = now + SellConfirmMilliseconds;
            _itemSaleMessage = string.Empty;
            RefreshControls();
            return;
        }

        _itemSellArmedModuleId = 0;
        // The name is stored now because ProcessItemSale builds the result message later, when the
        // selection may point elsewhere.
        _soldItemName = HangarItems.Name(item);
        // After a successful send the message is emptied, so the status falls through to the
        // pending text while the server answers.
        _itemSaleMessage = client.SendItemSale(item.ModuleId)
            ? string.Empty
            : "Impossibile inviare la vendita. Riprova.";
        RefreshControls();
    }

    /// <summary>La striscia vendita è visibile solo sulle schede Nave e Droni.</summary>
    private void ShowItemSaleRow(long tab)
    {
        // The tab index is checked against the tab count before the cast. A missing container or
        // an out-of-range index leaves page null and hides the row.
        Control? page = _sectionTabs != null && tab >= 0 && tab < _sectionTabs.GetTabCount()
            ? _sectionTabs.GetTabControl((int)tab)
            : null;
        _itemSaleRow!.Visible =
            page != null && (page.Name == "Nave" || page.Name == "Droni");
    }

    /// <summary>
    /// Each call creates a new view and replaces _techLab. A synthesis request is mapped to its
    /// item in _synthesisRecipe and selected, so OnSynthesize acts on that recipe. A recipe not in
    /// the list is ignored.
    /// </summary>
    internal Godot.Control TakeTechLabView()
    {
        _techLab = new TechLabView();
        _techLab.SynthesizeRequested += recipe =>
        {
            int item = _synthesisRecipe.GetItemIndex(recipe);
            if (item < 0)
            {
                return;
            }

            _synthesisRecipe.Select(item);
            OnSynthesize();
        };
        _techLab.ModuleSelected += moduleId =>
        {
            _techLabModuleId = moduleId;
            // The refresh is deferred rather than run inside the view's own event handler.
            Callable.From(RefreshControls).CallDeferred();
        };
        _techLab.UpgradeRequested += moduleId =>
        {
            _techLabModuleId = moduleId;
            OnUpgrade();
        };
        return _techLab;
    }

    /// <summary>Il modulo scelto nel banco di potenziamento, altrimenti il primo potenziabile nel magazzino.</summary>
    private bool TryGetTechLabModule(out InventoryEntryPacket target)
    {
        // With no lab view there is nothing to choose, so the method returns false.
        target = default;
        if (_techLab == null)
        {
            return false;
        }

        // Only upgradable warehouse entries count. For ids 5 and 7 with a chosen id of 9, module 5
        // is returned and becomes the chosen one, which keeps the choice stable across refreshes.
        bool found = false;
        foreach (InventoryEntryPacket entry in _service.Client.Inventory.Entries)
        {
            if (!IsUpgradable(entry) || !EquipPlacement.IsWarehouseEntry(entry))
            {
                continue;
            }

            if (entry.ModuleId == _techLabModuleId)
            {
                target = entry;
                return true;
            }

            if (!found)
            {
                target = entry;
                found = true;
            }
        }

        if (found)
        {
            _techLabModuleId = target.ModuleId;
        }

        return found;
    }

    /// <summary>
    /// While the lab is visible in the tree, this repeats a full refresh at most once every 200 ms.
    /// </summary>
    private void ProcessHiddenTechLab()
    {
        if (_techLab == null || !_techLab.IsVisibleInTree() ||
            Time.GetTicksMsec() < _techLabNextRefreshMs)
        {
            return;
        }

        _techLabNextRefreshMs = Time.GetTicksMsec() + 200;
        RefreshControls();
    }

    /// <summary>
    /// Rebuilds three things before rendering: one entry for each recipe enum value that the
    /// catalog knows, the warehouse module list, and the upgrade panel for the chosen module.
    /// </summary>
    private void RefreshTechLab()
    {
        if (_techLab == null)
        {
            return;
        }

        NetworkClient client = _service.Client;
        var recipes = new List<TechLabRecipe>();
        foreach (ItemSynthesisRecipe value in Enum.GetValues<ItemSynthesisRecipe>())
        {
            if (!ItemCraftCatalog.TryGetRecipe(value, out ItemCraftCatalog.Recipe recipe))
            {
                continue;
            }

            var requirements = new List<TechLabRequirement>();
            foreach (ItemCraftCatalog.Material material in recipe.Materials)
            {
                requirements.Add(MaterialNeed(material.DefinitionId, material.Quantity));
            }

            // Hull recipes show the ship's name. Module recipes get their name from a dummy entry
            // of the product, and their block is computed only once the inventory is complete, so
            // a partial inventory shows none.
            recipes.Add(recipe.ProducesHull
                ? new TechLabRecipe((int)value, HullDataId(recipe.ProductHull), HullName(recipe.ProductHull),
                    "Scafo nuovo nell'hangar", requirements.ToArray())
                : new TechLabRecipe((int)value, ItemDataId(recipe.ProductDefinitionId),
                    HangarItems.Name(new InventoryEntryPacket(LotKind(recipe.ProductDefinitionId),
                        recipe.ProductDefinitionId, 1, 0, 0, -1, 0, -1, 0, 0)),
                    "Modulo al livello 1", requirements.ToArray(),
                    client.Inventory.IsComplete
                        ? RecipeBlock(recipe.ProductDefinitionId, client.Inventory.Entries)
                        : null));
        }

        var modules = new List<TechLabModule>();
        // The mounted ids are collected first, so each warehouse module is flagged when its
        // ModuleId also appears on a mounted entry.
        var mounted = new HashSet<long>();
        foreach (InventoryEntryPacket entry in client.Inventory.Entries)
        {
            if (EquipPlacement.IsMountedEntry(entry))
            {
                mounted.Add(entry.ModuleId);
            }
        }

        foreach (InventoryEntryPacket entry in client.Inventory.Entries)
        {
            if (IsUpgradable(entry) && EquipPlacement.IsWarehouseEntry(entry))
            {
                modules.Add(LabModule(entry, mounted.Contains(entry.ModuleId)));
            }
        }

        TechLabUpgrade? upgrade = null;
        if (TryGetTechLabModule(out InventoryEntryPacket target))
        {
            TechLabModule module = LabModule(target, mounted.Contains(target.ModuleId));
            // A module at its ceiling, or one that rises by experience, lists no requirements. If
            // the economy state is unknown, the owned Solaris shows as 0.
            bool atCeiling = module.Level >= module.Ceiling;
            // Le pod bonus salgono a esperienza: nessuna richiesta di oggetti, solo l'attributo.
            bool byExperience = ItemCraftCatalog.UpgradesByExperience(target.DefinitionId);
            var requirements = new List<TechLabRequirement>();
            if (!atCeiling && !byExperience)
            {
                long credits = client.TryGetEconomyState(out EconomyStatePacket economy)
                    ? economy.Credits
                    : 0;
                requirements.Add(new TechLabRequirement(
                    "currency_solaris",
                    "Solaris",
                    credits, ItemCraftCatalog.UpgradePrice(module.Level)));
                // The check uses the level being reached, one above the current level.
                if (ItemCraftCatalog.RequiresCoolant(module.Level + 1))
                {
                    requirements.Add(MaterialNeed(ItemCraftCatalog.SynthCoolantId, 1));
                }
            }

            // Experience is passed only for modules that rise by experience; other modules get
            // null.
            upgrade = new TechLabUpgrade(module, requirements.ToArray(), atCeiling,
                byExperience ? target.Experience : null);
        }

        // The lab's buttons mirror whether the screen's own synthesize and upgrade buttons are
        // enabled.
        _techLab.Render(recipes, !_synthesize.Disabled, SynthesisOutcome(client), modules,
            upgrade, !_upgrade.Disabled, UpgradeOutcome(client));
    }

    /// <summary>
    /// Il motivo per cui la sintesi di un pod non può partire, o null se può.
    /// </summary>
    internal static string? RecipeBlock(int productDefinitionId, IReadOnlyList<InventoryEntryPacket> entries)
    {
        // Only WingPod-group products have ownership limits; every other product is never
        // blocked here.
        if (ItemCraftCatalog.GroupOf(productDefinitionId) !=
            ItemCraftCatalog.EquipmentGroup.WingPod)
        {
            return null;
        }

        // Only wing pods with ShipId 0 are counted. owned is the number of those that share the
        // product's definition.
        int owned = 0;
        int pods = 0;
        foreach (InventoryEntryPacket entry in entries)
        {
            if (entry.ShipId == 0 && entry.Kind == InventoryEntryKind.WingPodModule)
            {
                pods++;
                if (entry.DefinitionId == productDefinitionId)
                {
                    owned++;
                }
            }
        }

        // The ownership limit is checked before bay space, so its card takes precedence. With
        // WingPodSlotCount at 4, holding 4 pods returns PodBayFullCard and holding 3 returns null.
        if (!ShopCatalog.CanOwnAnotherPermanentPod(productDefinitionId, owned))
        {
            return PermanentPodOwnedCard;
        }

        return pods < WingPodSlotCount ? null : PodBayFullCard;
    }

    /// <summary>
    /// The material entry is built only to look up the icon and name. The owned amount comes from
    /// OwnedMaterial.
    /// </summary>
    private TechLabRequirement MaterialNeed(int definitionId, int quantity)
    {
        var material = new InventoryEntryPacket(InventoryEntryKind.Material, definitionId, quantity,
            0, 0, -1, 0, -1, 0, 0);
        return new TechLabRequirement(HangarItems.IconId(material), HangarItems.Name(material),
            OwnedMaterial(definitionId), quantity);
    }

    /// <summary>
    /// The ceiling is the experience maximum for experience-based items and the table maximum
    /// otherwise. With no table entry it is the current level, so the module shows as already at
    /// its ceiling.
    /// </summary>
    private static TechLabModule LabModule(InventoryEntryPacket entry, bool mounted)
    {
        int ceiling;
        if (ItemCraftCatalog.UpgradesByExperience(entry.DefinitionId))
        {
            ceiling = WingPodExperience.MaximumLevel;
        }
        else
        {
            ceiling = ItemCraftCatalog.TryGetMaximumUpgradeLevel(entry.DefinitionId, out int table)
                ? table
                : entry.UpgradeLevel;
        }

        return new TechLabModule(entry.ModuleId, HangarItems.IconId(entry),
            HangarItems.Name(entry), entry.UpgradeLevel, ceiling, mounted);
    }

    /// <summary>
    /// Returns an empty string when the catalog has no data id for the definition.
    /// </summary>
    private static string ItemDataId(int definitionId) =>
        ItemCraftCatalog.TryGetEquipmentDataId(definitionId, out string? dataId) ? dataId! : string.Empty;

    /// <summary>
    /// Looks through the shared ship data for a legacyShipType equal to the enum's byte value. It
    /// falls back to the enum name when there is no match or the name is null.
    /// </summary>
    private static string HullName(ShipType type)
    {
        foreach (System.Text.Json.JsonElement ship in SharedDataCatalog.Current.Ships.EnumerateArray())
        {
            if (ship.TryGetProperty("legacyShipType", out System.Text.Json.JsonElement code) &&
                code.GetInt32() == (byte)type &&
                ship.TryGetProperty("name", out System.Text.Json.JsonElement name))
            {
                return name.GetString() ?? type.ToString();
            }
        }

        return type.ToString();
    }

    /// <summary>
    /// The session message appears only when the screen can neither manage the session nor was
    /// opened in the world. After that come pending, then the last result, and the text is empty
    /// when there is no result.
    /// </summary>
    private string SynthesisOutcome(NetworkClient client)
    {
        if (!CanManage(client) && !OpenedInWorld)
        {
            return "Banco di sintesi: sessione non disponibile.";
        }

        if (client.HasPendingSynthesis)
        {
            return "Sintesi in attesa del server...";
        }

        return client.LastSynthesisResult is not { } result
            ? string.Empty
            : result.Accepted
            ? SynthesisDoneText(result)
            : "Sintesi rifiutata: " + RejectText(result.RejectReason);
    }

    private string UpgradeOutcome(NetworkClient client)
    {
        if (!CanManage(client) && !OpenedInWorld)
        {
            return "Potenziamento: sessione non disponibile.";
        }

        if (client.HasPendingUpgrade)
        {
            return "Passo in attesa del server...";
        }

        // Only rejections are reported. An accepted upgrade, or no result at all, gives an empty
        // text.
        return client.LastUpgradeResult is { Accepted: false } result
            ? "Potenziamento rifiutato: " + RejectText(result.RejectReason)
            : string.Empty;
    }

    internal Godot.TabContainer SectionTabs => _sectionTabs;

    internal Godot.Control ConfigBar => _configBar;

    internal Godot.Label EconomyStatusLabel => _economyStatus;

    /// <summary>
    /// Subscribes the screen's handlers to the hangar and adds it to _hangars, so later updates
    /// reach every hangar.
    /// </summary>
    private HangarView AddHangar(HangarView hangar)
    {
        hangar.EquipRequested += OnHangarEquip;
        hangar.UnequipRequested += OnHangarUnequip;
        hangar.WarehouseSelected += OnHangarWarehouseSelected;
        hangar.EquipRefusal = HangarEquipRefusal;
        hangar.UnequipRefusal = HangarUnequipRefusal;
        hangar.MoveRefused += OnHangarMoveRefused;
        _hangars.Add(hangar);
        return hangar;
    }

    /// <summary>
    /// Layout nel mondo: schede Panoramica, Nave e Droni sotto StatusLabel, la vendita subito dopo
    /// le schede, la barra di configurazione e i controlli dello schermo a pagina intera nascosti.
    /// </summary>
    private void BuildWorldLayout()
    {
        // The tabs go right after StatusLabel. Existing nodes such as ShipStatsComparison and
        // PodSale are moved into the pages instead of being rebuilt.
        var content = GetNode<VBoxContainer>("Margin/ContentScroll/Content");
        _sectionTabs = new TabContainer { Name = "EquipmentTabs" };
        content.AddChild(_sectionTabs);
        content.MoveChild(_sectionTabs, GetNode("Margin/ContentScroll/Content/StatusLabel").GetIndex() + 1);
        VBoxContainer overviewPage = Tab("Panoramica");
        overviewPage.AddChild(new Label { Text = "NAVI", ThemeTypeVariation = "SectionTitle" });
        _shipCards = new HFlowContainer { Name = "ShipCards" };
        _shipCards.AddThemeConstantOverride("h_separation", 8);
        _shipCards.AddThemeConstantOverride("v_separation", 8);
        overviewPage.AddChild(_shipCards);
        overviewPage.AddChild(new Label { Text = "MUNIZIONI", ThemeTypeVariation = "SectionTitle" });
        _ammoCards = new HFlowContainer { Name = "AmmoCards" };
        _ammoCards.AddThemeConstantOverride("h_separation", 8);
        _ammoCards.AddThemeConstantOverride("v_separation", 8);
        overviewPage.AddChild(_ammoCards);
        Move("Margin/ContentScroll/Content/ShipStatsComparison", overviewPage);
        HangarView hulls = AddHangar(new HangarView { Name = "HullHangar", ShowPods = false });
        Tab("Nave").AddChild(hulls);
        hulls.SetTitleExtra(BuildShipPicker());
        VBoxContainer pods = Tab("Droni");
        pods.AddChild(AddHangar(new HangarView { Name = "PodHangar", ShowHull = false }));
        Move("Margin/ContentScroll/Content/PodSale", pods);

        // Fuori dalle schede, subito dopo: resta visibile solo dove si fa magazzino (la Panoramica
        // non vende).
        content.MoveChild(_itemSaleRow!, _sectionTabs.GetIndex() + 1);
        // The direct call sets the row's visibility for the starting tab, which no tab change has
        // reported yet.
        _sectionTabs.TabChanged += ShowItemSaleRow;
        ShowItemSaleRow(_sectionTabs.CurrentTab);

        _configBar = new HBoxContainer { Name = "ConfigBar" };
        _configBar.AddChild(new Label { Text = "Configurazione", VerticalAlignment = VerticalAlignment.Center });
        var configGroup = new ButtonGroup();
        // Both configuration buttons share one ButtonGroup.
        _configOne = ConfigButton("1", 0, configGroup);
        _configTwo = ConfigButton("2", 1, configGroup);

        // These full-page controls are hidden rather than removed, so other code can still reach
        // them by path.
        foreach (string name in new[] { "Title", "Columns", "EquipmentComparison", "Actions",
                     "EconomyActions", "LaserPurchaseStatus", "LaserPurchaseActions", "FactionStatus",
                     "FactionChoices", "Enter", "SynthesisStatus", "SynthesisActions", "UpgradeStatus",
                     "UpgradeActions" })
        {
            GetNode<Control>("Margin/ContentScroll/Content/" + name).Visible = false;
        }
    }

    /// <summary>
    /// Il selettore <c>OptionButton</c> della nave da equipaggiare, ingrandito per il tocco.
    /// </summary>
    private Control BuildShipPicker()
    {
        // The font and finger-sized minimum match the sale button, so the picker is usable by
        // touch.
        _shipPicker = new OptionButton
        {
            Name = "ShipPicker",
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Nave da equipaggiare: la scelta non cambia la nave in volo.",
            CustomMinimumSize = new Vector2(180, 0)
        };
        _shipPicker.AddThemeFontSizeOverride("font_size", ItemSaleFontSize);
        TouchScroll.FingerSize(_shipPicker, 200.0f, 44.0f);
        // On mobile layouts the popup list gets a larger font and more spacing between items.
        if (PostLoginScreen.IsMobileLayout)
        {
            _shipPicker.GetPopup().AddThemeFontSizeOverride("font_size", 16);
            _shipPicker.GetPopup().AddThemeConstantOverride("v_separation", 24);
        }

        _shipPicker.ItemSelected += OnShipPicked;
        return _shipPicker;
    }

    /// <summary>
    /// La nave da mostrare: quella scelta nel selettore, altrimenti quella in volo.
    /// </summary>
    private long WorldShipId(long activeShipId)
    {
        // Una nave scelta che non è più tra quelle possedute: si torna a quella in volo.
        if (_pickedShipId != 0 && !_shipEntries.Exists(ship => ship.ShipId == _pickedShipId))
        {
            _pickedShipId = 0;
        }

        // A _pickedShipId of 0 means the screen follows the ship in flight.
        return _pickedShipId == 0 ? activeShipId : _pickedShipId;
    }

    /// <summary>Lo schermo riaperto nel mondo torna alla nave in volo.</summary>
    private void OnShownInWorld()
    {
        // The inventory is refreshed only when a pick was in effect. Otherwise nothing shown
        // depends on it.
        if (_pickedShipId == 0)
        {
            return;
        }

        _pickedShipId = 0;
        RefreshInventory();
    }

    /// <summary>
    /// Le navi possedute nel selettore; un doppione dello stesso tipo si distingue dall&apos;Id.
    /// </summary>
    private void RefreshShipPicker(long activeShipId)
    {
        if (_shipPicker == null)
        {
            return;
        }

        // The list is rebuilt from scratch. _shipPickerIds matches the picker items by index,
        // which OnShipPicked relies on.
        _shipPicker.Clear();
        _shipPickerIds.Clear();
        foreach (InventoryEntryPacket ship in _shipEntries)
        {
            // Counts ships with the same definition. Two ships of one type get suffixes such as
            // "#12" and "#15", while a unique ship gets none.
            bool doubled = _shipEntries.Count(other => other.DefinitionId == ship.DefinitionId) > 1;
            _shipPicker.AddItem(
                ShipTypeName(ship.DefinitionId).ToUpperInvariant() +
                (doubled ? $" #{ship.ShipId}" : string.Empty) +
                (ship.ShipId == activeShipId ? " · IN VOLO" : string.Empty));
            _shipPickerIds.Add(ship.ShipId);
        }

        _shipPicker.Disabled = _shipPickerIds.Count == 0;
        // The picker's selection follows _selectedShipId. If that id is not in the list, no item
        // is selected here.
        int selected = _shipPickerIds.IndexOf(_selectedShipId);
        if (selected >= 0)
        {
            _shipPicker.Select(selected);
        }
    }

    /// <summary>
    /// Scegliere una nave nel selettore la mostra nell'hangar; quella in volo torna alla scelta
    /// predefinita.
    /// </summary>
    private void OnShipPicked(long index)
    {
        // Guards the cast and the lookup against indexes outside the parallel id list.
        if (index < 0 || index >= _shipPickerIds.Count)
        {
            return;
        }

        long shipId = _shipPickerIds[(int)index];
        long active = _service.Client.TryGetEconomyState(out EconomyStatePacket economy)
            ? economy.ActiveShipId
            : 0;
        // Picking the ship in flight stores 0, so the screen keeps following the active ship if
        // the active ship changes.
        _pickedShipId = shipId == active ? 0 : shipId;
        int entryIndex = _shipEntries.FindIndex(ship => ship.ShipId == shipId);
        if (entryIndex < 0)
        {
            return;
        }

        // Selects the matching row in _ships and runs the same handler as a direct list selection,
        // so the hangar updates.
        _ships.Select(entryIndex, true);
        OnShipSelected();
    }
}
