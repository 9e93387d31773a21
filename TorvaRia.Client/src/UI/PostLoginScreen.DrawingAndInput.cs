/*
 * Draws the in-world HUD overlays and sends keyboard, mouse and touch input to gameplay actions.
 * _Draw does nothing until the client is in the world and has a local position snapshot. It then
 * layers touch controls, radiation alerts, an event banner, the mobile radar and the minimap. The
 * banner is placed around the rectangles that other HUD parts occupy, and its final position sets
 * _abilityTimerTop. _Input checks events in a fixed priority order, and the first branch that
 * matches ends the call. Touch handling keeps per-finger state (a move finger, a fire finger and
 * pending taps), which UpdateTouchControls turns into throttled movement sends and aim updates
 * each frame.
 */
using System;
using System.Collections.Generic;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen
{
    public override void _Draw()
    {
        // Nothing is drawn without a network service or before the client enters the world, so the
        // overlays never read sector state that has not been set up.
        if (_networkService == null || !_networkService.Client.IsInWorld)
        {
            return;
        }

        NetworkClient client = _networkService.Client;
        ClientPlayerSpatialState? localState = client.LocalPlayerSpatialState;
        // Every layer below places things relative to the local ship's X/Z position, so drawing
        // waits for the first snapshot.
        if (localState == null || !localState.HasSnapshot)
        {
            return;
        }

        // Touch controls are drawn first, so the alerts, banner, radar and minimap drawn later in
        // this call paint over them.
        DrawTouchControlsAndAim(client);
        bool irradiated = client.Radiation.InRadiation;
        bool narrow = IsResponsiveNarrow();
        float alertTop = AlertTop();
        SectorRadiationAlertView.Draw(this, Size, alertTop, narrow, client.Radiation, Time.GetTicksMsec() / 1000d);
        RadiationWarningSign.Draw(this, Size, alertTop, GetResponsiveMargin(), narrow, irradiated);

        double now = Time.GetTicksMsec() / 1000d;
        // The alert stack only grows when irradiated. For example, with alertTop 40 the value is
        // 40 plus the alert height plus a 6-pixel gap; otherwise it is 40.
        float belowAlerts = alertTop + (irradiated ? SectorRadiationAlertView.Height(narrow) + 6f : 0f);
        List<ServerEventTimer> events = client.ServerEvents.Visible(now);
        Rect2 banner = default;
        RiftActiveRun riftActive = default;
        int riftSeconds = 0;
        // A rift run only counts while the player is in a rift slot sector, and only if the rift
        // tracker reports an active run at this time.
        bool riftRun = SectorTopology.IsRiftSlot(client.CurrentSectorId)
            && client.Rift.TryGetActive(now, out riftActive, out riftSeconds);

        if (events.Count > 0 || riftRun)
        {
            List<BannerSpan[]>? detail;
            // Only one detail block is shown, chosen in this priority: rift run, sector invasion,
            // faction boss, then spaceball (Central only). If none of these applies there is no
            // detail and only the event list is built.
            if (riftRun)
            {
                // Lives are shown as 0 when the run's gate is unknown or not yet placed.
                int lives = client.Rift.TryGetGate(riftActive.RiftNetworkId, out RiftGateState gate) && gate.Placed
                    ? RiftText.LivesTotal(gate)
                    : 0;
                detail = ServerEventBannerView.Plain(ServerEventBannerView.RiftLines(riftActive, riftSeconds, lives), null);
            }
            else if (client.Invasions.TryGet(client.CurrentSectorId, now, out InvasionStatePacket invasion, out double invasionSeconds))
            {
                detail = ServerEventBannerView.Plain(ServerEventBannerView.InvasionLines(invasion, invasionSeconds), null);
            }
            else if (client.FactionBosses.TryGet(client.CurrentSectorId, out FactionBossStatePacket boss))
            {
                detail = ServerEventBannerView.Plain(
                    ServerEventBannerView.FactionBossLines(boss, new Vector2(localState.Position.X, localState.Position.Z)),
                    null);
            }
            else if (client.CurrentSectorId == SectorId.Central && client.Spaceball.TryGet(now, out SpaceballStatePacket ball, out double ballSeconds))
            {
                // When the account faction is not known, faction value 0 is passed to the
                // spaceball rows.
                FactionId faction = (FactionId)(client.TryGetAccountFaction(out AccountFactionStatePacket account)
                    ? (byte)account.Faction
                    : (byte)0);
                detail = SpaceballVisuals.Rows(ball, ballSeconds, faction, client.Spaceball.LastScorer);
            }
            else
            {
                detail = null;
            }

            ServerEventBannerView.Layout? layout = null;
            // The placement callback receives a candidate width and must return the banner height
            // for that width. The closure builds the layout as a side effect, so `layout` holds
            // whatever the callback built most recently, which is what gets drawn.
            banner = PlaceEventBanner(width =>
            {
                (string, string, Color, Color)? header = riftRun
                    ? ServerEventBannerView.RiftHeader(riftActive, riftSeconds)
                    : null;
                layout = ServerEventBannerView.Build(events, client.CurrentSectorId, detail, width, narrow, header);
                return layout.Size.Y;
            });
            // A zero-width result means placement found no room, and then no banner is drawn.
            if (banner.Size.X > 0f && layout != null)
            {
                ServerEventBannerView.Draw(this, layout, banner.Position);
            }
        }

        // The ability timer drops below the banner only when the banner intrudes into the centre
        // column below the alerts. Otherwise it sits directly under the alerts.
        _abilityTimerTop = EventBannerReachesCentre(banner, belowAlerts)
            ? AbilityTimerView.TopBelow(banner.Position.Y, banner.Size.Y)
            : belowAlerts;

        Rect2 radar = MobileRadarRect();
        if (radar.Size.X > 0f)
        {
            DrawMobileRadar(radar, client, localState);
        }

        // A zero-width minimap rectangle means the minimap is hidden. This is the last layer, so
        // returning here skips only the minimap.
        Rect2 map = GetMinimapRect();
        if (map.Size.X <= 0f)
        {
            return;
        }

        DrawMinimapLayers(this, map, client, localState, irradiated);
    }

    /// <summary>
    /// Builds the screen minus the safe-area insets and collects the rectangles the banner must
    /// avoid: the top bar, the mobile vitals, the radar and the minimap panel. Only visible or
    /// non-empty rectangles are added, and the search itself is left to
    /// ServerEventBannerView.Place.
    /// </summary>
    private Rect2 PlaceEventBanner(Func<float, float> heightFor)
    {
        var safeArea = new Rect2(
            _safeInsets.Left,
            _safeInsets.Top,
            Size.X - _safeInsets.Left - _safeInsets.Right,
            Size.Y - _safeInsets.Top - _safeInsets.Bottom);
        // At most four rectangles are added below, hence the capacity.
        var occupied = new List<Rect2>(4);
        if (_hudTopBar.IsVisibleInTree())
        {
            occupied.Add(_hudTopBar.GetGlobalRect());
        }

        if (_mobileVitals != null && _mobileVitals.IsVisibleInTree())
        {
            occupied.Add(_mobileVitals.GetGlobalRect());
        }

        Rect2 radar = MobileRadarRect();
        if (radar.Size.X > 0f)
        {
            occupied.Add(radar);
        }

        Rect2 map = GetMinimapRect();
        if (map.Size.X > 0f)
        {
            // The avoided area is the minimap's panel rectangle derived from the map rectangle,
            // not the bare map rectangle.
            occupied.Add(SectorMinimapView.PanelRect(map));
        }

        return ServerEventBannerView.Place(safeArea, GetResponsiveMargin(), occupied, EventCentreColumn(), heightFor);
    }

    /// <summary>
    /// The centre column is a horizontally centred strip up to ActionFeedbackWidth wide. It runs
    /// from the alert top down to half the screen height, and its height is clamped to at least 0.
    /// For example, on a 1280-wide screen with a width of 400 it starts at x = 440.
    /// </summary>
    private Rect2 EventCentreColumn()
    {
        float width = MathF.Min(ActionFeedbackWidth, Size.X);
        return new Rect2((Size.X - width) * 0.5f, AlertTop(), width, MathF.Max(0f, Size.Y * 0.5f - AlertTop()));
    }

    /// <summary>
    /// A banner counts as reaching the centre when it exists, its right edge passes the column's
    /// left edge, and its bottom lies below the given top.
    /// </summary>
    private bool EventBannerReachesCentre(Rect2 banner, float top)
    {
        return banner.Size.X > 0f
            && banner.End.X > EventCentreColumn().Position.X
            && banner.End.Y > top;
    }

    /// <summary>
    /// Runs the same placement as drawing does, so external checks see the banner exactly where
    /// _Draw would put it.
    /// </summary>
    internal Rect2 EventBannerRectForProbes(Func<float, float> heightFor) => PlaceEventBanner(heightFor);

    /// <summary>
    /// The radar only exists in the mobile layout, as a fixed 124-pixel square at the top right
    /// inside the margin and safe insets. For example, with Size.X 800, margin 16 and no right
    /// inset it starts at x = 660.
    /// </summary>
    private Rect2 MobileRadarRect()
    {
        if (!IsMobileLayout)
        {
            return default;
        }

        float margin = GetResponsiveMargin();
        return new Rect2(Size.X - margin - _safeInsets.Right - 124f, margin + _safeInsets.Top, 124f, 124f);
    }

    internal Rect2 MobileRadarRectForProbes => MobileRadarRect();

    /// <summary>
    /// The hit test is circular: only points within half the square's width of its centre count, so
    /// the square's corners do not open the radar.
    /// </summary>
    private bool IsOnMobileRadar(Vector2 position)
    {
        Rect2 radar = MobileRadarRect();
        return radar.Size.X > 0f && position.DistanceTo(radar.GetCenter()) <= radar.Size.X * 0.5f;
    }

    /// <summary>
    /// The layers are drawn in order: frame, gates, rift markers, contacts, faction allies, group
    /// members, and the local ship last, so the ship is never covered by dots.
    /// </summary>
    private void DrawMobileRadar(Rect2 radar, NetworkClient client, ClientPlayerSpatialState localState)
    {
        Vector2 centre = radar.GetCenter();
        float radius = radar.Size.X * 0.5f;
        Vector2 self = new(localState.Position.X, localState.Position.Z);
        MobileRadarView.DrawFrame(this, centre, radius);
        MobileRadarView.DrawGates(this, centre, radius, self, client.CurrentSectorId);
        RiftGateVisuals.DrawRadar(this, centre, radius, self, RiftGateVisuals.Markers(client.CurrentSectorId, client.Rift, RiftFaction(client)));
        foreach ((Vector2 contact, _) in SectorMinimapRadar.Contacts(client, self))
        {
            MobileRadarView.DrawDot(this, centre, radius, self, contact, SectorMinimapView.ContactColor);
        }

        foreach (Vector2 ally in SectorMinimapRadar.FactionAllies(client, self))
        {
            MobileRadarView.DrawDot(this, centre, radius, self, ally, SectorMinimapView.FactionAllyColor);
        }

        foreach (Vector2 member in SectorMinimapRadar.GroupMembers(client, self))
        {
            MobileRadarView.DrawDot(this, centre, radius, self, member, SectorMinimapView.GroupMemberColor);
        }

        // Heading is the negated visual yaw with the mesh's yaw offset removed, the same formula
        // the minimap marker uses.
        float heading = -(_localPlayerVisual.Rotation.Y - PlayerShipYawOffset(_localPlayerMesh.Mesh));
        MobileRadarView.DrawSelf(this, centre, heading);
    }

    /// <summary>
    /// Uses the same layering idea as the radar, with the local marker drawn last so it stays on
    /// top of every other marker.
    /// </summary>
    private void DrawMinimapLayers(CanvasItem canvas, Rect2 map, NetworkClient client, ClientPlayerSpatialState localState, bool irradiated)
    {
        Vector2 self = new(localState.Position.X, localState.Position.Z);
        SectorMinimapView.Draw(canvas, map, client.CurrentSectorId, self, irradiated, RiftGateVisuals.SectorLabel(client.CurrentSectorId, client.Rift));
        RiftGateVisuals.DrawMinimap(canvas, map, RiftGateVisuals.Markers(client.CurrentSectorId, client.Rift, RiftFaction(client)));
        if (TryGetNavigationTarget(client, self, out Vector2 navigationTarget))
        {
            SectorMinimapView.DrawNavigationLine(canvas, map, self, navigationTarget);
        }

        if (client.TryGetEncryptedCacheMarkers(out EncryptedCacheMarker[] caches))
        {
            SectorMinimapView.DrawEncryptedCaches(canvas, map, caches);
        }

        // The spaceball is only tracked in the Central sector.
        if (client.CurrentSectorId == SectorId.Central && client.Spaceball.TryGet(Time.GetTicksMsec() / 1000d, out SpaceballStatePacket ball, out _))
        {
            SectorMinimapView.DrawSpaceball(canvas, map, ball);
        }

        // The boss marker only appears while the boss phase is Running, even when state for the
        // sector exists.
        if (client.FactionBosses.TryGet(client.CurrentSectorId, out FactionBossStatePacket boss) && boss.Phase == FactionBossPhase.Running)
        {
            SectorMinimapView.DrawFactionBoss(canvas, map, new Vector2(boss.BossX, boss.BossZ), SpaceMapView.FactionColor(client.CurrentSectorId));
        }

        SectorMinimapView.DrawGateMarkers(canvas, map, client.CurrentSectorId, MissionGatesHighlighted(client));
        foreach ((Vector2 contact, _) in SectorMinimapRadar.Contacts(client, self))
        {
            SectorMinimapView.DrawContact(canvas, map, contact);
        }

        foreach (Vector2 ally in SectorMinimapRadar.FactionAllies(client, self))
        {
            SectorMinimapView.DrawFactionAlly(canvas, map, ally);
        }

        foreach (Vector2 member in SectorMinimapRadar.GroupMembers(client, self))
        {
            SectorMinimapView.DrawGroupMember(canvas, map, member);
        }

        ulong nowMsec = Time.GetTicksMsec();
        foreach ((GroupPingPacket ping, ulong sentAt) in client.GroupMarkers.ActivePings(client.CurrentSectorId, nowMsec))
        {
            // No sender label is shown for the player's own pings or for senders whose identity
            // has not been received.
            string sender = ping.SenderPlayerEntityId == client.PlayerEntityId
                ? string.Empty
                : client.TryGetPlayerIdentity(ping.SenderPlayerEntityId, out PlayerIdentityPacket identity)
                    ? identity.Username
                    : string.Empty;
            SectorMinimapView.DrawGroupPing(canvas, map, new Vector2(ping.X, ping.Z), sentAt, sender);
        }

        // The group target is drawn only when both the target record and its current position
        // resolve.
        if (client.GroupMarkers.TryGetTarget(client.CurrentSectorId, nowMsec, out GroupTargetPacket target)
            && TryGetGroupTargetPosition(client, target, out Vector2 targetPosition))
        {
            SectorMinimapView.DrawGroupTarget(canvas, map, targetPosition);
        }

        float heading = -(_localPlayerVisual.Rotation.Y - PlayerShipYawOffset(_localPlayerMesh.Mesh));
        SectorMinimapView.DrawLocalMarker(canvas, map, self, heading, irradiated);
    }

    /// <summary>
    /// Each branch below that acts on an event returns, so earlier checks take priority over later
    /// ones.
    /// </summary>
    public override void _Input(InputEvent inputEvent)
    {
        // While the control panel is open it takes all input. Only a fresh Escape press closes it
        // and is consumed; any other event returns unhandled.
        if (_controlPanel.Visible)
        {
            if (inputEvent is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
            {
                _controlPanel.Close();
                GetViewport().SetInputAsHandled();
            }

            return;
        }

        // Minimap dragging is checked before every other input, so an active drag is never read as
        // a click or a tap.
        if (HandleMinimapDrag(inputEvent))
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        if (inputEvent is InputEventScreenTouch touch)
        {
            // Device -1 marks Godot's emulated events (touch from mouse, mouse from touch).
            // Skipping them keeps one gesture from being handled twice.
            if (touch.Device != -1)
            {
                HandleTouch(touch);
            }

            return;
        }

        if (inputEvent is InputEventScreenDrag drag)
        {
            if (drag.Device != -1)
            {
                HandleTouchDrag(drag);
            }

            return;
        }

        // While any of these text fields has focus, key events return unhandled so that typing
        // never triggers the hotkeys below.
        if (inputEvent is InputEventKey
            && ((_chatInput != null && _chatInput.HasFocus())
                || (_groupPanel != null && _groupPanel.HasTextInputFocus)
                || (_clanSearchTag != null && _clanSearchTag.HasFocus())
                || (_clanNameInput != null && _clanNameInput.HasFocus())
                || (_clanTagInput != null && _clanTagInput.HasFocus())
                || (_clanTargetUsername != null && _clanTargetUsername.HasFocus())))
        {
            return;
        }

        // Hotkeys fire only on the first press, not on key repeat, and only in the world. Module
        // slot keys are checked before ammo keys, so a key listed in ModuleSlots.Keys never
        // reaches the ammo bar.
        if (inputEvent is InputEventKey { Pressed: true, Echo: false } key && _networkService.Client.IsInWorld)
        {
            if (key.Keycode == Key.F3)
            {
                _smoothness.Toggle();
                GetViewport().SetInputAsHandled();
                return;
            }

            if (key.Keycode == Key.Tab)
            {
                SelectNearestNpcTarget();
                GetViewport().SetInputAsHandled();
                return;
            }

            if (key.Keycode == Key.V)
            {
                SelectNearestPlayerTarget();
                GetViewport().SetInputAsHandled();
                return;
            }

            int moduleSlot = Array.IndexOf(ModuleSlots.Keys, key.Keycode);
            if (moduleSlot >= 0)
            {
                UseModuleSlot(moduleSlot);
                GetViewport().SetInputAsHandled();
                return;
            }

            if (key.Keycode == Key.C)
            {
                RequestConfigSwitch();
                GetViewport().SetInputAsHandled();
                return;
            }

            if (key.Keycode == Key.H)
            {
                RequestCpu(CpuEffect.HomeJump);
                GetViewport().SetInputAsHandled();
                return;
            }

            if (key.Keycode == Key.F)
            {
                ToggleSelectedFire();
                GetViewport().SetInputAsHandled();
                return;
            }

            if (key.Keycode == Key.R)
            {
                TryLaunchSelectedMissile();
                GetViewport().SetInputAsHandled();
                return;
            }

            if (key.Keycode == Key.J)
            {
                // J prefers gate travel when a gate is in range, and then the rift check is
                // skipped. With no gate in range it tries the context rift, and gate travel is
                // still attempted if that fails.
                if (NearestGateInRange(_networkService.Client) != GateId.None || !TryUseContextRift())
                {
                    TrySendNearestGateTravel();
                }

                GetViewport().SetInputAsHandled();
                return;
            }

            if (key.Keycode == Key.G)
            {
                ShareSelectedTargetWithGroup();
                GetViewport().SetInputAsHandled();
                return;
            }

            if (key.Keycode == Key.M)
            {
                ToggleQuestTracker();
                GetViewport().SetInputAsHandled();
                return;
            }

            int ammoSlot = AmmoSlotOfKey(key.Keycode);
            if (ammoSlot >= 0)
            {
                _ammoBar.Activate(ammoSlot);
                GetViewport().SetInputAsHandled();
                return;
            }
        }

        // The wheel zooms the camera only over the world preview, and never over the minimap or
        // HUD controls.
        if (inputEvent is InputEventMouseButton { Pressed: true } wheel
            && wheel.Device != -1
            && (wheel.ButtonIndex == MouseButton.WheelUp || wheel.ButtonIndex == MouseButton.WheelDown)
            && _networkService.Client.IsInWorld
            && _worldPreview.GetGlobalRect().HasPoint(wheel.Position)
            && !GetMinimapRect().HasPoint(wheel.Position)
            && !IsPointerOverHud(wheel.Position))
        {
            PlanarWorldCamera.Zoom(_previewCamera, wheel.ButtonIndex == MouseButton.WheelUp);
            GetViewport().SetInputAsHandled();
            return;
        }

        // A right click on the minimap sends a map ping at that point.
        if (inputEvent is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right } rightClick
            && rightClick.Device != -1
            && _networkService.Client.IsInWorld
            && GetMinimapRect().HasPoint(rightClick.Position))
        {
            TrySendMinimapPing(rightClick.Position);
            GetViewport().SetInputAsHandled();
            return;
        }

        // From here on only non-emulated left-button presses and releases are handled.
        if (inputEvent is not InputEventMouseButton { ButtonIndex: MouseButton.Left } click || click.Device == -1)
        {
            return;
        }

        // A press on a mobile pad is consumed and stops any cursor-follow movement.
        if (click.Pressed && _networkService.Client.IsInWorld && TryPressMobilePad(click.Position))
        {
            _isFollowingCursor = false;
            GetViewport().SetInputAsHandled();
            return;
        }

        // Clicks over the HUD stop cursor following but are left unhandled so the HUD controls
        // still receive them.
        if (IsPointerOverHud(click.Position))
        {
            _isFollowingCursor = false;
            return;
        }

        // On release, a drag-to-move sends one last destination at the release point, then
        // following stops.
        if (!click.Pressed)
        {
            if (_isFollowingCursor)
            {
                TrySendCursorDestination(click.Position);
            }

            _isFollowingCursor = false;
            return;
        }

        if (!_networkService.Client.IsInWorld)
        {
            return;
        }

        // A press on the radar opens the expanded minimap instead of moving the ship.
        if (IsOnMobileRadar(click.Position))
        {
            _isFollowingCursor = false;
            _minimapExpanded.Open();
            return;
        }

        if (GetMinimapRect().HasPoint(click.Position))
        {
            _isFollowingCursor = false;
            TrySendMinimapDestination(click.Position);
            return;
        }

        if (!_hasPreviewCameraFocus)
        {
            return;
        }

        // Pick priority within a 20-pixel radius is drop, then resource, then NPC. The first one
        // that succeeds ends the click without starting movement.
        if (TrySendDropPickupAtPreviewPosition(click.Position, 20f)
            || TrySendResourceCollectAtPreviewPosition(click.Position, 20f)
            || TrySelectNpcAtPreviewPosition(click.Position, 20f))
        {
            _isFollowingCursor = false;
            GetViewport().SetInputAsHandled();
            return;
        }

        // Cursor following starts only if the first destination was sent, and the send accumulator
        // restarts from this press.
        _isFollowingCursor = TrySendCursorDestination(click.Position);
        _destinationSendAccumulator = 0d;
    }

    /// <summary>
    /// Number keys from the top row or the keypad map to slots 0 to 8 by offset, but slots from 7
    /// up are rejected, so only keys 1 to 7 pick ammo. For example, Key8 gives 7, which returns -1.
    /// </summary>
    private static int AmmoSlotOfKey(Key key)
    {
        int slot = key switch
        {
            >= Key.Kp1 and <= Key.Kp9 => (int)(key - Key.Kp1),
            >= Key.Key1 and <= Key.Key9 => (int)(key - Key.Key1),
            _ => -1,
        };
        return slot >= 7 ? -1 : slot;
    }

    /// <summary>
    /// Assigns each new finger to the move stick, the fire stick or a pending world tap, and turns
    /// each release into a stop, a tap or nothing.
    /// </summary>
    private void HandleTouch(InputEventScreenTouch touch)
    {
        if (!_networkService.Client.IsInWorld)
        {
            return;
        }

        if (touch.Pressed && IsOnMobileRadar(touch.Position))
        {
            _minimapExpanded.Open();
            return;
        }

        if (touch.Pressed && TryPressMobilePad(touch.Position))
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        if (touch.Pressed && IsPointerOverHud(touch.Position))
        {
            return;
        }

        // Any touch that gets this far makes the touch controls visible.
        _touchControlsVisible = true;
        // In the mobile layout the left half of the screen claims the move finger and the right
        // half claims the fire finger, each only if that role is free. The stick is not engaged
        // until the finger drags past 24 pixels, so a quick touch can still become a tap.
        if (touch.Pressed && IsMobileLayout)
        {
            _isFollowingCursor = false;
            bool leftHalf = touch.Position.X < Size.X * 0.5f;
            if (leftHalf && _moveTouchIndex < 0)
            {
                _moveTouchIndex = touch.Index;
                _moveTouchStart = touch.Position;
                _moveTouchPosition = touch.Position;
                _moveTouchEngaged = false;
            }
            else if (!leftHalf && _fireTouchIndex < 0)
            {
                _fireTouchIndex = touch.Index;
                _fireTouchStart = touch.Position;
                _fireTouchPosition = touch.Position;
                _fireTouchEngaged = false;
            }
            else
            {
                _pendingWorldTouches[touch.Index] = touch.Position;
            }
        }
        else if (touch.Pressed)
        {
            _isFollowingCursor = false;
            float joystickReachSquared = TouchJoystickActivationRadius * TouchJoystickActivationRadius;
            if (touch.Position.DistanceSquaredTo(GetTouchJoystickCenter(true)) <= joystickReachSquared)
            {
                if (_moveTouchIndex < 0)
                {
                    _moveTouchIndex = touch.Index;
                    _moveTouchStart = touch.Position;
                    _moveTouchPosition = touch.Position;
                    _moveTouchEngaged = true;
                }
            }
            else if (touch.Position.DistanceSquaredTo(GetTouchJoystickCenter(false)) <= joystickReachSquared)
            {
                if (_fireTouchIndex < 0)
                {
                    _fireTouchIndex = touch.Index;
                    _fireTouchStart = touch.Position;
                    _fireTouchPosition = touch.Position;
                    _fireTouchEngaged = true;
                }
            }
            else
            {
                _pendingWorldTouches[touch.Index] = touch.Position;
            }
        }
        else if (touch.Index == _moveTouchIndex)
        {
            _moveTouchIndex = -1;
            // An engaged move finger sends zero movement on release so the ship stops. An
            // unengaged one is treated as a tap where it lifted.
            if (_moveTouchEngaged)
            {
                _networkService.Client.SendMovementInput(0f, 0f, 0f);
            }
            else if (!IsPointerOverHud(touch.Position))
            {
                HandleWorldTap(touch.Position);
            }
        }
        else if (touch.Index == _fireTouchIndex)
        {
            _fireTouchIndex = -1;
            if (!_fireTouchEngaged && !IsPointerOverHud(touch.Position))
            {
                HandleWorldTap(touch.Position);
            }
        }
        else
        {
            // Other releases only matter for pending touches. 576 is 24 squared, so a tap counts
            // only if the finger moved no more than 24 pixels.
            if (!_pendingWorldTouches.Remove(touch.Index, out Vector2 pressedAt))
            {
                return;
            }

            if (pressedAt.DistanceSquaredTo(touch.Position) <= 576f && !IsPointerOverHud(touch.Position))
            {
                HandleWorldTap(touch.Position);
            }
        }

        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Stick fingers update their position and become engaged once they move more than 24 pixels
    /// from where they started. Engagement is sticky because of |=.
    /// </summary>
    private void HandleTouchDrag(InputEventScreenDrag drag)
    {
        if (drag.Index == _moveTouchIndex)
        {
            _moveTouchPosition = drag.Position;
            _moveTouchEngaged |= _moveTouchStart.DistanceSquaredTo(drag.Position) > 576f;
        }
        else if (drag.Index == _fireTouchIndex)
        {
            _fireTouchPosition = drag.Position;
            _fireTouchEngaged |= _fireTouchStart.DistanceSquaredTo(drag.Position) > 576f;
        }
        else
        {
            // A pending touch that moves more than 24 pixels is dropped, and its release is later
            // ignored. These drags return unhandled.
            if (_pendingWorldTouches.TryGetValue(drag.Index, out Vector2 pressedAt)
                && pressedAt.DistanceSquaredTo(drag.Position) > 576f)
            {
                _pendingWorldTouches.Remove(drag.Index);
            }

            return;
        }

        _touchControlsVisible = true;
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// A tap on the minimap sets a destination. In the world preview the closest tappable kind
    /// decides the action, and if that action fails the tap becomes a move order.
    /// </summary>
    private void HandleWorldTap(Vector2 position)
    {
        if (GetMinimapRect().HasPoint(position))
        {
            TrySendMinimapDestination(position);
            return;
        }

        if (!_hasPreviewCameraFocus || !_worldPreview.GetGlobalRect().HasPoint(position))
        {
            return;
        }

        bool handled = FindClosestWorldTapTarget(position) switch
        {
            WorldTapTarget.Drop => TrySendDropPickupAtPreviewPosition(position, DropTouchTargetRadius),
            WorldTapTarget.Resource => TrySendResourceCollectAtPreviewPosition(position, TouchTargetRadius),
            WorldTapTarget.Npc => TrySelectNpcAtPreviewPosition(position, TouchTargetRadius),
            _ => false,
        };
        if (!handled)
        {
            TrySendCursorDestination(position);
        }
    }

    /// <summary>
    /// Candidates are scored by screen distance divided by a per-kind scale against a
    /// TouchTargetRadius threshold. For example, a drop at 1.5 radii scores about 0.86 radii and
    /// qualifies, while a resource at the same distance does not. Because only a strictly smaller
    /// score replaces the best, ties go to drops, then resources, then NPCs.
    /// </summary>
    private WorldTapTarget FindClosestWorldTapTarget(Vector2 position)
    {
        NetworkClient client = _networkService.Client;
        WorldTapTarget closest = WorldTapTarget.None;
        float closestDistanceSquared = TouchTargetRadius * TouchTargetRadius;
        foreach (KeyValuePair<uint, MeshInstance3D> drop in _dropVisuals)
        {
            if (drop.Value.Visible && client.Drops.ContainsKey(drop.Key))
            {
                ConsiderWorldTapTarget(drop.Value.GlobalPosition, WorldTapTarget.Drop, position, ref closest, ref closestDistanceSquared, 1.75f);
            }
        }

        foreach (KeyValuePair<uint, MeshInstance3D> resource in _resourceVisuals)
        {
            if (resource.Value.Visible
                && client.Resources.TryGetValue(resource.Key, out ResourceStatePacket resourceState)
                && resourceState.IsAvailable)
            {
                ConsiderWorldTapTarget(resource.Value.GlobalPosition, WorldTapTarget.Resource, position, ref closest, ref closestDistanceSquared, 1f);
            }
        }

        foreach (KeyValuePair<uint, MeshInstance3D> npc in _npcVisuals)
        {
            if (npc.Value.Visible
                && client.Npcs.TryGetValue(npc.Key, out ClientNpcSpatialState? npcSpatial)
                && npcSpatial.TryGetState(out NpcStatePacket npcState)
                && npcState.State == NpcLifecycleState.Active)
            {
                // NPCs are aimed at a point raised 0.45 units, and their scale comes from the pick
                // radius computed for that mesh relative to the base radius.
                Vector3 aimPoint = npc.Value.GlobalPosition + Vector3.Up * 0.45f;
                ConsiderWorldTapTarget(aimPoint, WorldTapTarget.Npc, position, ref closest, ref closestDistanceSquared,
                    NpcPickRadius(npc.Value, aimPoint, TouchTargetRadius) / TouchTargetRadius);
            }
        }

        return closest;
    }

    private void ConsiderWorldTapTarget(Vector3 worldPosition, WorldTapTarget target, Vector2 tapPosition, ref WorldTapTarget closest, ref float closestDistanceSquared, float radiusScale = 1f)
    {
        // Points that cannot be projected to the screen are skipped.
        if (!TryProjectWorldToScreen(worldPosition, out Vector2 screenPosition))
        {
            return;
        }

        float distanceSquared = screenPosition.DistanceSquaredTo(tapPosition) / (radiusScale * radiusScale);
        if (distanceSquared < closestDistanceSquared)
        {
            closest = target;
            closestDistanceSquared = distanceSquared;
        }
    }

    /// <summary>
    /// Movement is sent at most once per TouchMovementSendIntervalSeconds while an engaged move
    /// finger is down. The accumulator is reset to zero rather than reduced, so any leftover time
    /// is discarded.
    /// </summary>
    private void UpdateTouchControls(double delta)
    {
        _touchMovementAccumulator += delta;
        if (_moveTouchIndex >= 0 && _moveTouchEngaged && _touchMovementAccumulator >= TouchMovementSendIntervalSeconds)
        {
            _touchMovementAccumulator = 0d;
            Vector2 direction = GetTouchJoystickVector(_moveTouchStart, _moveTouchPosition);
            _networkService.Client.SendMovementInput(direction.X, 0f, direction.Y);
        }

        SyncTouchAimLock();
        if (_fireTouchIndex >= 0 && _fireTouchEngaged)
        {
            UpdateTouchAim();
        }
    }

    /// <summary>
    /// Returns the stick offset scaled to at most unit length. For example, with a radius of 60, an
    /// offset of (90, 0) becomes (1, 0) and an offset of (30, 0) becomes (0.5, 0).
    /// </summary>
    private Vector2 GetTouchJoystickVector(Vector2 start, Vector2 position)
    {
        Vector2 offset = position - start;
        if (offset.Length() > TouchJoystickRadius)
        {
            offset = offset.Normalized() * TouchJoystickRadius;
        }

        return offset / TouchJoystickRadius;
    }

    /// <summary>
    /// Clears a touch-aim lock once the requested fire target differs from the locked id, so aim
    /// never stays locked on a target that was deselected or replaced.
    /// </summary>
    private void SyncTouchAimLock()
    {
        if (_touchAimNpcTargetId != 0u && _requestedNpcFireTargetId != _touchAimNpcTargetId)
        {
            _touchAimNpcTargetId = 0u;
        }

        if (_touchAimPlayerTargetId != 0u && _requestedFireTargetId != _touchAimPlayerTargetId)
        {
            _touchAimPlayerTargetId = 0u;
        }
    }
}
