/*
 * Builds the in-game HUD once the player has logged in. It creates a top bar, an info menu of
 * panel buttons, a tactical deck with hotbar, ammo, module and ship-ability slots, minimap
 * buttons, mobile-only touch widgets, and action feedback and kill-reward displays. Collapse
 * state, HUD positions, minimap size, ammo slots and module slots are read from SettingsFilePath
 * and written back there when the player changes them. Collapsible elements are kept in
 * _collapsibles and draggable ones in _draggables, both keyed by string. _hudPositions uses the
 * same keys. CreateInfoToolbar must run before ApplyHudPositions, PlaceMinimapCollapse or
 * HandleMinimapDrag, because they read the controls and maps it fills.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen
{
    /// <summary>
    /// A non-null probe override wins; otherwise the Godot "mobile" feature tag decides. The
    /// property is static, so every screen instance sees the same answer.
    /// </summary>
    internal static bool IsMobileLayout => MobileLayoutForProbes ?? OS.HasFeature("mobile");

    internal bool TouchControlsVisibleForProbes => _touchControlsVisible;

    /// <summary>
    /// Exposes the private joystick-centre calculation for the left or right stick, without
    /// changing it.
    /// </summary>
    internal Vector2 TouchJoystickCenterForProbes(bool left) => GetTouchJoystickCenter(left);

    private void CreateInfoToolbar()
    {
        // Read once, so every control built in this method follows the same layout choice.
        var mobile = IsMobileLayout;
        // Side length for the square quest toggle and menu button: MobileTouchSide on mobile,
        // otherwise TouchJoystickKnobRadius.
        var touchControlSize = mobile ? MobileTouchSide : TouchJoystickKnobRadius;

        _abilityTimer = new AbilityTimerView();
        AddChild(_abilityTimer);

        // The bar is anchored to the right edge with a 16-pixel inset. GrowDirection.Begin makes
        // it widen leftward as content grows. It starts hidden.
        _hudTopBar = new VBoxContainer
        {
            Name = "HudTopBar",
            AnchorLeft = 1,
            AnchorRight = 1,
            GrowHorizontal = Control.GrowDirection.Begin,
            OffsetLeft = -16,
            OffsetTop = ResponsiveWideMargin,
            OffsetRight = -16,
            OffsetBottom = ResponsiveWideMargin,
            ZIndex = 60,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible=false
        };
        _hudTopBar.AddThemeConstantOverride("separation",BurstWeaponSlots);
        AddChild(_hudTopBar);
        _hudTopBar.Theme=_hudFontTheme;

        // End alignment plus ShrinkEnd keep the system buttons packed against the right side of
        // the top bar.
        _topSystemBar = new HBoxContainer
        {
            Name="TopSystemBar",
            Alignment=BoxContainer.AlignmentMode.End,
            SizeFlagsHorizontal=Control.SizeFlags.ShrinkEnd,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _topSystemBar.AddThemeConstantOverride("separation",8);
        _hudTopBar.AddChild(_topSystemBar);

        // Starts with placeholder text and stays hidden on mobile.
        _telemetryLabel = new Label
        {
            Name = "TelemetryLabel",
            Text = "-- FPS | --ms",
            VerticalAlignment = VerticalAlignment.Center,
            LabelSettings = HudStyle.Numbers(HudNarrowFontSize, HudStyle.Muted),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = !mobile
        };
        _topSystemBar.AddChild(_telemetryLabel);

        // FocusMode None stops the toggle from taking keyboard focus when clicked, so keys such as
        // M are not captured by the button.
        _questToggle = new Button
        {
            Name = "BtnToggleQuest",
            Text = mobile ? "M" : "[M]",
            ToggleMode = true,
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Mostra o nascondi la missione · tasto M",
            CustomMinimumSize = new Vector2(touchControlSize, touchControlSize), MouseFilter = Control.MouseFilterEnum.Stop
        };
        HudStyle.ApplyButton(_questToggle, HudStyle.Amber, 9);
        _questToggle.Pressed += ToggleQuestTracker;
        _topSystemBar.AddChild(_questToggle);

        // Lo stato di collasso e le posizioni degli HUD si leggono dal file delle impostazioni.
        _collapsedHud = HudCollapse.Load(
            SettingsFilePath,
            mobile ? HudCollapse.MobileDefaults : null);
        // Saved positions are loaded before any control is made draggable. ApplyHudPositions later
        // looks them up by the same keys passed to MakeDraggable.
        _hudPositions = HudDrag.Load(SettingsFilePath);
        _questTracker = new QuestTrackerView();
        _questTracker.Clicked += () => OpenControlPanel("missions");
        _hudTopBar.AddChild(_questTracker);
        // The mission entry is written straight into _collapsibles, with the quest toggle standing
        // in as its icon. This bypasses RegisterCollapsible, so the toggle's press goes to
        // ToggleQuestTracker rather than SetHudCollapsed. ApplyHudCollapse then applies the loaded
        // state.
        _collapsibles["mission"] = (_questTracker, _questToggle);
        ApplyHudCollapse("mission");
        // Adds the booster panel to the top bar below the quest tracker and returns only its
        // label. The panel and its icon stay reachable through _collapsibles under "booster".
        _boosterHud = AddHudLabel("BoosterHud", string.Empty, "booster", "i booster");

        var menuIcon = InterfaceTextureCatalog.Load("hud_control_panel.png");
        // If the icon texture does not load, the button falls back to a text glyph so it is never
        // blank.
        _menuButton = new Button
        {
            Name = "ControlPanelButton",
            Icon = menuIcon,
            Text = menuIcon == null ? "⚙" : string.Empty,
            ExpandIcon = true,
            IconAlignment = HorizontalAlignment.Center,
            TooltipText = "Pannello di controllo",
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(touchControlSize, touchControlSize), MouseFilter = Control.MouseFilterEnum.Stop
        };
        HudStyle.ApplyButton(_menuButton, HudStyle.Accent, 12);
        // Limita la larghezza dell'icona, piu grande sul mobile.
        _menuButton.AddThemeConstantOverride("icon_max_width", mobile ? 30 : 20);
        _menuButton.Pressed += () => ToggleControlPanel(null);
        _topSystemBar.AddChild(_menuButton);

        // Anchored to the right edge, the menu is 150 pixels wide (offsets -166 to -16) and 272
        // pixels tall (offsets 84 to 356).
        _infoMenuPanel = new PanelContainer
        {
            Name = "InfoMenuPanel",
            AnchorLeft = 1,
            AnchorRight = 1,
            OffsetLeft = -166,
            OffsetTop = 84,
            OffsetRight = -16,
            OffsetBottom = 356,
            ZIndex = ActionFeedbackZIndex,
            MouseFilter = Control.MouseFilterEnum.Stop,
            Visible = false
        };
        _infoMenuPanel.AddThemeStyleboxOverride("panel", HudStyle.PanelBase());
        _infoMenuPanel.Theme = _hudFontTheme;
        AddChild(_infoMenuPanel);

        _infoToolbar = new VBoxContainer { Name = "InfoToolbar" };
        _infoMenuPanel.AddChild(_infoToolbar);
        // The order of these calls and the two inline buttons sets the top-to-bottom order of
        // entries in the menu.
        AddInfoButton("Stato", _statusPanel);
        AddInfoButton("Comandi", _remotePlayersPanel);
        AddInfoButton("Chat", _chatPanel);
        AddInfoButton("Cargo", _refineryPanel);
        var inventoryButton = new Button
        {
            Text = "Navi e inventario",
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        inventoryButton.Pressed += OpenInventoryModal;
        _infoToolbar.AddChild(inventoryButton);
        var shopButton = new Button
        {
            Name = "ShopButton",
            Text = "Negozio",
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        shopButton.Pressed += OpenShopModal;
        _infoToolbar.AddChild(shopButton);
        AddInfoButton("Gruppo", _groupPanel);
        _clanToggle = AddInfoButton("Clan", _clanPanel);
        AddInfoButton("Impostazioni", _settingsPanel);
        // Styling runs after every entry exists, so the inventory and shop buttons built inline
        // get the same look and 34-pixel height as the AddInfoButton ones.
        foreach (var child in _infoToolbar.GetChildren())
        {
            if (child is Button button)
            {
                HudStyle.ApplyButton(button, HudStyle.Accent, 13);
                button.CustomMinimumSize = new Vector2(0, 34);
            }
        }

        // Every panel keyed in _infoButtons moves down by TouchTapMaximumTravel with its height
        // unchanged. Z index 62 puts it above the HUD layers at 60.
        foreach (var panel in _infoButtons.Keys)
        {
            panel.OffsetTop += TouchTapMaximumTravel;
            panel.OffsetBottom += TouchTapMaximumTravel;
            panel.ZIndex = 62;
            panel.ThemeTypeVariation = "FramePanel";
        }

        // Il deck e ancorato in basso al centro; le sue sottoparti si
        // concatenano con il flusso ordinario dei contenitori.
        _tacticalDeck = new TacticalDeckView(mobile)
        {
            AnchorLeft = 0.5f,
            AnchorTop = 1,
            AnchorRight = 0.5f,
            AnchorBottom = 1,
            ZIndex = 60,
            Visible = false
        };
        _tacticalDeck.Theme = _hudFontTheme;
        AddChild(_tacticalDeck);
        // _actionDock is an alias for the deck's hotbar, not a separate control.
        _actionDock = _tacticalDeck.HotbarPanel;
        _actionsIcon = HudCollapse.IconButton("actions", "la plancia");
        _actionsIcon.ZIndex = 60;
        AddChild(_actionsIcon);
        // The whole deck is the collapsible panel; its own collapse button hides it and the
        // free-standing icon brings it back.
        RegisterCollapsible("actions", _tacticalDeck, _tacticalDeck.CollapseButton, _actionsIcon);

        // This button is not in a container; PlaceMinimapCollapse positions it against the minimap
        // rectangle.
        _minimapCollapse = HudCollapse.CollapseButton("la minimappa");
        HudStyle.ApplyButton(_minimapCollapse, HudStyle.Accent, 12);
        _minimapCollapse.CustomMinimumSize = new Vector2(18, 18);
        _minimapCollapse.ZIndex = ActionFeedbackZIndex;
        _minimapCollapse.Visible = false;
        AddChild(_minimapCollapse);
        _minimapIcon = HudCollapse.IconButton("minimap", "la minimappa");
        _minimapIcon.ZIndex = 60;
        AddChild(_minimapIcon);
        // No panel control is passed for the minimap, only its collapse button and icon.
        RegisterCollapsible("minimap", null, _minimapCollapse, _minimapIcon);

        _minimapSizeIndex = MinimapSizes.Load(SettingsFilePath);
        // Copies the collapse button's minimum size so the two minimap buttons match;
        // PlaceMinimapCollapse sets them side by side.
        _minimapSize = new Button
        {
            Name = "MinimapSize",
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = _minimapCollapse.CustomMinimumSize,
            MouseFilter = Control.MouseFilterEnum.Stop,
            ZIndex = ActionFeedbackZIndex,
            Visible = false
        };
        HudStyle.ApplyButton(_minimapSize, HudStyle.Accent, BurstWeaponSlots);
        _minimapSize.Pressed += CycleMinimapSize;
        AddChild(_minimapSize);
        // Sets the button text and tooltip from the index just loaded.
        RenderMinimapSize();

        _minimapExpanded = new MinimapExpandedView(DrawExpandedMinimap);
        // Only on mobile does tapping the expanded map send a destination. The map rectangle is
        // computed from the screen Size at tap time, so it reflects the current resolution.
        if (mobile)
        {
            _minimapExpanded.MapTapped = position => TrySendMapDestination(
                position,
                MinimapExpandedView.MapRect(Size));
        }
        AddChild(_minimapExpanded);

        // The deck owns these controls; the screen keeps references and attaches its own handlers.
        _ammoBar = _tacticalDeck.AmmoBar;
        _ammoBar.LoadSlots(SettingsFilePath);
        _ammoBar.SlotActivated += UseAmmunition;
        _configButton = _tacticalDeck.ConfigButton;
        _configButton.Pressed += RequestConfigSwitch;
        _arrayButton = _tacticalDeck.ArrayButton;
        // Picking an entry in the array button's popup passes that item's id to
        // RequestArraySwitch.
        _arrayButton.GetPopup().IdPressed += RequestArraySwitch;
        _autoWeaveButton = _tacticalDeck.WeaveButton;
        _autoWeaveButton.Pressed += ToggleAutoWeave;
        _fireButton = _tacticalDeck.FireButton;
        _fireButton.Pressed += ToggleSelectedFire;
        _nearestNpcButton = _tacticalDeck.LockNpcButton;
        _nearestNpcButton.Pressed += SelectNearestNpcTarget;
        _nearestPlayerButton = _tacticalDeck.LockPvpButton;
        _nearestPlayerButton.Pressed += SelectNearestPlayerTarget;
        _contextButton = _tacticalDeck.ContextButton;
        _contextButton.Pressed += UseContextAction;

        // Tre slot modulo trascinabili, legati ai tasti di ModuleSlots.
        Array.Copy(ModuleSlots.Load(SettingsFilePath), _moduleSlots, ModuleSlots.Count);
        // One deck button is created per module slot, labelled with the matching key from
        // ModuleSlots.Keys.
        for (int slot=0;slot<ModuleSlots.Count;slot++)
        {
            // A C# for loop shares one variable across iterations, so without this copy every
            // lambda would see the final value, ModuleSlots.Count.
            var closure = slot;
            var key = ModuleSlots.Keys[slot].ToString();
            _moduleButtons[slot] = _tacticalDeck.AddSkill(
                $"ModuleSlot{key}",
                key,
                null,
                string.Empty,
                string.Empty,
                () => UseModuleSlot(closure));
            // The three callables supply the drag data, decide whether a drop is accepted, and
            // perform the drop. A drop is accepted only when the data parses as a slot entry that
            // OwnsSlotEntry approves.
            _moduleButtons[slot].SetDragForwarding(
                Callable.From((Vector2 _) => ModuleDragData(closure)),
                Callable.From((Vector2 _, Variant data) => ModuleSlots.TryReadDrag(data, out var entry) && OwnsSlotEntry(entry)),
                Callable.From((Vector2 _, Variant data) => DropModule(closure, data)));
        }

        // Il velo e un pulsante di questa fascia: si porta su un tasto
        // rapido trascinandolo.
        RenderModuleSlots(

            OwnsSlotEntry,true);
        // Pressing the veil button asks for the Cloak CPU effect. The button starts hidden.
        _veilButton = _tacticalDeck.AddSkill(
            "Skill_Veil",
            string.Empty,
            InterfaceTextureCatalog.LoadItemIcon(VeilIcon),
            "VELO",
            "Velo ottico\nOccultamento fino al primo attacco; usa le cariche della CPU montata.\nTrascinalo su Q, W o E per dargli un tasto.",
            () => RequestCpu(CpuEffect.Cloak));
        _veilButton.Visible = false;
        // Only the drag-source callable is set; the other two are left default, so the veil can be
        // dragged out but nothing is forwarded for drops onto it.
        _veilButton.SetDragForwarding(
            Callable.From((Vector2 _) => VeilDragData()),
            default,
            default);

        // Abilita della nave: partono vuote e nascoste.
        for (int slot=0;slot<ShipAbilitySlots;slot++)
        {
            // Each lambda reads _shipAbilityIds at press time, so replacing an id in the array
            // changes what its button requests without rewiring the handler.
            var index = slot;
            _shipAbilityIds[slot] = string.Empty;
            _shipAbilityButtons[slot] = _tacticalDeck.AddSkill(
                $"ShipAbility{slot+1}",
                string.Empty,
                null,
                string.Empty,
                string.Empty,
                () => RequestAbilityUse(_shipAbilityIds[index], true));
            _shipAbilityButtons[slot].Visible=false;
        }

        // Sul mobile si aggiungono il pad delle azioni e gli indicatori vitali.
        if (mobile)
        {
            // The pad is built from the settings file and the full action list, with a predicate
            // that rejects action names MobilePadLayout does not recognise.
            _mobilePad = new MobileActionPad(
                SettingsFilePath,
                action => MobilePadLayout.IsKnown(action, TacticalModuleIds),
                MobilePadLayout.AllActions(TacticalModuleIds))
            {
                ZIndex = 60,
                Visible=false,
                Theme=_hudFontTheme,
                Describe=DescribePadAction,
                ActionName=PadActionName
            };
            _mobilePad.Invoked += InvokePadAction;
            AddChild(_mobilePad);
            _mobileVitals = new MobileVitalsView { ZIndex = 60, Visible = false };
            AddChild(_mobileVitals);
        }

        // An empty stylebox leaves only the label visible, with no panel background.
        _actionFeedbackPanel = new PanelContainer
        {
            Name = "ActionFeedback",
            ZIndex = ActionFeedbackZIndex,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false
        };
        _actionFeedbackPanel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        AddChild(_actionFeedbackPanel);
        _actionFeedbackLabel = new Label
        {
            Text = string.Empty,
            LabelSettings = HudStyle.Numbers(12),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _actionFeedbackPanel.AddChild(_actionFeedbackLabel);
        // Both size signals call ShrinkActionFeedback, so the panel is refitted whether the label
        // resizes or its minimum size changes.
        _actionFeedbackLabel.Resized += ShrinkActionFeedback;
        _actionFeedbackLabel.MinimumSizeChanged += ShrinkActionFeedback;

        // The feed keeps 4 entries on mobile and 8 on desktop.
        _killRewardFeed = new KillRewardFeedView
        {
            ZIndex = ActionFeedbackZIndex,
            Capacity = IsMobileLayout ? 4 : 8
        };
        AddChild(_killRewardFeed);
        // The top bar is dragged by the quest tracker or the menu button, and the deck by its
        // hotbar. The icons act as their own handles. The minimap is not registered here;
        // HandleMinimapDrag handles it under the key "minimap".
        MakeDraggable("top", _hudTopBar, _questTracker, _menuButton);
        MakeDraggable("deck", _tacticalDeck, _tacticalDeck.HotbarPanel);
        MakeDraggable(HudDrag.IconKey("actions"), _actionsIcon, _actionsIcon);
        MakeDraggable(HudDrag.IconKey("minimap"), _minimapIcon, _minimapIcon);
    }

    // Dopo un trascinamento il pulsante del grip viene disabilitato e
    // riabilitato subito, cosi il rilascio non conta come clic.

    private void MakeDraggable(string key, Control target, params Control[] handles)
    {
        // Registering the target lets ApplyHudPositions restore it later. One gesture object is
        // shared by every handle of the target.
        _draggables[key] = target;
        var gesture = new HudDragGesture();
        foreach (var handle in handles)
        {
            var grip = handle;
            grip.GuiInput += input =>
            {
                // A left press records the pointer's global position and the target's starting
                // position as the drag origin.
                if (input is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
                {
                    if (button.Pressed)
                    {
                        gesture.Begin(button.GlobalPosition, target.Position);
                        return;
                    }

                    // When End reports false, the release is not consumed, so a button used as a
                    // handle still receives its normal click.
                    if (!gesture.End())
                    {
                        return;
                    }

                    // The position is saved only on release, not on every motion event.
                    _hudPositions[key] = target.Position;
                    HudDrag.Save(SettingsFilePath, key, target.Position);
                    grip.AcceptEvent();
                    return;
                }

                if (input is InputEventMouseMotion motion &&
                    gesture.TryMove(motion.GlobalPosition, out var position, out var moved))
                {
                    if (moved && grip is BaseButton locked)
                    {
                        locked.Disabled = true;
                        locked.Disabled = false;
                    }

                    // Clamping uses HudSize, so a control whose Size is still below its minimum is
                    // kept fully on screen.
                    target.Position = HudDrag.Clamp(position, HudSize(target), Size);
                    grip.AcceptEvent();
                }
            };
        }
    }

    /// <summary>
    /// Takes the larger value on each axis; for example, Size (100,0) with minimum (80,40) gives
    /// (100,40).
    /// </summary>
    private static Vector2 HudSize(Control control) =>
        control.Size.Max(control.GetCombinedMinimumSize());

    /// <summary>
    /// Only keys with a saved entry move. Size is set first so the clamp uses the enforced size.
    /// The minimap is not in _draggables, so its buttons are placed separately at the end.
    /// </summary>
    private void ApplyHudPositions()
    {
        foreach (var entry in _draggables)
        {
            var control = entry.Value;
            if (_hudPositions.TryGetValue(entry.Key, out var saved))
            {
                control.Size = HudSize(control);
                control.Position = HudDrag.Clamp(saved, control.Size, Size);
            }
        }

        PlaceMinimapCollapse();
    }

    /// <summary>
    /// Advances and saves the index, updates the label, and re-runs the layout. The buttons are
    /// then placed against the possibly resized minimap rect before the redraw is queued.
    /// </summary>
    private void CycleMinimapSize()
    {
        _minimapSizeIndex = MinimapSizes.Next(_minimapSizeIndex);
        MinimapSizes.Save(SettingsFilePath, _minimapSizeIndex);
        RenderMinimapSize();
        ApplyResponsiveHudLayout();
        PlaceMinimapCollapse();
        QueueRedraw();
    }

    /// <summary>
    /// The button shows the current size letter, and the tooltip names the letter the next press
    /// switches to.
    /// </summary>
    private void RenderMinimapSize()
    {
        var next = MinimapSizes.Next(_minimapSizeIndex);
        _minimapSize.Text = MinimapSizes.Letters[_minimapSizeIndex];
        _minimapSize.TooltipText =
            $"Taglia della minimappa: passa a {MinimapSizes.Letters[next]}. " +
            "Clic sull'intestazione per aprirla in grande.";
    }

    internal int MinimapSizeForProbes => _minimapSizeIndex;

    internal Rect2 MinimapRectForProbes => GetMinimapRect();

    internal Rect2 MinimapHeaderRectForProbes => GetMinimapHeaderRect();
    internal MinimapExpandedView MinimapExpandedForProbes => _minimapExpanded;

    internal void CycleMinimapSizeForProbes() => CycleMinimapSize();


    /// <summary>
    /// Draws live layers only when the client is in the world with a spatial snapshot. Otherwise,
    /// only if the probe flag is set, it draws the probe sector centred at zero.
    /// </summary>
    private void DrawExpandedMinimap(CanvasItem canvas, Rect2 map)
    {
        var client = _networkService.Client;
        var state = client.LocalPlayerSpatialState;
        if (client.IsInWorld && state != null && state.HasSnapshot)
        {
            DrawMinimapLayers(canvas, map, client, state, client.Radiation.InRadiation);
            return;
        }

        if (!HudVisibleWithoutWorldForProbes)
        {
            return;
        }

        SectorMinimapView.Draw(
            canvas,
            map,
            MinimapSectorForProbes,
            Vector2.Zero,
            false);
        SectorMinimapView.DrawGateMarkers(
            canvas,
            map,
            MinimapSectorForProbes,
            false);
    }

    /// <summary>
    /// The collapse button is right-aligned to the minimap and sits 22 pixels above its top
    /// (-30+8). The size button goes 2 pixels to its left: with the rect ending at X 500 and both
    /// buttons 18 wide, they land at X 482 and 462.
    /// </summary>
    private void PlaceMinimapCollapse()
    {
        var rect = MinimapLayoutRect();
        _minimapCollapse.Position = new Vector2(
            rect.End.X - _minimapCollapse.Size.X,
            rect.Position.Y - 30 + 8);
        _minimapSize.Position = _minimapCollapse.Position -
            new Vector2(_minimapSize.Size.X + 2, 0);
    }

    // I clic sui tasti della minimappa non avviano il trascinamento dell'intestazione.

    private bool HandleMinimapDrag(InputEvent inputEvent)
    {
        // Returns true only when the event was used for a minimap drag or open, so the caller can
        // stop passing it on.
        if (!_networkService.Client.IsInWorld && !HudVisibleWithoutWorldForProbes)
        {
            return false;
        }

        if (inputEvent is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
        {
            if (button.Pressed)
            {
                if (!GetMinimapHeaderRect().HasPoint(button.Position) ||
                    _minimapCollapse.GetGlobalRect().HasPoint(button.Position) ||
                    _minimapSize.GetGlobalRect().HasPoint(button.Position))
                {
                    return false;
                }

                // The drag origin is the panel's current top-left, so motion offsets move the
                // whole panel.
                _minimapDrag.Begin(
                    button.Position,
                    SectorMinimapView.PanelRect(MinimapLayoutRect()).Position);
                return true;
            }

            // A release with no press started on the header is left to other handlers.
            if (!_minimapDrag.Pressed)
            {
                return false;
            }

            // Senza spostamento il gesto è un'apertura in grande, non un trascinamento.
            if (_minimapDrag.End())
            {
                // Motion has already updated _hudPositions["minimap"]; this only writes it to the
                // settings file.
                HudDrag.Save(SettingsFilePath, "minimap", _hudPositions["minimap"]);
            }
            else
            {
                _minimapExpanded.Open();
            }

            return true;
        }

        // During a drag the stored position updates live, clamped to the panel size, and the
        // buttons follow it.
        if (inputEvent is InputEventMouseMotion motion &&
            _minimapDrag.TryMove(motion.Position, out var position, out _))
        {
            _hudPositions["minimap"] = HudDrag.Clamp(
                position,
                SectorMinimapView.PanelRect(MinimapLayoutRect()).Size,
                Size);
            PlaceMinimapCollapse();
            QueueRedraw();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds a panel-row-label chain in the top bar with a collapse button, and puts a restore
    /// icon in the system bar. ApplyTopBarPanelWidths reaches the panel back through the label's
    /// grandparent.
    /// </summary>
    private Label AddHudLabel(string name, string initialText, string key, string panelName)
    {
        var panel = new PanelContainer { Name = name + "Panel", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 60), MouseFilter = Control.MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", HudStyle.PanelBase());
        _hudTopBar.AddChild(panel);
        var row = new HBoxContainer();
        panel.AddChild(row);
        var label = new Label
        {
            Name = name,
            Text = initialText,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClipText = true,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        row.AddChild(label);
        var collapse = HudCollapse.CollapseButton(panelName);
        HudStyle.ApplyButton(collapse, HudStyle.Accent, 12);
        row.AddChild(collapse);
        var icon = HudCollapse.IconButton(key, panelName);
        // The icon is sized by TouchJoystickKnobRadius on both mobile and desktop.
        icon.CustomMinimumSize = new Vector2(TouchJoystickKnobRadius, TouchJoystickKnobRadius);
        _topSystemBar.AddChild(icon);
        // L'icona va in testa alla barra, prima degli altri elementi.
        _topSystemBar.MoveChild(icon, 0);
        RegisterCollapsible(key, panel, collapse, icon);
        return label;
    }

    /// <summary>
    /// When set, minimap drawing and dragging work even without being in a world.
    /// </summary>
    internal bool HudVisibleWithoutWorldForProbes { get; set; }

    internal bool IsHudCollapsed(string key) => _collapsedHud.Contains(key);

    /// <summary>
    /// The collapse button hides the element, the icon restores it, and the loaded state is applied
    /// at once.
    /// </summary>
    private void RegisterCollapsible(string key, Control panel, Button collapse, Button icon)
    {
        _collapsibles[key] = (panel, icon);
        collapse.Pressed += () => SetHudCollapsed(key, true);
        icon.Pressed += () => SetHudCollapsed(key, false);
        ApplyHudCollapse(key);
    }

    /// <summary>
    /// Add likewise returns false when the key is already there, so repeated collapses neither save
    /// nor re-apply.
    /// </summary>
    internal void SetHudCollapsed(string key, bool collapsed)
    {
        // «.Remove» restituisce false se la voce non c'è: meno salvataggi a vuoto.
        if (collapsed ? !_collapsedHud.Add(key) : !_collapsedHud.Remove(key))
        {
            return;
        }

        HudCollapse.Save(SettingsFilePath, _collapsedHud);
        ApplyHudCollapse(key);
        // Mission e booster stanno nella barra in alto, che va riadattata.
        if (key == "mission" || key == "booster")
        {
            FitTopBarDeferred();
        }
    }

    /// <summary>
    /// Narrow layouts give the quest tracker and the booster panel a minimum width of 190;
    /// otherwise 240. The booster panel is found as its label's grandparent.
    /// </summary>
    private void ApplyTopBarPanelWidths()
    {
        var narrow = IsResponsiveNarrow();
        _questTracker.CustomMinimumSize = new Vector2(narrow ? 190 : 240, 0);
        ((Control)_boosterHud.GetParent().GetParent()).CustomMinimumSize = new Vector2(
            narrow ? 190 : 240,
            0);
    }
}
