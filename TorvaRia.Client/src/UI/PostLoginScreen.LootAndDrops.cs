/*
 * Drives the combat audio cues, the choice of music and ambience, the NPC hit-flash and beam
 * bookkeeping, and the world visuals for drops and resources. PlayLaserSound stamps
 * _lastCombatMilliseconds when the local player fires, and UpdateMusicAndAmbience reads that stamp
 * to decide on combat music. ProcessLootCollections drains queued loot events: Started begins a
 * tractor effect and, for the local collector, stores a reward baseline in _lootRewards under the
 * key (kind, id); Completed consumes that baseline to build reward text. The Refresh methods
 * reconcile the visual dictionaries against client.Drops and client.Resources by adding missing
 * entries and removing stale ones.
 */
using Godot;
using TorvaRia.Client.Networking;
using System.Collections.Generic;

namespace TorvaRia.Client.UI;

public partial class PostLoginScreen : Control
{
    private void PlayNpcHitSound(float hullDamage, uint attackerId, TorvaRia.Shared.Packets.CombatShotOutcome outcome)
    {
        // Hull damage above zero picks the hull sound, and zero picks the shield sound; the local
        // player's hits use offset -3 and others' use -10, and only the local player's criticals
        // add the extra cue.
        var player = attackerId == _networkService.Client.PlayerEntityId;
        _audio.Play(hullDamage > 0 ? "combat/hit_hull" : "combat/hit_shield", player ? -3 : -10);
        if (player && outcome == TorvaRia.Shared.Packets.CombatShotOutcome.Critical)
            _audio.Play("combat/critical_hit", 0, 1);
    }

    private void PlayLaserSound(uint attackerId, bool heavy)
    {
        var player = attackerId == _networkService.Client.PlayerEntityId;
        // Only the local player's shots refresh the combat timestamp, so other ships firing nearby
        // never start combat music.
        if (player) _lastCombatMilliseconds = Time.GetTicksMsec();
        _audio.Play(heavy ? "combat/laser_fire_heavy" : "combat/laser_fire", player ? 0 : OtherShipsDb);
    }

    private void UpdateMusicAndAmbience(NetworkClient client)
    {
        if (!client.IsInWorld)
        {
            _audio.SetMusic("music/main_theme");
            _audio.StopSlot("ambience", 2);
            return;
        }

        // A stamp of 0 means the local player has not fired yet, so the elapsed-time test cannot
        // pass just after startup. If the last shot was at 10000 ms and it is now 12000 ms, the
        // elapsed 2000 ms is compared against CombatMusicMilliseconds.
        var combat = !client.IsLocalShipDestroyed &&
            Time.GetTicksMsec() - _lastCombatMilliseconds < CombatMusicMilliseconds &&
            _lastCombatMilliseconds != 0;
        // The inventory view takes priority over combat, and combat takes priority over the
        // sector's own track.
        _audio.SetMusic(_inventoryView.IsVisibleInTree() ? "music/hangar" :
            combat ? "music/combat" : GameAudio.SectorMusicKey(client.CurrentSectorId));
        _audio.SetSlot("ambience", GameAudio.SectorAmbienceKey(client.CurrentSectorId,
            _audioWasNearStation), 0, true, "Ambience", 2);
    }

    private void TrimNpcHitFlashesToCount(int maximum)
    {
        // Each pass evicts the entry with the smallest expiry, scanning the whole map, until the
        // count fits. On ties, the first minimum found wins because equal expiries are skipped.
        while (_npcHitFlashUntil.Count > maximum)
        {
            uint earliestAt = 0;
            var earliestExpiry = ulong.MaxValue;
            foreach (var entry in _npcHitFlashUntil)
            {
                if (entry.Value >= earliestExpiry) continue;
                earliestAt = entry.Key;
                earliestExpiry = entry.Value;
            }
            _npcHitFlashUntil.Remove(earliestAt);
            // The shield-only flag and any hit beam are dropped together with the flash, so no
            // orphaned state stays behind for that NPC.
            _npcShieldOnlyHitFlashes.Remove(earliestAt);
            RemoveNpcHitBeam(earliestAt);
        }
    }

    private void ClearNpcVisuals()
    {
        foreach (var visual in _npcVisuals.Values) visual.QueueFree();
        _npcVisuals.Clear();
        _npcNameplates.Clear();
        _npcStatusBars.Clear();
        _npcHitFlashUntil.Clear();
        _npcShieldOnlyHitFlashes.Clear();
        _npcAttackFacing.Clear();
        // Hit beams go back to the volley pool rather than being freed, so the pool can reuse
        // them.
        foreach (var entry in _npcHitBeams.Values) _laserVolleyPool.Return(entry.Beam);
        _npcHitBeams.Clear();
        _alienLaserBeams.Clear();

    }

    /// <summary>Octahedron marker mesh.</summary>
    private static ImmediateMesh CreateDropMesh()
    {
        // Builds an octahedron with half-extent 0.42 plus a flat fin on each equator edge, for 12
        // triangles and 36 vertices in total; no normals are added.
        var mesh = new ImmediateMesh();
        var top = new Vector3(0, 0.42f, 0);
        var bottom = new Vector3(0, -0.42f, 0);
        var equator = new[]
        {
            new Vector3(0.42f, 0, 0),
            new Vector3(0, 0, 0.42f),
            new Vector3(-0.42f, 0, 0),
            new Vector3(0, 0, -0.42f)
        };

        mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);
        for (var index = 0; index < equator.Length; index++)
        {
            var a = equator[index];
            // The modulo wraps the last equator point back to the first, closing the ring.
            var b = equator[(index + 1) % equator.Length];
            // The fin tip lies along the edge's bisector at radius 0.72; for a=(0.42,0,0) and
            // b=(0,0,0.42) it is about (0.509,0,0.509).
            var marker = (a + b).Normalized() * 0.72f;
            mesh.SurfaceAddVertex(top);
            mesh.SurfaceAddVertex(a);
            mesh.SurfaceAddVertex(b);

            // The lower face lists b before a, the reverse of the upper face, so both halves wind
            // the same way as seen from outside.
            mesh.SurfaceAddVertex(bottom);
            mesh.SurfaceAddVertex(b);
            mesh.SurfaceAddVertex(a);

            mesh.SurfaceAddVertex(a);
            mesh.SurfaceAddVertex(marker);
            mesh.SurfaceAddVertex(b);
        }
        mesh.SurfaceEnd();
        return mesh;
    }

    private void ProcessLootCollections(NetworkClient client)
    {
        while (client.TryDequeueLootCollection(out var loot))
        {
            // The kind is part of the key, so a drop and a resource with the same id never share a
            // baseline.
            var key = (loot.Kind, loot.LootEntityId);
            switch (loot.State)
            {
                case TorvaRia.Shared.Packets.LootCollectionState.Started:
                    // The null-forgiving operators only silence the compiler; the null case is
                    // handled on the next check.
                    MeshInstance3D sourceVisual = loot.Kind == TorvaRia.Shared.Packets.LootKind.Drop
                        ? (_dropVisuals.TryGetValue(loot.LootEntityId, out var dropVisual) ? dropVisual : null)!
                        : (_resourceVisuals.TryGetValue(loot.LootEntityId, out var resourceVisual) ? resourceVisual : null)!;
                    // A missing or hidden visual skips the tractor and the baseline. A later
                    // Completed for that loot then finds no baseline and shows no reward text.
                    if (sourceVisual is null || !sourceVisual.Visible) continue;
                    // The tractor effect runs for any collector, but a baseline is recorded only
                    // when the local player collects.
                    _lootTractor.Begin(loot.Kind, loot.LootEntityId, sourceVisual, loot.CollectorEntityId);
                    if (loot.CollectorEntityId == client.PlayerEntityId &&
                        TryReadRewardBaseline(client, loot, out var baseline))
                        _lootRewards[key] = baseline;
                    break;
                case TorvaRia.Shared.Packets.LootCollectionState.Cancelled:
                    // Dropping the baseline means a Completed that arrives later shows no reward
                    // text.
                    _lootRewards.Remove(key);
                    _lootTractor.Cancel(loot.Kind, loot.LootEntityId);
                    break;
                case TorvaRia.Shared.Packets.LootCollectionState.Completed:
                    if (loot.CollectorEntityId == client.PlayerEntityId)
                        _audio.Play(LootSoundKey(loot));
                    // The baseline is consumed here; without one the tractor completes with null
                    // reward text.
                    string? reward = _lootRewards.Remove(key, out var starting)
                        ? RewardText(client, loot, starting!) : null;
                    _lootTractor.Complete(loot.Kind, loot.LootEntityId, reward);
                    break;
            }
        }
    }

    private static bool TryReadRewardBaseline(NetworkClient client,
        TorvaRia.Shared.Packets.LootCollectionPacket loot,
        out LootRewardBaseline baseline)
    {
        // Drops record their item and quantity, while resources record their ore type and the
        // current cargo amount so the gain can be measured later.
        baseline = default;
        if (loot.Kind == TorvaRia.Shared.Packets.LootKind.Drop)
        {
            if (!client.Drops.TryGetValue(loot.LootEntityId, out var drop)) return false;
            baseline = new(drop.ItemDefinitionId, drop.Quantity, default, 0);
            return true;
        }

        // Fails when the resource is unknown or no cargo state is available.
        if (!client.Resources.TryGetValue(loot.LootEntityId, out var resource) ||
            !client.TryGetShipCargoState(out var cargo)) return false;
        baseline = new(0, 0, resource.ResourceType,
            LootTractorEffects.CargoAmount(cargo, resource.ResourceType));
        return true;
    }

    private static string? RewardText(NetworkClient client,
        TorvaRia.Shared.Packets.LootCollectionPacket loot, LootRewardBaseline reward)
    {
        if (loot.Kind == TorvaRia.Shared.Packets.LootKind.Drop)
        {
            // Ore crates use the server's pickup result only when it was accepted, names this drop
            // and collected some ore; otherwise the baseline item and quantity are shown.
            if (TorvaRia.Shared.Data.AlienOreDrops.IsOreCrate(reward.ItemDefinitionId) &&
                client.LastDropPickupResult is { } result &&
                result.Accepted && result.DropEntityId == loot.LootEntityId && result.CollectedOre > 0)
                return LootTractorEffects.RewardText(result);
            return LootTractorEffects.RewardText(reward.ItemDefinitionId, reward.Quantity);
        }

        if (!client.TryGetShipCargoState(out var cargo)) return null;
        // The gain is the cargo after minus the cargo before: 12 before and 20 after gives 8. Any
        // other cargo change in between also counts.
        var gained = LootTractorEffects.CargoAmount(cargo, reward.Ore) - reward.CargoBefore;
        return LootTractorEffects.RewardText(reward.Ore, gained);
    }

    private Vector3? CollectorPosition(uint entityId)
    {
        // Returns null when the collector's visual is hidden or is not known.
        if (entityId == _networkService.Client.PlayerEntityId)
            return _localPlayerVisual.Visible ? _localPlayerVisual.GlobalPosition : null;
        return _remotePlayerVisuals.TryGetValue(entityId, out var visual) && visual.Visible
            ? visual.GlobalPosition : null;
    }

    private void RefreshDropVisuals()
    {
        var client = _networkService.Client;
        foreach (var entry in client.Drops)
        {
            if (_dropVisuals.ContainsKey(entry.Key)) continue;
            // When renting fails, the drop stays without a visual and is retried on the next
            // refresh.
            if (_dropVisualPool.TryRent(entry.Value.ItemDefinitionId, entry.Value.SectorId,
                out var visual, out _, entry.Value.IsEncrypted))
                _dropVisuals.Add(entry.Key, visual);
        }

        // Stale ids are gathered into the reused list first, because entries cannot be removed
        // from the dictionary while its keys are enumerated.
        _removedDropIds.Clear();
        foreach (var entityId in _dropVisuals.Keys)
            if (!client.Drops.ContainsKey(entityId)) _removedDropIds.Add(entityId);
        foreach (var entityId in _removedDropIds)
        {
            _dropVisualPool.Return(_dropVisuals[entityId]);
            _dropVisuals.Remove(entityId);
        }
    }

    private void ClearDropVisuals()
    {
        // Tractor effects and baselines hold references to drop visuals, so they are cleared
        // before the visuals go back to the pool.
        _lootTractor.Clear();
        _lootRewards.Clear();
        foreach (var visual in _dropVisuals.Values) _dropVisualPool.Return(visual);
        _dropVisuals.Clear();
    }

    private void RefreshResourceVisuals()
    {
        var client = _networkService.Client;
        foreach (var entry in client.Resources)
        {
            if (_resourceVisuals.ContainsKey(entry.Key)) continue;
            // New resource visuals start hidden. Ferrite maps to A, Silicium to B, and every other
            // type to C.
            var visual = new MeshInstance3D
            {
                Name = $"ResourceVisual_{entry.Key}",
                Mesh = entry.Value.ResourceType switch
                {
                    TorvaRia.Shared.Packets.ResourceType.Ferrite => _resourceAMesh,
                    TorvaRia.Shared.Packets.ResourceType.Silicium => _resourceBMesh,
                    _ => _resourceCMesh,
                },
                Visible = false,
            };
            // Only non-primitive meshes get ResourceModelScale; primitive meshes keep unit scale.
            if (visual.Mesh is not PrimitiveMesh)
                visual.Scale = Vector3.One * ResourceModelScale;
            _worldRoot.AddChild(visual);
            _resourceVisuals.Add(entry.Key, visual);
        }

        var removed = new List<uint>();
        foreach (var entityId in _resourceVisuals.Keys)
            if (!client.Resources.ContainsKey(entityId)) removed.Add(entityId);
        foreach (var entityId in removed)
        {
            // Unlike drops, resource visuals are not pooled; they are freed with QueueFree.
            _resourceVisuals[entityId].QueueFree();
            _resourceVisuals.Remove(entityId);
        }
    }

    private void ClearResourceVisuals()
    {
        foreach (var visual in _resourceVisuals.Values) visual.QueueFree();
        _resourceVisuals.Clear();
    }

    private void RefreshNpcHitBeam(uint npcEntityId, MeshInstance3D npcVisual,
        ulong now)
    {
        if (!_npcHitBeams.TryGetValue(npcEntityId, out var entry)) return;
        var source = GetLaserSource(entry.AttackerEntityId);
        // The beam ends once it expires, when the attacker has no laser source, or when the NPC is
        // hidden.
        if (now >= entry.ExpiresAtMilliseconds || source is null || !npcVisual.IsVisibleInTree())
        {
            RemoveNpcHitBeam(npcEntityId);
            return;
        }

        // The expiry check above guarantees now is less than the expiry, so the unsigned
        // subtraction cannot wrap. The phase runs from 0 with 240 ms left to 1 at expiry: 60 ms
        // left gives 0.75, and more than 240 ms left gives a negative value.
        var phase = 1f - (entry.ExpiresAtMilliseconds - now) / 240f;
        // The aim point sits 0.25 above the NPC origin, and BeamImpactPoint places the hit using
        // the NPC's inner radius.
        var impact = NpcTargetGeometry.BeamImpactPoint(source.GlobalPosition,
            npcVisual.GlobalPosition + Vector3.Up * 0.25f, NpcTargetGeometry.InnerRadius(npcVisual));
        // The muzzle mount is recomputed on every call from the source's current mesh.
        entry.Beam.MuzzleMount = ShipMuzzleOf(source.Mesh);
        entry.Beam.UpdatePose(source, impact, phase, UsesImportedPlayerShipMesh(source.Mesh));
    }

    private void RefreshRemoteHitBeam(uint playerEntityId, MeshInstance3D targetVisual, ulong now)
    {
        if (!_remoteHitBeams.TryGetValue(playerEntityId, out var entry)) return;
        var source = GetLaserSource(entry.AttackerEntityId);
        // A wreck state on either side ends the beam; a ship with no lifecycle entry counts as not
        // destroyed.
        var attackerDestroyed = _networkService.Client.TryGetShipLifecycle(entry.AttackerEntityId, out var attackerLifecycle)
            && attackerLifecycle.State == TorvaRia.Shared.Packets.ShipLifecycleState.Wreck;
        var targetDestroyed = _networkService.Client.TryGetShipLifecycle(playerEntityId, out var targetLifecycle)
            && targetLifecycle.State == TorvaRia.Shared.Packets.ShipLifecycleState.Wreck;
        if (now >= entry.ExpiresAtMilliseconds || source is null || attackerDestroyed ||
            !targetVisual.IsVisibleInTree() || targetDestroyed)
        {
            RemoveRemoteHitBeam(playerEntityId);
            return;
        }

        // The same phase formula as the NPC beam; the expiry check above prevents unsigned
        // underflow.
        var phase = 1f - (entry.ExpiresAtMilliseconds - now) / 240f;
        // Aim slightly above the ship origin (the visible hull) rather than at the
        // bare transform so the beam reads as an aimed shot, not a floor line.
        var impact = targetVisual.GlobalPosition + Vector3.Up * 0.25f;
        entry.Beam.MuzzleMount = ShipMuzzleOf(source.Mesh);
        entry.Beam.UpdatePose(source, impact, phase, UsesImportedPlayerShipMesh(source.Mesh));
    }
}
