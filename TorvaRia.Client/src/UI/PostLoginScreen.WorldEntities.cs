/*
 * Keeps the 3D world preview and status panel in step with the network client's view of the world.
 * Mouse positions are back-projected against on-screen drop and resource visuals to send move and
 * pickup or collect requests. TrySendNearestGateTravel opens a pending gate jump in shared fields,
 * which UpdateGateCharge checks every frame until it resolves or cancels. The refresh methods
 * build and free labels, remote-ship meshes and NPC meshes so they match the client's
 * dictionaries, clearing each entity's side state on removal. Incoming PvP hits become flashes,
 * pooled laser beams and floating numbers within one effect budget shared with NPC and missile
 * effects.
 */
using System;
using System.Collections.Generic;
using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    // Mouse back-projection onto the 3D preview, shared by drop and resource
    // clicks.
    private bool TrySendDropPickupAtPreviewPosition(Vector2 mousePosition, float hitRadius = 20f)
    {
        // The preview rect is in global screen coordinates, like the mouse position, while the
        // viewport size gives the pixel space UnprojectPosition works in.
        Rect2 previewRect = _worldPreview.GetGlobalRect();
        Vector2I viewportSize = _worldViewport.Size;

        // Rejects clicks outside the preview and a zero-sized viewport, which would otherwise
        // divide by zero in the scaling below.
        if (!previewRect.HasPoint(mousePosition) || viewportSize.X <= 0 || viewportSize.Y <= 0)
        {
            return false;
        }

        NetworkClient client = _networkService!.Client;

        // Id 0 is the "nothing picked" marker, so a drop keyed 0 can never be selected.
        uint bestDropId = 0;
        // Squared distances avoid square roots; with the default radius of 20 the bar starts at
        // 400, so only drops within 20 pixels of the cursor can win.
        float bestDistanceSquared = hitRadius * hitRadius;

        foreach (var pair in _dropVisuals)
        {
            // A drop counts only if its visual is shown and the client still holds its spawn
            // packet.
            if (!pair.Value.Visible || !client.Drops.ContainsKey(pair.Key))
            {
                continue;
            }

            // Skip drops behind the camera: UnprojectPosition returns a mirrored
            // screen point for them.
            if (_previewCamera.IsPositionBehind(pair.Value.GlobalPosition))
            {
                continue;
            }

            // World → viewport pixels → screen position inside the preview.
            Vector2 viewportPosition = _previewCamera.UnprojectPosition(pair.Value.GlobalPosition);
            // Scales viewport pixels to the preview's on-screen size: a 1280x720 viewport drawn in
            // a 640x360 rect at (100,50) maps viewport point (640,360) to screen (420,230).
            Vector2 screenPosition = previewRect.Position
                + new Vector2(
                    viewportPosition.X * previewRect.Size.X / viewportSize.X,
                    viewportPosition.Y * previewRect.Size.Y / viewportSize.Y);

            float distanceSquared = screenPosition.DistanceSquaredTo(mousePosition);

            // With `<=`, when two drops are equally close the one enumerated later wins.
            if (distanceSquared <= bestDistanceSquared)
            {
                bestDropId = pair.Key;
                bestDistanceSquared = distanceSquared;
            }
        }

        // Reads the packet again to get the drop's world position for the move order.
        if (bestDropId == 0 || !client.Drops.TryGetValue(bestDropId, out DropSpawnPacket drop))
        {
            return false;
        }

        // Without a spatial snapshot the local ship has no known position, so no move or pickup
        // goes out and the method returns false, the same as a miss.
        if (client.LocalPlayerSpatialState is null || !client.LocalPlayerSpatialState.HasSnapshot)
        {
            return false;
        }

        // The move order toward the drop's XZ position goes first, then the pickup request; true
        // is returned once a drop was picked, even when the pickup failed to send and the other
        // feedback text is shown.
        client.SendMoveToRequest(drop.Position.X, drop.Position.Z);
        ShowActionFeedback(
            client.SendDropPickupRequest(bestDropId) ? "Raccolta in corso…" : "Raccolta drop non inviata",
            new Color(0.96f, 0.72f, 0.3f, 1f));
        return true;
    }

    /// <summary>
    /// Uses the same back-projection and 20-pixel squared-distance pick as the drop version, but
    /// only available resources qualify, and a failed send returns false with no feedback.
    /// </summary>
    private bool TrySendResourceCollectAtPreviewPosition(Vector2 mousePosition, float hitRadius = 20f)
    {
        Rect2 previewRect = _worldPreview.GetGlobalRect();
        Vector2I viewportSize = _worldViewport.Size;

        if (!previewRect.HasPoint(mousePosition) || viewportSize.X <= 0 || viewportSize.Y <= 0)
        {
            return false;
        }

        NetworkClient client = _networkService!.Client;

        uint bestResourceId = 0;
        float bestDistanceSquared = hitRadius * hitRadius;

        foreach (var pair in _resourceVisuals)
        {
            // Skips hidden visuals, resources the client no longer tracks, and resources whose
            // state reports them unavailable.
            if (!pair.Value.Visible
                || !client.Resources.TryGetValue(pair.Key, out ResourceStatePacket state)
                || !state.IsAvailable)
            {
                continue;
            }

            if (_previewCamera.IsPositionBehind(pair.Value.GlobalPosition))
            {
                continue;
            }

            Vector2 viewportPosition = _previewCamera.UnprojectPosition(pair.Value.GlobalPosition);
            Vector2 screenPosition = previewRect.Position
                + new Vector2(
                    viewportPosition.X * previewRect.Size.X / viewportSize.X,
                    viewportPosition.Y * previewRect.Size.Y / viewportSize.Y);

            float distanceSquared = screenPosition.DistanceSquaredTo(mousePosition);

            if (distanceSquared <= bestDistanceSquared)
            {
                bestResourceId = pair.Key;
                bestDistanceSquared = distanceSquared;
            }
        }

        // The state is read again to get the resource's position for the move order.
        if (bestResourceId == 0 || !client.Resources.TryGetValue(bestResourceId, out ResourceStatePacket target))
        {
            return false;
        }

        if (client.LocalPlayerSpatialState is null || !client.LocalPlayerSpatialState.HasSnapshot)
        {
            return false;
        }

        // The move request is sent even if the collect request that follows fails to go out.
        client.SendMoveToRequest(target.Position.X, target.Position.Z);
        bool sent = client.SendResourceCollectRequest(bestResourceId);

        if (!sent)
        {
            return false;
        }

        ShowActionFeedback("Raccolta in corso…", new Color(0.96f, 0.72f, 0.3f, 1f));
        return true;
    }

    /// <summary>
    /// Returns the gate closest to the local ship on the XZ plane among gates leaving the current
    /// sector, within 300 units; GateId.None when there is no snapshot or no gate in range.
    /// </summary>
    private static GateId NearestGateInRange(NetworkClient client)
    {
        ClientPlayerSpatialState? spatial = client.LocalPlayerSpatialState;

        if (spatial == null || !spatial.HasSnapshot)
        {
            return GateId.None;
        }

        GateId nearest = GateId.None;
        // Starts at 300² = 90000: a gate at dx 120, dz 160 gives 40000 and qualifies, while dx
        // 240, dz 240 gives 115200 and is ignored.
        float best = 300f * 300f;

        foreach (GateDefinition gate in GateCatalog.All)
        {
            // Only gates whose departure sector is the one the client is currently in are
            // considered.
            if (gate.FromSector != client.CurrentSectorId)
            {
                continue;
            }

            // PositionXZ keeps the world Z coordinate in its Y component.
            float dx = gate.PositionXZ.X - spatial.Position.X;
            float dz = gate.PositionXZ.Y - spatial.Position.Z;
            float distanceSquared = dx * dx + dz * dz;

            if (distanceSquared <= best)
            {
                nearest = gate.Id;
                best = distanceSquared;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Starts a gate jump: checks it is allowed, sends the travel request, records the pending
    /// state polled by UpdateGateCharge, and begins charge visuals, audio and prefetching.
    /// </summary>
    private void TrySendNearestGateTravel()
    {
        NetworkClient client = _networkService!.Client;
        ClientPlayerSpatialState? spatial = client.LocalPlayerSpatialState;

        // Only one charge or request at a time. No current sector, a missing snapshot, an active
        // transition or a destroyed ship all block the jump.
        if (_chargingGateId != GateId.None
            || _gateRequestAwaiting
            || !client.IsInWorld
            || !client.IsConnected
            || _gateTransitionRemaining > 0
            || client.CurrentSectorId == SectorId.None
            || spatial is null
            || !spatial.HasSnapshot
            || (client.TryGetShipLifecycle(client.PlayerEntityId, out ShipLifecyclePacket life)
                && life.State == ShipLifecycleState.Wreck))
        {
            return;
        }

        // The gate is chosen by position alone; the J key hint in the status text points at this
        // action.
        GateId gateId = NearestGateInRange(client);

        if (gateId == GateId.None)
        {
            ShowActionFeedback("Gate fuori portata", new Color(0.72f, 0.77f, 0.82f, 1f));
            return;
        }

        // Saves the last result before sending, so UpdateGateCharge can tell a fresh reply from
        // one that arrived earlier.
        GateTravelResultPacket? before = client.LastGateTravelResult;

        // A failed send leaves all pending-jump fields untouched and shows nothing.
        if (!client.SendGateTravelRequest(gateId))
        {
            return;
        }

        // These fields form the pending-jump state; UpdateGateCharge clears _gateRequestAwaiting
        // and _chargingGateId when it cancels, and compares _chargingPlayerId so a change of
        // player entity ends the wait.
        _gateResultBeforeRequest = before;
        _gateRequestAwaiting = true;
        _gateRequestWaitSeconds = 0;
        _chargingGateId = gateId;
        _chargingPlayerId = client.PlayerEntityId;

        // Warm the destination sector's backdrop and alien meshes during the
        // charge-up, so arriving there costs no texture decodes or mesh builds.
        GateDefinition destination = default;

        if (GateCatalog.TryGet(gateId, out destination))
        {
            SectorBackgroundCatalog.PrefetchSector(destination.ToSector);
            _alienMeshes.PrefetchSector(destination.ToSector);
        }

        // The ship's hit radius is divided by the local ship scale, floored at 0.001 so a zero
        // scale cannot cause a division by zero.
        _sectorGateVisuals.BeginCharge(
            gateId,
            ShipHitRadius(_localPlayerMesh) / Mathf.Max(0.001f, _sectorGateVisuals.LocalShipScale));

        // The "gate" audio slot started here is the one UpdateGateCharge stops on cancel.
        _audio.SetSlot("gate", "ship/gate_charge", 0f, false);

        // The "0.#" format prints 2.0 as "2", so the message shows a 2-second charge.
        ShowActionFeedback(
            $"Salto in corso · {2.0:0.#} s",
            new Color(0.96f, 0.72f, 0.3f, 1f));
    }

    /// <summary>
    /// Runs every frame: the jump visuals always advance, then while a request is pending it adds
    /// to the wait time and cancels when a condition below fails.
    /// </summary>
    private void UpdateGateCharge(NetworkClient client, double delta)
    {
        ClientPlayerSpatialState? spatial = client.LocalPlayerSpatialState;

        // Keep the pull and the flash/spin sequence running through the wait too.
        _sectorGateVisuals.UpdateJump(
            delta,
            _localPlayerVisual.Visible ? _localPlayerVisual.GlobalPosition : (Vector3?)null);

        // With nothing pending only the visual update above runs.
        if (!_gateRequestAwaiting)
        {
            return;
        }

        // Wait time is built from frame deltas, so it pauses when this method is not called.
        _gateRequestWaitSeconds += delta;

        // Resolve when the request was accepted (the travel command then takes the
        // wheel) or rejected with a new result — otherwise a rejection could never
        // surface before the gate even opens.
        bool rejected = !Nullable.Equals(client.LastGateTravelResult, _gateResultBeforeRequest)
            && client.LastGateTravelResult is { Accepted: false };

        // Waiting goes on only while the client stays in world and connected, the player entity is
        // unchanged, a snapshot exists, the ship is not a wreck, no new rejection came and under 8
        // seconds have passed.
        if (client.IsInWorld
            && client.IsConnected
            && client.PlayerEntityId == _chargingPlayerId
            && spatial is not null
            && spatial.HasSnapshot
            && !(client.TryGetShipLifecycle(client.PlayerEntityId, out ShipLifecyclePacket life)
                && life.State == ShipLifecycleState.Wreck)
            && !rejected
            && _gateRequestWaitSeconds < 8.0)
        {
            return;
        }

        // Cancelling clears the pending fields, stops the charge visuals and fades the gate audio
        // over 0.2 seconds.
        _gateRequestAwaiting = false;
        _chargingGateId = GateId.None;
        _sectorGateVisuals.CancelCharge();
        _audio.StopSlot("gate", 0.2f);

        // A rejection gets no "jump cancelled" message from this method.
        if (!rejected)
        {
            ShowActionFeedback("Salto annullato", new Color(0.72f, 0.77f, 0.82f, 1f));
        }
    }

    /// <summary>
    /// Sets the controls guide's visibility and the status text from the client's world state; the
    /// Rejected case hands the reason to ShowEnterWorldRejectedMessage.
    /// </summary>
    private void RefreshWorldUi()
    {
        NetworkClient client = _networkService!.Client;

        _controlsGuide!.Visible = client.IsInWorld;

        switch (client.CurrentWorldState)
        {
            case ClientWorldState.NotInWorld:
                _statusLabel!.Text = "Non sei nel mondo.";
                break;

            case ClientWorldState.EnteringWorld:
                _statusLabel!.Text = "Ingresso nel mondo...";
                break;

            case ClientWorldState.InWorld:
                _statusLabel!.Text =
                    "Nel mondo\n" +
                    $"AccountId: {client.AuthenticatedAccountId}\n" +
                    $"PlayerEntityId: {client.PlayerEntityId}\n" +
                    $"Nave locale: {GetLocalShipDescription(client)}\n" +
                    $"Giocatori remoti: {client.RemotePlayers.Count}";

                // Logs on every call made while the state is InWorld, not only on the first entry.
                GD.Print(
                    $"[WORLD] Client entrato nel mondo. " +
                    $"AccountId={client.AuthenticatedAccountId}, " +
                    $"PlayerEntityId={client.PlayerEntityId}");
                break;

            case ClientWorldState.Rejected:
                ShowEnterWorldRejectedMessage(client.LastEnterWorldRejectReason);
                break;
        }
    }

    /// <summary>
    /// Brings the remote player labels in line with client.RemotePlayers: adds missing ones,
    /// rewrites the text of every label, then frees labels for players no longer present.
    /// </summary>
    private void RefreshRemotePlayersUi()
    {
        NetworkClient client = _networkService!.Client;

        foreach (uint remotePlayerId in client.RemotePlayers.PlayerEntityIds)
        {
            if (_remotePlayerLabels.ContainsKey(remotePlayerId))
            {
                continue;
            }

            Label label = new Label
            {
                Name = $"RemotePlayer_{remotePlayerId}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                Text = $"Player remoto #{remotePlayerId}"
            };

            _remotePlayersBox!.AddChild(label);
            _remotePlayerLabels.Add(remotePlayerId, label);

            GD.Print(
                $"[WORLD] UI remote player creata. " +
                $"PlayerEntityId={remotePlayerId}");
        }

        // Removals are collected first because the dictionary cannot change while it is being
        // enumerated.
        List<uint> labelsToRemove = new();

        // Text is rewritten even for labels about to be removed in this same call.
        foreach ((uint remotePlayerId, Label label) in _remotePlayerLabels)
        {
            // Until the remote ship state arrives the label shows a waiting placeholder instead of
            // the ship type.
            string shipText = client.TryGetRemoteShipState(remotePlayerId, out ShipStatePacket remoteShip)
                ? FormatShipType(remoteShip.ShipType)
                : "nave in attesa";

            label.Text =
                $"Player remoto #{remotePlayerId} [{shipText}]" +
                GetRemoteCombatDescription(client, remotePlayerId);

            if (!client.RemotePlayers.Contains(remotePlayerId))
            {
                labelsToRemove.Add(remotePlayerId);
            }
        }

        foreach (uint remotePlayerId in labelsToRemove)
        {
            Label labelToRemove = _remotePlayerLabels[remotePlayerId];

            _remotePlayerLabels.Remove(remotePlayerId);
            labelToRemove.QueueFree();

            GD.Print(
                $"[WORLD] UI remote player rimossa. " +
                $"PlayerEntityId={remotePlayerId}");
        }

        // Overwrites the status text with a longer form than RefreshWorldUi writes, adding sector,
        // progression, mission and combat details.
        if (client.IsInWorld)
        {
            _statusLabel!.Text =
                "Nel mondo\n" +
                $"AccountId: {client.AuthenticatedAccountId}\n" +
                $"PlayerEntityId: {client.PlayerEntityId}\n" +
                $"Nave locale: {GetLocalShipDescription(client)}\n" +
                $"Giocatori remoti: {client.RemotePlayers.Count}\n" +
                $"Settore: {client.CurrentSectorId} — J presso il gate giallo" +
                GetProgressionDebugDescription(client) +
                GetMissionDebugDescription(client) +
                GetCombatDebugDescription(client);
        }
    }

    /// <summary>
    /// Creates or updates a mesh for each remote player, then frees visuals of departed players,
    /// possibly playing a portal departure effect first.
    /// </summary>
    private void RefreshRemotePlayerVisuals()
    {
        NetworkClient client = _networkService!.Client;

        // Portal bursts belong to the sector we are in: once it changes, open a
        // quiet window for the bursts that follow the transfer.
        if (client.CurrentSectorId != _portalFxSector)
        {
            _portalFxSector = client.CurrentSectorId;
            _portalFxQuietUntil = Time.GetTicksMsec() + PortalFxQuietMilliseconds;
        }

        foreach (uint remotePlayerId in client.RemotePlayers.PlayerEntityIds)
        {
            // Until the remote ship state is known the default remote mesh is used.
            Mesh shipMesh = client.TryGetRemoteShipState(remotePlayerId, out ShipStatePacket remoteShip)
                ? GetPlayerShipMesh(remoteShip.ShipType)
                : _remotePlayerMesh!;

            // Imported meshes keep their own materials (override null), get a per-ship-type scale
            // and hide the facing marker; other meshes use the shared remote material at unit
            // scale.
            bool importedMesh = UsesImportedPlayerShipMesh(shipMesh);
            StandardMaterial3D? material = importedMesh ? null : _remotePlayerMaterial;

            if (_remotePlayerVisuals.ContainsKey(remotePlayerId))
            {
                MeshInstance3D existingVisual = _remotePlayerVisuals[remotePlayerId];

                // The trail is reset only when the mesh changes, not on every refresh.
                if (existingVisual.Mesh != shipMesh)
                {
                    existingVisual.Mesh = shipMesh;
                    existingVisual.GetNode<LocalShipTrail>("Trail").ResetTrail();
                }

                existingVisual.Scale = importedMesh ? Vector3.One * ShipVisualScale.Player(remoteShip.ShipType) : Vector3.One;
                existingVisual.GetNode<MeshInstance3D>("FacingMarker").Visible = !importedMesh;
                existingVisual.MaterialOverride = material;
            }
            else
            {
                // New visuals start hidden; the departure effect below requires Visible, so a ship
                // never shown leaves without one.
                MeshInstance3D remoteVisual = new MeshInstance3D
                {
                    Name = $"RemotePlayerVisual_{remotePlayerId}",
                    Mesh = shipMesh,
                    Scale = importedMesh ? Vector3.One * ShipVisualScale.Player(remoteShip.ShipType) : Vector3.One,
                    MaterialOverride = material,
                    Visible = false
                };

                _worldRoot!.AddChild(remoteVisual);

                // The marker sits 0.6 units along -Z, Godot's forward direction, to show heading.
                MeshInstance3D directionMarker = new MeshInstance3D
                {
                    Name = "FacingMarker",
                    Mesh = _facingMarkerMesh,
                    Position = new Vector3(0.0f, 0.0f, -0.6f),
                    Visible = !importedMesh
                };

                remoteVisual.AddChild(directionMarker);
                // The child names "FacingMarker" and "Trail" are found by GetNode in the update
                // branch above, so renaming them breaks that lookup.
                remoteVisual.AddChild(new LocalShipTrail
                {
                    Name = "Trail"
                });

                _remotePlayerVisuals.Add(remotePlayerId, remoteVisual);
            }
        }

        List<uint> visualsToRemove = new();

        foreach ((uint remotePlayerId, MeshInstance3D remoteVisual) in _remotePlayerVisuals)
        {
            if (!client.RemotePlayers.Contains(remotePlayerId))
            {
                visualsToRemove.Add(remotePlayerId);
            }
        }

        // Portal effects play only when at most two players leave in one refresh and
        // CanShowRemotePortalFx allows it, so a mass removal plays none.
        bool portalFxAllowed = visualsToRemove.Count <= 2 && CanShowRemotePortalFx(client);

        foreach (uint remotePlayerId in visualsToRemove)
        {
            MeshInstance3D remoteVisual = _remotePlayerVisuals[remotePlayerId];

            // Animate their exit through the portal — only for a shown ship with
            // a model that is not cloaking, leaving through a gate hop.
            if (portalFxAllowed
                && remoteVisual.Visible
                && remoteVisual.Mesh is not null
                && !_abilityEffects.IsCloaking(remotePlayerId)
                && IsGateHop(
                    client.CurrentSectorId,
                    SectorSceneScale.ToWorldXZ(remoteVisual.Position),
                    SectorSceneScale.ToWorldXZ(_localPlayerVisual.Position),
                    PortalFxDepartureWorld))
            {
                // The burst is placed at the mesh bounds' center in world space and sized by the
                // ship's hit radius.
                _sectorGateVisuals.PlayRemoteDeparture(
                    remoteVisual.GlobalTransform * remoteVisual.Mesh.GetAabb().GetCenter(),
                    ShipHitRadius(remoteVisual));
            }

            // Every per-player collection keyed by this id is cleared and its beam returned to the
            // pool before the node is freed.
            _remotePlacedShips.Remove(remotePlayerId);
            _remotePlayerVisuals.Remove(remotePlayerId);
            _remoteActiveShips.Remove(remotePlayerId);
            _nameplates.Remove(remotePlayerId);
            _remotePlayerHitFlashUntil.Remove(remotePlayerId);
            _remoteShieldOnlyHitFlashes.Remove(remotePlayerId);
            RemoveRemoteHitBeam(remotePlayerId);
            remoteVisual.QueueFree();
        }
    }

    /// <summary>
    /// Frees every remote visual and empties all per-player state; beams are returned to the pool
    /// before their dictionary is cleared.
    /// </summary>
    private void ClearRemotePlayerVisuals()
    {
        foreach (MeshInstance3D remoteVisual in _remotePlayerVisuals.Values)
        {
            remoteVisual.QueueFree();
        }

        _remotePlayerVisuals.Clear();
        _remoteActiveShips.Clear();
        _remotePlacedShips.Clear();
        _nameplates.Clear();
        _remotePlayerHitFlashUntil.Clear();
        _remoteShieldOnlyHitFlashes.Clear();

        foreach ((LaserVolley volley, _, _) in _remoteHitBeams.Values)
        {
            _laserVolleyPool.Return(volley);
        }

        _remoteHitBeams.Clear();
    }

    /// <summary>
    /// Runs in four steps: drop expired flashes, trim to the effect budget, turn queued PvP hits
    /// into flashes, beams and numbers, then apply the flash colour to every remote visual.
    /// </summary>
    private void RefreshRemotePlayerHitVisuals(NetworkClient client)
    {
        UInt64 now = Time.GetTicksMsec();

        List<uint> expiredFlashes = new();

        foreach ((uint remotePlayerId, UInt64 expiresAt) in _remotePlayerHitFlashUntil)
        {
            // A flash ends when its time is up, its visual is gone, or the target has become a
            // wreck.
            if (expiresAt <= now
                || !_remotePlayerVisuals.ContainsKey(remotePlayerId)
                || (client.TryGetShipLifecycle(remotePlayerId, out ShipLifecyclePacket flashLifecycle)
                    && flashLifecycle.State == ShipLifecycleState.Wreck))
            {
                expiredFlashes.Add(remotePlayerId);
            }
        }

        foreach (uint remotePlayerId in expiredFlashes)
        {
            _remotePlayerHitFlashUntil.Remove(remotePlayerId);
            _remoteShieldOnlyHitFlashes.Remove(remotePlayerId);
            RemoveRemoteHitBeam(remotePlayerId);
        }

        // Drop the oldest flashes when the effect budget cannot fit another
        // flash on top of the missile and local hit effects.
        int maximumEffects = Mathf.Max(0, MaximumTransientHitFlashes - _missileEffects.EffectCount
            - (_localHitEffect.IsActive ? 1 : 0));
        TrimRemotePlayerHitFlashesToCount(maximumEffects);
        // NPC flashes get only the slots remote player flashes leave, so remote player flashes win
        // the shared budget.
        TrimNpcHitFlashesToCount(Mathf.Max(0, maximumEffects - _remotePlayerHitFlashUntil.Count));

        // Drains the whole PvP hit queue each call.
        while (client.TryDequeuePvpVisualHit(out CombatHitPacket packet))
        {
            uint targetPlayerId = packet.TargetPlayerEntityId;
            bool localTarget = targetPlayerId == client.PlayerEntityId;

            // Hits on remote players without a visible visual are dropped entirely, with no beam
            // or numbers.
            if (!localTarget && (!_remotePlayerVisuals.TryGetValue(targetPlayerId, out MeshInstance3D? targetVisual) || !targetVisual.Visible))
            {
                continue;
            }

            if (client.TryGetShipLifecycle(targetPlayerId, out ShipLifecyclePacket lifecycle)
                && lifecycle.State == ShipLifecycleState.Wreck)
            {
                continue;
            }

            bool missed = packet.Outcome == CombatShotOutcome.Miss;

            // A hit on the local ship gets a beam and numbers but no flash entry, since flashes
            // apply only to remote visuals.
            if (localTarget)
            {
                if (!_localPlayerVisual.Visible)
                {
                    continue;
                }

                StartRemoteHitBeam(
                    targetPlayerId,
                    packet.AttackerPlayerEntityId,
                    packet.LaserAmmunitionType,
                    now);

                if (missed)
                {
                    _floatingCombatText.TryShowMiss(_localPlayerVisual.Position, LocalNumberRadius());
                    continue;
                }

                ShowCombatNumbers(
                    _localPlayerVisual,
                    packet.ShieldDamage,
                    packet.HullDamage,
                    packet.Outcome,
                    radius: null);
            }
            else
            {
                bool shown = _remotePlayerHitFlashUntil.ContainsKey(targetPlayerId);

                // A new target needs a free slot: first NPC flashes shrink to leave room for one
                // more, and if the total is still full the oldest remote flashes are trimmed.
                if (!shown)
                {
                    TrimNpcHitFlashesToCount(Mathf.Max(0, maximumEffects
                        - _remotePlayerHitFlashUntil.Count - 1));

                    if (_remotePlayerHitFlashUntil.Count + _npcHitFlashUntil.Count >= maximumEffects)
                    {
                        TrimRemotePlayerHitFlashesToCount(Mathf.Max(0, maximumEffects
                            - _npcHitFlashUntil.Count - 1));
                    }
                }

                // Re-hitting a flashing target only pushes its expiry forward and takes no new
                // slot.
                _remotePlayerHitFlashUntil[targetPlayerId] = now + RemotePlayerHitFlashMilliseconds;
                SetRemoteHitFlashKind(targetPlayerId, packet.ShieldDamage, packet.HullDamage);
                StartRemoteHitBeam(
                    targetPlayerId,
                    packet.AttackerPlayerEntityId,
                    packet.LaserAmmunitionType,
                    now);

                if (_remotePlayerVisuals.TryGetValue(targetPlayerId, out MeshInstance3D? remoteVisual))
                {
                    if (missed)
                    {
                        _floatingCombatText.TryShowMiss(remoteVisual.Position, VisualRadius(remoteVisual));
                    }
                    else
                    {
                        ShowCombatNumbers(
                            remoteVisual,
                            packet.ShieldDamage,
                            packet.HullDamage,
                            packet.Outcome,
                            radius: null);
                    }
                }
            }
        }

        foreach ((uint remotePlayerId, MeshInstance3D remoteVisual) in _remotePlayerVisuals)
        {
            // The mix comes from the remaining milliseconds; expired or missing entries give 0, so
            // applying it every frame also clears finished flashes.
            float mix = _remotePlayerHitFlashUntil.TryGetValue(remotePlayerId, out UInt64 expiresAt) && expiresAt > now
                ? NpcHitFlash.MixAt(expiresAt - now)
                : 0f;

            NpcHitFlash.Apply(remoteVisual, mix, _remoteShieldOnlyHitFlashes.Contains(remotePlayerId));
        }
    }

    /// <summary>
    /// Passes the target's current shield-only state to CombatHitVisual.ShieldOnly and adds or
    /// removes the target from the shield-only set to match its answer.
    /// </summary>
    private void SetRemoteHitFlashKind(uint playerEntityId, float shieldDamage, float hullDamage)
    {
        if (CombatHitVisual.ShieldOnly(
            _remoteShieldOnlyHitFlashes.Contains(playerEntityId),
            shieldDamage,
            hullDamage))
        {
            _remoteShieldOnlyHitFlashes.Add(playerEntityId);
            return;
        }

        _remoteShieldOnlyHitFlashes.Remove(playerEntityId);
    }

    /// <summary>
    /// Removes the flash with the earliest expiry until at most maximum remain; a maximum of 0
    /// clears them all, and ties go to the first one enumerated.
    /// </summary>
    private void TrimRemotePlayerHitFlashesToCount(int maximum)
    {
        while (_remotePlayerHitFlashUntil.Count > maximum)
        {
            uint oldest = 0;
            // Each loop scans every entry to find the earliest expiry, so trimming costs one full
            // pass per removed flash.
            UInt64 oldestExpiry = UInt64.MaxValue;

            foreach ((uint playerId, UInt64 expiry) in _remotePlayerHitFlashUntil)
            {
                if (expiry < oldestExpiry)
                {
                    oldest = playerId;
                    oldestExpiry = expiry;
                }
            }

            _remotePlayerHitFlashUntil.Remove(oldest);
            _remoteShieldOnlyHitFlashes.Remove(oldest);
            RemoveRemoteHitBeam(oldest);
        }
    }

    /// <summary>
    /// Plays the attacker's laser sound on every hit, then either refreshes the target's existing
    /// beam or replaces it with a newly rented one.
    /// </summary>
    private void StartRemoteHitBeam(uint playerEntityId, uint attackerId, LaserAmmunitionType ammunition, UInt64 now)
    {
        LaserAmmoProfile profile = LaserVolley.ProfileFor(ammunition);
        bool heavy = UsesHeavyLaserBeam(attackerId);
        PlayLaserSound(attackerId, heavy);
        var impact = CombatHitVisual.Impact(_remoteShieldOnlyHitFlashes.Contains(playerEntityId));

        if (_remoteHitBeams.TryGetValue(playerEntityId, out var existing))
        {
            // A beam from the same attacker with the same profile and weight is reused: only lane,
            // impact and expiry are refreshed.
            if (existing.AttackerEntityId == attackerId && existing.Beam.Profile == profile
                && existing.Beam.Heavy == heavy)
            {
                existing.Beam.Lane = NextLaserLane(attackerId);
                existing.Beam.Impact = impact;
                _remoteHitBeams[playerEntityId] = (
                    existing.Beam, now + NpcHitBeamMilliseconds, attackerId);
                return;
            }
            else
            {
                // A beam that differs goes back to the pool before a new one is rented.
                RemoveRemoteHitBeam(playerEntityId);
            }
        }

        // When the pool has nothing to rent, the hit shows no beam.
        if (_laserVolleyPool.TryRent(profile, heavy, out LaserVolley volley))
        {
            volley.Lane = NextLaserLane(attackerId);
            volley.Impact = impact;
            _remoteHitBeams.Add(playerEntityId, (volley, now + NpcHitBeamMilliseconds, attackerId));
        }
    }

    /// <summary>
    /// Beams leave the dictionary only through here or ClearRemotePlayerVisuals, so each one is
    /// returned to the pool exactly once.
    /// </summary>
    private void RemoveRemoteHitBeam(uint playerEntityId)
    {
        if (_remoteHitBeams.Remove(playerEntityId, out var beam))
        {
            _laserVolleyPool.Return(beam.Beam);
        }
    }

    /// <summary>
    /// Returns null with scale 0 for an unknown species; Spaceball species always get the shared
    /// mesh, and other species get their cached mesh only when their scale is positive.
    /// </summary>
    private Mesh? GetAlienMesh(NpcStatePacket state, out float scale)
    {
        scale = 0;

        if (!NpcCatalog.TryGetByNetworkId(state.SpeciesNetworkId, out NpcSpecies species))
        {
            return null;
        }

        // Spaceball species share one static mesh instead of the alien mesh cache.
        if (species.Ai == NpcAiPattern.Spaceball)
        {
            // Spaceball species get their mesh whatever the scale value.
            scale = ShipVisualScale.Alien(species.Id, state.Variant);
            return SpaceballVisuals.Mesh;
        }

        Mesh mesh = _alienMeshes.Get(species);
        scale = ShipVisualScale.Alien(species.Id, state.Variant);

        return scale > 0 ? mesh : null;
    }

    /// Local beam mount: the nose for alien and player-ship meshes, the
    /// bounds' center for anything else.
    private Vector3 AlienBeamMount(MeshInstance3D visual)
    {
        // With no mesh the beam mounts at the visual's local origin.
        Mesh? mesh = visual.Mesh;

        if (mesh is null)
        {
            return Vector3.Zero;
        }

        Aabb bounds = mesh.GetAabb();

        if (_alienMeshes.Contains(mesh))
        {
            return LaserVolley.NoseMount(bounds, noseAtPositiveX: true);
        }

        return mesh == _voyagerMesh || mesh == _wingFighterMesh
            ? LaserVolley.NoseMount(bounds, noseAtPositiveX: false)
            : bounds.GetCenter();
    }

    /// <summary>
    /// Creates a hidden visual with the default NPC mesh and passive material for each new NPC,
    /// then frees visuals of NPCs the client no longer tracks.
    /// </summary>
    private void RefreshNpcVisuals()
    {
        NetworkClient client = _networkService!.Client;

        foreach (uint npcEntityId in client.Npcs.Keys)
        {
            if (!_npcVisuals.ContainsKey(npcEntityId))
            {
                MeshInstance3D visual = new MeshInstance3D
                {
                    Name = $"NpcVisual_{npcEntityId}",
                    Mesh = _npcMesh,
                    MaterialOverride = _npcPassiveMaterial,
                    Visible = false
                };

                _worldRoot!.AddChild(visual);
                _npcVisuals.Add(npcEntityId, visual);
            }
        }

        List<uint> visualsToRemove = new();

        // Removals are gathered first so _npcVisuals is not changed while being enumerated.
        foreach (uint npcEntityId in _npcVisuals.Keys)
        {
            if (!client.Npcs.ContainsKey(npcEntityId))
            {
                visualsToRemove.Add(npcEntityId);
            }
        }

        foreach (uint npcEntityId in visualsToRemove)
        {
            // Every NPC collection keyed by this id is cleared, including its hit beam and any
            // running alien laser beam.
            _npcVisuals[npcEntityId].QueueFree();
            _npcVisuals.Remove(npcEntityId);
            _npcNameplates.Remove(npcEntityId);
            _npcStatusBars.Remove(npcEntityId);
            _npcHitFlashUntil.Remove(npcEntityId);
            _npcShieldOnlyHitFlashes.Remove(npcEntityId);
            _npcAttackFacing.Remove(npcEntityId);
            _activeNpcs.Remove(npcEntityId);
            RemoveNpcHitBeam(npcEntityId);
            _alienLaserBeams.Stop(npcEntityId);
        }
    }
}
