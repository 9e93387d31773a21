/*
 * Turns the client's cached server state into on-screen feedback and handles click-to-move
 * steering. The feedback covers combat debug and lifecycle text, per-frame repair, wing-pod and
 * ability effects, ship facing, and the tag context recorded by the smoothness sampler. Repair and
 * pod effects are fed each frame between a BeginFrame and an EndFrame call, using only ships whose
 * visuals are visible. Movement starts from a mouse position, either ray-cast from the preview
 * camera onto the y = 0 plane or projected off the minimap. It becomes a clamped world XZ point
 * and is sent with SendMoveToRequest. Only a successful send updates the shared recent-facing and
 * navigation-target fields, which TryGetNavigationTarget later clears on arrival or on a sector
 * change.
 */
using System;
using TorvaRia.Client.Networking;
using TorvaRia.Shared;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    // True while a mission still waits on a sector gate: the gates are
    // highlighted so the player can see the way.
    private static bool MissionGatesHighlighted(NetworkClient client)
    {
        // Tracks are checked in order and the first match returns true. A VisitGate step
        // highlights as soon as it is current. A VisitSector step highlights only while the
        // account faction is known and the current sector is not accepted, so it stops once the
        // player stands in an accepted sector.
        foreach (var track in new[] { MissionTrack.Main, MissionTrack.Front })
        {
            var step = client.GetMissionTrack(track).CurrentStep;
            // A null step means this track has nothing pending, so it cannot ask for highlighting.
            if (step is null) continue;
            if (step.Objective == MissionObjective.VisitGate) return true;
            if (step.Objective == MissionObjective.VisitSector
                && client.TryGetAccountFaction(out var state)
                && !step.AcceptsSector(state.Faction, client.CurrentSectorId)) return true;
        }
        return false;
    }

    /// <summary>
    /// A zero id stands for no selection or no fire request. The text opens with a newline so it
    /// can be appended below another label.
    /// </summary>
    private string GetCombatDebugDescription(NetworkClient client)
    {
        string target = _selectedCombatTargetId == 0 ? "nessuno" : $"#{_selectedCombatTargetId}";
        string fire = _requestedFireTargetId == 0 ? "fermo" : $"richiesto su #{_requestedFireTargetId}";
        string npc = _selectedNpcTargetId == 0 ? "nessuno" : $"#{_selectedNpcTargetId}";
        string npcFire = _requestedNpcFireTargetId == 0 ? "fermo" : $"richiesto su #{_requestedNpcFireTargetId}";
        // Shows "in attesa" until a durability packet for the local entity has arrived.
        string durability = client.TryGetShipDurability(client.PlayerEntityId, out ShipDurabilityPacket d)
            ? $"{d.Hull:F0}/{d.Shield:F0}"
            : "in attesa";
        string hit = client.TryGetLastCombatHit(out CombatHitPacket combatHit)
            ? $"#{combatHit.AttackerPlayerEntityId} → #{combatHit.TargetPlayerEntityId} " +
              $"(scudo {combatHit.ShieldDamage:F0}, scafo {combatHit.HullDamage:F0})"
            : "nessuno";
        // Direction only decides which side of the arrow the NPC appears on; the damage fields are
        // printed the same way in both cases.
        string npcHit = client.TryGetLastNpcCombatHit(out NpcCombatHitPacket npcHitPacket)
            ? npcHitPacket.Direction == NpcCombatDirection.PlayerToNpc
                ? $"#{npcHitPacket.PlayerEntityId} → NPC #{npcHitPacket.NpcEntityId} " +
                  $"(scudo {npcHitPacket.ShieldDamage:F0}, scafo {npcHitPacket.HullDamage:F0})"
                : $"NPC #{npcHitPacket.NpcEntityId} → #{npcHitPacket.PlayerEntityId} " +
                  $"(scudo {npcHitPacket.ShieldDamage:F0}, scafo {npcHitPacket.HullDamage:F0})"
            : "nessuno";
        return $"\nTarget [V]: {target}\nFuoco [F]: {fire}\nNPC [clic/Tab]: {npc} · Fuoco [F]: {npcFire}\nScafo/scudo: {durability}\nStato: {GetLifecycleDescription(client, client.PlayerEntityId)}\nUltimo colpo: {hit}\nUltimo colpo NPC: {npcHit}";
    }

    /// <summary>
    /// Suffix for a remote player's label. For example, selected player 7 with hull 300 and shield
    /// 120 gives " [TARGET] scafo/scudo 300/120 · Attiva".
    /// </summary>
    private string GetRemoteCombatDescription(NetworkClient client, uint playerEntityId)
    {
        string markers = playerEntityId == _selectedCombatTargetId ? " [TARGET]" : "";
        string durability = client.TryGetShipDurability(playerEntityId, out ShipDurabilityPacket d)
            ? $" scafo/scudo {d.Hull:F0}/{d.Shield:F0}"
            : "";
        return $"{markers}{durability} · {GetLifecycleDescription(client, playerEntityId)}";
    }

    /// <summary>
    /// The state is checked in a fixed order: no packet, then wreck, then protection, then plain
    /// active. Because of that order a wreck never shows a protection countdown.
    /// </summary>
    private static string GetLifecycleDescription(NetworkClient client, uint playerEntityId)
    {
        if (!client.TryGetShipLifecycle(playerEntityId, out ShipLifecyclePacket lifecycle))
        {
            return "in attesa";
        }

        // Clamped to the packet's own tick, so the remaining protection can
        // never read as zero before the client's tick has caught up.
        ulong now = Math.Max(client.LastReceivedServerTick, lifecycle.ServerTick);
        if (lifecycle.State == ShipLifecycleState.Wreck)
        {
            return "Distrutta, in attesa di riparazione alla base";
        }

        if (lifecycle.ProtectedUntilTick > now)
        {
            // 20 ticks per second.
            double seconds = (lifecycle.ProtectedUntilTick - now) / 20.0;
            return $"Attiva, protetta ~{seconds:F1} s";
        }

        return "Attiva";
    }

    /// <summary>
    /// Falls back to "sconosciuta" when ShipArt.Name returns null for the type.
    /// </summary>
    private static string FormatShipType(ShipType type) => ShipArt.Name(type) ?? "sconosciuta";

    // Position of the attacked NPC or remote player, skipping NPC wrecks and
    // destroyed players.
    internal static bool TryGetAttackedTargetPosition(NetworkClient client, uint npcId, uint playerId, double targetTick, out System.Numerics.Vector3 position)
    {
        // On every false return the out position stays at its default value.
        position = default;
        // The NPC is tried first. An NPC with no state packet yet still counts; only a known wreck
        // is skipped. If this path fails, the player id is tried next, so a caller may pass both
        // ids.
        if (npcId != 0 && client.Npcs.TryGetValue(npcId, out ClientNpcSpatialState? npc)
            && (!npc.TryGetState(out NpcStatePacket npcState) || npcState.State != NpcLifecycleState.Wreck)
            && npc.SnapshotBuffer.TryGetInterpolatedPosition(targetTick, out position))
        {
            return true;
        }

        // The remote player must be listed, must not be a known wreck, must have a spatial state,
        // and must interpolate at targetTick.
        return playerId != 0 && client.RemotePlayers.Contains(playerId)
            && (!client.TryGetShipLifecycle(playerId, out ShipLifecyclePacket remoteLifecycle) || remoteLifecycle.State != ShipLifecycleState.Wreck)
            && client.TryGetRemotePlayerSpatialState(playerId, out ClientPlayerSpatialState? remote) && remote is not null
            && remote.SnapshotBuffer.TryGetInterpolatedPosition(targetTick, out position);
    }

    // Shows the repair-bot effect on every visible ship whose CPU state
    // reports repairing; the local ship also loops the repair sound.
    private void UpdateRepairEffects(NetworkClient client, float delta)
    {
        // The repair effect only hears of ships through the Show calls made between this
        // BeginFrame and the EndFrame below.
        _repairEffects!.BeginFrame(delta);

        if (_localPlayerVisual!.Visible && _localPlayerMesh!.Visible
            && client.TryGetShipCpuState(
                    client.PlayerEntityId, out ShipCpuStatePacket localState)
            && localState.Repairing)
        {
            _repairEffects.Show(
                client.PlayerEntityId,
                // Aimed at the ship's centre, in the effect's local space.
                _repairEffects.ToLocal(
                    _localPlayerVisual.ToGlobal(ShipHitCentre(_localPlayerMesh))),
                ShipHitRadius(_localPlayerMesh));
            // Runs every frame while repairing, on the same "repair" slot that the else branch
            // stops with a 0.5 s fade.
            _audio!.SetSlot("repair", "ship/repair_bot_loop", -10f, true,
                bus: "Effects", fadeSeconds: 0.3f);
        }
        else
        {
            _audio!.StopSlot("repair", 0.5f);
        }

        foreach ((uint remoteId, MeshInstance3D remoteVisual) in _remotePlayerVisuals)
        {
            // Remote ships need a mesh here because their centre is taken from the mesh AABB. The
            // local ship uses ShipHitCentre instead.
            if (remoteVisual.Visible && remoteVisual.Mesh is not null
                && client.TryGetShipCpuState(remoteId, out ShipCpuStatePacket cpu)
                && cpu.Repairing)
            {
                _repairEffects.Show(
                    remoteId,
                    _repairEffects.ToLocal(
                        remoteVisual.GlobalTransform * remoteVisual.Mesh.GetAabb().GetCenter()),
                    ShipHitRadius(remoteVisual));
            }
        }

        _repairEffects.EndFrame();
    }

    // Remote portal effects are shown only while in the world, with the local
    // ship visible, not jumping, and past the quiet period.
    private bool CanShowRemotePortalFx(NetworkClient client) =>
        client.IsInWorld
        && _localPlayerVisual!.Visible
        && !_sectorGateVisuals!.IsJumping
        && Time.GetTicksMsec() >= _portalFxQuietUntil;

    // True for a point near the local ship that lies within reach of a gate
    // leaving the given sector.
    internal static bool IsGateHop(SectorId sector, Vector2 point, Vector2 localShip, float gateRadiusWorld)
    {
        // Non-finite points, and points farther than PortalFxRelevancyEdgeWorld from the local
        // ship, are rejected before any gate is scanned. Example: a gate at (100, 200) with radius
        // 50 matches the point (130, 240), which is exactly 50 away, because the test is
        // inclusive.
        if (!point.IsFinite() || point.DistanceTo(localShip) > PortalFxRelevancyEdgeWorld) return false;
        foreach (GateDefinition gate in GateCatalog.All)
        {
            // Gates that leave other sectors are ignored even when they lie close to the point.
            if (gate.FromSector == sector && point.DistanceTo(new Vector2(gate.PositionXZ.X, gate.PositionXZ.Y)) <= gateRadiusWorld) return true;
        }

        return false;
    }

    // Drains the server's ability-FX packets each frame and hands them to the
    // effect scenes.
    private void ConsumeAbilityFx(NetworkClient client)
    {
        // Read once before the loop, so every packet drained this frame shares the same timer
        // start, in seconds.
        double now = Time.GetTicksMsec() / 1000.0;
        while (client.TryDequeueAbilityFx(out AbilityFxPacket fx))
        {
            // The target id is passed only for player targets; every other target kind gets 0.
            _abilityEffects!.Play(
                fx.AbilityId,
                fx.CasterPlayerEntityId,
                fx.TargetKind == AbilityTargetKind.Player ? fx.TargetEntityId : 0,
                fx.DurationMilliseconds / 1000.0);

            // The timer for the player's own casts starts from the cast packet.
            if (fx.CasterPlayerEntityId == client.PlayerEntityId && fx.DurationMilliseconds > 0)
            {
                // Casts with a zero or negative duration start no timer; the duration is converted
                // from milliseconds to seconds.
                _abilityTimer!.Start(
                    fx.AbilityId,
                    AbilityDisplayName(fx.AbilityId),
                    fx.DurationMilliseconds / 1000.0,
                    now);
            }
        }
    }

    // The action pad's label for the ability, on a single line.
    internal static string AbilityDisplayName(string abilityId) =>
        ActionLabel(abilityId, abilityId.EndsWith("_module", StringComparison.Ordinal) ? "_module" : string.Empty)
            .Replace('\n', ' ');

    // Anchor for the ability effects: the visible ship's centre, hit radius
    // and nose direction, in the effects' local space.
    private bool AbilityAnchor(uint playerEntityId, out Vector3 centre, out float radius, out Vector3 nose)
    {
        // All outs are zeroed first, so a false return leaves zero vectors and a zero radius.
        centre = Vector3.Zero;
        radius = 0f;
        nose = Vector3.Zero;
        MeshInstance3D? visual = null;
        // The local ship needs both its visual and its mesh visible. A remote ship only needs its
        // own visual visible.
        if (playerEntityId == _networkService!.Client.PlayerEntityId)
        {
            if (_localPlayerVisual!.Visible && _localPlayerMesh!.Visible)
            {
                visual = _localPlayerMesh;
            }
        }
        else if (_remotePlayerVisuals.TryGetValue(playerEntityId, out MeshInstance3D? remote) && remote.Visible)
        {
            visual = remote;
        }

        // Also false when a visual was found but carries no mesh.
        if (visual?.Mesh is null)
        {
            return false;
        }

        // The nose points against the ship's exhaust direction.
        centre = _abilityEffects!.ToLocal(visual.GlobalTransform * visual.Mesh.GetAabb().GetCenter());
        radius = ShipHitRadius(visual);
        // When the mesh has no exhaust definition, ShipExhaust.Placeholder supplies the direction.
        ShipExhaust exhaust = PlayerShipExhaust(visual.Mesh) ?? ShipExhaust.Placeholder;
        Vector3 toNose = visual.GlobalBasis * exhaust.Direction;
        // Y is dropped and the vector is not normalised, so the nose lies flat in XZ. Example: an
        // exhaust that maps to (0.6, 0.2, -0.8) gives a nose of (-0.6, 0, 0.8).
        nose = new Vector3(-toNose.X, 0f, -toNose.Z);
        return true;
    }

    // Places the wing pods of every visible ship, local or remote, that
    // reports pods.
    private void UpdateWingPods(NetworkClient client, float delta)
    {
        _wingPods!.BeginFrame(delta);
        if (_localPlayerVisual!.Visible && _localPlayerMesh!.Visible
            && client.TryGetShipPods(client.PlayerEntityId, out ShipPodEntry[]? localPods) && localPods.Length > 0)
        {
            // The yaw passed has the model's yaw offset removed, so pods follow the ship's heading
            // rather than the mesh's own rotation. Ships with an empty pod array are skipped.
            _wingPods.Place(
                client.PlayerEntityId,
                _localPlayerVisual.Position,
                _localPlayerVisual.Rotation.Y - PlayerShipYawOffset(_localPlayerMesh.Mesh),
                DrawnShipLength(_localPlayerMesh),
                localPods,
                client.ShipArrayOf(client.PlayerEntityId),
                delta);
        }

        foreach ((uint remoteId, MeshInstance3D remoteVisual) in _remotePlayerVisuals)
        {
            // Unlike the repair loop, a remote ship needs no mesh here; DrawnShipLength then falls
            // back to 2.
            if (remoteVisual.Visible
                && client.TryGetShipPods(remoteId, out ShipPodEntry[]? remotePods) && remotePods.Length > 0)
            {
                _wingPods.Place(
                    remoteId,
                    remoteVisual.Position,
                    remoteVisual.Rotation.Y - PlayerShipYawOffset(remoteVisual.Mesh),
                    DrawnShipLength(remoteVisual),
                    remotePods,
                    client.ShipArrayOf(remoteId),
                    delta);
            }
        }
        _wingPods.EndFrame();
    }

    // The drawn length of the ship's mesh, scaled; 2 when there is no mesh.
    private static float DrawnShipLength(MeshInstance3D? mesh)
    {
        if (mesh?.Mesh is null)
        {
            return 2f;
        }

        // The length is the larger horizontal extent times the absolute X scale, and the height is
        // ignored. Example: an AABB of 3×1×5 with scale X -0.5 gives 2.5.
        Vector3 size = mesh.Mesh.GetAabb().Size;
        return Math.Max(size.X, size.Z) * Math.Abs(mesh.Scale.X);
    }

    // The context the smoothness sampler records with each sample. The
    // string tags are cached per sector and panel so filling them costs a
    // dictionary hit, not a new string.
    private SmoothnessContext FillSmoothnessContext(NetworkClient client)
    {
        // The same context object is reused and cleared on each call, so a caller must finish with
        // the result before calling again.
        SmoothnessContext context = _smoothnessContext;
        context.Clear();
        if (!_smoothnessSectorTags.TryGetValue(client.CurrentSectorId, out string? sectorTag))
        {
            // The tag string is built only on a cache miss; later frames in the same sector reuse
            // it.
            _smoothnessSectorTags[client.CurrentSectorId] = sectorTag = "sector " + client.CurrentSectorId;
        }

        context.Tags.Add(sectorTag);
        if (_controlPanel is not null && _controlPanel.IsVisibleInTree())
        {
            string section = _controlPanel.CurrentSection;
            if (!_smoothnessPanelTags.TryGetValue(section, out string? panelTag))
            {
                // An empty section name is tagged "ui menu".
                _smoothnessPanelTags[section] = panelTag = "ui " + (section.Length == 0 ? "menu" : section);
            }
            context.Tags.Add(panelTag);
        }

        if (_deathPanel is not null && _deathPanel.IsVisibleInTree())
        {
            context.Tags.Add("ui death");
        }
        if (_settingsPanel is not null && _settingsPanel.IsVisibleInTree())
        {
            context.Tags.Add("ui settings");
        }
        if (_groupPanel is not null && _groupPanel.IsVisibleInTree())
        {
            context.Tags.Add("ui group");
        }
        if (_clanPanel is not null && _clanPanel.IsVisibleInTree())
        {
            context.Tags.Add("ui clan");
        }
        if (_refineryPanel is not null && _refineryPanel.IsVisibleInTree())
        {
            context.Tags.Add("ui refinery");
        }
        if (_chatInput is not null && _chatInput.HasFocus())
        {
            context.Tags.Add("ui chat-typing");
        }
        if (client.Radiation.InRadiation)
        {
            context.Tags.Add("zone radiation");
        }

        ClientPlayerSpatialState? localSpatial = client.LocalPlayerSpatialState;
        // The station and moving tags are added only once the local ship has a snapshot.
        if (localSpatial is not null && localSpatial.HasSnapshot)
        {
            if (SafeZones.IsNearStation(client.CurrentSectorId, new System.Numerics.Vector2(localSpatial.Position.X, localSpatial.Position.Z)))
            {
                context.Tags.Add("zone station");
            }

            // The check compares squared speed, so a speed above 1 world unit gets the tag.
            if (localSpatial.Velocity.LengthSquared() > 1f)
            {
                context.Tags.Add("moving");
            }
        }

        if (_chargingGateId != 0)
        {
            context.Tags.Add("gate charging");
        }

        if (_gateTransitionRemaining > 0d)
        {
            context.Tags.Add("gate transition");
        }

        if (client.IsLocalShipDestroyed)
        {
            context.Tags.Add("dead");
        }

        // Only visible remote players and NPCs are counted.
        foreach (MeshInstance3D playerVisual in _remotePlayerVisuals.Values)
        {
            if (playerVisual.Visible)
            {
                context.Players++;
            }
        }
        foreach (MeshInstance3D npcVisual in _npcVisuals.Values)
        {
            if (npcVisual.Visible)
            {
                context.Npcs++;
            }
        }

        // Beams combine remote hit beams, NPC hit beams and active alien lasers.
        context.Beams = _remoteHitBeams.Count + _npcHitBeams.Count + _alienLaserBeams!.ActiveCount;
        context.Missiles = _missileEffects!.EffectCount;
        context.DrawCalls = (int)Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
        context.Objects = (int)Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame);
        // TimeProcess is reported in seconds and is stored here in milliseconds.
        context.CpuMilliseconds = Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000d;
        return context;
    }
    /// <summary>
    /// Turns the visual about Y toward the XZ heading of direction, with exponential smoothing that
    /// does not depend on frame rate. Below ShipFacingMinimumSpeedSquared the call does nothing, so
    /// a stopped ship keeps its last heading. The difference is wrapped into -π..π so the ship
    /// turns the short way: current 3.0 and target -3.0 give -6.0, which wraps to about 0.28. A
    /// negative delta gives a blend of 0, so no turn happens. Each turn also resets the X and Z
    /// rotation to 0.
    /// </summary>
    internal static void UpdateVisualFacing(
        Node3D visual,
        System.Numerics.Vector3 direction,
        double delta,
        float modelYawOffset)
    {
        if ((direction.X * direction.X) + (direction.Z * direction.Z) < ShipFacingMinimumSpeedSquared)
        {
            return;
        }

        float target = MathF.Atan2(-direction.X, -direction.Z) + modelYawOffset;
        float current = visual.Rotation.Y;
        float difference = MathF.Atan2(MathF.Sin(target - current), MathF.Cos(target - current));
        float blend = 1f - MathF.Exp(-ShipFacingTurnRate * (float)Math.Max(0d, delta));
        visual.Rotation = new Vector3(0f, current + (difference * blend), 0f);
    }

    private void ShowEnterWorldRejectedMessage(EnterWorldRejectReason reason)
    {
        // Unknown reasons fall through to the generic rejection text.
        _statusLabel!.Text = reason switch
        {
            EnterWorldRejectReason.NotAuthenticated => "Ingresso rifiutato: sessione non autenticata.",
            EnterWorldRejectReason.AlreadyInWorld => "Ingresso rifiutato: giocatore già presente nel mondo.",
            EnterWorldRejectReason.WorldUnavailable => "Mondo temporaneamente non disponibile.",
            EnterWorldRejectReason.ServerError => "Errore server durante l'ingresso nel mondo.",
            _ => "Ingresso nel mondo rifiutato.",
        };
    }

    /// <summary>
    /// Runs each frame. While the left button stays held after cursor steering starts, it sends a
    /// destination at most once per DestinationSendIntervalSeconds.
    /// </summary>
    private void UpdateCursorDestination(double delta)
    {
        if (!_isFollowingCursor)
        {
            return;
        }

        // Releasing the button ends the steering, and it stays off until something sets the flag
        // again.
        if (!Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _isFollowingCursor = false;
            return;
        }

        Vector2 mousePosition = GetViewport().GetMousePosition();
        // Moving onto the minimap or the HUD ends the cursor steering.
        if (GetMinimapRect().HasPoint(mousePosition) || IsPointerOverHud(mousePosition))
        {
            _isFollowingCursor = false;
            return;
        }

        _destinationSendAccumulator += delta;
        if (_destinationSendAccumulator < DestinationSendIntervalSeconds)
        {
            return;
        }

        // The accumulator resets before the send, whether or not the send succeeds, so the next
        // attempt waits a full interval and any overshoot is dropped.
        _destinationSendAccumulator = 0d;
        TrySendCursorDestination(mousePosition);
    }

    /// <summary>
    /// A visible control panel blocks the pointer anywhere on screen. Every other element blocks
    /// only within its own area.
    /// </summary>
    private bool IsPointerOverHud(Vector2 position) =>
        _controlPanel!.Visible || IsOnMinimapFrame(position) || IsOnMobileRadar(position) || TopBarBlocksPointer(position)
        || (_infoMenuPanel!.Visible && _infoMenuPanel.GetGlobalRect().HasPoint(position))
        || _tacticalDeck!.BlocksPointer(position)
        || (_mobilePad?.BlocksPointer(position) ?? false)
        || (_actionsIcon!.Visible && _actionsIcon.GetGlobalRect().HasPoint(position))
        || (_minimapIcon!.Visible && _minimapIcon.GetGlobalRect().HasPoint(position))
        || (_activeInfoPanel is not null && _activeInfoPanel.Visible && _activeInfoPanel.GetGlobalRect().HasPoint(position));

    /// <summary>
    /// Maps the mouse from the stretched preview rect into world-viewport pixels, then intersects
    /// the camera ray with the y = 0 plane.
    /// </summary>
    private bool TryGetPreviewWorldPosition(Vector2 mousePosition, out Vector3 worldPosition)
    {
        worldPosition = default;
        Rect2 bounds = _worldPreview!.GetGlobalRect();
        if (!bounds.HasPoint(mousePosition) || bounds.Size.X <= 0.0f || bounds.Size.Y <= 0.0f)
        {
            return false;
        }

        Vector2I viewportSize = _worldViewport!.Size;
        // Example: a preview 400 px wide showing an 800 px viewport maps a mouse 100 px into the
        // rect to viewport x 200.
        Vector2 localMouse = mousePosition - bounds.Position;
        var viewportPosition = new Vector2(
            localMouse.X * viewportSize.X / bounds.Size.X,
            localMouse.Y * viewportSize.Y / bounds.Size.Y);
        Vector3 rayOrigin = _previewCamera!.ProjectRayOrigin(viewportPosition);
        Vector3 rayDirection = _previewCamera.ProjectRayNormal(viewportPosition);
        // A ray that is nearly horizontal would meet the plane far away or not at all, so it is
        // rejected.
        if (MathF.Abs(rayDirection.Y) < 0.0001f)
        {
            return false;
        }

        // This is the ray length to y = 0. A negative value means the plane lies behind the
        // camera.
        float distance = -rayOrigin.Y / rayDirection.Y;
        if (!float.IsFinite(distance) || distance < 0.0f)
        {
            return false;
        }

        Vector3 destination = rayOrigin + (rayDirection * distance);
        if (!float.IsFinite(destination.X) || !float.IsFinite(destination.Z))
        {
            return false;
        }

        worldPosition = destination;
        return true;
    }

    private bool TrySendCursorDestination(Vector2 mousePosition)
    {
        if (!TryGetPreviewWorldPosition(mousePosition, out Vector3 destination))
        {
            return false;
        }

        // The scene point is converted to world XZ and clamped to a fixed range before sending.
        // Example: an x of 16000 is sent as 14500.
        Vector2 clicked = SectorSceneScale.ToWorldXZ(destination);
        destination.X = Math.Clamp(clicked.X, -14500f, 14500f);
        destination.Z = Math.Clamp(clicked.Y, -10500f, 10500f);

        if (!_networkService!.Client.SendMoveToRequest(destination.X, destination.Z))
        {
            return false;
        }

        // The facing hint and the navigation target are updated only after the request was
        // actually sent.
        _recentMoveFacingTarget = new Vector2(destination.X, destination.Z);
        _recentMoveFacingUntilMilliseconds = Time.GetTicksMsec() + RecentMoveFacingMilliseconds;
        SetNavigationTarget(_networkService.Client, _recentMoveFacingTarget);
        return true;
    }

    private void SetNavigationTarget(NetworkClient client, Vector2 target)
    {
        _navigationTarget = target;
        // The sector is stored so TryGetNavigationTarget can drop the target after a sector
        // change.
        _navigationSector = client.CurrentSectorId;
    }

    private bool TryGetNavigationTarget(NetworkClient client, Vector2 position, out Vector2 target)
    {
        // The out value is assigned even on the false paths that follow.
        target = _navigationTarget ?? default;
        if (!_navigationTarget.HasValue)
        {
            return false;
        }

        // Clearing the field here is a side effect, so every later call returns false until a new
        // target is set.
        if (_navigationSector != client.CurrentSectorId || position.DistanceTo(target) < NavigationArrivalDistance)
        {
            _navigationTarget = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// A collapsed minimap yields an empty rect, so the HasPoint and Size checks that use it all
    /// fail.
    /// </summary>
    private Rect2 GetMinimapRect() =>
        _collapsedHud.Contains("minimap") ? default : MinimapLayoutRect();

    /// <summary>
    /// Example: a maximum size of 300 with scale 1 on a 720 px-high screen with margin 20 gives
    /// min(300, 720 − 40 − 30) = 300.
    /// </summary>
    private float MinimapLayoutSide() =>
        MathF.Min(MinimapMaximumSize * MinimapSizes.Scales[_minimapSizeIndex],
            MathF.Min(Size.X, Size.Y) - 2f * GetResponsiveMargin() - 30f);

    private Rect2 MinimapLayoutRect()
    {
        // The mobile layout has no minimap rect at all.
        if (IsMobileLayout)
        {
            return default;
        }

        float margin = GetResponsiveMargin();
        float side = MinimapLayoutSide();
        // A side below 80 px is treated as no minimap.
        if (side < 80f)
        {
            return default;
        }

        // The area without the 12 px is kept at the sector's height-to-width ratio, then the 12 px
        // are added back. Example: with side 212 and a ratio of 0.5, the height is 200 × 0.5 + 12
        // = 112.
        float totalHeight = (side - 12f) * SectorGeometry.Height / SectorGeometry.Width + 12f;
        const float pad = 8f;
        // A dragged position is clamped using a box that includes padding on both sides plus the
        // 30 px header. The map rect then sits pad to the right and 30 px down inside that box.
        if (_hudPositions.TryGetValue("minimap", out Vector2 stored))
        {
            return new Rect2(
                HudDrag.Clamp(stored, new Vector2(side + (2f * pad), totalHeight + 30f + pad), Size)
                    + new Vector2(pad, 30f),
                side,
                totalHeight);
        }

        // The default placement is bottom-left, above _minimapBottomInset and inside the safe-area
        // inset.
        return new Rect2(
            margin + _safeInsets.Left + pad,
            Size.Y - totalHeight - _minimapBottomInset - pad,
            side,
            totalHeight);
    }

    private Rect2 GetMinimapHeaderRect()
    {
        Rect2 rect = GetMinimapRect();
        // Zero width means the minimap is hidden, so there is no header either.
        if (rect.Size.X <= 0f)
        {
            return default;
        }

        Rect2 panel = SectorMinimapView.PanelRect(rect);
        // The header is the 30 px strip along the top of the panel around the map.
        return new Rect2(panel.Position, new Vector2(panel.Size.X, 30f));
    }

    private bool IsOnMinimapFrame(Vector2 position)
    {
        Rect2 rect = GetMinimapRect();
        // The frame is the part of the panel outside the map itself, which includes the header, so
        // clicks there do not count as map clicks.
        return rect.Size.X > 0f && SectorMinimapView.PanelRect(rect).HasPoint(position) && !rect.HasPoint(position);
    }

    private bool TrySendMinimapDestination(Vector2 mousePosition) => TrySendMapDestination(mousePosition, GetMinimapRect());

    private bool TrySendMapDestination(Vector2 mousePosition, Rect2 map)
    {
        NetworkClient client = _networkService!.Client;
        ClientPlayerSpatialState? local = client.LocalPlayerSpatialState;
        // A move is only sent while the ship is in the world with a local snapshot and the click
        // lands inside the map.
        if (!client.IsInWorld || local is null || !local.HasSnapshot || !map.HasPoint(mousePosition))
        {
            return false;
        }

        // The projection maps the click inside the map rect to world X and Z. Unlike the cursor
        // path, no extra clamp is applied here.
        Vector2 world = SectorMinimapProjection.MapToWorld(mousePosition, map);
        float x = world.X;
        float z = world.Y;
        if (!client.SendMoveToRequest(x, z))
        {
            return false;
        }

        _recentMoveFacingTarget = new Vector2(x, z);
        _recentMoveFacingUntilMilliseconds = Time.GetTicksMsec() + RecentMoveFacingMilliseconds;
        SetNavigationTarget(client, _recentMoveFacingTarget);
        return true;
    }
}
