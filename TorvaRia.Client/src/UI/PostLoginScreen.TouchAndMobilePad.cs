/*
 * Drives the touch and mobile side of the in-world HUD: the fire joystick's soft aim lock with its
 * cone and lock flash, joystick placement, the context gate, rift or home-jump action, the
 * rearrangeable mobile action pad, and missile and fire commands. Touch aim turns the fire
 * joystick vector into screen-space candidates relative to the own ship, picks one through
 * TouchAim.TryPick and sends a start-fire request. The lock, selected and requested target-id
 * fields are shared by UpdateTouchAim, StopTouchFire, ToggleSelectedFire, the missile launchers
 * and TrySelectNpcAtPreviewPosition. Pad cells are strings resolved as ammo, then ability, then
 * module, then a fixed command name, in the same order for describing, naming and invoking a cell.
 * World positions reach the screen through the preview camera, scaled from the world viewport size
 * to the preview control's global rectangle.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen
{
    /// <summary>
    /// Re-evaluates the soft lock from the fire joystick each time it is called. A new target first
    /// stops any running fire and then starts fire on the new target, so only one fire stream is
    /// requested at a time.
    /// </summary>
    private void UpdateTouchAim()
    {
        var aim = GetTouchJoystickVector(_fireTouchStart, _fireTouchPosition);
        // Deflection under 0.2 is a dead zone: the current lock is left as it is rather than
        // cleared.
        if (aim.Length() < 0.2f)
            return;
        // No candidate in the aim direction drops the lock and stops firing at once, without
        // waiting for the throttle.
        if (!TryFindTouchAimTarget(aim, out uint npcId, out uint playerId))
        {
            StopTouchFire();
            return;
        }
        // This equality check runs before the throttle, so re-picking the locked target never uses
        // up a 250 ms window.
        if (npcId == _touchAimNpcTargetId && playerId == _touchAimPlayerTargetId)
            return;

        // The reticle ray sweeps across many candidates as it moves. Throttle
        // lock changes so it cannot flood the server, and skip when unchanged.
        ulong nowMs = Time.GetTicksMsec();
        if (nowMs < _touchAimNextSwitchMilliseconds)
            return;
        // Example: a switch at 1000 ms sets the next allowed switch to 1250 ms, so a different
        // pick at 1100 ms is ignored and retried on a later call.
        _touchAimNextSwitchMilliseconds = nowMs + 250;

        StopTouchFire();
        var client = _networkService.Client;
        // Restarts the 0.5 s lock flash that DrawTouchControlsAndAim fades out.
        _touchAimShownMilliseconds = nowMs;
        // TryFindTouchAimTarget sets at most one of the two ids. If the send returns false, the
        // lock fields keep the zeros StopTouchFire wrote.
        if (npcId != 0 && client.SendNpcFireRequest(CombatFireAction.Start, npcId))
        {
            _touchAimNpcTargetId = npcId;
            // Selection is mirrored so fire toggling and missile launches aim at the same target
            // the touch lock chose.
            _selectedNpcTargetId = npcId;
            _selectedCombatTargetId = 0;
            _requestedNpcFireTargetId = npcId;
        }
        else if (playerId != 0 && client.SendCombatFireRequest(CombatFireAction.Start, playerId))
        {
            _touchAimPlayerTargetId = playerId;
            _selectedCombatTargetId = playerId;
            _selectedNpcTargetId = 0;
            _requestedFireTargetId = playerId;
        }
    }
    /// <summary>
    /// Sends a stop only for a fire stream with an outstanding request. It then clears the
    /// requested and lock ids even if a send fails. The selected targets are kept.
    /// </summary>
    private void StopTouchFire()
    {
        var client = _networkService.Client;
        if (_requestedNpcFireTargetId != 0) client.SendNpcFireRequest(CombatFireAction.Stop, 0);
        if (_requestedFireTargetId != 0) client.SendCombatFireRequest(CombatFireAction.Stop, 0);
        _requestedNpcFireTargetId = 0;
        _requestedFireTargetId = 0;
        _touchAimNpcTargetId = 0;
        _touchAimPlayerTargetId = 0;
    }
    /// <summary>
    /// Returns false when the own ship is hidden or does not project inside the preview, because
    /// every candidate is measured from the ship's screen position.
    /// </summary>
    private bool TryFindTouchAimTarget(Vector2 aim, out uint npcId, out uint playerId)
    {
        npcId = playerId = 0;
        if (!_localPlayerVisual.Visible ||
            !TryProjectWorldToScreen(_localPlayerVisual.GlobalPosition, out var ownScreen))
            return false;
        var client = _networkService.Client;

        // Candidate generation stays here: only this screen knows which visuals
        // are visible and which remote ships are cloaked. The angular pick
        // itself is the pure TouchAim.TryPick.
        _touchAimCandidates.Clear();
        foreach (var npc in _npcVisuals)
        {
            // Only visible NPCs with a known state packet in the Active lifecycle state, and that
            // project into the preview, can be picked.
            if (!npc.Value.Visible ||
                !client.Npcs.TryGetValue(npc.Key, out var state) ||
                !state.TryGetState(out var packet) ||
                packet.State != NpcLifecycleState.Active ||
                !TryProjectWorldToScreen(npc.Value.GlobalPosition, out var npcScreen))
                continue;
            _touchAimCandidates.Add(new TouchAim.Candidate(npc.Key, false, npcScreen - ownScreen));
        }
        var groupPlayers = client.Groups.MemberPlayerEntityIds;
        foreach (var remote in _remotePlayerVisuals)
        {
            uint entityId = remote.Key;
            // Wrecks, cloaked ships, faction allies and members of the local group are never
            // offered as touch targets.
            if (!remote.Value.Visible ||
                (client.TryGetShipLifecycle(entityId, out var lifecycle) && lifecycle.State == ShipLifecycleState.Wreck) ||
                (client.TryGetShipCpuState(entityId, out var cpu) && cpu.Cloaked) ||
                SectorMinimapRadar.IsFactionAlly(client, entityId) ||
                groupPlayers.Contains(entityId) ||
                !TryProjectWorldToScreen(remote.Value.GlobalPosition, out var remoteScreen))
                continue;
            _touchAimCandidates.Add(new TouchAim.Candidate(entityId, true, remoteScreen - ownScreen));
        }
        // A player lock is preferred when both ids are set. The flag tells TryPick which kind of
        // id the current lock is.
        uint current = _touchAimPlayerTargetId != 0 ? _touchAimPlayerTargetId : _touchAimNpcTargetId;
        if (!TouchAim.TryPick(aim, _touchAimCandidates, current,
                _touchAimPlayerTargetId != 0, out var chosen))
            return false;
        if (chosen.IsPlayer)
            playerId = chosen.Id;
        else
            npcId = chosen.Id;
        return true;
    }

    /// <summary>
    /// UnprojectPosition gives viewport pixels, which are scaled into the preview control's
    /// rectangle. Example: a viewport of 640x360 shown in a rect at (100,50) sized 1280x720 maps
    /// (320,180) to (740,410). A point that lands outside the rect still sets screenPosition but
    /// returns false.
    /// </summary>
    private bool TryProjectWorldToScreen(Vector3 worldPosition, out Vector2 screenPosition)
    {
        screenPosition = default;
        if (_previewCamera.IsPositionBehind(worldPosition))
            return false;
        var rect = _worldPreview.GetGlobalRect();
        var viewport = _worldViewport.Size;
        if (rect.Size.X <= 0 || rect.Size.Y <= 0 || viewport.X <= 0 || viewport.Y <= 0)
            return false;
        var local = _previewCamera.UnprojectPosition(worldPosition);
        screenPosition = rect.Position + new Vector2(
            local.X * rect.Size.X / viewport.X,
            local.Y * rect.Size.Y / viewport.Y);
        return rect.HasPoint(screenPosition);
    }
    /// <summary>
    /// Draws only in the mobile layout. A joystick with a touch index of -1 is not drawn, and the
    /// cone appears only with the fire stick. The lock flash is a line and ring from the ship to
    /// the locked target, fading linearly over 0.5 s.
    /// </summary>
    private void DrawTouchControlsAndAim(NetworkClient client)
    {
        if (!IsMobileLayout) return;
        if (_moveTouchIndex >= 0)
            DrawTouchJoystick(_moveTouchStart, _moveTouchPosition, new Color(0.15f, 0.75f, 1f, 0.9f));
        if (_fireTouchIndex >= 0)
        {
            DrawTouchJoystick(_fireTouchStart, _fireTouchPosition, new Color(1f, 0.25f, 0.25f, 0.9f));
            DrawTouchAimCone();
        }
        // SyncTouchAimLock runs before the flash check, so the lock ids read below are the ones it
        // leaves.
        SyncTouchAimLock();
        float age = (Time.GetTicksMsec() - _touchAimShownMilliseconds) / 1000f;
        if (age >= 0.5f || (_touchAimNpcTargetId == 0 && _touchAimPlayerTargetId == 0) ||
            !TryProjectWorldToScreen(_localPlayerVisual.GlobalPosition, out var ownScreen))
            return;

        MeshInstance3D target = null;
        // The NPC lock is looked up first; UpdateTouchAim leaves at most one of the two ids set.
        if (_touchAimNpcTargetId != 0)
            _npcVisuals.TryGetValue(_touchAimNpcTargetId, out target);
        else
            _remotePlayerVisuals.TryGetValue(_touchAimPlayerTargetId, out target);
        if (target == null ||
            !TryProjectWorldToScreen(target.GlobalPosition, out var targetScreen))
            return;
        // Example: at an age of 0.25 s the alpha is 0.8 * (1 - 0.5) = 0.4, falling to 0 at 0.5 s.
        float alpha = 0.8f * (1f - age / 0.5f);
        DrawLine(ownScreen, targetScreen, new Color(1f, 0.2f, 0.2f, alpha), 1.5f, true);
        DrawCircle(targetScreen, 18f, new Color(1f, 0.2f, 0.2f, alpha), false, 1.5f, true);
    }
    /// <summary>
    /// True only when the last DrawTouchAimCone call drew the cone, for internal probes.
    /// </summary>
    internal bool TouchAimConeVisibleForProbes { get; private set; }
    private void DrawTouchAimCone()
    {
        // Reset first so that every early return reports the cone as hidden.
        TouchAimConeVisibleForProbes = false;
        if (!_fireTouchEngaged)
            return;
        var aim = GetTouchJoystickVector(_fireTouchStart, _fireTouchPosition);
        // This uses the same 0.2 dead zone as UpdateTouchAim, so the cone shows only while the aim
        // can change the lock.
        if (aim.Length() < 0.2f || !TryProjectWorldToScreen(_localPlayerVisual.GlobalPosition, out var ownScreen))
            return;

        // Ship-anchored: the sector is much larger than the viewport, so a
        // fixed radius would never include the targets beyond the edges that
        // the soft-lock feels towards.
        float length = MathF.Min(Size.X, Size.Y) * 0.48f;
        var arc = TouchAim.ConeArc(aim, length);
        var fill = new Color(1f, 0.2f, 0.2f, 0.17f);
        var clear = new Color(1f, 0.2f, 0.2f, 0f);
        Color[] fillColors = { fill, clear, clear };
        // Each pair of neighbouring arc points forms a triangle with the ship, so n arc points
        // give n-1 triangles. The vertex colours fade from the tinted fill at the ship to
        // transparent at the rim.
        for (int i = 0; i + 1 < arc.Length; i++)
            DrawPolygon(new[] { ownScreen, ownScreen + arc[i], ownScreen + arc[i + 1] }, fillColors);
        var edge = new Color(1f, 0.2f, 0.2f, 0.12f);
        // The edge lines stop at 70% of the cone length. The axis runs solid to half the length,
        // then faint to 0.8 of it (0.5 * 1.6).
        DrawLine(ownScreen, ownScreen + arc[0] * 0.7f, edge, 1f, true);
        DrawLine(ownScreen, ownScreen + arc[arc.Length - 1] * 0.7f, edge, 1f, true);
        var axis = aim.Normalized() * (length * 0.5f);
        DrawLine(ownScreen, ownScreen + axis, new Color(1f, 0.2f, 0.2f, 0.22f), 1f, true);
        DrawLine(ownScreen + axis, ownScreen + axis * 1.6f, new Color(1f, 0.2f, 0.2f, 0.088f), 1f, true);
        TouchAimConeVisibleForProbes = true;
    }
    /// <summary>
    /// Returns the resting centre of the left (move) or right (fire) joystick. Both are kept at
    /// least margin plus radius from the top.
    /// </summary>
    private Vector2 GetTouchJoystickCenter(bool left)
    {
        float margin = GetResponsiveMargin();
        // There is no grabbable border on Android: the system gesture area sits
        // on the screen edges (and the phone reports a zero safe area). A
        // thumb on a joystick anchored there starts a system gesture instead,
        // which is exactly the bottom-right "flick to dismiss the phone" bug.
        if (IsMobileLayout && !left)
            return new Vector2(
                Size.X - margin - _safeInsets.Right - TouchJoystickRadius,
                Size.Y - margin - _safeInsets.Bottom - TouchJoystickRadius);
        // The action-bar height is clamped at zero, then gains a 12 px gap and the bottom safe
        // inset.
        float actionHeight = MathF.Max(0f, _lastResponsiveActionMinimumSize.Y) + 12f + _safeInsets.Bottom;
        float leftX = margin + _safeInsets.Left + TouchJoystickRadius;
        // Outside the mobile right-stick case, the right stick sits at 76% of the width but no
        // nearer the middle than half the width plus its radius. It is capped so it stays inside
        // the right edge. Example: a width of 1000, radius 80, margin 20 and no inset give
        // min(900, max(760, 580)) = 760.
        float rightX = MathF.Min(
            Size.X - margin - _safeInsets.Right - TouchJoystickRadius,
            MathF.Max(Size.X * 0.76f, Size.X * 0.5f + TouchJoystickRadius));
        float topBarHeight = IsResponsiveNarrow() ? ResponsiveTopBarNarrowHeight : ResponsiveTopBarWideHeight;
        float fallbackY = Size.Y - margin - actionHeight - topBarHeight - TouchJoystickRadius - 14f;
        Rect2 minimap = GetMinimapRect();
        // With a minimap, the left stick sits above it with a 30 px and a 12 px gap. Otherwise it
        // sits at the bottom above the safe inset.
        float leftY = minimap.Size.X > 0
            ? minimap.Position.Y - 30f - TouchJoystickRadius - 12f
            : Size.Y - margin - _safeInsets.Bottom - TouchJoystickRadius;
        return new Vector2(left ? leftX : rightX,
            MathF.Max(margin + TouchJoystickRadius, left ? leftY : fallbackY));
    }

    /// <summary>
    /// The knob follows the finger but is clamped to the ring. Example: with a radius of 80, a
    /// finger 120 px right of centre puts the knob 80 px right.
    /// </summary>
    private void DrawTouchJoystick(Vector2 center, Vector2 position, Color color)
    {
        DrawCircle(center, TouchJoystickRadius, new Color(0.03f, 0.03f, 0.03f, 0.68f));
        DrawCircle(center, TouchJoystickRadius, color, false, 4f);
        var offset = position - center;
        if (offset.Length() > TouchJoystickRadius)
            offset = offset.Normalized() * TouchJoystickRadius;
        DrawCircle(center + offset, TouchJoystickKnobRadius, color.Lightened(0.35f));
    }

    /// <summary>
    /// One button covers gate travel, rift actions and the HomeJump CPU request.
    /// </summary>
    private void UseContextAction()
    {
        var client = _networkService.Client;
        if (NearestGateInRange(client) != GateId.None)
        {
            TrySendNearestGateTravel();
            return;
        }
        // A gate in range wins, then a rift. Only when neither applies is the HomeJump CPU effect
        // requested.
        if (!TryUseContextRift()) RequestCpu(CpuEffect.HomeJump);
    }
    /// <summary>
    /// FactionId.None stands in when the client has no account faction.
    /// </summary>
    internal static FactionId RiftFaction(NetworkClient client) =>
        client.TryGetAccountFaction(out var faction) ? faction.Faction : FactionId.None;

    /// <summary>
    /// The position uses the spatial state's X and Z as a flat map coordinate, and is null before
    /// the first snapshot. A gate in range makes this return false, which keeps the gate-first
    /// priority of UseContextAction.
    /// </summary>
    private static bool TryGetContextRift(NetworkClient client, out RiftContext context)
    {
        var spatial = client.LocalPlayerSpatialState;
        var position = spatial != null && spatial.HasSnapshot
            ? new System.Numerics.Vector2(spatial.Position.X, spatial.Position.Z)
            : (System.Numerics.Vector2?)null;
        // Assigned before the && chain because a short circuit skips TryGetContext, and the out
        // parameter must still be set.
        context = default;
        return client.IsInWorld &&
               NearestGateInRange(client) == GateId.None &&
               RiftGateVisuals.TryGetContext(client.CurrentSectorId, position,
                   client.Rift, RiftFaction(client), out context);
    }

    /// <summary>
    /// Returns true once an action is sent, whatever SendRiftAction returns; false tells
    /// UseContextAction to fall back to HomeJump.
    /// </summary>
    private bool TryUseContextRift()
    {
        var client = _networkService.Client;
        if (!TryGetContextRift(client, out var context)) return false;
        client.SendRiftAction(context.Action, context.Rift.NetworkId);
        return true;
    }

    private static string RiftDeathHint(NetworkClient client)
    {
        // ActiveRunId may be legitimately zero, so it cannot mean "none"
        // (RiftText.DeathHint's own rule). An implicit Nullable<RiftActiveRun>
        // conversion would test-then-unwrap under .Value with a BCL-owned
        // fallback message, which an entry function may not emit; the explicit
        // GetValueOrDefault fallback below is local instead.
        RiftActiveRun? active =
            client.Rift.TryGetActive(Time.GetTicksMsec() / 1000.0, out var run, out _)
                ? run
                : (RiftActiveRun?)null;
        // Uses the active run's rift id, otherwise the last rift id. An id of 0 skips the gate
        // lookup and passes a null gate.
        byte id = active.HasValue ? active.GetValueOrDefault().RiftNetworkId : client.Rift.LastRiftNetworkId;
        RiftGateState? gate = id != 0 && client.Rift.TryGetGate(id, out var current) ? current : (RiftGateState?)null;
        return RiftText.DeathHint(client.CurrentSectorId, active, gate);
    }
    /// <summary>
    /// Read-only accessors for internal probes; they add no behaviour.
    /// </summary>
    internal MobileActionPad MobilePadForProbes => _mobilePad;
    internal MobileVitalsView MobileVitalsForProbes => _mobileVitals;
    internal bool IsPointerOverHudForProbes(Vector2 position) => IsPointerOverHud(position);
    internal static IReadOnlyList<string> TacticalModuleIdsForProbes => TacticalModuleIds;

    /// <summary>
    /// While the control panel or the expanded minimap is visible, presses are not forwarded to the
    /// pad and this returns false.
    /// </summary>
    private bool TryPressMobilePad(Vector2 position) =>
        _mobilePad != null && !_controlPanel.Visible && !_minimapExpanded.Visible && _mobilePad.TryPress(position);

    /// <summary>
    /// Requires a pad and being in the world. Clearing both touch indices drops any joystick touch,
    /// so the drag that follows edits the pad instead of flying.
    /// </summary>
    private void BeginMobilePadEditing()
    {
        if (_mobilePad == null || !_networkService.Client.IsInWorld) return;
        _controlPanel.Close();
        // Dragging a flight joystick under a button must not move the ship.
        _moveTouchIndex = -1;
        _fireTouchIndex = -1;
        _mobilePad.SetEditing(true);
    }

    /// <summary>
    /// Centres the 250 px vitals panel, or moves it further left so it ends 10 px before a visible
    /// top bar. It then clamps it to the margin plus the left safe inset. Example: a width of 1000
    /// gives 375; a top bar at x 300 gives 40. The position is written only when it changes.
    /// </summary>
    private void PlaceMobileVitals()
    {
        if (_mobileVitals == null) return;
        const float vitalsWidth = 250f;
        float left = (Size.X - vitalsWidth) * 0.5f;
        if (_hudTopBar.Visible)
            left = MathF.Min(left, _hudTopBar.GlobalPosition.X - 10f - vitalsWidth);
        left = MathF.Max(left, GetResponsiveMargin() + _safeInsets.Left);
        var position = new Vector2(MathF.Round(left), GetResponsiveMargin() + _safeInsets.Top);
        if (_mobileVitals.Position != position)
            _mobileVitals.Position = position;
    }

    /// <summary>
    /// Returns the display state of one pad cell. An action string that matches nothing returns the
    /// default state.
    /// </summary>
    private MobilePadState DescribePadAction(string action)
    {
        // Ammunition mirrors the HUD selector exactly: the same icon, the same
        // stack/energy count and the same availability rule as the AmmoBarView
        // slot it was moved from. Only the visual state (active/greyed) differs
        // between all the cells and is reported by the pad itself.
        if (MobilePadLayout.TryAmmo(action, out var kind))
            return AmmoPadState(kind, HudAmmo.DisplayName(kind));
        if (MobilePadLayout.TryAbility(action, out var requestedSlot))
        {
            // An empty ability slot shows its placeholder label with no icon, and both trailing
            // flags are false.
            string id = _shipAbilityIds[requestedSlot] ?? string.Empty;
            if (id.Length == 0)
                return new MobilePadState(null, PadAbilityLabels[requestedSlot], string.Empty, 0f, false, false, false);
            return new MobilePadState(InterfaceTextureCatalog.LoadItemIcon(id), PadLabel(id, string.Empty), string.Empty, 0f, false, true, true);
        }
        if (MobilePadLayout.TryModule(action, out var moduleId))
        {
            // Module cells set both trailing flags from ownership, so an unowned module cell is
            // reported the same way as an empty ability slot.
            bool owned = OwnsModule(moduleId);
            return new MobilePadState(InterfaceTextureCatalog.LoadItemIcon(moduleId), PadLabel(moduleId, "_module"),
                string.Empty, 0f, false, owned, owned);
        }
        switch (action)
        {
            case "veil":
            {
                // The charge count appears only when it is above zero, and the cell is active
                // while cloaked. Its enabled flag needs charges and no cloak; the last flag needs
                // either.
                bool cloaked = _networkService.Client.IsCpuCloaked;
                return new MobilePadState(InterfaceTextureCatalog.LoadItemIcon(VeilIcon), "VELO",
                    _padVeilCharges > 0 ? _padVeilCharges.ToString() : string.Empty, 0f, cloaked,
                    _padVeilCharges > 0 && !cloaked, _padVeilCharges > 0 || cloaked);
            }
            case "cmd:fire":
                return new MobilePadState(null, "FUOCO", string.Empty, 0f, _fireButton.ButtonPressed, true, true);
            case "cmd:missile":
            {
                var selected = AmmoPadState(HudAmmo.Kind(_selectedSingleMissile), "RAZZO");
                // A missile launch is a discrete action, not a held state:
                // reporting it active would turn its cell grey and stuck once
                // the client prediction has no cooldown to restore from.
                return selected with { Active = false };
            }
            case "cmd:gate":
                return new MobilePadState(null, _contextButton.Text, string.Empty, 0f, false, !_contextButton.Disabled, true);
            case "cmd:cfg":
                return new MobilePadState(null, _configButton.Text, string.Empty, 0f, false, !_configButton.Disabled, true);
            case "cmd:array":
                // The array cell needs an enabled button and at least one projected popup choice,
                // matching the check in ShowArrayChoicesForPad.
                return new MobilePadState(null, "ARRAY", string.Empty, 0f, _tacticalDeck.ArrayActive,
                    !_arrayButton.Disabled && _arrayButton.GetPopup().ItemCount > 0, true);
            case "cmd:weave":
                return new MobilePadState(null, "AUTO WEAVE", string.Empty, 0f, _autoWeaveEnabled, true, true);
            case "cmd:lockNpc":
                return new MobilePadState(null, "LOCK NPC", string.Empty, 0f, false, true, true);
            case "cmd:lockPvp":
                return new MobilePadState(null, "LOCK PVP", string.Empty, 0f, false, true, true);
            default:
                return default;
        }
    }

    private MobilePadState AmmoPadState(string kind, string label)
    {
        // The count, its position in the stack and the grey/disabled rule all
        // come from AmmoBarView.TryGetKindState + HudAmmo.Count so the pad can
        // never drift from the HUD selector it replaces.
        bool known = _ammoBar.TryGetKindState(kind, out int count, out float fill, out var selected);
        // A kind the ammo bar does not know keeps an empty count and stays enabled. A known kind
        // is enabled only when its count is above zero.
        return new MobilePadState(HudAmmo.Icon(kind), label, known ? HudAmmo.Count(count, true) : string.Empty,
            fill, selected, !known || count > 0, true);
    }

    /// <summary>
    /// Cached per catalog id: newlines become spaces and the text is upper-cased.
    /// </summary>
    private string PadLabel(string catalogId, string suffix)
    {
        // Label data is immutable for a build; keep the pad refresh cheap so
        // cooldown motion and snapshots cannot stutter while touching the HUD.
        if (!_padLabels.TryGetValue(catalogId, out string result))
            _padLabels[catalogId] = result = ActionLabel(catalogId, suffix).Replace('\n', ' ').ToUpperInvariant();
        return result;
    }

    /// <summary>
    /// Gives the readable name of a cell, with ability slots numbered from 1. Unlike PadLabel it is
    /// not cached, and an unknown action returns its raw string.
    /// </summary>
    private string PadActionName(string action)
    {
        if (MobilePadLayout.TryAmmo(action, out var kind)) return HudAmmo.DisplayName(kind);
        if (MobilePadLayout.TryAbility(action, out var slot)) return $"Abilità della nave {slot + 1}";
        if (MobilePadLayout.TryModule(action, out var module)) return ActionLabel(module, "_module").Replace('\n', ' ');
        return action switch
        {
            "veil" => "Velo ottico",
            "cmd:fire" => "Fuoco sul bersaglio",
            "cmd:missile" => "Razzo scelto",
            "cmd:gate" => "Portale / Rientro",
            "cmd:cfg" => "Cambio configurazione",
            "cmd:array" => "Assetto Wing-Pod",
            "cmd:weave" => "Auto-Weave",
            "cmd:lockNpc" => "Aggancia alieno vicino",
            "cmd:lockPvp" => "Aggancia giocatore vicino",
            _ => action,
        };
    }

    private void InvokePadAction(string action)
    {
        // These are the SAME handlers the per-button wiring used to bind, so a
        // tap propagates identically whether the cell kept its original column
        // in the control panel or was dragged somewhere else.
        if (MobilePadLayout.TryAmmo(action, out var kind)) { UseAmmunition(kind); return; }
        if (MobilePadLayout.TryAbility(action, out int requestedSlot))
        {
            RequestAbilityUse(_shipAbilityIds[requestedSlot] ?? string.Empty, true);
            return;
        }
        if (MobilePadLayout.TryModule(action, out var module))
        {
            // Tapping an unowned module cell does nothing.
            if (OwnsModule(module)) RequestAbilityUse(module, false);
            return;
        }
        switch (action)
        {
            case "veil": RequestCpu(CpuEffect.Cloak); break;
            case "cmd:fire": ToggleSelectedFire(); break;
            case "cmd:missile": TryLaunchSelectedMissile(); break;
            case "cmd:gate": UseContextAction(); break;
            case "cmd:cfg": RequestConfigSwitch(); break;
            case "cmd:array": ShowArrayChoicesForPad(); break;
            case "cmd:weave": ToggleAutoWeave(); break;
            case "cmd:lockNpc": SelectNearestNpcTarget(); break;
            case "cmd:lockPvp": SelectNearestPlayerTarget(); break;
        }
    }

    /// <summary>
    /// Anchors the array popup just left of the pad cell and vertically centred on it, falling back
    /// to the right joystick centre. Both coordinates are clamped at zero. Example: an anchor of
    /// (900,400) with a minimum size of (200,100) gives (692,350).
    /// </summary>
    private void ShowArrayChoicesForPad()
    {
        var popup = _arrayButton.GetPopup();
        // The assignment is managed by TacticalDeckView; the popup adapter
        // only has something to show once a choice was actually projected.
        if (popup.ItemCount == 0) return;
        int slot = -1;
        // The loop does not break, so the last cell holding "cmd:array" is used as the anchor.
        for (int index = 0; index < _mobilePad.Slots.Count; index++)
            if (_mobilePad.Slots[index] == "cmd:array") slot = index;
        Vector2 anchor = slot >= 0
            ? _mobilePad.ButtonForProbes(slot).GetScreenPosition()
            : GetTouchJoystickCenter(false);
        var minimum = popup.GetContentsMinimumSize();
        popup.Position = new Vector2I(
            Mathf.RoundToInt(MathF.Max(0f, anchor.X - minimum.X - 8f)),
            Mathf.RoundToInt(MathF.Max(0f, anchor.Y - minimum.Y * 0.5f)));
        popup.Popup();
    }

    /// <summary>
    /// A single-group missile becomes the selected missile, used by the missile cell and auto
    /// launch, before it is fired. Other missile groups fire without changing the selection. Laser
    /// ammo is only selected.
    /// </summary>
    private void UseAmmunition(string kind)
    {
        if (HudAmmo.TryGetMissile(kind, out var missile))
        {
            if (missile.Group == MissileGroup.Single)
            {
                _selectedSingleMissile = missile.Type;
                _ammoBar.SelectedMissile = kind;
            }
            TryLaunchMissile(missile.Type);
        }
        else if (HudAmmo.TryGetLaser(kind, out var laser))
            _networkService.Client.SendLaserAmmunitionSelectRequest(laser);
    }

    private void TryLaunchSelectedMissile()
    {
        TryLaunchMissile(_selectedSingleMissile);
    }

    /// <summary>
    /// An NPC selection takes precedence over a player selection. Feedback is shown when no target
    /// is selected or when the client refuses the send.
    /// </summary>
    private void TryLaunchMissile(MissileType type)
    {
        var client = _networkService.Client;
        string missileName = MissileCatalog.Get(type).Name;
        var kind = _selectedNpcTargetId != 0 ? MissileTargetKind.Npc : MissileTargetKind.Player;
        uint targetId = _selectedNpcTargetId != 0 ? _selectedNpcTargetId : _selectedCombatTargetId;
        if (targetId == 0)
        {
            ShowActionFeedback("Seleziona un bersaglio per " + missileName, new Color(0.72f, 0.77f, 0.82f));
            return;
        }
        if (!client.SendMissileLaunchRequest(kind, targetId, type))
            ShowActionFeedback(missileName + " non pronto o bersaglio non valido", new Color(1f, 0.56f, 0.4f));
    }

    /// <summary>
    /// Auto launch aims at the targets being fired on, not the selection, so it does nothing while
    /// no fire request is outstanding.
    /// </summary>
    private void TryAutomaticMissileLaunch(NetworkClient client)
    {
        if (!_automaticMissileLaunchEnabled || !client.CanRequestMissileLaunchOf(_selectedSingleMissile) ||
            Time.GetTicksMsec() < _nextAutomaticMissileAttemptAtMilliseconds)
            return;
        var kind = _requestedNpcFireTargetId != 0 ? MissileTargetKind.Npc : MissileTargetKind.Player;
        uint targetId = _requestedNpcFireTargetId != 0
            ? _requestedNpcFireTargetId
            : _requestedFireTargetId;
        if (targetId == 0 || !client.SendMissileLaunchRequest(kind, targetId, _selectedSingleMissile))
            return;

        // The next attempt still waits for a server-confirmed ready state, but
        // this cap keeps a stale tick from spamming while that state arrives.
        _nextAutomaticMissileAttemptAtMilliseconds = Time.GetTicksMsec() + 1000;
    }

    /// <summary>
    /// If a fire request is outstanding it stops that one, and the id clears only when the stop
    /// send succeeds. Otherwise it starts on the selected NPC, then on the selected player.
    /// </summary>
    private void ToggleSelectedFire()
    {
        var client = _networkService.Client;
        if (_requestedNpcFireTargetId != 0)
        {
            if (client.SendNpcFireRequest(CombatFireAction.Stop, 0))
                _requestedNpcFireTargetId = 0;
            return;
        }
        if (_requestedFireTargetId != 0)
        {
            if (client.SendCombatFireRequest(CombatFireAction.Stop, 0))
                _requestedFireTargetId = 0;
            return;
        }

        if (_selectedNpcTargetId != 0)
        {
            if (client.SendNpcFireRequest(CombatFireAction.Start, _selectedNpcTargetId))
                _requestedNpcFireTargetId = _selectedNpcTargetId;
            return;
        }
        if (_selectedCombatTargetId != 0 &&
            client.SendCombatFireRequest(CombatFireAction.Start, _selectedCombatTargetId))
        {
            _requestedFireTargetId = _selectedCombatTargetId;
            return;
        }
        // Feedback appears only when nothing is selected; a refused start on a selected player
        // stays silent.
        if (_selectedCombatTargetId == 0)
            ShowActionFeedback("Seleziona un bersaglio", new Color(0.72f, 0.77f, 0.82f));
    }

    /// <summary>
    /// Picks the NPC nearest the pointer relative to its pick radius. A score of 1 or less means
    /// the pointer is inside that radius.
    /// </summary>
    private bool TrySelectNpcAtPreviewPosition(Vector2 mousePosition, float hitRadius = 20f)
    {
        var previewRect = _worldPreview.GetGlobalRect();
        var viewport = _worldViewport.Size;
        if (!previewRect.HasPoint(mousePosition) || viewport.X <= 0 || viewport.Y <= 0)
            return false;

        uint found = 0;
        float bestScore = 1f;
        var client = _networkService.Client;
        foreach (var npc in _npcVisuals)
        {
            if (!npc.Value.Visible ||
                !client.Npcs.TryGetValue(npc.Key, out var state) ||
                !state.TryGetState(out var packet) ||
                packet.State != NpcLifecycleState.Active)
                continue;
            // Aims at a point raised 0.45 units above the visual's origin.
            Vector3 centre = npc.Value.GlobalPosition + Vector3.Up * 0.45f;
            if (_previewCamera.IsPositionBehind(centre))
                continue;
            var local = _previewCamera.UnprojectPosition(centre);
            var position = previewRect.Position + new Vector2(
                local.X * previewRect.Size.X / viewport.X,
                local.Y * previewRect.Size.Y / viewport.Y);
            float requiredRadius = NpcPickRadius(npc.Value, centre, hitRadius);
            // Example: with a radius of 20 and the pointer 10 px away, the score is 100 / 400 =
            // 0.25. Because the comparison uses <=, a later NPC with an equal score replaces the
            // earlier one.
            float score = position.DistanceSquaredTo(mousePosition) / (requiredRadius * requiredRadius);
            if (score <= bestScore)
            {
                found = npc.Key;
                bestScore = score;
            }
        }
        if (found == 0)
            return false;

        // Selecting an NPC always stops player fire. NPC fire keeps running only if it is already
        // on the same NPC.
        if (_requestedFireTargetId != 0)
        {
            client.SendCombatFireRequest(CombatFireAction.Stop, 0);
            _requestedFireTargetId = 0;
        }
        if (_requestedNpcFireTargetId != 0 && _requestedNpcFireTargetId != found)
        {
            client.SendNpcFireRequest(CombatFireAction.Stop, 0);
            _requestedNpcFireTargetId = 0;
        }
        _selectedCombatTargetId = 0;
        _selectedNpcTargetId = found;
        return true;
    }

    /// <summary>
    /// Converts the ship's hit radius to a screen radius using the viewport-to-preview scale, then
    /// passes it with the minimum to PickRadius. An empty viewport returns the minimum unchanged.
    /// </summary>
    private float NpcPickRadius(MeshInstance3D visual, Vector3 centre, float minimum)
    {
        var previewRect = _worldPreview.GetGlobalRect();
        var viewport = _worldViewport.Size;
        if (viewport.X <= 0 || viewport.Y <= 0)
            return minimum;
        var screenScale = new Vector2(
            previewRect.Size.X / viewport.X,
            previewRect.Size.Y / viewport.Y);
        return NpcTargetGeometry.PickRadius(
            minimum,
            NpcTargetGeometry.ScreenRadius(
                _previewCamera, centre, ShipHitRadius(visual), screenScale));
    }
}
