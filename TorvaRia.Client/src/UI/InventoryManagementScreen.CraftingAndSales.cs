/*
 * Turns client economy state into the screen's crafting, upgrade, auction and wing-pod sale
 * controls, and handles the buttons and selections that act on inventory. Each Refresh method
 * reads `_service.Client` (pending flags, last results, inventory entries) and sets both the
 * button's `Disabled` state and the status text. Handlers clear `_localMessage`, send one request
 * through the client, store a retry message when the send returns false, then call
 * `RefreshControls` so the new pending state shows at once. Selection handlers re-run a fixed
 * chain of Refresh methods, and selling a pod needs two presses on the same module within a time
 * window.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvaRia.Client.UI
{
    public partial class InventoryManagementScreen : Control
    {
        /// <summary>
        /// The button is disabled when the economy isn't ready, a synthesis is pending or the
        /// chosen id is no recipe. The status text is still built so the player can read costs
        /// while the button is off.
        /// </summary>
        private void RefreshSynthesisControls(bool economyReady)
        {
            var client = _service.Client;
            // The option id is narrowed to a byte before it becomes a recipe, so only the
            // `IsDefined` test below rejects ids that match no recipe value.
            var selected = (ItemSynthesisRecipe)(byte)_synthesisRecipe.GetSelectedId();
            _synthesize.Disabled = !economyReady || client.HasPendingSynthesis
                || !Enum.IsDefined(selected);
            // The session check only cuts short the text; `Disabled` was already set above, so the
            // button state does not depend on this branch.
            if (!CanManage(client) && !OpenedInWorld)
            {
                _synthesisStatus.Text = "Banco di sintesi: sessione non disponibile.";
                return;
            }
            // A recipe value that is defined in the enum can still be missing from the catalog,
            // and this branch reports that case.
            if (!ItemCraftCatalog.TryGetRecipe(selected, out var recipe))
            {
                _synthesisStatus.Text = "Banco di sintesi: ricetta fuori catalogo.";
                return;
            }

            var costs = new List<string>();
            foreach (var material in recipe.Materials)
            {
                var owned = OwnedMaterial(material.DefinitionId);
                // Each material shows owned/required, with the shortfall only when short. For
                // example, owning 3 of 5 gives "3/5 (ne mancano 2)", and owning 6 of 5 gives "6/5"
                // with no suffix.
                costs.Add(MaterialName(material.DefinitionId) + " " + owned.ToString("N0", ItalianCulture) + "/" + material.Quantity.ToString("N0", ItalianCulture) + (owned >= material.Quantity ? "" : " (ne mancano " + (material.Quantity - owned).ToString("N0", ItalianCulture) + ")"));
            }
            // The tail depends on `ProducesHull`: hull recipes make a new ship, and every other
            // recipe makes a module at level 1.
            _synthesisStatus.Text = "Banco di sintesi · " + RecipeProductName(selected) + ": " + string.Join(" · ", costs)
                + (recipe.ProducesHull ? " · produce uno scafo nuovo" : " · produce un modulo al livello 1");
            // A pending request takes precedence over the last result, so an older outcome isn't
            // shown while a new synthesis is in flight.
            if (client.HasPendingSynthesis)
            {
                _synthesisStatus.Text += " · Sintesi in attesa del server...";
            }
            else if (client.LastSynthesisResult is { } result)
            {
                _synthesisStatus.Text += " · " + (result.Accepted ? SynthesisDoneText(result) : RejectText(result.RejectReason));
            }
        }

        /// <summary>
        /// Any reason code without known text, including values added to the enum later, falls back
        /// to the generic server error message.
        /// </summary>
        private static string RejectText(ItemCraftRejectReason reason)
        {
            return KnownRejectText(reason) ?? "Errore server. Riprova.";
        }

        /// <summary>
        /// Returns null for unlisted codes so each caller picks its own fallback. The PodBayFull
        /// text prints `WingPodSlotCount` as both numerator and denominator, meaning a full bay.
        /// </summary>
        internal static string? KnownRejectText(ItemCraftRejectReason reason)
        {
            return reason switch
            {
                ItemCraftRejectReason.InsufficientMaterials => "Materiali insufficienti.",
                ItemCraftRejectReason.InsufficientCredits => "Solaris insufficienti.",
                ItemCraftRejectReason.WarehouseFull => "Magazzino pieno.",
                ItemCraftRejectReason.ItemUnavailable => "Ferma la nave e attendi 10 s fuori combattimento.",
                ItemCraftRejectReason.MaximumLevel => "Livello massimo già raggiunto.",
                ItemCraftRejectReason.InvalidRequest => "Richiesta rifiutata dal server.",
                ItemCraftRejectReason.ServerError => "Errore server. Riprova.",
                ItemCraftRejectReason.PodBayFull => "Baia dei droni piena (" + WingPodSlotCount + "/" + WingPodSlotCount + "): vendi un drone per farne un altro.",
                ItemCraftRejectReason.PermanentPodOwned => "Hai già questo drone: se ne può avere uno per tipo.",
                _ => null,
            };
        }

        /// <summary>
        /// Tells the player where the product went. An unknown recipe or a plain module goes to the
        /// warehouse, a hull goes to the hangar, and a wing pod is already mounted in the bay.
        /// `result.ModuleId` is the number shown in every case, including hulls.
        /// </summary>
        internal static string SynthesisDoneText(ItemSynthesisResultPacket result)
        {
            if (!ItemCraftCatalog.TryGetRecipe(result.Recipe, out var recipe))
            {
                return "Assemblato: modulo #" + result.ModuleId + ", lo trovi in magazzino.";
            }
            if (recipe.ProducesHull)
            {
                return "Assemblato: nave #" + result.ModuleId + ", la trovi nell'hangar.";
            }
            // I droni stanno tutti nella baia: il server equipaggia ma sceglie lui lo slot,
            // quindi non c'è niente "in magazzino" da consegnare.
            var product = ItemCraftCatalog.GroupOf(recipe.ProductDefinitionId);
            if (product == ItemCraftCatalog.EquipmentGroup.WingPod)
            {
                // A temporary entry is built only so `HangarItems.Name` can produce the pod's
                // display name. Apart from kind, definition, quantity and module id, its other
                // fields are fixed filler.
                return "Assemblato: " + HangarItems.Name(new InventoryEntryPacket(
                    InventoryEntryKind.WingPodModule, recipe.ProductDefinitionId, 1, result.ModuleId,
                    0, -1, 0, -1)) + ", già montato nella baia dei droni.";
            }
            return "Assemblato: modulo #" + result.ModuleId + ", lo trovi in magazzino.";
        }

        /// <summary>
        /// Rounds up, clamps negatives to zero and formats as m:ss. For example, 125.2 s becomes
        /// 126, shown as "2:06", and -3 s shows "0:00".
        /// </summary>
        private static string Countdown(double secondsLeft)
        {
            var seconds = (int)Math.Max(0, Math.Ceiling(secondsLeft));
            return seconds / 60 + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>
        /// Sends the recipe that is currently selected, using the same byte cast as the refresh.
        /// The recipe is not checked here against `IsDefined`.
        /// </summary>
        private void OnSynthesize()
        {
            _localMessage = string.Empty;
            if (!_service.Client.SendItemSynthesis((ItemSynthesisRecipe)(byte)_synthesisRecipe.GetSelectedId()))
            {
                _localMessage = "Impossibile inviare la sintesi. Riprova.";
            }
            RefreshControls();
        }

        /// <summary>
        /// Upgrades cost Solaris step by step up to a catalog ceiling. Experience-based items (wing
        /// pods) only show their level and progress bar.
        /// </summary>
        private void RefreshUpgradeControls(bool economyReady)
        {
            var client = _service.Client;
            var hasTarget = TryGetUpgradeTarget(out var target);
            var maximum = 0;
            // Because of short-circuiting, `maximum` stays 0 when there is no target. `atMaximum`
            // is true only when the catalog knows a ceiling and the level has reached it.
            var atMaximum = hasTarget && ItemCraftCatalog.TryGetMaximumUpgradeLevel(target.DefinitionId, out maximum) && target.UpgradeLevel >= maximum;
            var byExperience = hasTarget && ItemCraftCatalog.UpgradesByExperience(target.DefinitionId);
            // The bar is hidden on every pass, and only the experience branch below turns it back
            // on.
            _podExperienceBar.Visible = false;
            // Items that level up through experience are never upgraded by click, so the button
            // stays disabled for them.
            _upgrade.Disabled = !economyReady || !hasTarget || atMaximum || byExperience || client.HasPendingUpgrade;
            if (!CanManage(client) && !OpenedInWorld)
            {
                _upgradeStatus.Text = "Potenziamento: sessione non disponibile.";
                return;
            }
            if (!hasTarget)
            {
                _upgradeStatus.Text = "Potenziamento: seleziona un modulo in magazzino o sulla nave selezionata.";
                return;
            }

            var name = ModuleName(target.DefinitionId) + " #" + target.ModuleId;
            if (ItemCraftCatalog.UpgradesByExperience(target.DefinitionId))
            {
                var label = WingPodLevelText.Experience(target.UpgradeLevel, target.Experience);
                // The experience label can be empty. When it is, only the level is shown, with no
                // hint about killing aliens.
                _upgradeStatus.Text = "Wing-Pod · " + name + ": " + WingPodLevelText.Level(target.UpgradeLevel) + (label.Length > 0 ? " · " + label + " · " + "Sale da solo: distruggi alieni con il pod montato" + "." : ".");
                _podExperienceBar.Value = WingPodLevelText.Fraction(target.UpgradeLevel, target.Experience);
                // The bar's visibility follows the status label's, so hiding the label also hides
                // the bar.
                _podExperienceBar.Visible = _upgradeStatus.Visible;
                return;
            }
            // An item with no catalog ceiling can't be priced or upgraded, and this branch reports
            // it as out of catalog.
            if (!ItemCraftCatalog.TryGetMaximumUpgradeLevel(target.DefinitionId, out maximum))
            {
                _upgradeStatus.Text = "Potenziamento · " + name + ": oggetto fuori catalogo.";
                return;
            }
            if (target.UpgradeLevel >= maximum)
            {
                _upgradeStatus.Text = "Potenziamento · " + name + ": livello " + target.UpgradeLevel + " di " + maximum + ", tetto raggiunto.";
                return;
            }
            // The price is keyed on the current level, not the next one. For example, level 3 with
            // ceiling 5 shows "livello 3 → 4 di 5" and the price from `UpgradePrice(3)`.
            var next = target.UpgradeLevel + 1;
            _upgradeStatus.Text = "Potenziamento · " + name + ": livello " + target.UpgradeLevel + " → " + next + " di " + maximum
                + " · " + ItemCraftCatalog.UpgradePrice(target.UpgradeLevel).ToString("N0", ItalianCulture) + " Solaris";
            // The coolant requirement is keyed on the level being reached; it costs one unit of
            // the SynthCoolantId material.
            if (ItemCraftCatalog.RequiresCoolant(next))
            {
                // Only shows the coolant the player owns next to the one unit needed. A shortfall
                // does not disable the button here.
                _upgradeStatus.Text += " · " + 1 + " " + MaterialName(ItemCraftCatalog.SynthCoolantId) + " (ne hai " + OwnedMaterial(ItemCraftCatalog.SynthCoolantId).ToString("N0", ItalianCulture) + ")";
            }
            // Only rejections are added. An accepted result adds nothing, because the new level
            // already appears in the line above.
            if (client.HasPendingUpgrade)
            {
                _upgradeStatus.Text += " · Passo in attesa del server...";
            }
            else if (client.LastUpgradeResult is { Accepted: false } rejected)
            {
                _upgradeStatus.Text += " · " + RejectText(rejected.RejectReason);
            }
        }

        /// <summary>
        /// A tech lab, when present, is the only source, and its module is not filtered by
        /// `IsUpgradable` here. Otherwise the warehouse selection is tried before the equipped
        /// module, and each must pass `IsUpgradable`.
        /// </summary>
        private bool TryGetUpgradeTarget(out InventoryEntryPacket target)
        {
            if (_techLab is not null)
            {
                return TryGetTechLabModule(out target);
            }
            if (TryGetWarehouseSelected(out target) && IsUpgradable(target))
            {
                return true;
            }
            if (TryGetSelectedEquipment(out target) && IsUpgradable(target))
            {
                return true;
            }
            // The out value is reset because the failed `TryGet` calls above may have written a
            // non-upgradable entry into it.
            target = default;
            return false;
        }

        /// <summary>
        /// Needs a real module id and a level above zero, so level-0 items are never upgrade
        /// targets. Only equipment, weapon and wing-pod kinds qualify.
        /// </summary>
        private static bool IsUpgradable(InventoryEntryPacket item)
        {
            return item.ModuleId > 0 && item.UpgradeLevel > 0 && item.Kind is
                InventoryEntryKind.EquipmentModule or InventoryEntryKind.WeaponModule or InventoryEntryKind.WingPodModule;
        }

        /// <summary>
        /// Falls back to "modulo #" plus the definition id when the catalog has no data id for it.
        /// </summary>
        private static string ModuleName(int definitionId)
        {
            return ItemCraftCatalog.TryGetEquipmentDataId(definitionId, out var dataId) ? dataId : "modulo #" + definitionId;
        }

        /// <summary>
        /// Mirrors the refresh checks: experience items return silently, and every other case sends
        /// by module id.
        /// </summary>
        private void OnUpgrade()
        {
            _localMessage = string.Empty;
            var hasTarget = TryGetUpgradeTarget(out var target);
            // I droni salgono da soli combattendo: nessun click li promuove.
            if (hasTarget && ItemCraftCatalog.UpgradesByExperience(target.DefinitionId))
            {
                RefreshControls();
                return;
            }
            // Because of short-circuiting, no send is tried without a target, and both failures
            // share one message.
            if (!hasTarget || !_service.Client.SendItemUpgrade(target.ModuleId))
            {
                _localMessage = "Impossibile inviare il potenziamento. Riprova.";
            }
            RefreshControls();
        }

        /// <summary>
        /// Drives a single-lot status line plus a lot list. It also requests a new lot
        /// automatically once the timer runs out.
        /// </summary>
        private void RefreshAuctionControls()
        {
            var client = _service.Client;
            var canManage = CanManage(client);
            var hasState = client.TryGetAuctionState(out var auction);
            // With no auction state the remaining time is 0, which keeps the bid button disabled.
            var remainingMs = hasState ? client.AuctionTurnRemainingMs : 0L;
            // `NumberStyles.None` accepts digits only, so "1.500", "-5" or " 200" all fail to
            // parse. The amount must also be at least the lot's `MinimumNextBid`.
            var valid = long.TryParse(_auctionAmount.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var amount) && hasState && amount >= auction.MinimumNextBid;
            _auctionBid.Disabled = !canManage || !hasState || remainingMs == 0 || client.HasPendingAuctionBid || !valid;
            _auctionRefresh.Disabled = !canManage;
            // Remaining milliseconds are floored to whole seconds, so 1999 ms shows "1s".
            var status = !canManage ? "Asta: sessione non disponibile."
                : !hasState ? "Asta: in attesa del lotto server..."
                : "Asta #" + auction.AuctionId + ": " + HangarItems.Name(new InventoryEntryPacket(LotKind(auction.DefinitionId), auction.DefinitionId, 1, 0, 0, -1, 0, -1))
                + " · migliore " + auction.HighestBid + " crediti · minimo " + auction.MinimumNextBid + " · scade tra " + remainingMs / 1000 + "s" + (auction.IsLeader ? " · Sei in testa" : string.Empty);
            var result = string.Empty;
            // The result suffix has a priority order: pending bid, then timeout, then last result.
            // A timeout tells the player to refresh before bidding again.
            if (client.HasPendingAuctionBid)
            {
                result = " · Offerta in attesa...";
            }
            else if (client.AuctionBidTimedOut)
            {
                result = " · Esito non ricevuto. Aggiorna asta prima di riprovare.";
            }
            else if (client.LastAuctionResult is { } r)
            {
                result = " · " + AuctionResultText(r.Code);
            }
            var openLot = false;
            // When `RefreshAuctionLots` returns true, the lot list replaces the single-lot line.
            // The label then keeps only a timeout notice, with the leading " · " trimmed (" ·
            // Esito..." becomes "Esito..."), and is otherwise empty.
            _auctionStatus.Text = RefreshAuctionLots(canManage, ref openLot)
                ? (client.AuctionBidTimedOut ? result.TrimStart(' ', '·') : string.Empty)
                : status + result;

            // A query is sent automatically when the lot has expired or the list reports an open
            // lot, at most once every 1000 ms. The timestamp moves only when the send succeeds, so
            // a failed send is tried again on the next refresh.
            if (((hasState && remainingMs == 0) || openLot) && canManage && Godot.Time.GetTicksMsec() - _lastAuctionRefreshTicks >= 1000 && client.SendAuctionQuery())
            {
                _lastAuctionRefreshTicks = Godot.Time.GetTicksMsec();
            }
        }

        /// <summary>
        /// Any code not listed, including unknown future values, shows the generic auction error.
        /// </summary>
        private static string AuctionResultText(AuctionResultCode code)
        {
            return code switch
            {
                AuctionResultCode.Accepted => "Offerta confermata.",
                AuctionResultCode.AlreadyApplied => "Offerta già registrata.",
                AuctionResultCode.TooLow => "Rilancio troppo basso.",
                AuctionResultCode.InsufficientCredits => "Crediti insufficienti.",
                AuctionResultCode.WarehouseFull => "Magazzino pieno.",
                AuctionResultCode.NotCurrent => "Lotto scaduto. Aggiorna.",
                AuctionResultCode.MustLeaveWorld => "Ferma la nave e attendi 10 s fuori combattimento.",
                _ => "Errore asta. Riprova.",
            };
        }

        /// <summary>
        /// The sale button starts disabled. The row relies on the
        /// "Margin/ContentScroll/Content/Actions" node existing, and is placed next to it in the
        /// same parent.
        /// </summary>
        private void BuildPodSaleRow()
        {
            var row = new HBoxContainer { Name = "PodSale" };
            row.AddThemeConstantOverride("separation", 10);
            _sellPod = new Button { Name = "SellPod", Text = SellPodText, Disabled = true };
            TouchScroll.FingerSize(_sellPod, 150, 44);
            TouchScroll.Pass(_sellPod);
            _podSaleStatus = new Label { Name = "PodSaleStatus", Text = PodSaleIdleText, VerticalAlignment = VerticalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            row.AddChild(_sellPod);
            row.AddChild(_podSaleStatus);

            var actions = GetNode("Margin/ContentScroll/Content/Actions");
            var body = actions.GetParent();
            body.AddChild(row);
            // `AddChild` appends at the end, so `MoveChild` to the Actions index plus one puts the
            // row directly after Actions.
            body.MoveChild(row, actions.GetIndex() + 1);
        }

        /// <summary>
        /// Counts only unmounted pods (`ShipId` 0) that have a shop offer. Auction-won or crafted
        /// pods without an offer are excluded.
        /// </summary>
        private static bool IsShopPod(InventoryEntryPacket item)
        {
            return item.Kind == InventoryEntryKind.WingPodModule && item.ShipId == 0
                && ShopCatalog.TryGetPodOffer(item.DefinitionId, out _);
        }

        private static bool IsPermanentPod(InventoryEntryPacket item)
        {
            return item.Kind == InventoryEntryKind.WingPodModule && item.ShipId == 0
                && ShopCatalog.IsPermanentPod(item.DefinitionId);
        }

        /// <summary>
        /// Counts inventory entries that pass `IsShopPod`, and this count feeds the refund wording.
        /// </summary>
        private int OwnedShopPods()
        {
            return _service.Client.Inventory.Entries.Count(IsShopPod);
        }

        /// <summary>
        /// `ladderPods` is null when shop state is unknown. With 0 ladder purchases and owned shop
        /// pods, the text quotes the auction refund price. It says "half of what you paid" when
        /// ladder purchases cover every owned pod, and both options otherwise. For example, 3 owned
        /// with 1 ladder gives the mixed text.
        /// </summary>
        internal static string PodRefundText(int definitionId, int ownedShopPods, int? ladderPods)
        {
            if (!ShopCatalog.TryGetPodOffer(definitionId, out var offer))
            {
                return "non si vende";
            }
            var refund = ShopCatalog.AuctionPodRefund(definitionId);
            // The formatter follows the offer's currency, so Aetherium pods quote their refund in
            // Aetherium.
            var price = offer.Currency == ShopCurrency.Aetherium ? ShopScreen.Aetherium(refund) : ShopScreen.Solaris(refund);
            if (ladderPods == 0 && ownedShopPods > 0)
            {
                return "rende " + price + " (vinto all'asta)";
            }
            return ladderPods is { } paid && paid >= ownedShopPods
                ? "rende metà di quanto l'hai pagato"
                : "rende metà di quanto l'hai pagato, " + price + " se vinto all'asta";
        }

        /// <summary>
        /// The mounted note is added when the pod carries gear, saying that its lasers and
        /// generators stay in the warehouse.
        /// </summary>
        internal static string PodSaleConfirmText(int definitionId, string refund, bool mounted)
        {
            return "Vendi " + PodName(definitionId) + "? Premi di nuovo entro 4 s: " + refund + "." + (mounted ? " Laser e generatori che porta restano nel magazzino." : string.Empty);
        }

        private static string PodName(int definitionId)
        {
            return HangarItems.Name(new InventoryEntryPacket(InventoryEntryKind.WingPodModule, definitionId, 1, 0, 0, -1, 0, -1));
        }

        /// <summary>
        /// Permanent pods are checked before shop pods, so a permanent pod gets its own message
        /// even if the shop also lists it.
        /// </summary>
        private string PodSaleHint()
        {
            if (!TryGetWarehouseSelected(out var entry) || entry.Kind != InventoryEntryKind.WingPodModule)
            {
                return PodSaleIdleText;
            }
            if (IsPermanentPod(entry))
            {
                return PodName(entry.DefinitionId) + " resta per sempre nella baia: non si vende.";
            }
            if (!IsShopPod(entry))
            {
                return "Si vendono solo i droni del negozio.";
            }
            // A null ladder count makes `PodRefundText` fall back to the mixed wording.
            int? ladder = _service.Client.TryGetShopState(out var shop) ? shop.StandardPods : null;
            return PodName(entry.DefinitionId) + ": " + PodRefundText(entry.DefinitionId, OwnedShopPods(), ladder) + ".";
        }

        /// <summary>
        /// Uses two presses. A press on a different module, or after `_sellArmedUntil`, only arms
        /// and shows the confirmation. A second press on the same module at or before armed time
        /// plus `SellConfirmMilliseconds` sends the sale.
        /// </summary>
        private void OnSellPod()
        {
            if (!TryGetWarehouseSelected(out var pod) || !IsShopPod(pod))
            {
                return;
            }
            var now = Godot.Time.GetTicksMsec();
            if (_sellArmedModuleId != pod.ModuleId || now > _sellArmedUntil)
            {
                _sellArmedModuleId = pod.ModuleId;
                _sellArmedUntil = now + SellConfirmMilliseconds;
                int? ladder = _service.Client.TryGetShopState(out var shopState) ? shopState.StandardPods : null;
                // The pod counts as mounted when `_places` has an entry for its module id.
                _podSaleStatus.Text = PodSaleConfirmText(pod.DefinitionId, PodRefundText(pod.DefinitionId, OwnedShopPods(), ladder), _places.ContainsKey(pod.ModuleId));
                RefreshControls();
                return;
            }
            // Disarms before sending, so a further press starts a fresh confirmation. The sold
            // definition is stored because `DescribePodSale` takes the definition id separately
            // from the result packet.
            _sellArmedModuleId = 0;
            _soldPodDefinitionId = pod.DefinitionId;
            _podSaleStatus.Text = _service.Client.SendWingPodSale(pod.ModuleId) ? ItemSalePendingText : "Impossibile inviare la vendita. Riprova.";
            RefreshControls();
        }

        /// <summary>
        /// Rejections use the code text or a generic fallback. Aetherium refunds are divided by 100
        /// and shown with up to two decimals, so 1250 becomes "12,5". Solaris refunds are whole
        /// numbers with Italian grouping, so 12500 becomes "12.500".
        /// </summary>
        internal static string DescribePodSale(WingPodSaleResultPacket sale, int definitionId)
        {
            if (sale.Code != WingPodSaleCode.Accepted)
            {
                return PodSaleCodeText(sale.Code) ?? "Errore server nella vendita. Riprova.";
            }
            // Droni da Aetherium: il rimborso è in Aetherium, non in Solaris.
            return ShopCatalog.TryGetPodOffer(definitionId, out var offer) && offer.Currency == ShopCurrency.Aetherium
                ? PodName(definitionId) + " venduto: +" + (sale.Refund / 100.0).ToString("#,0.##", CultureInfo.GetCultureInfo("it-IT")) + " Aetherium."
                : PodName(definitionId) + " venduto: +" + sale.Refund.ToString("#,0", CultureInfo.GetCultureInfo("it-IT")) + " Solaris.";
        }

        /// <summary>
        /// Returns null for codes without text so callers supply their own fallback.
        /// </summary>
        internal static string? PodSaleCodeText(WingPodSaleCode code)
        {
            return code switch
            {
                WingPodSaleCode.Accepted => "Drone venduto.",
                WingPodSaleCode.Mounted => "Vendita rifiutata: riprova fra un attimo.",
                WingPodSaleCode.InCombat => "Attendi 10 s fuori combattimento per vendere.",
                WingPodSaleCode.NotOwned => "Il drone non è più tuo.",
                WingPodSaleCode.NotAPod => "Si vendono solo i droni del negozio.",

                WingPodSaleCode.NotAvailable => "Ora non si vende: nave distrutta o sessione non pronta.",
                WingPodSaleCode.ServerError => "Errore server nella vendita. Riprova.",
                WingPodSaleCode.Permanent => "Questo drone resta per sempre: non si vende.",
                _ => null,
            };
        }

        /// <summary>
        /// Changing the warehouse selection cancels both pending sale confirmations (pod and item)
        /// before the views are rebuilt.
        /// </summary>
        private void OnWarehouseSelected()
        {
            _localMessage = string.Empty;
            _sellArmedModuleId = 0;
            _podSaleStatus.Text = PodSaleHint();
            _itemSellArmedModuleId = 0;
            _itemSaleMessage = string.Empty;
            RefreshConfigDestinations();
            RefreshPodDestinations();
            RefreshSlots();
            RefreshHangar();
            RefreshControls();
        }

        private void OnPodDestinationSelected()
        {
            _localMessage = string.Empty;
            RefreshSlots();
            RefreshControls();
        }

        /// <summary>
        /// The config choice is stored first because the warehouse, pod destinations, slots and
        /// hangar are rebuilt from it.
        /// </summary>
        private void OnConfigDestinationSelected()
        {
            _localMessage = string.Empty;
            _configChoice = SelectedConfig();
            RefreshWarehouse();
            RefreshPodDestinations();
            RefreshSlots();
            RefreshHangar();
            RefreshControls();
        }

        /// <summary>
        /// `_selectedShipId` changes only when a ship resolves; otherwise the previous id stays.
        /// Equipment views are refreshed before the config and warehouse lists.
        /// </summary>
        private void OnShipSelected()
        {
            _localMessage = string.Empty;
            if (TryGetSelected(_ships, _shipEntries, out var ship))
            {
                _selectedShipId = ship.ShipId;
            }
            RefreshEquipment();
            RefreshEquipmentComparison();
            RefreshShipStatsComparison();
            RefreshConfigDestinations();
            RefreshWarehouse();
            RefreshPodDestinations();
            RefreshSlots();
            RefreshHangar();
            RefreshControls();
        }

        /// <summary>
        /// Needs a warehouse module, a selected ship and a slot. A local `EquipRefusal` check runs
        /// before sending and shows its message in place of a request.
        /// </summary>
        private void OnEquip()
        {
            _localMessage = string.Empty;
            if (!TryGetWarehouseSelected(out var module) || !IsModule(module)
                || !TryGetSelected(_ships, _shipEntries, out var ship) || _slot.Selected < 0)
            {
                _localMessage = "Impossibile inviare Equip. Riprova.";
                RefreshControls();
                return;
            }
            var podSlot = SelectedPodSlot();
            // Wing pods, and any pod slot other than `HullSlot`, target `PodBay` instead of the
            // ship. Pods always use config 0, and other modules use the selected config.
            var placement = new EquipPlace(
                module.Kind == InventoryEntryKind.WingPodModule || podSlot != HullSlot ? PodBay : ship.ShipId,
                (short)_slot.GetSelectedId(), podSlot, module.Kind == InventoryEntryKind.WingPodModule ? (byte)0 : SelectedConfig());

            var refusal = EquipPlacement.EquipRefusal(_service.Client.Inventory.Entries, module.ModuleId, placement);
            if (refusal is not null)
            {
                _localMessage = refusal;
            }
            else if (!SendPlaceTransfer(InventoryTransferAction.Equip, module.ModuleId, placement))
            {
                _localMessage = "Impossibile inviare Equip. Riprova.";
            }
            RefreshControls();
        }

        /// <summary>
        /// The placement is copied from where the module already sits, and `UnequipRefusal` can
        /// block it locally before anything is sent.
        /// </summary>
        private void OnUnequip()
        {
            _localMessage = string.Empty;
            if (!TryGetSelectedEquipment(out var module))
            {
                _localMessage = "Impossibile inviare Unequip. Riprova.";
                RefreshControls();
                return;
            }
            var placement = new EquipPlace(module.ShipId, module.SlotIndex, module.PodSlotIndex, module.ConfigIndex);
            var refusal = EquipPlacement.UnequipRefusal(_service.Client.Inventory.Entries, placement);
            if (refusal is not null)
            {
                _localMessage = refusal;
            }
            else if (!SendPlaceTransfer(InventoryTransferAction.Unequip, module.ModuleId, placement))
            {
                _localMessage = "Impossibile inviare Unequip. Riprova.";
            }
            RefreshControls();
        }

        /// <summary>
        /// Only the economy query's failure is reported. The auction query is sent alongside it and
        /// its result is ignored.
        /// </summary>
        private void OnRefresh()
        {
            _localMessage = string.Empty;
            if (!_service.Client.SendEconomyQuery())
            {
                _localMessage = "Impossibile richiedere navi e crediti. Riprova.";
            }
            _service.Client.SendAuctionQuery();
            RefreshControls();
        }

        /// <summary>
        /// Does not clear `_localMessage` or call `RefreshControls`. The auction view updates on
        /// the next refresh.
        /// </summary>
        private void OnAuctionRefresh()
        {
            if (!_service.Client.SendAuctionQuery())
            {
                _localMessage = "Impossibile aggiornare l'asta.";
            }
        }

        /// <summary>
        /// A parse failure and a send failure share the same "invalid amount" message. Digits-only
        /// parsing applies as in the refresh.
        /// </summary>
        private void OnAuctionBid()
        {
            if (!long.TryParse(_auctionAmount.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var amount)
                || !_service.Client.SendAuctionBid(amount))
            {
                _localMessage = "Importo offerta non valido.";
            }
            RefreshControls();
        }

        private void OnActivateShip()
        {
            _localMessage = string.Empty;
            if (!TryGetSelected(_ships, _shipEntries, out var ship) || !_service.Client.SendEconomySelectShip(ship.ShipId))
            {
                _localMessage = "Impossibile richiedere la selezione. Riprova.";
            }
            RefreshControls();
        }

        /// <summary>
        /// The quantity is parsed digits-only, and the ammunition type comes from the option id
        /// narrowed to a byte.
        /// </summary>
        private void OnBuyLaser()
        {
            if (!int.TryParse(_laserPurchaseQuantity.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var quantity)
                || !_service.Client.SendLaserPurchase((LaserAmmunitionType)(byte)_laserPurchaseType.GetSelectedId(), quantity))
            {
                _localMessage = "Quantità non valida o acquisto non disponibile.";
            }
            RefreshControls();
        }

        /// <summary>
        /// The pending flag blocks repeat requests. It is set only after a successful send and is
        /// never cleared in these methods.
        /// </summary>
        private void OnChooseFaction(FactionId faction)
        {
            if (_factionRequestPending || !_service.Client.SendChooseFactionRequest(faction))
            {
                return;
            }
            _factionRequestPending = true;
            RefreshControls();
        }
    }
}
