/*
 * Builds and drives the post-login screen's in-world control panel, the info toolbar and the HUD
 * visibility rules, and reads action and hull ids from the shared data catalog.
 * CreateInventoryModal and CreateShopModal must run before CreateControlPanel, which reads
 * _inventoryView and _shopView and registers one section per key, several of which send client
 * queries each time they open. Toolbar buttons and OpenControlPanel change _activeInfoPanel or the
 * open section, and UpdateInfoPanelVisibility then recomputes every visibility flag from
 * IsInWorld, the layout and the _collapsedHud keys. Honor updates are tracked by version counters,
 * so each new honor event is announced once and the open honor or statistics section is repainted.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    /// <summary>
    /// Deferred so that it runs after the current call stack, once ApplyTopBarPanelWidths has set
    /// widths and the combined minimum size reflects them.
    /// </summary>
    private void FitTopBarDeferred() =>
        Callable.From(() =>
        {
            ApplyTopBarPanelWidths();
            // The cluster hangs from the top-right corner: keep its right edge where it was while it shrinks.
            var right = _hudTopBar.Position.X + _hudTopBar.Size.X;
            _hudTopBar.Size = _hudTopBar.GetCombinedMinimumSize();
            // Example: the bar sits at X 800 with width 400, so its right edge is 1200. If it
            // shrinks to 300, X becomes 900 and the right edge stays at 1200.
            _hudTopBar.Position = new Vector2(right - _hudTopBar.Size.X, _hudTopBar.Position.Y);
        }).CallDeferred();

    /// <summary>
    /// Applies the collapse state of one key from _collapsedHud. Keys with no registered
    /// collapsible widget are ignored.
    /// </summary>
    private void ApplyHudCollapse(string key)
    {
        if (!_collapsibles.TryGetValue(key, out var widget)) return;
        var collapsed = _collapsedHud.Contains(key);
        if (key == "mission")
        {
            // The mission toggle is pressed while the widget is expanded. SetPressedNoSignal
            // changes it without emitting the toggle signal, so the toggle's own handler does not
            // fire again.
            widget.Content.Visible = !collapsed; widget.Toggle.SetPressedNoSignal(!collapsed);
            return;
        }
        // Within this branch the key is always "booster", so active follows _boosterHudActive
        // alone. Content shows only while the booster is active and expanded, and the toggle only
        // while it is active and collapsed. An inactive booster hides both.
        if (key == "booster") { var active = key != "booster" || _boosterHudActive; widget.Content.Visible = active && !collapsed; widget.Toggle.Visible = active && collapsed; return; }
        // Other keys, such as "actions" and "minimap", get their visibility from _collapsedHud in
        // UpdateInfoPanelVisibility. The call is skipped while _actionFeedbackPanel is null.
        if (_actionFeedbackPanel != null) UpdateInfoPanelVisibility();
        QueueRedraw();
    }

    /// <summary>
    /// Keeps, in catalog order, the ids from the "arrays" JSON list that ArrayCatalog recognises.
    /// JsonElement.GetProperty throws when "arrays" or an entry's "id" is missing, and a null id
    /// becomes an empty string before the check.
    /// </summary>
    private static string[] ReadWingPodArrayIds()
    {
        List<string> ids = [];
        var arrays = SharedDataCatalog.Current.Arrays.GetProperty("arrays");
        foreach (var a in arrays.EnumerateArray())
        {
            var id = a.GetProperty("id").GetString() ?? string.Empty;
            if (ArrayCatalog.Exists(id)) ids.Add(id);
        }

        return ids.ToArray();
    }

    /// <summary>
    /// Same walk over "tacticalModules" as ReadWingPodArrayIds, keeping only the ids that
    /// AbilityCatalog accepts as tactical modules.
    /// </summary>
    private static string[] ReadTacticalModuleIds()
    {
        List<string> ids = [];
        var equipment = SharedDataCatalog.Current.Equipment.GetProperty("tacticalModules");
        foreach (var item in equipment.EnumerateArray())
        {
            var id = item.GetProperty("id").GetString() ?? string.Empty;
            if (AbilityCatalog.IsTacticalModule(id)) ids.Add(id);
        }

        return [.. ids];
    }

    // The hull of legacyShipType n is the catalog id that declares it.
    private static Dictionary<ShipType, string> ReadShipCatalogIds()
    {
        // Hulls without a numeric legacyShipType, or whose value is not a defined ShipType, are
        // skipped.
        var ids = new Dictionary<ShipType, string>();
        foreach (var hull in SharedDataCatalog.Current.Ships.EnumerateArray())
            if (hull.TryGetProperty("legacyShipType", out var t) && t.TryGetInt32(out var type)
                && Enum.IsDefined((ShipType)(byte)type))
            {
                var id = hull.GetProperty("id").GetString() ?? string.Empty;
                // Empty ids are not stored. When two hulls declare the same type, the later one
                // overwrites the earlier.
                if (id.Length > 0) ids[(ShipType)(byte)type] = id;
            }

        return ids;
    }

    // The label is built from the catalog id: the prefix before the first underscore becomes the upper-case first line,
    // the rest follows on the second line with spaces.
    private static string ActionLabel(string catalogId, string suffix)
    {
        // Example: "plasma_burst_module" with suffix "_module" gives body "plasma_burst", cut 6,
        // and the label "PLASMA\nburst". An empty suffix, or an id that does not end with it,
        // leaves the id whole.
        var body = suffix.Length > 0 && catalogId.EndsWith(suffix, StringComparison.Ordinal)
            ? catalogId[..^suffix.Length]
            : catalogId;
        var cut = body.IndexOf('_');
        // A body with no underscore, or one that starts with an underscore (cut 0), becomes a
        // single upper-case line, so "_x" gives "_X".
        return cut > 0 ? body[..cut].ToUpperInvariant() + "\n" + body[(cut + 1)..].Replace('_', ' ') : body.ToUpperInvariant();
    }

    /// <summary>
    /// "ion_array" becomes "ion". "array" on its own is returned unchanged because it lacks the
    /// leading underscore.
    /// </summary>
    private static string ShortArrayName(string arrayId) =>
        arrayId.EndsWith("_array", StringComparison.Ordinal) ? arrayId[..^"_array".Length] : arrayId;

    /// <summary>
    /// Each panel can be registered once, because Dictionary.Add throws on a duplicate key. The
    /// button's pressed state is later overwritten by UpdateInfoPanelVisibility.
    /// </summary>
    private Button AddInfoButton(string title, PanelContainer panel)
    {
        var button = new Button { Text = title, ToggleMode = true, MouseFilter = MouseFilterEnum.Stop };
        button.Pressed += () =>
        {
            // Pressing the button of the panel that is already active closes it; any other panel
            // replaces the active one, so at most one is active.
            _activeInfoPanel = _activeInfoPanel == panel ? null : panel;
            _isFollowingCursor = false;
            _menuButton.ButtonPressed = false;
            UpdateInfoPanelVisibility();
            // An opened clan panel asks for the current directory listing.
            if (_activeInfoPanel == _clanPanel)
            {
                // QueryMyState is sent with a zero id and empty strings, the same request the clan
                // section sends when it opens.
                _networkService.Client.SendClanAction(new ClanActionRequestPacket(ClanAction.QueryMyState, 0, "", "", ""));
                RefreshClanUi(force: true);
            }
        };
        _infoToolbar.AddChild(button);
        _infoButtons.Add(panel, button);
        return button;
    }

    /// <summary>
    /// Recomputes HUD and info panel visibility from whether the client is in the world (or
    /// HudVisibleWithoutWorldForProbes), the collapsed keys and the desktop/mobile layout. Callers
    /// run it after any of these changes.
    /// </summary>
    private void UpdateInfoPanelVisibility()
    {
        var inWorld = _networkService.Client.IsInWorld || HudVisibleWithoutWorldForProbes;
        if (!inWorld)
        {
            // Leaving the world closes the control panel and drops the active info panel, so
            // nothing stays selected in the lobby.
            _controlPanel?.Close();
            _activeInfoPanel = null;
            _menuButton.ButtonPressed = false;
        }

        _hudTopBar.Visible = inWorld;
        _infoMenuPanel.Visible = false;

        var actionsCollapsed = _collapsedHud.Contains("actions");
        var desktop = !IsMobileLayout;
        // On desktop exactly one of the tactical deck and the actions icon shows in the world,
        // depending on the "actions" key. On mobile both stay hidden.
        _tacticalDeck.Visible = inWorld && !_infoMenuPanel.Visible && !actionsCollapsed && desktop;
        _actionsIcon.Visible = inWorld && !_infoMenuPanel.Visible && actionsCollapsed && desktop;
        if (_mobilePad != null)
        {
            _mobilePad.Visible = inWorld; _mobileVitals.Visible = inWorld;
            // Pad editing is ended when the world is left, so it does not resume on return.
            if (!inWorld && _mobilePad.Editing) _mobilePad.SetEditing(false);
        }
        // Ammo bar configuration ends when the world is left or the actions row is collapsed.
        if (!inWorld || actionsCollapsed) _ammoBar.SetConfiguring(false);

        var minimapCollapsed = _collapsedHud.Contains("minimap");
        _minimapCollapse.Visible = inWorld && !minimapCollapsed && desktop;
        _minimapSize.Visible = _minimapCollapse.Visible;
        // On mobile, collapsing the minimap does not close the expanded view; only leaving the
        // world does.
        if (!inWorld || (minimapCollapsed && desktop)) _minimapExpanded.Close();
        _minimapIcon.Visible = inWorld && minimapCollapsed && desktop;

        if (!inWorld)
            _actionFeedbackPanel.Visible = false;
        foreach (var pair in _infoButtons)
        {
            // Panels that are no longer children of this screen, such as those Embedded moved into
            // sections, are left as their new host sets them.
            var parented = pair.Key.GetParent() == this;
            if (!parented) continue;
            var show = inWorld && _activeInfoPanel == pair.Key;
            // The lobby shows Status only.
            pair.Key.Visible = show || (!inWorld && pair.Key == _statusPanel);
            // In the world, only the shown panel's button stays pressed; in the lobby, every
            // button is released.
            pair.Value.ButtonPressed = show;
        }
    }

    /// <summary>
    /// The inventory scene is created once, here. Its close request closes the whole control panel
    /// rather than a separate window.
    /// </summary>
    private void CreateInventoryModal()
    {
        _inventoryView = GD.Load<PackedScene>("res://Scenes/UI/InventoryManagementScreen.tscn")
            .Instantiate<InventoryManagementScreen>();
        _inventoryView.OpenedInWorld = true;
        _inventoryView.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _inventoryView.SizeFlagsVertical = SizeFlags.ExpandFill;
        _inventoryView.CloseRequested += CloseInventoryModal;
    }

    /// <summary>
    /// Inventory and shop open as control panel sections, so the world check in OpenControlPanel
    /// applies to both.
    /// </summary>
    private void OpenInventoryModal() => OpenControlPanel("equipment");
    private void CloseInventoryModal() => _controlPanel.Close();

    private void CreateShopModal()
    {
        _shopView = new ShopScreen { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        // Binds a lambda, so the client is read on each use and is null while _networkService is
        // null.
        _shopView.Bind(() => _networkService?.Client);
        _shopView.CloseRequested += CloseShopModal;
    }

    private void OpenShopModal() => OpenControlPanel("shop");
    private void CloseShopModal() => _controlPanel.Close();

    /// <summary>
    /// Section keys given here are the ones OpenControlPanel, ToggleControlPanel and
    /// RefreshControlPanelTexts compare against.
    /// </summary>
    private void CreateControlPanel()
    {
        _controlPanel = new ControlPanelView { ZIndex = 110 };
        AddChild(_controlPanel);
        _controlPanel.Closed += () => _isFollowingCursor = false;
        _info = new InfoPanelView();
        _controlPanel.AddSection("info", "Info", Scrolling(PhoneCompact(_info)), opened: RefreshControlPanelTexts);
        _controlPanel.AddSection("equipment", "Equipaggiamento", _inventoryView,
            opened: () => { if (!_networkService.Client.SendEconomyQuery()) _networkService.Client.SendInventoryQuery(); _networkService.Client.SendAuctionQuery(); });
        // The section shows the inventory view's own tabs and config bar in the panel header.
        _controlPanel.SetTabs("equipment", _inventoryView.SectionTabs);
        _controlPanel.SetHeaderExtra("equipment", _inventoryView.ConfigBar);
        var economyStatus = _inventoryView.EconomyStatusLabel;
        economyStatus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        economyStatus.AddThemeFontSizeOverride("font_size", 12);
        // The economy status label is wrapped at 12 points and handed to Info as a diagnostic.
        _info.AddDiagnostic(economyStatus);
        _controlPanel.AddSection("techlab", "Tech Lab", Scrolling(_inventoryView.TakeTechLabView()),
            opened: () => { if (!_networkService.Client.SendEconomyQuery()) _networkService.Client.SendInventoryQuery(); });
        _controlPanel.AddSection("shop", "Negozio", _shopView,
            opened: () => { if (!_networkService.Client.SendEconomyQuery()) _networkService.Client.SendInventoryQuery(); });
        _controlPanel.SetTabs("shop", _shopView.GetNode<TabContainer>("Tabs"));
        // Uses the shop's own Tabs node as the section tabs and hides the shop's Header.
        _shopView.GetNode<Control>("Header").Visible = false;
        var auctionView = _inventoryView.TakeAuctionView();
        _controlPanel.AddSection("auction", "Asta", IsMobileLayout ? Scrolling(auctionView) : auctionView, opened: () => _networkService.Client.SendAuctionQuery());
        // The tracked mission is loaded from the settings file before the board exists. Each
        // TrackRequested saves it back and refreshes the tracker.
        _trackedMission = MissionBoardView.LoadTracked(SettingsFilePath);
        _missionBoard = new MissionBoardView();
        _missionBoard.TrackRequested += track =>
        {
            _trackedMission = track;
            MissionBoardView.SaveTracked(SettingsFilePath, track);
            _contractHudNextMsec = 0; // show the banner for the newly tracked contract right away
            RefreshMissionTracker(_networkService.Client);
        };
        _controlPanel.AddSection("missions", "Missioni", Scrolling(_missionBoard),
            opened: () => { RefreshMissionBoard(_networkService.Client); _missionBoard.SelectTracked(); });
        _riftNexus = new RiftNexusView();
        _riftNexus.Bind(() => _networkService?.Client);
        _controlPanel.AddSection("rift", "Rift Nexus", _riftNexus);
        _controlPanel.AddSection("clan", "Clan", Embedded(_clanPanel),
            opened: () =>
            {
                _networkService.Client.SendClanAction(new ClanActionRequestPacket(ClanAction.QueryMyState, 0, "", "", ""));
                RefreshClanUi(force: true);
            });
        var mobileCommunityLayout = IsMobileLayout;
        // Group and chat scroll only on mobile. On desktop they are embedded directly.
        _controlPanel.AddSection("group", "Gruppo", mobileCommunityLayout ? Scrolling(Embedded(_groupPanel)) : Embedded(_groupPanel));
        _controlPanel.AddSection("chat", "Chat", mobileCommunityLayout ? Scrolling(Embedded(_chatPanel)) : Embedded(_chatPanel));
        _controlPanel.AddSection("cargo", "Stiva", Scrolling(Embedded(_refineryPanel)));
        _statisticsSection = new StatisticsSectionView();
        ConnectLeaderboard(_statisticsSection.Board);
        _controlPanel.AddSection("statistics", "Statistiche", Scrolling(PhoneCompact(_statisticsSection)), opened: () => { RefreshControlPanelTexts(); _statisticsSection.Board.Activate(); });
        _honorSection = new HonorSectionView();
        ConnectLeaderboard(_honorSection.Board);
        _controlPanel.AddSection("honor", "Onore", Scrolling(PhoneCompact(_honorSection)), opened: () => { RefreshControlPanelTexts(); _honorSection.Board.Activate(); });
        // Both providers are lambdas, so each refresh reads the current sector and rift state.
        var spaceMap = new SpaceMapView(
            () => _networkService.Client.CurrentSectorId,
            () => (RiftFaction(_networkService.Client), RiftGateVisuals.Placed(_networkService.Client.Rift)));
        // Tabs are assigned at creation and again after every refresh on open.
        _controlPanel.AddSection("spacemap", "Mappa spaziale", spaceMap, opened: () => { spaceMap.Refresh(); _controlPanel.SetTabs("spacemap", spaceMap.Tabs); });
        _controlPanel.SetTabs("spacemap", spaceMap.Tabs);
        var settingsContent = new VBoxContainer { Name = "SettingsSection" };
        settingsContent.AddThemeConstantOverride("separation", 12);
        settingsContent.AddChild(Embedded(_settingsPanel));
        settingsContent.AddChild(Embedded(_remotePlayersPanel));
        WrapTexts(settingsContent);
        _controlPanel.AddSection("settings", "Impostazioni", Scrolling(settingsContent));
        var exitContent = new VBoxContainer();
        exitContent.AddChild(new Label { Text = "Uscire dal gioco? La nave resta dove si trova." });
        var quitButton = new Button { Name = "QuitGame", Text = "Esci dal gioco", SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        // Quits the whole application through the scene tree.
        quitButton.Pressed += () => GetTree().Quit();
        exitContent.AddChild(quitButton);
        _controlPanel.AddSection("exit", "Esci", exitContent);

        // The buttons of the embedded sections render capitalized.
        foreach (Control section in new Control[] { _clanPanel, _groupPanel, _chatPanel, _refineryPanel })
            HudStyle.UppercaseButtons(section);

        // Finger sizing walks each tree recursively and does nothing outside the mobile layout.
        foreach (Control section in new Control[] { _clanPanel, _groupPanel, _chatPanel, settingsContent, exitContent })
            FingerSizeControls(section);
    }

    /// On phones, gives a section a compact theme derived from the window theme: smaller labels, tighter separators
    /// and panel margins.
    private static Control PhoneCompact(Control section)
    {
        // The compact theme is built on the first call and cached in the static
        // _phoneCompactTheme, so every phone section shares one instance.
        if (!IsMobileLayout) return section;
        if (_phoneCompactTheme == null)
        {
            var windowTheme = HudStyle.WindowTheme;
            var compact = new Theme();
            compact.SetFontSize("font_size", "Label", 13);
            // Copying the title sizes keeps those type variations from falling back to the
            // 13-point Label size this theme sets.
            foreach (var type in new[] { "SectionTitle", "TitleLabel", "SubtitleLabel" })
                if (windowTheme.HasFontSize("font_size", type))
                    compact.SetFontSize("font_size", type, windowTheme.GetFontSize("font_size", type));
            compact.SetConstant("separation", "HSeparator", 2);
            // Duplicate gives a copy, so changing the margins leaves the window theme's own panel
            // style untouched.
            if (windowTheme.GetStylebox("panel", "PanelContainer").Duplicate() is StyleBox panelStyle)
            {
                panelStyle.ContentMarginTop = panelStyle.ContentMarginBottom = 5f;
                panelStyle.ContentMarginLeft = panelStyle.ContentMarginRight = 8f;
                compact.SetStylebox("panel", "PanelContainer", panelStyle);
            }
            _phoneCompactTheme = compact;
        }
        section.Theme = _phoneCompactTheme;
        return section;
    }

    /// On mobile, gives every button and text field in the tree a finger-sized touch target; buttons inside a scroll
    /// container are also handed to the touch scrolling.
    private static void FingerSizeControls(Node root)
    {
        if (!IsMobileLayout) return;
        // Recurses into every descendant, not only direct children.
        foreach (Node child in root.GetChildren(includeInternal: false))
        {
            if (child is Control control && control is BaseButton or LineEdit)
            {
                TouchScroll.FingerSize(control, 0f, MobileTouchSide);
                // Only buttons under a ScrollContainer at any depth are passed to touch scrolling.
                // Text fields are only resized.
                if (control is BaseButton && HasScrollAncestor(control))
                    TouchScroll.Pass(control);
            }
            FingerSizeControls(child);
        }
    }

    private static bool HasScrollAncestor(Node node)
    {
        // Walks up to the root, so a scroll container at any depth counts.
        for (var parent = node.GetParent(); parent != null; parent = parent.GetParent())
            if (parent is ScrollContainer) return true;
        return false;
    }

    /// Detaches a window's content panel so it can be hosted as a section body, dropping its style variation.
    private static Control Embedded(PanelContainer panel)
    {
        // Removing the panel from its old parent lets the caller add it again, since a node can
        // have only one parent.
        panel.GetParent()?.RemoveChild(panel);
        panel.ThemeTypeVariation = string.Empty;
        panel.ZIndex = 0;
        panel.Visible = true;
        panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        panel.SizeFlagsVertical = SizeFlags.ExpandFill;
        return panel;
    }

    private static void WrapTexts(Node root)
    {
        foreach (var child in root.GetChildren(includeInternal: false))
        {
            // Only labels and buttons whose wrapping is Off are changed; any wrap mode set
            // explicitly is kept.
            if (child is Label label && label.AutowrapMode == TextServer.AutowrapMode.Off)
                label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            else if (child is Button button && button.AutowrapMode == TextServer.AutowrapMode.Off)
                button.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            WrapTexts(child);
        }
    }

    /// Wires a section leaderboard to the client's leaderboard request and to the session's own name.
    private void ConnectLeaderboard(LeaderboardView board)
    {
        // The leaderboard sends its requests through the client, reads results with
        // TryReadLeaderboard and gets the logged-in username to identify the player's own row.
        board.Request = (category, scope) => _networkService.Client.SendLeaderboardRequest(category, scope);
        board.Lookup = TryReadLeaderboard;
        board.OwnName = () => _networkService.Client.AuthenticatedUsername;
    }

    private static ScrollContainer Scrolling(Control content)
    {
        // Horizontal scrolling is disabled and the content is stretched to the scroll container's
        // width.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(content);
        return scroll;
    }

    private void OpenControlPanel(string section)
    {
        // Does nothing outside the world unless HudVisibleWithoutWorldForProbes is set.
        if (!_networkService.Client.IsInWorld && !HudVisibleWithoutWorldForProbes) return;
        _isFollowingCursor = false;
        // Clears both touch indices to -1 so the move and fire touches stop being tracked while
        // the panel is open.
        _moveTouchIndex = _fireTouchIndex = -1;
        _controlPanel.Open(section);
    }

    private void ToggleControlPanel(string? section)
    {
        if (_controlPanel.Visible) { _controlPanel.Close(); return; }
        // Example: the panel is closed, section is null and CurrentSection is empty, so
        // "equipment" opens. With CurrentSection "shop", the shop reopens instead.
        OpenControlPanel(section ?? (_controlPanel.CurrentSection.Length > 0 ? _controlPanel.CurrentSection : "equipment"));
    }

    /// Repaints Info / Missions and, when open, Onore / Statistiche while the control panel is visible.
    private void RefreshControlPanelTexts()
    {
        // Returns at once while the panel is missing or hidden. Info and missions repaint on every
        // call, honor and statistics only when their section is current.
        if (_controlPanel == null || !_controlPanel.Visible) return;
        var client = _networkService.Client;
        RefreshInfo(client);
        RefreshMissionBoard(client);
        var section = _controlPanel.CurrentSection;
        if (section is not ("honor" or "statistics")) return;
        HonorStatePacket? honor = client.TryGetHonorState(out var h) ? h : null;
        PlayerStatisticsPacket? stats = client.TryGetPlayerStatistics(out var s) ? s : null;
        if (section == "honor")
        {
            // Poll before Show, so a board that has just arrived is shown.
            _honorSection.Board.Poll();
            _honorSection.Show(honor, stats);
        }
        else
        {
            _statisticsSection.Board.Poll();
            var localShip = client.TryGetLocalShipState(out var ship);
            _statisticsSection.Show(
                localShip ? FormatShipType(ship.ShipType) : null,
                localShip ? ship.MaximumSpeed
                    .ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("it-IT")) : null,
                client.TryGetAccountProgression(out var progression) ? progression : null,
                honor, stats);
        }
    }

    /// A new honor event is announced when it arrives; the first snapshot only seeds the seen version.
    private void AnnounceHonor(NetworkClient client)
    {
        // Any honor change repaints the open honor section.
        if (client.HonorVersion != _honorSeenVersion) { _honorSeenVersion = client.HonorVersion; RefreshControlPanelTexts(); }
        // Repaints the panel whenever HonorVersion changes, even when HonorEventVersion does not.
        if (client.HonorEventVersion == _honorEventSeenVersion) return;
        // uint.MaxValue marks that no event version has been seen yet. Example: seen MaxValue and
        // the client at 5 stores 5 without announcing; a later 6 announces.
        var seeding = _honorEventSeenVersion == uint.MaxValue;
        _honorEventSeenVersion = client.HonorEventVersion;
        // Nothing is announced when the honor state is unavailable or LastReason is None.
        if (seeding || !client.TryGetHonorState(out var honor) || honor.LastReason == HonorReason.None) return;
        // Without a known identity, the other pilot is named by entity id, such as "Pilota #42".
        var other = client.TryGetPlayerIdentity(honor.LastOtherPlayerEntityId, out var identity)
            ? identity.Username : $"Pilota #{honor.LastOtherPlayerEntityId}";
        ShowHonorEvent(honor, other);
        RefreshControlPanelTexts();
    }

    private void ShowHonorEvent(HonorStatePacket honor, string other)
    {
        // A positive honor gain that is not a death goes to the kill reward feed with the current
        // tick time. Deaths and zero or negative changes go to action feedback.
        if (!honor.LastWasDeath && honor.LastDelta > 0)
        {
            _killRewardFeed.Add([KillRewardText.Honor(honor.LastDelta)], Time.GetTicksMsec());
            PlaceKillRewardFeed();
            return;
        }
        ShowActionFeedback(HonorText.Event(honor, other), HonorText.EventColor(honor));
    }

    /// <summary>
    /// Goes through the same display path as AnnounceHonor, without the version checks.
    /// </summary>
    internal void ShowHonorEventForProbes(HonorStatePacket honor, string other) => ShowHonorEvent(honor, other);
}
