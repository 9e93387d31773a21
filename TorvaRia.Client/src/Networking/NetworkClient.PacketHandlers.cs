/*
 * Handles incoming server packets for the networking client. Each handler first checks that the
 * bytes came from the server peer and that the session is in the right phase: authenticated, in
 * the world, and for ship and account packets also connected with a nonzero player id. It then
 * deserializes the packet and writes the result into the client's state: the chat, clan and group
 * stores, per-player ship data, NPCs, drops, resources and cargo. Data for the local player goes
 * into dedicated fields. Data for other players is kept only if they are in the remote player
 * registry. Version counters and capped queues let readers see changes and consume visual events
 * later.
 */
using System.Diagnostics;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    /// <summary>
    /// Global and System use scope 0; Faction uses the faction number, or 0 before any faction
    /// state. Sector keeps only the low 8 bits of the sector id, so sector 300 (0x12C) expects
    /// scope 44 (0x2C). Any other channel expects 0xFF, and a message whose scope differs is
    /// dropped.
    /// </summary>
    private byte GetExpectedChatScope(ChatChannel channel) => channel switch
    {
        var item when item == ChatChannel.Global || item == ChatChannel.System => 0,
        var item when item == ChatChannel.Faction => _accountFactionState is { } factionState ? (byte)factionState.Faction : (byte)0,
        var item when item == ChatChannel.Sector => unchecked((byte)CurrentSectorId),
        _ => 0xFF,
    };

    /// <summary>
    /// Plays a chat sound only when the store actually changed and the sender is someone else.
    /// </summary>
    private void HandleChatMessage(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        // Messages are dropped if they come from any peer but the server, fail to parse, or carry
        // a scope that does not match the one expected for their channel.
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !ChatMessageSerializer.TryDeserialize(data, out var message) ||
            message.ScopeId != GetExpectedChatScope(message.Channel))
            return;
        // Comparing Version before and after ApplyMessage shows whether the message had any
        // effect. If Version is unchanged, no sound plays.
        var beforeVersion = _chat.Version;
        _chat.ApplyMessage(message);
        if (_chat.Version != beforeVersion && message.SenderPlayerEntityId != PlayerEntityId)
            Sound("ui/chat_message");
    }

    /// <summary>
    /// Records the most recent chat history page marker, after the same scope check as live chat
    /// messages.
    /// </summary>
    private void HandleChatHistoryEnd(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !ChatHistoryEndSerializer.TryDeserialize(data, out var page) ||
            page.ScopeId != GetExpectedChatScope(page.Channel))
            return;
        LastChatHistoryEnd = page;
    }

    /// <summary>
    /// Group action results are accepted only while in the world.
    /// </summary>
    private void HandleGroupActionResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !GroupActionResultSerializer.TryDeserialize(data, out var result))
            return;
        _groups.ApplyResult(result);
    }

    /// <summary>
    /// Clan packets, unlike group packets, need no IsInWorld check, so they are applied outside the
    /// world as well.
    /// </summary>
    private void HandleClanActionResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated ||
            !ClanActionResultSerializer.TryDeserialize(data, out var result))
            return;
        _clans.ApplyResult(result);
    }

    /// <summary>
    /// Applies a full clan state and clears clan chat when the player's own clan changes.
    /// </summary>
    private void HandleClanState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated ||
            !ClanStateSerializer.TryDeserialize(data, out var state))
            return;
        // Zero means no clan. Joining, leaving or switching, such as 0 to 17 or 17 to 0, makes the
        // ids differ.
        var previousClanId = _clans.OwnClan?.ClanId ?? 0;
        // The authenticated username is passed so ApplyState can work out which clan is the
        // player's own.
        _clans.ApplyState(state, _authenticatedUsername);
        if ((_clans.OwnClan?.ClanId ?? 0) != previousClanId)
            _clanChat.Reset();
    }

    /// <summary>
    /// The reset, entry and end markers are passed to _clans in the order they arrive:
    /// BeginPending, AddPending, then EndPending.
    /// </summary>
    private void HandleClanPendingReset(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated ||
            !ClanPendingMarkerSerializer.TryDeserializeReset(data, out var reset))
            return;
        _clans.BeginPending(reset);
    }

    private void HandleClanPendingEntry(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated ||
            !ClanPendingEntrySerializer.TryDeserialize(data, out var entry))
            return;
        _clans.AddPending(entry);
    }

    private void HandleClanPendingEnd(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated ||
            !ClanPendingMarkerSerializer.TryDeserializeEnd(data, out var end))
            return;
        _clans.EndPending(end);
    }

    /// <summary>
    /// If the player has no clan, OwnClan?.ClanId is null and never equals the message's ClanId, so
    /// the message is dropped.
    /// </summary>
    private void HandleClanChatMessage(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated ||
            !ClanChatMessageSerializer.TryDeserialize(data, out var message) ||
            _clans.OwnClan?.ClanId != message.ClanId)
            return;
        _clanChat.ApplyMessage(message);
    }

    /// <summary>
    /// History page markers use the same own-clan filter as clan chat messages.
    /// </summary>
    private void HandleClanChatHistoryEnd(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated ||
            !ClanChatHistoryEndSerializer.TryDeserialize(data, out var page) ||
            _clans.OwnClan?.ClanId != page.ClanId)
            return;
        _clanChat.ApplyHistoryEnd(page);
    }

    /// <summary>
    /// The invite sound plays only if ApplyInvitation left a pending invitation in the store.
    /// </summary>
    private void HandleGroupInvitation(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !GroupInvitationSerializer.TryDeserialize(data, out var invitation))
            return;
        _groups.ApplyInvitation(invitation);
        if (_groups.PendingInvitation is not null)
            Sound("ui/group_invite");
    }

    /// <summary>
    /// Applies group membership and keeps group chat and group markers consistent with it.
    /// </summary>
    private void HandleGroupState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !GroupStateSerializer.TryDeserialize(data, out var state))
            return;
        var previousGroupId = _groups.GroupId;
        // A false result from ApplyState means the state was not taken, so chat and markers stay
        // as they are.
        if (!_groups.ApplyState(state, PlayerEntityId))
            return;
        // A new group id, including joining or leaving, discards the old group's chat and markers.
        if (_groups.GroupId != previousGroupId)
        {
            _groupChat.Reset();
            GroupMarkers.Reset();
        }
        else
        {
            // Within the same group, markers are pruned to the current members, so a member who
            // left loses their marker.
            GroupMarkers.KeepOnly(_groups.MemberPlayerEntityIds);
        }
    }

    /// <summary>
    /// Group chat needs a current group, and the message's GroupId must match it.
    /// </summary>
    private void HandleGroupChatMessage(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !GroupChatMessageSerializer.TryDeserialize(data, out var message) ||
            !_groups.HasGroup || message.GroupId != _groups.GroupId)
            return;
        _groupChat.ApplyMessage(message);
    }

    private void HandleGroupChatHistoryEnd(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !GroupChatHistoryEndSerializer.TryDeserialize(data, out var page) ||
            !_groups.HasGroup || page.GroupId != _groups.GroupId)
            return;
        _groupChat.ApplyHistoryEnd(page);
    }

    /// <summary>
    /// Drops the pod and array data of every other player but keeps the local player's entries.
    /// </summary>
    private void ClearRemoteShipPods()
    {
        var hadOwnPods = _shipPods.TryGetValue(PlayerEntityId, out var ownPods);
        // The local array id is read before the Clear calls, so it can be written back afterwards.
        var ownArrayId = ShipArrayOf(PlayerEntityId);
        _shipPods.Clear();
        _shipArrays.Clear();
        // The local array id is restored only together with the local pods. If no local pods were
        // stored, both dictionaries end up empty.
        if (hadOwnPods)
        {
            _shipPods[PlayerEntityId] = ownPods;
            _shipArrays[PlayerEntityId] = ownArrayId;
        }
    }

    /// <summary>
    /// Stores the pods and array id reported for the local player or for a registered remote
    /// player.
    /// </summary>
    private void HandleShipPods(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) ||
            CurrentState != ClientConnectionState.Connected || !IsAuthenticated || !IsInWorld ||
            PlayerEntityId == 0)
            return;

        // && binds tighter than ||, so the packet is dropped when parsing fails, or when it names
        // a player who is neither local nor registered.
        if (!ShipPodsSerializer.TryDeserialize(data, out var current) ||
            current.PlayerEntityId != PlayerEntityId &&
            !_remotePlayerRegistry.Contains(current.PlayerEntityId))
            return;

        _shipPods[current.PlayerEntityId] = current.Pods;
        _shipArrays[current.PlayerEntityId] = current.ArrayId;
    }

    /// <summary>
    /// Stores ship stats. For the local ship, it also keeps movement prediction in line with the
    /// ship's maximum speed.
    /// </summary>
    private void HandleShipState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) ||
            CurrentState != ClientConnectionState.Connected || !IsAuthenticated || !IsInWorld ||
            PlayerEntityId == 0)
            return;

        if (!ShipStateSerializer.TryDeserialize(data, out var current))
            return;
        if (current.PlayerEntityId == PlayerEntityId)
        {
            // A change of ship type or maximum speed makes the recorded moves and the predicted
            // path out of date, so both are cleared.
            if (_localShipState is { } previousShip &&
                (previousShip.ShipType != current.ShipType ||
                 previousShip.MaximumSpeed != current.MaximumSpeed))
            {
                _moveToHistory.Clear();
                _localPrediction.Reset();
                _localVisualCorrection.Reset();
            }

            _localShipState = current;
            // The new maximum speed is set on every local ship state, not only when it changed.
            _localPrediction.TrySetMaximumSpeed(current.MaximumSpeed);
            // The ship counts as alive unless the stored lifecycle is Wreck. No lifecycle yet
            // also counts as alive.
            var localShipAlive = _localShipLifecycle is not
            {
                State: ShipLifecycleState.Wreck,
            };
            // If prediction has no state but the ship is alive, has a position snapshot and has a
            // move still pending at this moment, prediction restarts from the current position
            // toward that move's destination.
            if (localShipAlive &&
                !_localPrediction.HasState &&
                _localPlayerSpatialState is
                {
                    HasSnapshot: true,
                } &&
                _moveToHistory.TryGetLatestPending(
                    Stopwatch.GetTimestamp(),
                    out var pendingMove))
            {
                _localPrediction.TrySetTarget(
                    _localPlayerSpatialState.Position,
                    pendingMove.DestinationX,
                    pendingMove.DestinationZ,
                    Stopwatch.GetTimestamp());
            }
            return;
        }
        // Remote ship states are kept only for registered players. Unknown ids are ignored.
        if (_remotePlayerRegistry.Contains(current.PlayerEntityId))
            _remoteShipStates[current.PlayerEntityId] = current;
    }

    /// <summary>
    /// Stores account progression and plays a sound when the level rises.
    /// </summary>
    private void HandleAccountProgressionState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) ||
            CurrentState != ClientConnectionState.Connected || !IsAuthenticated ||
            !AccountProgressionStateSerializer.TryDeserialize(data, out var progression))
            return;
        // The first progression state never plays the sound, because there is no previous level to
        // compare with.
        if (_accountProgressionState is { } previous && progression.Level > previous.Level)
            Sound("ui/level_up");
        _accountProgressionState = progression;
    }

    /// <summary>
    /// Each mission chain is stored by ChainId, and a later packet replaces the earlier one.
    /// </summary>
    private void HandleMissionChainState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) ||
            CurrentState != ClientConnectionState.Connected || !IsAuthenticated ||
            !MissionChainStateSerializer.TryDeserialize(data, out var state))
            return;
        _missionStates[state.ChainId] = state;
        // The version goes up on every accepted packet, even when the state is identical.
        MissionChainStatesVersion++;
    }

    /// <summary>
    /// This state also sets the scope expected for faction chat in GetExpectedChatScope.
    /// </summary>
    private void HandleAccountFactionState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) ||
            CurrentState != ClientConnectionState.Connected || !IsAuthenticated ||
            !AccountFactionStateSerializer.TryDeserialize(data, out var state))
            return;
        _accountFactionState = state;
        FactionStateVersion++;
    }

    /// <summary>
    /// Durability goes to the local field for the player's own ship, or into the remote dictionary
    /// for a registered player. Any other id is ignored.
    /// </summary>
    private void HandleShipDurability(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) ||
            CurrentState != ClientConnectionState.Connected || !IsAuthenticated || !IsInWorld ||
            PlayerEntityId == 0)
            return;

        if (!ShipDurabilitySerializer.TryDeserialize(data, out var durability))
            return;
        if (durability.PlayerEntityId == PlayerEntityId)
            _localShipDurability = durability;
        else if (_remotePlayerRegistry.Contains(durability.PlayerEntityId))
            _remoteShipDurability[durability.PlayerEntityId] = durability;
    }

    /// <summary>
    /// Tracks ship lifecycle per player, ignores stale updates, and resets movement state when the
    /// local ship is wrecked or respawns.
    /// </summary>
    private void HandleShipLifecycle(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) ||
            CurrentState != ClientConnectionState.Connected || !IsAuthenticated || !IsInWorld ||
            PlayerEntityId == 0)
            return;

        if (!ShipLifecycleSerializer.TryDeserialize(data, out var lifecycle))
            return;
        if (lifecycle.PlayerEntityId == PlayerEntityId)
        {
            // A lifecycle with a lower ServerTick than the stored one is stale and ignored. An
            // equal tick is accepted.
            if (_localShipLifecycle is { } previousLifecycle &&
                lifecycle.ServerTick < previousLifecycle.ServerTick)
                return;
            // Respawned is true only on a Wreck to Active change. It must be computed
            // before _localShipLifecycle is overwritten below.
            var respawned = _localShipLifecycle is
            {
                State: ShipLifecycleState.Wreck,
            } &&
            lifecycle.State == ShipLifecycleState.Active;
            // Both wreck and respawn invalidate the movement context, so the client must set up a
            // new one before it moves again.
            if (lifecycle.State == ShipLifecycleState.Wreck ||
                respawned)
            {
                _movementContextReady = false;
                _requiresNewMovementContext = true;
                if (respawned)
                    _awaitingGateTravelResult = false;
                _moveToHistory.Clear();
                _localPrediction.Reset();
                _localVisualCorrection.Reset();
                if (respawned)
                {
                    // A respawn starts from a fresh spatial state, so the wreck's position is not
                    // carried over.
                    _localPlayerSpatialState = new ClientPlayerSpatialState(PlayerEntityId);
                    // The stored ship's maximum speed is applied again after the prediction reset
                    // above.
                    if (_localShipState is { } respawnedShip)
                        _localPrediction.TrySetMaximumSpeed(respawnedShip.MaximumSpeed);
                }
            }
            _localShipLifecycle = lifecycle;
            // Observers are told about the new lifecycle only after it has been stored.
            ObserveLocalLifecycle(respawned);
            return;
        }
        // Remote lifecycles are dropped for unregistered players, or when the stored entry has a
        // higher ServerTick.
        if (!_remotePlayerRegistry.Contains(lifecycle.PlayerEntityId) ||
            _remoteShipLifecycles.TryGetValue(lifecycle.PlayerEntityId, out var previous) &&
            lifecycle.ServerTick < previous.ServerTick)
            return;
        // On a failed lookup, previous holds the default value. On a Wreck to Active
        // change, the remote spatial state starts over, so the old position is dropped.
        if (previous.State == ShipLifecycleState.Wreck &&
            lifecycle.State == ShipLifecycleState.Active)
            _remotePlayerSpatialStates[lifecycle.PlayerEntityId] =
                new ClientPlayerSpatialState(lifecycle.PlayerEntityId);
        _remoteShipLifecycles[lifecycle.PlayerEntityId] = lifecycle;
    }

    /// <summary>
    /// Records a player-vs-player hit and queues visuals, but only when both the attacker and the
    /// target are the local player or registered remote players.
    /// </summary>
    private void HandleCombatHit(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) ||
            CurrentState != ClientConnectionState.Connected || !IsAuthenticated || !IsInWorld ||
            PlayerEntityId == 0)
            return;

        if (!CombatHitSerializer.TryDeserialize(data, out var hit))
            return;
        var attackerVisible = hit.AttackerPlayerEntityId == PlayerEntityId ||
            _remotePlayerRegistry.Contains(hit.AttackerPlayerEntityId);
        var targetVisible = hit.TargetPlayerEntityId == PlayerEntityId ||
            _remotePlayerRegistry.Contains(hit.TargetPlayerEntityId);
        if (!attackerVisible || !targetVisible)
            return;
        // The last hit is recorded even when it did no damage and did not miss.
        _lastCombatHit = hit;
        var missed = hit.Outcome == CombatShotOutcome.Miss;
        // Hits with no shield or hull damage are not queued unless they are misses, which the
        // views draw as a beam and a miss text.
        if ((hit.ShieldDamage > 0f || hit.HullDamage > 0f || missed))
        {
            // The local hit sound is flagged only for the local player's hits that did not miss.
            if (!missed && hit.AttackerPlayerEntityId == PlayerEntityId)
                _pendingLocalPvpHitSound = true;
            // When the queue is full, the oldest hit is removed first, so the count never exceeds
            // the maximum.
            if (_pendingPvpVisualHits.Count == MaximumPendingPvpVisualHits)
                _pendingPvpVisualHits.Dequeue();
            _pendingPvpVisualHits.Enqueue(hit);
        }
        // A local damage visual is queued only when the local ship took shield or hull damage.
        if (hit.TargetPlayerEntityId == PlayerEntityId &&
            (hit.ShieldDamage > 0f || hit.HullDamage > 0f))
            QueueLocalDamageVisual(hit.HullDamage);
    }

    /// <summary>
    /// An NPC is created only the first time it is seen in the current sector. A repeated spawn
    /// keeps the existing state and does not reset it.
    /// </summary>
    private void HandleNpcSpawn(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !NpcSpawnSerializer.TryDeserialize(data, out var spawn) ||
            spawn.SectorId != CurrentSectorId)
            return;
        if (!_npcs.ContainsKey(spawn.NpcEntityId))
            _npcs[spawn.NpcEntityId] = new ClientNpcSpatialState(
                spawn.NpcEntityId,
                spawn.SectorId);
    }

    /// <summary>
    /// A despawn is applied without a sector check.
    /// </summary>
    private void HandleNpcDespawn(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !NpcDespawnSerializer.TryDeserialize(data, out var despawn))
            return;
        _npcs.Remove(despawn.NpcEntityId);
        // A last NPC hit that refers to the removed NPC is cleared, so it does not outlive the
        // NPC.
        if (_lastNpcCombatHit?.NpcEntityId == despawn.NpcEntityId)
            _lastNpcCombatHit = null;
    }

    /// <summary>
    /// State is applied only to NPCs that are already known and belong to the current sector.
    /// Unknown NPCs are ignored until they spawn.
    /// </summary>
    private void HandleNpcState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !NpcStateSerializer.TryDeserialize(data, out var state) ||
            !_npcs.TryGetValue(state.NpcEntityId, out var npc) ||
            npc.SectorId != CurrentSectorId)
            return;
        npc.TryApplyState(state);
    }

    /// <summary>
    /// An NPC hit needs a known NPC in the current sector and a player who is either local or
    /// registered.
    /// </summary>
    private void HandleNpcCombatHit(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !NpcCombatHitSerializer.TryDeserialize(data, out var hit) ||
            !_npcs.TryGetValue(hit.NpcEntityId, out var npc) ||
            npc.SectorId != CurrentSectorId ||
            hit.PlayerEntityId != PlayerEntityId &&
            !_remotePlayerRegistry.Contains(hit.PlayerEntityId))
            return;
        _lastNpcCombatHit = hit;
        // Only NpcToPlayer and PlayerToNpc hits with damage, or misses, are queued, capped at 32
        // like player hits.
        if ((hit.Direction == NpcCombatDirection.NpcToPlayer ||
             hit.Direction == NpcCombatDirection.PlayerToNpc) &&
            (hit.ShieldDamage > 0f ||
             hit.HullDamage > 0f ||
             hit.Outcome == CombatShotOutcome.Miss))
        {
            if (_pendingNpcVisualHits.Count == MaximumPendingNpcVisualHits)
                _pendingNpcVisualHits.Dequeue();
            _pendingNpcVisualHits.Enqueue(hit);
        }
        // A local damage visual is queued only when an NPC hits the local player and the hit
        // damages the shield or hull.
        if (hit.Direction == NpcCombatDirection.NpcToPlayer &&
            hit.PlayerEntityId == PlayerEntityId &&
            (hit.ShieldDamage > 0f || hit.HullDamage > 0f))
            QueueLocalDamageVisual(hit.HullDamage);
    }

    /// <summary>
    /// Ammunition and the next ready tick are stored per missile type.
    /// </summary>
    private void HandleMissileAmmoState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !MissileProtocolSerializer.TryDeserialize(data, out MissileAmmoStatePacket state))
            return;
        StoreMissileState(state.Type, state.Ammunition, state.NextReadyTick);
    }

    private void HandleLaserAmmunitionState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !LaserAmmunitionSerializer.TryDeserialize(data, out LaserAmmunitionStatePacket state))
            return;
        _laserAmmunitionState = state;
        LaserAmmunitionStateVersion++;
    }

    /// <summary>
    /// Only the result for the request sequence that is pending is accepted. A result for any other
    /// sequence is dropped.
    /// </summary>
    private void HandleMissileLaunchResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !MissileProtocolSerializer.TryDeserialize(data, out MissileLaunchResultPacket result) ||
            result.RequestSequence != _pendingMissileRequestSequence)
            return;
        // Clearing the pending sequence stops a second result with the same sequence from being
        // applied.
        _pendingMissileRequestSequence = 0;
        StoreMissileState(result.Type, result.RemainingAmmunition, result.NextReadyTick);
        LastMissileLaunchResult = result;
        MissileResultVersion++;
    }

    /// <summary>
    /// The missile spawn is forwarded to subscribers only if it belongs to the current sector. With
    /// no subscribers, nothing happens.
    /// </summary>
    private void HandleMissileSpawn(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (ReferenceEquals(fromPeer, _serverPeer) && IsAuthenticated && IsInWorld &&
            MissileProtocolSerializer.TryDeserialize(data, out MissileSpawnPacket spawn) &&
            spawn.SectorId == CurrentSectorId)
            MissileSpawnReceived?.Invoke(spawn);
    }

    /// <summary>
    /// Impact and despawn, unlike spawn, are forwarded without a sector check.
    /// </summary>
    private void HandleMissileImpact(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (ReferenceEquals(fromPeer, _serverPeer) && IsAuthenticated && IsInWorld &&
            MissileProtocolSerializer.TryDeserialize(data, out MissileImpactPacket impact))
            MissileImpactReceived?.Invoke(impact);
    }

    private void HandleMissileDespawn(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (ReferenceEquals(fromPeer, _serverPeer) && IsAuthenticated && IsInWorld &&
            MissileProtocolSerializer.TryDeserialize(data, out MissileDespawnPacket despawn))
            MissileDespawnReceived?.Invoke(despawn);
    }

    /// <summary>
    /// Drops are stored by id, and a repeated spawn replaces the stored drop, unlike NPC spawns.
    /// </summary>
    private void HandleDropSpawn(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !DropSpawnSerializer.TryDeserialize(data, out var drop) ||
            drop.SectorId != CurrentSectorId)
            return;
        _drops[drop.DropEntityId] = drop;
    }

    private void HandleDropDespawn(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !DropDespawnSerializer.TryDeserialize(data, out var despawn))
            return;
        _drops.Remove(despawn.DropEntityId);
    }

    /// <summary>
    /// Queues loot collection events for later display.
    /// </summary>
    private void HandleLootCollection(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !LootCollectionSerializer.TryDeserialize(data, out var collection))
            return;
        // The loop trims the queue below the maximum before enqueuing, so the count after Enqueue
        // is at most the maximum.
        while (_lootCollections.Count >= MaximumQueuedLootCollections)
            _lootCollections.Dequeue();
        _lootCollections.Enqueue(collection);
    }

    private void HandleDropPickupResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !DropPickupResultSerializer.TryDeserialize(data, out var result))
            return;
        // Only the latest pickup result is kept, and each new one overwrites it.
        LastDropPickupResult = result;
    }

    /// <summary>
    /// Resource states for other sectors are ignored. States in the current sector replace the
    /// stored entry for that id.
    /// </summary>
    private void HandleResourceState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !ResourceStateSerializer.TryDeserialize(data, out var state) ||
            state.SectorId != CurrentSectorId)
            return;
        _resources[state.ResourceEntityId] = state;
    }

    private void HandleResourceCollectResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !ResourceCollectResultSerializer.TryDeserialize(data, out var result))
            return;
        LastResourceCollectResult = result;
    }

    /// <summary>
    /// The latest cargo state replaces the previous one.
    /// </summary>
    private void HandleShipCargoState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !ShipCargoStateSerializer.TryDeserialize(data, out var state))
            return;
        _shipCargoState = state;
    }
}
