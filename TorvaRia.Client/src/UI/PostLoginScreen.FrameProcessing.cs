/*
 * Drives the signed-in screen once per frame. _Process advances movement smoothing, then times
 * ProcessScreen. ProcessScreen warms world-entry caches, plays gate-jump and respawn transitions,
 * and loads sector scenery. Inside the world it updates the local ship, hit effects, target
 * validity, remote and NPC visuals and the HUD overlays; outside the world it clears all of that.
 * Missile spawn, impact and despawn handlers feed missile effects, audio and feedback text, and
 * _ExitTree unsubscribes them. Version counters for gate travel, respawn and inventory are
 * compared with stored last-seen values so one-shot reactions run once per change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen
{
    /// <summary>
    /// Bars, vitals and hull-critical audio are fed from the durability packet. The maximum values
    /// come first from the active ship's effective stats and otherwise from the legacy catalog
    /// entry for the ship type. When the ship is a wreck, its visual is hidden or no durability is
    /// known, the bars are hidden and the hull-critical loop fades out over 0.30 s.
    /// </summary>
    private void RefreshLocalStatusBars(NetworkClient client, bool localWreck)
    {
        if (localWreck || !_localPlayerVisual.Visible || !client.TryGetShipDurability(client.PlayerEntityId, out ShipDurabilityPacket durability))
        {
            _localStatusBars.HideBars();
            _audio.StopSlot("hull_critical", 0.30f);
            return;
        }

        float hullMax = 0.0f;
        float shieldMax = 0.0f;
        // True only when effective stats were found with a positive hull maximum. A zero maximum
        // from the server is treated like a missing one and goes through the clamp below.
        bool authoritativeMaxima = false;
        if (client.TryGetEconomyState(out EconomyStatePacket economy)
            && client.TryGetShipEffectiveStats(economy.ActiveShipId, out ShipEffectiveStatsPacket effectiveStats))
        {
            hullMax = effectiveStats.MaximumHull;
            shieldMax = effectiveStats.MaximumShield;
            authoritativeMaxima = hullMax > 0.0f;
        }
        else if (client.TryGetLocalShipState(out ShipStatePacket localShip))
        {
            SharedDataCatalog.LegacyShip ship = default;
            if (SharedDataCatalog.Current.TryGetLegacyShip(localShip.ShipType, out ship))
            {
                hullMax = ship.Hull;
                shieldMax = ship.Shield;
            }
        }

        // Without authoritative maxima, the hull maximum is raised to at least the current hull so
        // the bar never overflows. For example, a catalog hull of 800 with a current hull of 950
        // gives a maximum of 950.
        if (!authoritativeMaxima)
        {
            hullMax = Math.Max(hullMax, durability.Hull);
        }

        // Shield is clamped in every case, including when effective stats were used.
        shieldMax = Math.Max(shieldMax, durability.Shield);
        UpdateDurabilityAudio(durability.Hull, hullMax, durability.Shield, shieldMax);
        // CeilToInt rounds up, so a ship at 0.2 hull shows 1 rather than 0 while it is still
        // alive.
        _tacticalDeck.UpdateVitals(Mathf.CeilToInt(durability.Hull), Mathf.CeilToInt(hullMax), Mathf.CeilToInt(durability.Shield), Mathf.CeilToInt(shieldMax));
        _mobileVitals?.Update(Mathf.CeilToInt(durability.Hull), Mathf.CeilToInt(hullMax), Mathf.CeilToInt(durability.Shield), Mathf.CeilToInt(shieldMax));
        // Without a cargo state, both cargo used and capacity are passed as 0.
        bool hasCargo = client.TryGetShipCargoState(out ShipCargoStatePacket cargo);
        _localStatusBars.Show(
            _previewCamera,
            _localPlayerVisual.ToGlobal(ShipHitCentre(_localPlayerMesh)),
            ShipHitRadius(_localPlayerMesh),
            durability.Hull,
            hullMax,
            durability.Shield,
            shieldMax,
            hasCargo ? CargoUsed(cargo) : 0.0f,
            hasCargo ? cargo.Capacity : 0.0f);
    }

    /// <summary>
    /// Three plate and bar pools are rebuilt from this frame's visible entities. Each pool's Show
    /// calls sit between its BeginFrame and EndFrame.
    /// </summary>
    private void RefreshNameplates(NetworkClient client, bool localWreck)
    {
        _nameplates.BeginFrame();
        // The local plate needs both the ship node and its mesh visible, so it is skipped while
        // the mesh is hidden by wreck or scale.
        if (!localWreck && _localPlayerVisual.Visible && _localPlayerMesh.Visible)
        {
            ShowNameplate(
                client,
                client.PlayerEntityId,
                _localPlayerVisual.ToGlobal(ShipHitCentre(_localPlayerMesh)),
                ShipHitRadius(_localPlayerMesh),
                true);
        }

        foreach (KeyValuePair<uint, MeshInstance3D> entry in _remotePlayerVisuals)
        {
            MeshInstance3D playerVisual = entry.Value;
            if (!playerVisual.Visible || playerVisual.Mesh is null)
            {
                continue;
            }

            // Remote plates are anchored at the world-space centre of the mesh bounding box, not
            // at ShipHitCentre as the local ship is.
            ShowNameplate(
                client,
                entry.Key,
                playerVisual.GlobalTransform * playerVisual.Mesh.GetAabb().GetCenter(),
                ShipHitRadius(playerVisual),
                false);
        }
        _nameplates.EndFrame();

        _npcNameplates.BeginFrame();
        _npcStatusBars.BeginFrame();
        foreach (KeyValuePair<uint, MeshInstance3D> entry in _npcVisuals)
        {
            MeshInstance3D npcVisual = entry.Value;
            // NPC plates and bars are shown only for visible NPCs whose state is known and Active.
            if (!npcVisual.Visible
                || npcVisual.Mesh is null
                || !client.Npcs.TryGetValue(entry.Key, out ClientNpcSpatialState npc)
                || npc is null
                || !npc.TryGetState(out NpcStatePacket npcState)
                || npcState.State != NpcLifecycleState.Active)
            {
                continue;
            }

            // The same centre and radius are shared by the NPC nameplate and the NPC status bar so
            // the two line up.
            Vector3 centre = npcVisual.GlobalTransform * npcVisual.Mesh.GetAabb().GetCenter();
            float radius = ShipHitRadius(npcVisual);
            _npcNameplates.Show(_previewCamera, entry.Key, centre, radius, npcState.SpeciesNetworkId, npcState.Variant);
            _npcStatusBars.Show(_previewCamera, entry.Key, centre, radius, npcState);
        }
        _npcNameplates.EndFrame();
        _npcStatusBars.EndFrame();
    }

    /// <summary>
    /// The username falls back in order: the identity packet, then the authenticated username for
    /// the local player, then a label built from the entity id (id 42 gives "Pilota #42"). Without
    /// identity, the clan tag and title are empty, the colour is white and the rank is 0.
    /// </summary>
    private void ShowNameplate(NetworkClient client, uint playerEntityId, Vector3 centre, float radius, bool local)
    {
        bool hasIdentity = client.TryGetPlayerIdentity(playerEntityId, out PlayerIdentityPacket identity);
        string username = hasIdentity
            ? identity.Username
            : local
                ? client.AuthenticatedUsername
                : $"Pilota #{playerEntityId}";
        _nameplates.Show(
            _previewCamera,
            playerEntityId,
            centre,
            radius,
            username,
            hasIdentity ? identity.ClanTag : string.Empty,
            hasIdentity ? HonorText.TitleName(identity.TitleId) : string.Empty,
            hasIdentity ? HonorText.TitleColor(identity.TitleId) : Colors.White,
            hasIdentity ? identity.RankId : (byte)0,
            hasIdentity ? identity.RiftCompletions : default);
    }

    /// <summary>
    /// Removes the four event handlers so the network client stops calling into this node after it
    /// leaves the tree, then drops any live missile effects.
    /// </summary>
    public override void _ExitTree()
    {
        if (_networkService is not null)
        {
            NetworkClient client = _networkService.Client;
            client.MissileSpawnReceived -= OnMissileSpawn;
            client.MissileImpactReceived -= OnMissileImpact;
            client.MissileDespawnReceived -= OnMissileDespawn;
            client.WingPodLevelUpReceived -= OnWingPodLevelUp;
        }
        _missileEffects?.Clear();
    }

    /// <summary>
    /// The transient-effect budget is MaximumTransientHitFlashes minus the live missile effects,
    /// both hit-flash maps and the local hit effect. For example, a limit of 24 with 10 effects, 5
    /// and 3 flashes and an active local hit leaves 5. The result is clamped to 0 when the budget
    /// is already exceeded.
    /// </summary>
    private int AvailableMissileEffectSlots()
    {
        int used = _missileEffects.EffectCount
                   + _remotePlayerHitFlashUntil.Count
                   + _npcHitFlashUntil.Count
                   + (_localHitEffect.IsActive ? 1 : 0);
        return Math.Max(0, MaximumTransientHitFlashes - used);
    }

    /// <summary>
    /// The spawn is ignored outside the world, when it belongs to another sector, or when TrySpawn
    /// refuses it, for example when no slot is free. The launch sound plays at 0 dB for the local
    /// player's own missiles and at OtherShipsDb for other ships' missiles.
    /// </summary>
    private void OnMissileSpawn(MissileSpawnPacket spawn)
    {
        if (!_networkService.Client.IsInWorld
            || spawn.SectorId != _networkService.Client.CurrentSectorId
            || !_missileEffects.TrySpawn(spawn, AvailableMissileEffectSlots()))
        {
            return;
        }

        _audio.Play(GameAudio.MissileLaunchKey(MissileCatalog.Get(spawn.Type)),
            spawn.AttackerPlayerEntityId == _networkService.Client.PlayerEntityId ? 0f : OtherShipsDb, 1f);
    }

    private void OnMissileImpact(MissileImpactPacket impact)
    {
        NetworkClient client = _networkService.Client;
        if (!client.IsInWorld)
        {
            return;
        }

        // The impact sound plays only when the effects system accepted the impact.
        if (_missileEffects.Impact(impact))
        {
            _audio.Play(GameAudio.MissileImpactKey(impact.Type), 0.0f, 1.0f);
        }

        MissileDefinition definition = MissileCatalog.Get(impact.Type);

        // Status visuals are shown for any impact with an effect, whatever the target; the checks
        // below limit only the local feedback.
        if (definition.HasEffect)
        {
            _missileEffects.ShowStatus(impact, definition);
        }

        if (impact.TargetKind != MissileTargetKind.Player
            || impact.TargetEntityId != client.PlayerEntityId)
        {
            return;
        }

        // A target-breaking hit clears all four selected and requested target ids, so no fire
        // request keeps pointing at the old target.
        if (definition.BreaksTarget)
        {
            _selectedCombatTargetId = 0u;
            _requestedFireTargetId = 0u;
            _selectedNpcTargetId = 0u;
            _requestedNpcFireTargetId = 0u;
            ShowActionFeedback("EMP: bersaglio perso, precisione −40% per 4 s",
                new Color(0.55f, 0.78f, 1.0f, 1.0f));
        }
        else if (definition.SlowFraction > 0.0f)
        {
            ShowActionFeedback("Cryo: velocità −30% per 5 s",
                new Color(0.62f, 0.95f, 1.0f, 1.0f));
        }
    }

    /// <summary>
    /// Miss text is shown only for Missed despawns whose flight is still tracked. The lookup must
    /// come before Despawn, which is handed the same missile id.
    /// </summary>
    private void OnMissileDespawn(MissileDespawnPacket despawn)
    {
        if (despawn.Reason == MissileDespawnReason.Missed
            && _missileEffects.TryGetFlying(despawn.MissileEntityId, out MissileSpawnPacket spawn))
        {
            Node3D target = FindMissileTargetNode(spawn.TargetKind, spawn.TargetEntityId);
            if (target is not null)
            {
                _floatingCombatText.TryShowMiss(target.Position, VisualRadius(target));
            }
        }

        _missileEffects.Despawn(despawn.MissileEntityId);
    }

    /// <summary>
    /// Resolves a missile target to its scene node for placing miss text. It returns null for
    /// hidden or unknown entities and for target kinds other than Player and Npc.
    /// </summary>
    private Node3D FindMissileTargetNode(MissileTargetKind kind, uint id)
    {
        if (kind == MissileTargetKind.Player)
        {
            if (id == _networkService.Client.PlayerEntityId)
            {
                return _localPlayerVisual.Visible ? _localPlayerVisual : null;
            }

            return _remotePlayerVisuals.TryGetValue(id, out MeshInstance3D visual) && visual.Visible
                ? visual
                : null;
        }

        return kind == MissileTargetKind.Npc
               && _npcVisuals.TryGetValue(id, out MeshInstance3D npc)
               && npc.Visible
            ? npc
            : null;
    }

    /// <summary>
    /// Mirrors FindMissileTargetNode but returns only the position. UpdateVisuals receives it as
    /// the target lookup, and null means no visible target.
    /// </summary>
    private Vector3? FindMissileTargetVisual(MissileTargetKind kind, uint id)
    {
        if (kind == MissileTargetKind.Player)
        {
            if (id == _networkService.Client.PlayerEntityId)
            {
                return _localPlayerVisual.Visible ? _localPlayerVisual.Position : null;
            }
            return _remotePlayerVisuals.TryGetValue(id, out MeshInstance3D visual) && visual.Visible
                ? visual.Position : null;
        }

        return kind == MissileTargetKind.Npc && _npcVisuals.TryGetValue(id, out MeshInstance3D npc) && npc.Visible
            ? npc.Position : null;
    }

    private void FitWorldPreviewToPixels()
    {
        WorldViewportPixels.Fit(_worldPreview, Size, WorldViewportPixels.PixelScale(GetViewport()));
    }

    /// <summary>
    /// Smoothing runs before screen processing and gets a context only while in the world. The
    /// finally block records the frame timing even if ProcessScreen throws.
    /// </summary>
    public override void _Process(double delta)
    {
        NetworkClient client = _networkService.Client;

        // Advance prediction/smoothing before the screen processes this frame.
        _smoothness.Frame(
            client,
            delta,
            client.IsInWorld ? FillSmoothnessContext(client) : null);
        long timing = LoadTimings.Start();
        try
        {
            ProcessScreen(client, delta);
        }
        finally
        {
            LoadTimings.RecordSince("frame", "PostLoginScreen._Process", timing, 50.0);
        }
    }

    /// <summary>
    /// Processes the screen in a fixed order: prefetch, layout, gate and audio state, transition
    /// detection, scenery, then either the in-world update or the out-of-world reset, and finally
    /// the chat, group and clan panels.
    /// </summary>
    private void ProcessScreen(NetworkClient client, double delta)
    {
        // When signed out, the prefetch is reset. When signed in but outside the world, the
        // prefetch targets the home sector, or SectorId.None if no faction is known, and advances one warm
        // step per frame.
        if (!client.IsAuthenticated)
        {
            _entryPrefetch.Reset();
        }
        else if (!client.IsInWorld)
        {
            _entryPrefetch.Prefetch(
                client.AuthenticatedUsername,
                client.TryGetAccountFaction(out AccountFactionStatePacket home) ? home.HomeSector : SectorId.None,
                _alienMeshes);
            _entryPrefetch.WarmStep();
        }

        // Keep the 3D render target at native pixel density whenever the HUD
        // resizes.
        FitWorldPreviewToPixels();

        RefreshControlPanelTexts();

        UpdateGateCharge(client, delta);
        UpdateMusicAndAmbience(client);

        // A changed gate-travel version starts the transition. It counts as a respawn if the ship
        // was destroyed last frame, is destroyed now, or the respawn version moved since last
        // frame; otherwise it counts as a gate jump.
        if (client.IsInWorld && client.GateTravelVersion != _seenGateTravelVersion)
        {
            _seenGateTravelVersion = client.GateTravelVersion;

            _gateTransitionRemaining = GateTransitionSeconds;
            bool respawn = _localWasDestroyed
                || client.IsLocalShipDestroyed
                || client.RespawnVersion != _seenRespawnVersion;
            _gateTransitionIsJump = !respawn;

            // Clears any pending gate charge and request, because the travel has already happened.
            _chargingGateId = 0;
            _gateRequestAwaiting = false;
            if (respawn)
            {
                _sectorGateVisuals.CancelCharge();
            }
            else if (client.LocalPlayerSpatialState is { HasSnapshot: true } arrivalState)
            {
                _sectorGateVisuals.PlayArrival(
                    SectorSceneScale.ToScene(arrivalState.Position));
            }
            // Camera, movement, targets and every per-sector visual from the old sector are reset
            // so nothing carries over into the new sector.
            _hasPreviewCameraFocus = false;
            _isFollowingCursor = false;
            _recentMoveFacingUntilMilliseconds = 0;
            _selectedCombatTargetId = 0;
            _requestedFireTargetId = 0;
            _selectedNpcTargetId = 0;
            _requestedNpcFireTargetId = 0;
            _chatHistoryRequestedInWorld = false;
            _localHitEffect.Clear();
            _audio.StopEffects();
            _missileEffects.Clear();
            _localShipTrail.ResetTrail();
            _radiationWaves.Clear();
            ClearRemotePlayerVisuals();
            ClearNpcVisuals();
            ClearDropVisuals();
            ClearResourceVisuals();
            _audio.StopSlot("gate", 0.0f);

            if (respawn)
            {
                _audio.Play("ship/respawn", 0.0f, 1.0f);
            }
            else
            {
                _audio.Play("ship/gate_jump", 0.0f, 1.0f);
                _audio.PlayAfter("ship/gate_arrive", 0.6f, 0.0f);
            }
        }

        // Stored after the transition check so that next frame's respawn test compares against
        // this frame's values.
        _seenRespawnVersion = client.RespawnVersion;
        _localWasDestroyed = client.IsLocalShipDestroyed;

        // The countdown stops at 0, so the overlay hides once the transition time has passed.
        _gateTransitionRemaining = Math.Max(0.0, _gateTransitionRemaining - delta);
        _gateTransitionOverlay.Visible = client.IsInWorld && _gateTransitionRemaining > 0.0;
        if (_gateTransitionOverlay.Visible)
        {
            // Abschwellend; der Sprung selbst ist eine helle
            // Umladung, der Respawn ein dunkler Schleier.
            float strength = (float)(_gateTransitionRemaining / GateTransitionSeconds);
            _gateTransitionOverlay.Color = _gateTransitionIsJump
                ? new Color(0.62f, 0.93f, 1.0f, 0.32f * strength * strength)
                : new Color(0.02f, 0.04f, 0.09f, 0.25f * strength);
        }

        // Runs once per world-state change. On entering the world it re-sends the enabled
        // auto-weave and auto-refine requests; on leaving it stops world audio. RefreshWorldUi
        // runs in both cases.
        if (_lastWorldState != client.CurrentWorldState)
        {
            if (client.IsInWorld && _autoWeaveEnabled)
            {
                client.SendAutoWeaveRequest(true);
            }
            if (client.IsInWorld && _autoRefineEnabled)
            {
                client.SendAutoRefineRequest(true);
            }

            if (!client.IsInWorld)
            {
                StopWorldAudio(effects: true);
            }
            _lastWorldState = client.CurrentWorldState;
            RefreshWorldUi();
        }

        // Each scenery step is timed under its own label. Outside the world every step gets
        // SectorId.None.
        long timing = LoadTimings.Start();
        // Outside the world, SectorId.None is used as the sector for scenery.
        _sectorParallaxBackground.LoadSectorTheme(client.IsInWorld ? client.CurrentSectorId : SectorId.None);
        LoadTimings.RecordSince("sector background", null, timing, 10.0);
        timing = LoadTimings.Start();
        if (client.IsInWorld)
        {
            _alienMeshes.PreloadSector(client.CurrentSectorId);
        }
        LoadTimings.RecordSince("sector aliens", null, timing, 10.0);
        timing = LoadTimings.Start();
        _sectorBackdrop.SetSector(
            client.IsInWorld ? client.CurrentSectorId : SectorId.None,
            _sectorParallaxBackground.HasSectorArtwork);
        LoadTimings.RecordSince("sector backdrop", null, timing, 10.0);
        timing = LoadTimings.Start();
        _sectorGateVisuals.SetSector(client.IsInWorld ? client.CurrentSectorId : SectorId.None);
        _riftGateVisuals.Refresh(client.IsInWorld ? client.CurrentSectorId : SectorId.None, client.Rift, RiftFaction(client));
        RefreshRiftFeedback(client);
        LoadTimings.RecordSince("sector gates", null, timing, 10.0);
        timing = LoadTimings.Start();
        _sectorStationVisuals.SetSector(client.IsInWorld ? client.CurrentSectorId : SectorId.None);
        _radiationZoneVisuals.SetSector(client.IsInWorld ? client.CurrentSectorId : SectorId.None);
        LoadTimings.RecordSince("sector station", null, timing, 10.0);
        UpdateInfoPanelVisibility();
        ApplyResponsiveHudLayout();
        RefreshActionFeedback(client);
        RefreshKillRewardFeed(client);

        if (client.IsInWorld)
        {
            // History is requested once per stay in the world, and never for group or clan chat.
            // The flag takes the send result, so a failed send is retried on the next frame, and a
            // gate transition clears the flag again.
            if (!_chatHistoryRequestedInWorld
                && !IsGroupChatSelected()
                && !IsClanChatSelected())
            {
                _chatHistoryRequestedInWorld = client.SendChatHistoryRequest(GetSelectedChatChannel());
            }
            // The ship counts as destroyed only when its lifecycle state is Wreck.
            bool shipDestroyed = client.TryGetShipLifecycle(client.PlayerEntityId, out ShipLifecyclePacket shipLifecycle)
                && shipLifecycle.State == ShipLifecycleState.Wreck;
            // Damage and PvP hit flags are consumed here, so each hit triggers its sound and
            // effect only once.
            bool shipDamaged = client.TryConsumeLocalDamageVisual(out bool shieldPenetrated);
            if (client.TryConsumeLocalPvpHitSound())
            {
                _audio.Play("combat/hit_hull", -7.0f, 1.0f);
            }
            if (shipDamaged)
            {
                _audio.Play(shieldPenetrated ? "combat/hit_hull" : "combat/hit_shield", 0.0f, 1.0f);
                _lastCombatMilliseconds = Time.GetTicksMsec();
            }
            // A wreck clears the hit effect instead of playing a new one, even if damage arrived
            // this frame.
            if (shipDestroyed)
            {
                _localHitEffect.Clear();
            }
            else if (shipDamaged)
            {
                _localHitEffect.Play(
                    shieldPenetrated,
                    ShipHitRadius(_localPlayerMesh),
                    ShipHitCentre(_localPlayerMesh));
            }
            _localHitEffect.Update(delta);

            bool hasLocalShip = client.TryGetLocalShipState(out ShipStatePacket localShip);
            _entryPrefetch.Remember(
                client.AuthenticatedUsername,
                client.CurrentSectorId,
                hasLocalShip ? localShip.ShipType : null);

            // Owned hulls are rescanned only when the inventory is complete and its version
            // changed. Only owned-ship entries whose definition id fits in a byte and names a
            // defined ShipType are kept.
            if (client.Inventory.IsComplete && client.Inventory.Version != _seenOwnedInventoryVersion)
            {
                _seenOwnedInventoryVersion = client.Inventory.Version;
                List<ShipType> owned = new();
                foreach (InventoryEntryPacket entry in client.Inventory.Entries)
                {
                    if (entry.Kind != InventoryEntryKind.OwnedShip || entry.DefinitionId < byte.MinValue
                        || entry.DefinitionId > byte.MaxValue || !Enum.IsDefined((ShipType)(byte)entry.DefinitionId))
                    {
                        continue;
                    }
                    owned.Add((ShipType)(byte)entry.DefinitionId);
                }
                WorldEntryPrefetch.PrefetchHulls(owned);
                _entryPrefetch.RememberOwned(client.AuthenticatedUsername, owned);
            }

            // The remote mesh is used as the local mesh until the local ship state is known.
            Mesh localMesh = hasLocalShip ? GetPlayerShipMesh(localShip.ShipType) : _remotePlayerMesh;
            bool localModelMode = UsesImportedPlayerShipMesh(localMesh);

            // The mesh is assigned only when it actually changes, by reference.
            if (!ReferenceEquals(_localPlayerMesh.Mesh, localMesh))
            {
                _localPlayerMesh.Mesh = localMesh;
            }
            float localShipScale = _sectorGateVisuals.LocalShipScale;
            // The ship-model scale is multiplied by the gate-driven local scale, which is floored
            // at 0.001 so the scale never reaches zero.
            _localPlayerMesh.Scale = (localModelMode
                                         ? Vector3.One * ShipVisualScale.Player(localShip.ShipType)
                                         : Vector3.One) * Math.Max(0.001f, localShipScale);
            // Imported hulls supply their own nose and carriage polish.
            _localFacingMarker.Visible = !localModelMode;

            // The explosion plays only on the frame the ship turns into a wreck: the lifecycle was
            // active last frame and the mesh was still visible. The audio key uses a radius of at
            // least 1.9.
            if (shipDestroyed && _localLifecycleWasActive && _localPlayerMesh.Visible)
            {
                _shipExplosions.Play(
                    _shipExplosions.ToLocal(_localPlayerVisual.ToGlobal(ShipHitCentre(_localPlayerMesh))),
                    ShipHitRadius(_localPlayerMesh));
                _audio.Play(
                    GameAudio.ExplosionKey(Math.Max(1.9f, ShipHitRadius(_localPlayerMesh)), false),
                    0f, 1.0f);
                _audio.Play("music/stinger_death", 0.0f, 1.0f);
            }

            // Set only after the explosion check. It is false while wrecked or when no lifecycle
            // is known, so the explosion plays once.
            _localLifecycleWasActive =
                !shipDestroyed && client.TryGetShipLifecycle(client.PlayerEntityId, out _);
            _localPlayerMesh.MaterialOverride = null;
            // Hidden while wrecked or while the local scale is at or below
            // ShipFacingMinimumSpeedSquared.
            _localPlayerMesh.Visible = !shipDestroyed && localShipScale > ShipFacingMinimumSpeedSquared;

            bool veiled = client.IsCpuCloaked;
            // The cloak effect and sound play only on a change of cloak state, and only while the
            // ship is shown and alive.
            if (veiled != _localVeiled && _localPlayerVisual.Visible && !shipDestroyed)
            {
                _abilityEffects.PlayCloak(
                    client.PlayerEntityId,
                    _abilityEffects.ToLocal(_localPlayerVisual.ToGlobal(ShipHitCentre(_localPlayerMesh))),
                    ShipHitRadius(_localPlayerMesh));
                _audio.Play(veiled ? "abilities/cloak_on" : "abilities/cloak_off", 0.0f, 1.0f);
            }
            // The veil is reapplied when the cloak state changes or when the mesh was swapped
            // since the last application, so a new hull gets the same treatment.
            if (veiled != _localVeiled || !ReferenceEquals(_localPlayerMesh.Mesh, _localVeiledMesh))
            {
                ShipVeil.Apply(_localPlayerMesh, veiled);
                _localVeiled = veiled;
                _localVeiledMesh = _localPlayerMesh.Mesh;
            }

            _shipExplosions.Update(delta);
            _alienExplosions.Update(delta);
            _laserImpacts.Update(delta);

            // On death, live missiles and fire requests are dropped, while the selected targets
            // are kept.
            if (shipDestroyed)
            {
                _missileEffects.Clear();
                _requestedFireTargetId = 0;
                _requestedNpcFireTargetId = 0;
                _isFollowingCursor = false;
                _recentMoveFacingUntilMilliseconds = 0;
            }

            // Limpa alvo se a entidade sumiu / não é válida — evita status
            // bar e auto-missile contra fantasma.
            if (_selectedCombatTargetId != 0
                && !client.RemotePlayers.Contains(_selectedCombatTargetId))
            {
                _selectedCombatTargetId = 0;
            }

            if (_requestedFireTargetId != 0
                && !client.RemotePlayers.Contains(_requestedFireTargetId))
            {
                _requestedFireTargetId = 0;
            }

            // An NPC target is kept only while its state is known and Active.
            if (_selectedNpcTargetId != 0
                && (!client.Npcs.TryGetValue(_selectedNpcTargetId, out ClientNpcSpatialState? npc)
                    || !npc.TryGetState(out NpcStatePacket npcState)
                    || npcState.State != NpcLifecycleState.Active))
            {
                _selectedNpcTargetId = 0;
            }

            if (_requestedNpcFireTargetId != 0
                && (!client.Npcs.TryGetValue(_requestedNpcFireTargetId, out ClientNpcSpatialState? requestedNpc)
                    || !requestedNpc.TryGetState(out NpcStatePacket requestedState)
                    || requestedState.State != NpcLifecycleState.Active))
            {
                _requestedNpcFireTargetId = 0;
            }

            // Visuals and render positions are refreshed before the status bars, nameplates and
            // rings, so those use this frame's positions and visibility.
            RefreshRemotePlayersUi();
            ConsumeAbilityFx(client);
            if (shipDestroyed)
            {
                _abilityTimer.Clear();
            }
            // The timer is placed at _abilityTimerTop when that is positive, otherwise at
            // AlertTop().
            _abilityTimer.Refresh(
                Time.GetTicksMsec() / 1000.0,
                Size,
                _abilityTimerTop > 0f ? _abilityTimerTop : AlertTop());
            PlaceActionFeedback();
            PlaceKillRewardFeed();
            RefreshRemotePlayerVisuals();
            RefreshRemotePlayerHitVisuals(client);
            RefreshNpcVisuals();
            RefreshNpcHitVisuals(client);
            RefreshDropVisuals();
            RefreshResourceVisuals();
            RefreshRenderPositionsUi(delta, shipDestroyed);
            ProcessLootCollections(client);
            _lootTractor.Update(delta);
            RefreshLocalStatusBars(client, shipDestroyed);
            RefreshNameplates(client, shipDestroyed);
            RefreshDeathPanel(client);
            RefreshSelectionRing();
            RefreshGroupTargetRing(client);
            RefreshCaptainRing(client);
            RefreshSpaceballGoals(client);
            // Missile visuals follow their targets through FindMissileTargetVisual, so missiles
            // aimed at hidden targets get null.
            _missileEffects.UpdateVisuals(delta, FindMissileTargetVisual);
            _floatingCombatText.Update(delta);
            RefreshRefineryUi();
            RefreshGameplayHud(client);
            UpdateTouchControls(delta);
            // Automatic launch runs last, after target validity has been checked this frame.
            TryAutomaticMissileLaunch(client);
        }
        else
        {
            // Outside the world the last-seen gate version is kept current, so entering the world
            // does not replay a stale jump. All targets, touch tracking, rings, effects, plates
            // and entity visuals are cleared.
            _seenGateTravelVersion = client.GateTravelVersion;
            _gateTransitionRemaining = 0.0;
            _isFollowingCursor = false;
            _recentMoveFacingUntilMilliseconds = 0;
            _selectedCombatTargetId = 0;
            _requestedFireTargetId = 0;
            _selectedNpcTargetId = 0;
            _requestedNpcFireTargetId = 0;
            _touchAimNpcTargetId = 0;
            _touchAimPlayerTargetId = 0;
            _moveTouchIndex = -1;
            _fireTouchIndex = -1;
            _pendingWorldTouches.Clear();
            _localHitEffect.Clear();
            _localStatusBars.HideBars();
            _selectionRing.HideRing();
            _groupTargetRing.HideRing();
            _captainRing.HideRing();
            foreach (MeshInstance3D goal in _spaceballGoals)
            {
                goal.Visible = false;
            }
            _deathPanel.Visible = false;
            _shipExplosions.Clear();
            _alienExplosions.Clear();
            _laserImpacts.Clear();
            _abilityEffects.Clear();
            _abilityTimer.Clear();
            _veiledRemoteShips.Clear();
            _activeNpcs.Clear();
            _nameplates.Clear();
            _npcNameplates.Clear();
            _npcStatusBars.Clear();
            _localLifecycleWasActive = false;
            _localPlayerMesh.MaterialOverride = null;
            _localPlayerVisual.Visible = false;
            _localShipTrail.ResetTrail();
            _radiationWaves.Clear();
            _hasPreviewCameraFocus = false;
            ClearRemotePlayerVisuals();
            ClearNpcVisuals();
            ClearDropVisuals();
            ClearResourceVisuals();
            _missileEffects.Clear();
        }

        // Chat, group and clan panels refresh every frame without forcing, whether in the world or
        // not.
        RefreshChatUi(force: false);
        _groupPanel.Refresh(
            force: false);
        RefreshClanUi(force: false);
        if (client.IsInWorld)
        {
            // The cursor destination is updated only in the world. QueueRedraw then requests a
            // redraw every frame.
            UpdateCursorDestination(delta);
        }

        QueueRedraw();
    }
}
