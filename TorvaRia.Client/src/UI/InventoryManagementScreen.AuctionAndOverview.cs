/*
 * Builds and repaints the screen's auction section and its fleet overview. TakeAuctionView creates
 * the header, the countdown and the lot list, and moves prebuilt scene nodes into that tree.
 * RefreshAuctionLots then reads the lots from the network client and keeps `_lots` index-aligned
 * with them, rebuilding rows only when the sequence of auction ids changes. A bid goes from a
 * row's field or button through OnLotBid to the client. RefreshOverview rebuilds the ship cards
 * and consumable cards; a ship card routes to ToggleShipInspection, which selects that ship and,
 * for a parked one, asks to activate it.
 */
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using TorvaRia.Client.Networking;
using System.Globalization;

namespace TorvaRia.Client.UI;

/// <summary>Management room for the owned ships and their hull contents.</summary>
public partial class InventoryManagementScreen : Control
{
    /// <summary>Opens one management section as its own sidebar tab.</summary>
    private VBoxContainer Tab(string title)
    {
        // The title is stored only as the node's Name, and the caller fills the returned box with
        // the section's controls.
        VBoxContainer content = new() { Name = title };
        content.AddThemeConstantOverride("separation", 10);
        _sectionTabs.AddChild(content);
        return content;
    }

    /// <summary>Adds a small toggle that equips the surrounding bracket's configuration.</summary>
    private Button ConfigButton(string text, int index, ButtonGroup group)
    {
        // The shared ButtonGroup lets only one toggle in the bar be pressed at a time. `index` is
        // the item position in `_configDestination` that the button selects.
        Button button = new()
        {
            Name = "Config" + text, Text = text, ToggleMode = true, ButtonGroup = group,
            FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(40, 0),
        };
        button.Pressed += () =>
        {
            // If the destination list is too short the press does nothing, so Select never gets an
            // out-of-range index. For example, index 1 with an ItemCount of 1 returns here.
            if (_configDestination.ItemCount <= index)
            {
                return;
            }

            // Selecting from code does not raise the selection signal, so the handler is called
            // directly to apply the choice.
            _configDestination.Select(index);
            OnConfigDestinationSelected();
        };
        _configBar.AddChild(button);
        return button;
    }

    /// <summary>Switch 1 | 2, highlighted on the active one.</summary>
    private void SyncConfigBar(byte active)
    {
        // The bar may not be built yet when this runs, and then there is nothing to sync.
        if (_configBar is null)
        {
            return;
        }

        // The pressed state follows the configuration being viewed, while the bullet follows the
        // one in use. Viewing 2 while 1 is active gives "1 •" unpressed and "2" pressed. The
        // NoSignal setter keeps this from firing the buttons' Pressed handlers again.
        _configOne.SetPressedNoSignal(SelectedConfig() == 1);
        _configTwo.SetPressedNoSignal(SelectedConfig() == 2);
        _configOne.Text = active == 1 ? "1 •" : "1";
        _configTwo.Text = active == 2 ? "2 •" : "2";
        _configOne.TooltipText = active == 1 ? "Configurazione 1, in uso" : "Configurazione 1";
        _configTwo.TooltipText = active == 2 ? "Configurazione 2, in uso" : "Configurazione 2";
    }

    /// <summary>Moves a pre-built scene subtree into reparented host controls.</summary>
    private void Move(string path, Node to)
    {
        // The path is relative to this screen. A Godot node with a parent cannot be added
        // elsewhere, so it is detached before being added to its new host.
        Node node = GetNode(path);
        node.GetParent().RemoveChild(node);
        to.AddChild(node);
    }

    // ---------------------------------------------------- Auctions

    /// <summary>The tree for the Auctions sidebar entry, moved out of the scene at build time.</summary>
    internal Control TakeAuctionView()
    {
        // Children are stacked in the order they are added: header (title and refresh button),
        // countdown, lot list, the hidden actions node, then the status label.
        VBoxContainer auction = new() { Name = "AuctionView" };
        _auctionView = auction;
        auction.AddThemeConstantOverride("separation", 8);
        HBoxContainer auctionHeader = new() { Name = "AuctionHeader" };
        auctionHeader.AddThemeConstantOverride("separation", 12);
        auction.AddChild(auctionHeader);
        auctionHeader.AddChild(new Label { Text = "LOTTI IN ASTA", ThemeTypeVariation = "SectionTitle", SizeFlagsHorizontal = SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center });
        _auctionCountdown = new Label { Name = "AuctionCountdown", VerticalAlignment = VerticalAlignment.Center };
        _auctionCountdown.AddThemeColorOverride("font_color", HudStyle.Amber);
        _auctionCountdown.AddThemeFontOverride("font", HudStyle.MonoBoldFont);
        _auctionCountdown.AddThemeFontSizeOverride("font_size", 16);
        Node actions = GetNode("Margin/ContentScroll/Content/AuctionActions");
        // The refresh button is detached from its scene parent before it joins the header, as Move
        // does for other nodes.
        _auctionRefresh.GetParent().RemoveChild(_auctionRefresh);
        auctionHeader.AddChild(_auctionRefresh);
        auction.AddChild(_auctionCountdown);
        _auctionLots = new VBoxContainer { Name = "AuctionLots" };
        _auctionLots.AddThemeConstantOverride("separation", 6);
        auction.AddChild(_auctionLots);
        HBoxContainer columns = new() { Name = "Columns" };
        columns.AddThemeConstantOverride("separation", 12);
        columns.AddChild(Column("Oggetto", 0, expand: true));
        columns.AddChild(Column("Offerta attuale", OfferColumn));
        columns.AddChild(Column("La tua offerta", BidColumn));
        // The column header stays the first child of `_auctionLots`; the row container and the
        // empty-list label come after it.
        _auctionLots.AddChild(columns);
        // The lot is one row: below 620 px the price header would no longer sit over its columns.
        auction.Resized += () => columns.Visible = auction.Size.X >= 620f;
        _lotRows = new VBoxContainer { Name = "AuctionLotRows" };
        _lotRows.AddThemeConstantOverride("separation", 6);
        _auctionLots.AddChild(_lotRows);
        actions.GetParent().RemoveChild(actions);
        ((Control)actions).Visible = false;
        auction.AddChild(actions);
        _noLots = new Label { Name = "NoLots", Text = "Nessun lotto in corso.", ThemeTypeVariation = "SecondaryLabel", Visible = false };
        _auctionLots.AddChild(_noLots);
        // The status node is moved last, so it sits at the bottom of the view.
        Move("Margin/ContentScroll/Content/AuctionStatus", auction);
        // Word wrapping lets long status messages break into lines instead of widening the view.
        _auctionStatus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return auction;
    }

    /// <summary>
    /// The width is only a minimum. The item column passes 0 with expand, so it takes the free
    /// space, while the price columns keep the OfferColumn and BidColumn widths that AddLotRow
    /// gives its cells.
    /// </summary>
    private static Label Column(string text, float width, bool expand = false) => new() { Text = text, CustomMinimumSize = new Vector2(width, 0), SizeFlagsHorizontal = expand ? SizeFlags.ExpandFill : SizeFlags.Fill, ThemeTypeVariation = "SubtitleLabel" };
    private static Label Cell(string name, float width) => new() { Name = name, CustomMinimumSize = new Vector2(width, 0), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>Repaints every open lot in place; rows are rebuilt only when the lot set changes.</summary>
    private bool RefreshAuctionLots(bool available, ref bool expired)
    {
        // Returns false when the auction view has not been built, and true after a repaint.
        // `expired` is only ever raised here, never cleared.
        if (_auctionLots is null)
        {
            return false;
        }

        NetworkClient client = _service!.Client;
        // If the client has no lot list, an empty one is used, so the rest runs with zero rows.
        IReadOnlyList<AuctionStatePacket> lots = client.TryGetAuctionLots(out IReadOnlyList<AuctionStatePacket>? received) ? received : [];
        _noLots.Visible = lots.Count == 0;
        // The empty-list text is checked in order: an unavailable session first, then a bid whose
        // result timed out, then waiting for the server.
        _noLots.Text = !available ? "Asta: sessione non disponibile."
            : client.AuctionBidTimedOut ? "Esito non ricevuto: aggiorna l'asta."
            : "Nessun lotto in corso: in attesa del server...";

        // The rows match when the counts are equal and the ids are equal position by position. The
        // same ids in a different order also force a rebuild, because the repaint loop pairs
        // `lots[i]` with `_lots[i]`.
        bool sameLots = lots.Count == _lots.Count;
        for (int i = 0; sameLots && i < lots.Count; i++)
        {
            sameLots = lots[i].AuctionId == _lots[i].AuctionId;
        }

        if (!sameLots)
        {
            // Old rows are freed and `_lots` is refilled in the received order, which keeps the
            // two lists index-aligned.
            Clear(_lotRows);
            _lots.Clear();
            foreach (AuctionStatePacket lot in lots)
            {
                _lots.Add(AddLotRow(lot.AuctionId));
            }
        }

        long remaining = client.AuctionTurnRemainingMs;
        // The flag is OR-ed, so a true from the caller survives. It is set only when lots exist
        // and exactly 0 ms remain.
        expired |= lots.Count > 0 && remaining == 0;
        // The whole seconds shown are recorded; for example, 61500 ms gives 61.
        _auctionShownSecond = remaining / 1000;
        _auctionCountdown.Text = lots.Count == 0 ? string.Empty
            : remaining > 0 ? "CHIUDE TRA " + Countdown(remaining / 1000.0)
            : "TURNO CHIUSO · ARRIVA IL NUOVO";
        _auctionCountdown.TooltipText = "Tutti i lotti chiudono insieme allo scoccare dell'ora; poi parte il turno nuovo.";

        // Italian formatting groups thousands with dots, so 12500 is shown as "12.500".
        CultureInfo ci = CultureInfo.GetCultureInfo("it-IT");
        for (int i = 0; i < lots.Count; i++)
        {
            AuctionStatePacket lot = lots[i];
            LotRow row = _lots[i];
            // A one-unit inventory entry is built from the lot's definition, so the HangarItems
            // helpers can give it the same icon, name and tooltip as an owned item.
            InventoryEntryPacket view = new(LotKind(lot.DefinitionId), lot.DefinitionId, 1, 0, 0, -1, 0, -1, 0, 0);
            row.Icon.Texture = HangarItems.Icon(view);
            row.Name.Text = HangarItems.Name(view);
            row.Root.TooltipText = HangarItems.Describe(view);
            row.Detail.Text = $"Lotto #{lot.AuctionId}" + (lot.IsLeader ? " · sei in testa" : string.Empty);
            // A lot with a highest bid of 12500 shows "12.500 crediti". With no bid yet, the
            // minimum next bid is shown instead.
            row.Offer.Text = lot.HighestBid > 0 ? lot.HighestBid.ToString("N0", ci) + " crediti" : "nessuna (min. " + lot.MinimumNextBid.ToString("N0", ci) + ")";
            // The offer defaults to the minimum; while the field has focus the typed value is kept.
            if (!row.Amount.HasFocus() && (!long.TryParse(row.Amount.Text, NumberStyles.None, CultureInfo.InvariantCulture, out long typed) || typed < lot.MinimumNextBid))
            {
                row.Amount.Text = lot.MinimumNextBid.ToString(CultureInfo.InvariantCulture);
            }

            // NumberStyles.None rejects signs, spaces and separators, so "1.000" or "-5" fail to
            // parse and the button is disabled, as is any amount below the minimum.
            bool valid = long.TryParse(row.Amount.Text, NumberStyles.None, CultureInfo.InvariantCulture, out long amount) && amount >= lot.MinimumNextBid;
            // Bidding is also blocked when the session is unavailable, when the turn has reached 0
            // ms, or while any bid is still pending.
            row.Bid.Disabled = !available || remaining == 0 || client.HasPendingAuctionBid || !valid;
            // A pending bid on this lot takes priority over the last result, and a result is shown
            // only under the lot it belongs to.
            row.Result.Text = client.PendingAuctionId == lot.AuctionId ? "Offerta in attesa..."
                : client.LastAuctionResult is { } result && result.AuctionId == lot.AuctionId ? AuctionResultText(result.Code)
                : string.Empty;
            // An empty result label is hidden, so it takes no space under the row.
            row.Result.Visible = row.Result.Text.Length > 0;
        }

        return true;
    }

    /// <summary>Inventory kind under which a lot's definition is shown like an owned entry.</summary>
    private static InventoryEntryKind LotKind(int definitionId)
        => ItemCraftCatalog.GroupOf(definitionId) switch
        {
            ItemCraftCatalog.EquipmentGroup.Weapon => InventoryEntryKind.WeaponModule,
            ItemCraftCatalog.EquipmentGroup.Generator => InventoryEntryKind.EquipmentModule,
            ItemCraftCatalog.EquipmentGroup.WingPod => InventoryEntryKind.WingPodModule,
            ItemCraftCatalog.EquipmentGroup.Cpu => InventoryEntryKind.CpuModule,
            _ => InventoryEntryKind.Material,
        };

    /// <summary>Builds one lot's sheet under the lot list: icon, name, offer and bid field.</summary>
    private LotRow AddLotRow(long auctionId)
    {
        // The sheet's name carries the auction id. The HFlowContainer wraps cells onto a new line
        // when space is short, which is why the column header hides below 620 px.
        PanelContainer sheet = new() { Name = $"AuctionLot{auctionId}" };
        _lotRows.AddChild(sheet);
        var stack = new VBoxContainer();
        sheet.AddChild(stack);
        var row = new HFlowContainer();
        row.AddThemeConstantOverride("h_separation", 12);
        row.AddThemeConstantOverride("v_separation", 6);
        stack.AddChild(row);
        TextureRect icon = new()
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(48, 48),
        };
        row.AddChild(icon);
        var block = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center, CustomMinimumSize = new Vector2(140, 0) };
        Label name = new() { Name = "LotName", ClipText = true };
        name.AddThemeFontSizeOverride("font_size", 16);
        Label detail = new() { Name = "LotDetail", ClipText = true, ThemeTypeVariation = "SecondaryLabel" };
        block.AddChild(name);
        block.AddChild(detail);
        row.AddChild(block);
        Label offer = Cell("LotOffer", OfferColumn);
        offer.AddThemeColorOverride("font_color", HudStyle.Amber);
        offer.AddThemeFontOverride("font", HudStyle.MonoBoldFont);
        row.AddChild(offer);
        HBoxContainer bid = new() { Name = "LotBid", CustomMinimumSize = new Vector2(BidColumn, 0), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        bid.AddThemeConstantOverride("separation", 6);
        LineEdit amount = new() { Name = "Amount", CustomMinimumSize = new Vector2(80, 0), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        Button button = new() { Name = "Bid", Text = "Offri", FocusMode = FocusModeEnum.None };
        // The button and the Enter key both bid with the auction id and field captured when the
        // row was built.
        button.Pressed += () => OnLotBid(auctionId, amount);
        amount.TextSubmitted += _ => OnLotBid(auctionId, amount);
        bid.AddChild(amount);
        bid.AddChild(button);
        row.AddChild(bid);
        TouchScroll.FingerSize(amount, 96, 44);
        TouchScroll.FingerSize(button, 72, 44);
        TouchScroll.Pass(sheet);
        TouchScroll.Pass(button);
        Label result = new() { Name = "LotResult", Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        result.AddThemeColorOverride("font_color", HudStyle.Amber);
        stack.AddChild(result);
        // The row keeps references to the controls RefreshAuctionLots repaints, so later updates
        // change text in place without rebuilding.
        return new LotRow(auctionId, sheet, icon, name, detail, offer, amount, button, result);
    }

    private void OnLotBid(long auctionId, LineEdit field)
    {
        // Text that does not parse as a plain unsigned integer sends nothing.
        if (!long.TryParse(field.Text, NumberStyles.None, CultureInfo.InvariantCulture, out long amount))
        {
            return;
        }

        _service!.Client.SendAuctionBid(auctionId, amount);
        // Repainting right after sending lets the pending state show at once.
        RefreshAuctionControls();
    }

    private void RefreshOverview()
    {
        // Nothing is built yet, so there are no card containers to fill.
        if (_shipCards is null)
        {
            return;
        }

        Clear(_shipCards);
        // Without an economy state the active id is 0.
        long activeShipId = _service.Client.TryGetEconomyState(out EconomyStatePacket economy) ? economy.ActiveShipId : 0;
        for (int index = 0; index < _shipEntries.Count; index++)
        {
            InventoryEntryPacket entry = _shipEntries[index];
            // A copy is taken because a for-loop variable is shared by all the lambdas, which
            // would otherwise all see the final index.
            int shipIndex = index;
            bool active = entry.ShipId == activeShipId;
            // If no art is found for the ship type, the generic ship tab icon is used.
            Texture2D? art = InterfaceTextureCatalog.LoadItemIcon(ShipArt.ArtId((ShipType)(byte)entry.DefinitionId)) ?? InterfaceTextureCatalog.LoadShopTabIcon("ship");
            Button actionButton = new()
            {
                Name = "Change",
                Text = active ? "ATTIVA" : "Cambia",
                Disabled = active,
                FocusMode = FocusModeEnum.None,
            };
            actionButton.Pressed += () => ToggleShipInspection(shipIndex);
            if (active)
            {
                actionButton.AddThemeColorOverride("font_disabled_color", HudStyle.Accent);
                // The disabled style is replaced, so "ATTIVA" appears in the accent color rather
                // than greyed out.
                actionButton.AddThemeStyleboxOverride("disabled", new StyleBoxEmpty());
            }

            Button card = Card($"Ship{entry.ShipId}", art, ShipTypeName(entry.DefinitionId), null);
            card.CustomMinimumSize = new Vector2(112, 104);
            var column = new VBoxContainer { Name = $"Ship{entry.ShipId}Box" };
            column.AddThemeConstantOverride("separation", 6);
            column.AddChild(card);
            actionButton.SizeFlagsHorizontal = SizeFlags.Fill;
            column.AddChild(actionButton);
            // Ignores the mouse, so the card underneath still takes the clicks.
            Panel glow = new Panel { Name = "Glow", MouseFilter = MouseFilterEnum.Ignore, Visible = active };
            glow.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            glow.AddThemeStyleboxOverride("panel", HudStyle.Glow(HudStyle.Accent, border: 2));
            card.AddChild(glow);
            // Moving the glow to index 0 draws it beneath the card's content stack.
            card.MoveChild(glow, 0);
            if (active)
            {
                // The active card is kept pressed and ignores the mouse, so it stays highlighted
                // and cannot be clicked.
                card.ToggleMode = true;
                card.ButtonPressed = true;
                card.MouseFilter = MouseFilterEnum.Ignore;
            }
            else
            {
                var hover = HudStyle.Glow(new Color(HudStyle.Accent, 0.6f), border: 1);
                card.MouseEntered += () => glow.AddThemeStyleboxOverride("panel", hover);
                card.MouseExited += () => glow.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
                card.Pressed += () => ToggleShipInspection(shipIndex);
                card.TooltipText = "Attiva questa nave";
            }

            _shipCards.AddChild(column);
        }

        Clear(_ammoCards);
        foreach ((int id, string name) in HangarItems.Consumables)
        {
            // Every consumable entry with this id is summed; for example, stacks of 300 and 200
            // show "500".
            int quantity = 0;
            foreach (InventoryEntryPacket entry in _service.Client.Inventory.Entries)
            {
                if (entry.Kind == InventoryEntryKind.Consumable && entry.DefinitionId == id)
                {
                    quantity += entry.Quantity;
                }
            }

            var count = new Label { Text = quantity.ToString("N0", CultureInfo.GetCultureInfo("it-IT")), HorizontalAlignment = HorizontalAlignment.Center };
            if (quantity == 0)
            {
                // An empty stock is shown in the muted color.
                count.AddThemeColorOverride("font_color", HudStyle.Muted);
            }

            Button card = Card($"Ammo{id}", InterfaceTextureCatalog.LoadItemIcon(name), HangarItems.ConsumableName(id), count);
            // Ammo cards only display stock and do not react to clicks.
            card.MouseFilter = MouseFilterEnum.Ignore;
            _ammoCards.AddChild(card);
        }
    }

    /// <summary>
    /// A fleet card shows its ship in the hangar and, for a parked ship, asks to activate it as
    /// OnActivateShip does.
    /// </summary>
    private void ToggleShipInspection(int index)
    {
        // An index outside `_shipEntries` is ignored.
        if (index < 0 || index >= _shipEntries.Count)
        {
            return;
        }

        long shipId = _shipEntries[index].ShipId;
        long activeShipId = _service.Client.TryGetEconomyState(out EconomyStatePacket economy) ? economy.ActiveShipId : 0;
        // As in OnShipPicked, 0 means the view follows the ship in flight.
        _pickedShipId = shipId == activeShipId ? 0 : shipId;
        // The selection is made from code, so OnShipSelected is called directly. Activation
        // follows only when a parked ship was picked.
        _ships.Select(index, true);
        OnShipSelected();
        if (_pickedShipId != 0)
        {
            OnActivateShip();
        }
    }

    /// <summary>Square card: scene icon on top, a name label and an optional footer below.</summary>
    private static Button Card(string name, Texture2D? icon, string title, Control? footer)
    {
        // The content stack fills the card with an 8 px inset and ignores the mouse, so the button
        // itself receives the clicks.
        Button card = new() { Name = name, ThemeTypeVariation = "SlotButton", CustomMinimumSize = new Vector2(112, 128), FocusMode = FocusModeEnum.None };
        var stack = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        stack.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        stack.OffsetLeft = 8; stack.OffsetTop = 8; stack.OffsetRight = -8; stack.OffsetBottom = -8;
        card.AddChild(stack);
        stack.AddChild(new TextureRect
        {
            Texture = icon, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(0, 68), SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        stack.AddChild(new Label { Text = title, HorizontalAlignment = HorizontalAlignment.Center, ClipText = true, MouseFilter = MouseFilterEnum.Ignore });
        if (footer is not null)
        {
            footer.SizeFlagsHorizontal = SizeFlags.Fill;
            stack.AddChild(footer);
        }

        return card;
    }

    /// <summary>
    /// GetChildren returns a snapshot, so removing children inside the loop is fine. RemoveChild
    /// empties the container at once for the rebuild, while QueueFree frees each node at the end of
    /// the frame.
    /// </summary>
    private static void Clear(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            node.RemoveChild(child);
            child.QueueFree();
        }
    }
}
