/*
 * Processes server packets for world snapshots, NPC snapshots, player spawn and despawn, resource
 * refining, entering the world, login, pong and the connect handshake. It also handles the timers
 * that drive connection timeout, handshake timeout and ping. Nearly every handler first checks
 * that the packet came from the current server peer and that the client is in the right state,
 * then deserializes it; invalid or stale packets are dropped. The flow moves from ConnectResponse
 * (Connected) to LoginResponse (Authenticated) to EnterWorldResponse (InWorld), and snapshots are
 * only used once that chain is complete. Disconnects and timeouts clear the timers, the pending
 * pings and all account-scoped state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using TorvaRia.Client.Configuration;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using LiteNetLib;
using LiteNetLib.Utils;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    /// <summary>
    /// Uses a refine result only when it comes from the server peer, the client is authenticated
    /// and in the world, and its RequestId equals the pending refine request id. Any other result,
    /// including one for an earlier request, is dropped without logging. A matching result clears
    /// the pending id, is stored in LastResourceRefineResult, and plays a success or error sound
    /// depending on Accepted.
    /// </summary>
    private void HandleResourceRefineResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !ResourceRefineResultSerializer.TryDeserialize(data, out var result) ||
            _pendingResourceRefineRequestId != result.RequestId)
        {
            return;
        }

        _pendingResourceRefineRequestId = Guid.Empty;
        LastResourceRefineResult = result;
        Sound(result.Accepted ? "economy/refine_done" : "ui/error");
    }

    /// <summary>
    /// Applies NPC positions and velocities from the server. Snapshots at or before the gate-travel
    /// barrier tick are dropped, so positions from before a gate jump never reach the new sector.
    /// NPCs that are unknown, or that belong to a sector other than CurrentSectorId, are skipped
    /// entry by entry.
    /// </summary>
    private void HandleNpcSnapshot(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (!ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld ||
            !NpcSnapshotSerializer.TryDeserialize(data, out var snapshot) ||
            (_hasGateTravelSnapshotBarrier &&
             snapshot.ServerTick <= _gateTravelSnapshotBarrierTick))
        {
            return;
        }

        // Records the arrival time even if no entry ends up applied, so the smoothness metrics
        // track packet cadence rather than useful content.
        Smoothness.OnNpcSnapshot(Stopwatch.GetTimestamp());

        foreach (var entry in snapshot.Entries)
        {
            if (!_npcs.TryGetValue(entry.NpcEntityId, out var npc) ||
                npc.SectorId != CurrentSectorId)
            {
                continue;
            }

            npc.TryApplySnapshot(
                snapshot.ServerTick,
                entry.Position,
                entry.Velocity);
        }
    }

    /// <summary>
    /// Core handler for player position snapshots. Checks run in this order: sender, world state,
    /// decode, gate-travel barrier, tick ordering. It then applies each entry to the local or
    /// remote spatial state and, if the snapshot carries a move-to acknowledgement for the local
    /// player, reconciles local prediction against the authoritative position.
    /// WorldSnapshotReceived is raised only after all state is updated.
    /// </summary>
    private void HandleWorldSnapshot(
        IClientTransportPeer fromPeer,
        ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer))
        {
            GD.PrintErr("[SNAPSHOT] Pacchetto ricevuto da un peer inatteso.");
            return;
        }

        if (!IsAuthenticated || !IsInWorld || PlayerEntityId == 0)
        {
            GD.PrintErr("[SNAPSHOT] Pacchetto ignorato: client non nel mondo.");
            return;
        }

        if (!WorldSnapshotSerializer.TryDeserialize(data, out WorldSnapshotPacket snapshot))
        {
            GD.PrintErr("[SNAPSHOT] WorldSnapshot non valido.");
            return;
        }

        // The barrier comparison is inclusive. With a barrier at tick 500, a snapshot for tick 500
        // is dropped and tick 501 is accepted.
        if (_hasGateTravelSnapshotBarrier &&
            snapshot.ServerTick <= _gateTravelSnapshotBarrierTick)
        {
            return;
        }

        // Only snapshots strictly older than the newest one seen are dropped. With
        // LastReceivedServerTick at 100, tick 99 is discarded, but a second snapshot for tick 100
        // still passes and is applied again.
        if (HasReceivedWorldSnapshot &&
            snapshot.ServerTick < LastReceivedServerTick)
        {
            return;
        }

        // LastReceivedServerTick only moves forward. The first snapshot sets it unconditionally,
        // because there is nothing to compare against yet.
        if (!HasReceivedWorldSnapshot ||
            snapshot.ServerTick > LastReceivedServerTick)
        {
            LastReceivedServerTick = snapshot.ServerTick;
        }

        HasReceivedWorldSnapshot = true;
        _renderClock.ObserveSnapshot(snapshot.ServerTick);
        Smoothness.OnWorldSnapshot(
            snapshot.ServerTick,
            Stopwatch.GetTimestamp());
        // These values record whether the local player's entry appeared in this snapshot, and
        // where. The move-to acknowledgement block below needs the position and is skipped without
        // it.
        var hasAuthoritativeLocalPosition = false;
        var authoritativeLocalPosition = System.Numerics.Vector3.Zero;

        foreach (var entry in snapshot.Entries)
        {
            if (entry.PlayerEntityId == PlayerEntityId)
            {
                // Skips local positions older than the last ship lifecycle event. This stops a
                // pre-destruction or pre-respawn position from overwriting the state that the
                // lifecycle event set.
                if (_localShipLifecycle is { } observedLocalLifecycle &&
                    snapshot.ServerTick < observedLocalLifecycle.ServerTick)
                {
                    continue;
                }

                // Recreates the local spatial state when it is missing or was built for a
                // different PlayerEntityId, for example after entering the world again with a new
                // id.
                if (_localPlayerSpatialState is null ||
                    _localPlayerSpatialState.PlayerEntityId != PlayerEntityId)
                {
                    _localPlayerSpatialState = new ClientPlayerSpatialState(
                        PlayerEntityId);
                }

                _localPlayerSpatialState.TryApplySnapshot(
                    snapshot.ServerTick,
                    entry.Position,
                    entry.Velocity);
                hasAuthoritativeLocalPosition = true;
                authoritativeLocalPosition = entry.Position;
                // Seeds prediction only when no prediction state exists yet and a move-to command
                // is still pending. Once prediction has state, corrections come only through the
                // acknowledgement path below.
                if ((_localShipLifecycle?.State != ShipLifecycleState.Wreck) &&
                    _localShipState is not null &&
                    !_localPrediction.HasState &&
                    _moveToHistory.TryGetLatestPending(
                        Stopwatch.GetTimestamp(),
                        out var pendingCommand))
                {
                    // Prima di InitialState la nave locale è NaN; a nave distrutta
                    // la base snapshot è immediatamente autorevole e non va ribasata.
                    _localPrediction.TrySetTarget(
                        entry.Position,
                        pendingCommand.DestinationX,
                        pendingCommand.DestinationZ,
                        Stopwatch.GetTimestamp());
                }

                continue;
            }

            // Remote entries are used only for players registered through PlayerSpawn. A snapshot
            // that arrives before the spawn packet therefore creates no state for that player.
            if (!_remotePlayerRegistry.Contains(entry.PlayerEntityId))
            {
                continue;
            }

            // Same staleness rule as the local player, applied per remote player using that
            // player's last lifecycle tick.
            if (_remoteShipLifecycles.TryGetValue(
                    entry.PlayerEntityId,
                    out var lifecycle) &&
                snapshot.ServerTick < lifecycle.ServerTick)
            {
                continue;
            }

            // Remote spatial state is created lazily here for players that are registered but have
            // no state yet.
            if (!_remotePlayerSpatialStates.TryGetValue(
                    entry.PlayerEntityId,
                    out var remoteSpatialState))
            {
                remoteSpatialState = new ClientPlayerSpatialState(entry.PlayerEntityId);
                _remotePlayerSpatialStates.Add(entry.PlayerEntityId, remoteSpatialState);
            }

            remoteSpatialState.TryApplySnapshot(
                snapshot.ServerTick,
                entry.Position,
                entry.Velocity);
        }

        // Acknowledgement is handled only when the snapshot names the local player as owner and
        // included the local entry. Without the local entry there is no authoritative position to
        // reconcile against.
        if (snapshot.HasOwnerMoveToAck &&
            snapshot.OwnerPlayerEntityId == PlayerEntityId &&
            hasAuthoritativeLocalPosition)
        {
            _moveToHistory.TryAcknowledge(
                snapshot.OwnerMoveToSequence,
                snapshot.ServerTick);

            if (_moveToHistory.TryGetAcknowledgedTarget(
                    snapshot.OwnerMoveToSequence,
                    out var acknowledgedTarget))
            {
                // One timestamp is used for Update, both visual reads and reconciliation, so the
                // old and new visual positions describe the same instant.
                var nowTicks = Stopwatch.GetTimestamp();
                // Prediction is advanced to now before reading the old visual position. The
                // difference passed to the visual correction then reflects only the jump caused by
                // reconciliation.
                _localPrediction.Update(nowTicks);
                var hadVisualPosition =
                    _localPrediction.TryGetVisualPosition(out var oldVisual);
                if (_localPrediction.TryReconcile(
                        authoritativeLocalPosition,
                        acknowledgedTarget,
                        _moveToHistory,
                        snapshot.ServerTick,
                        nowTicks,
                        LastRttMilliseconds))
                {
                    // When reconciliation moved the prediction and both visual positions exist,
                    // the correction is smoothed using the prediction's maximum speed. Otherwise
                    // any leftover correction is cleared so no stale offset gets applied.
                    if (hadVisualPosition &&
                        _localPrediction.TryGetVisualPosition(out var newVisual))
                    {
                        _localVisualCorrection.OnReconciled(
                            oldVisual,
                            newVisual,
                            nowTicks,
                            _localPrediction.MaximumSpeed);
                    }
                    else
                    {
                        _localVisualCorrection.Reset();
                    }
                }
            }
            else
            {
                // The acknowledged sequence has no known target in the history, so prediction is
                // suspended instead of being reconciled against an unknown destination.
                _localPrediction.Suspend();
                _localVisualCorrection.Reset();
            }
        }

        WorldSnapshotReceived?.Invoke(snapshot);

        // Diagnostic logging runs only on ticks that are multiples of 20 (0, 20, 40 and so on),
        // and only once the local state holds a snapshot.
        if (snapshot.ServerTick % 20 == 0 &&
            _localPlayerSpatialState is not null &&
            _localPlayerSpatialState.HasSnapshot)
        {
            var pos = _localPlayerSpatialState.Position;
            var vel = _localPlayerSpatialState.Velocity;

            GD.Print(
                $"[SNAPSHOT] Tick={snapshot.ServerTick}, " +
                $"LocalPosition=" +
                $"({pos.X:F2},{pos.Y:F2},{pos.Z:F2}), " +
                $"Velocity=" +
                $"({vel.X:F2},{vel.Y:F2},{vel.Z:F2})");

            GD.Print(
                $"[SNAPSHOT] Tick={snapshot.ServerTick}, " +
                $"Buffer={_localPlayerSpatialState.SnapshotBuffer.Count}");
        }
    }

    /// <summary>
    /// Registers a remote player announced by the server. Packets naming the local player are
    /// rejected. A spawn for an id that is already registered is logged and changes nothing.
    /// </summary>
    private void HandlePlayerSpawn(
        IClientTransportPeer fromPeer,
        ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer))
        {
            GD.PrintErr("[WORLD] PlayerSpawn ricevuto da un peer inatteso.");
            return;
        }

        if (!IsInWorld)
        {
            GD.PrintErr("[WORLD] PlayerSpawn ignorato: client non ancora nel mondo.");
            return;
        }

        if (!PlayerSpawnSerializer.TryDeserialize(
                data,
                out PlayerSpawnPacket spawnPacket))
        {
            GD.PrintErr("[WORLD] PlayerSpawn non valido.");
            return;
        }

        if (spawnPacket.PlayerEntityId == PlayerEntityId)
        {
            GD.PrintErr(
                "[WORLD] PlayerSpawn ignorato: corrisponde al giocatore locale.");
            return;
        }

        if (!_remotePlayerRegistry.TryAdd(spawnPacket.PlayerEntityId))
        {
            GD.Print(
                $"[WORLD] PlayerSpawn già conosciuto. " +
                $"PlayerEntityId={spawnPacket.PlayerEntityId}");
            return;
        }

        // Creates an empty spatial state only if none exists, so any state already present for
        // this id is kept.
        if (!_remotePlayerSpatialStates.ContainsKey(spawnPacket.PlayerEntityId))
        {
            _remotePlayerSpatialStates.Add(
                spawnPacket.PlayerEntityId,
                new ClientPlayerSpatialState(spawnPacket.PlayerEntityId));
        }

        GD.Print(
            $"[WORLD] Giocatore remoto aggiunto. " +
            $"PlayerEntityId={spawnPacket.PlayerEntityId}, " +
            $"RemotePlayers={_remotePlayerRegistry.Count}");
    }

    /// <summary>
    /// Removes a remote player and everything cached for them. Despawns for the local id or for
    /// unknown ids are logged and ignored.
    /// </summary>
    private void HandlePlayerDespawn(
        IClientTransportPeer fromPeer,
        ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer))
        {
            GD.PrintErr("[WORLD] PlayerDespawn ricevuto da un peer inatteso.");
            return;
        }

        if (!IsInWorld)
        {
            GD.PrintErr("[WORLD] PlayerDespawn ignorato: client non nel mondo.");
            return;
        }

        if (!PlayerDespawnSerializer.TryDeserialize(
                data,
                out PlayerDespawnPacket despawnPacket))
        {
            GD.PrintErr("[WORLD] PlayerDespawn non valido.");
            return;
        }

        if (despawnPacket.PlayerEntityId == PlayerEntityId)
        {
            GD.PrintErr(
                "[WORLD] PlayerDespawn ignorato: corrisponde al giocatore locale.");
            return;
        }

        if (!_remotePlayerRegistry.TryRemove(despawnPacket.PlayerEntityId))
        {
            GD.Print(
                $"[WORLD] PlayerDespawn per entità " +
                $"non conosciuta. " +
                $"PlayerEntityId={despawnPacket.PlayerEntityId}");
            return;
        }

        // The registry removal above comes first. Later snapshots then skip this player, so the
        // spatial state dropped here is not recreated.
        _remotePlayerSpatialStates.Remove(despawnPacket.PlayerEntityId);
        _remoteShipStates.Remove(despawnPacket.PlayerEntityId);
        _shipPods.Remove(despawnPacket.PlayerEntityId);
        _shipArrays.Remove(despawnPacket.PlayerEntityId);
        _remoteShipDurability.Remove(despawnPacket.PlayerEntityId);
        _remoteShipLifecycles.Remove(despawnPacket.PlayerEntityId);
        ForgetRemotePlayerIdentity(despawnPacket.PlayerEntityId);

        // Clears the last combat hit if the departed player was either its attacker or its target,
        // so no hit stays stored for a player who is no longer registered.
        if (_lastCombatHit is { } hit &&
            (hit.AttackerPlayerEntityId == despawnPacket.PlayerEntityId ||
             hit.TargetPlayerEntityId == despawnPacket.PlayerEntityId))
        {
            _lastCombatHit = null;
        }
        if (_lastNpcCombatHit?.PlayerEntityId == despawnPacket.PlayerEntityId)
        {
            _lastNpcCombatHit = null;
        }

        GD.Print(
            $"[WORLD] Giocatore remoto rimosso. " +
            $"PlayerEntityId={despawnPacket.PlayerEntityId}, " +
            $"RemotePlayers={_remotePlayerRegistry.Count}");
    }

    /// <summary>
    /// Completes the enter-world request. It is honoured only while connected, authenticated and in
    /// EnteringWorld; in any other situation it is logged and ignored without changing state.
    /// </summary>
    private void HandleEnterWorldResponse(
        IClientTransportPeer fromPeer,
        ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer))
        {
            GD.PrintErr("[WORLD] EnterWorldResponse ricevuta da un peer inatteso.");
            return;
        }

        if (CurrentState != ClientConnectionState.Connected)
        {
            GD.PrintErr("[WORLD] EnterWorldResponse ignorata: client non connesso.");
            return;
        }

        if (!IsAuthenticated)
        {
            GD.PrintErr("[WORLD] EnterWorldResponse ignorata: account non autenticato.");
            return;
        }

        if (CurrentWorldState != ClientWorldState.EnteringWorld)
        {
            GD.PrintErr("[WORLD] EnterWorldResponse inattesa.");
            return;
        }

        // A response that cannot be decoded counts as a rejection: the state becomes Rejected, the
        // entity id is cleared and the reject reason stays None.
        if (!EnterWorldResponseSerializer.TryDeserialize(
            data,
            out EnterWorldResponsePacket response))
        {
            GD.PrintErr("[WORLD] EnterWorldResponse non valida.");
            CurrentWorldState = ClientWorldState.Rejected;
            PlayerEntityId = 0;
            LastEnterWorldRejectReason = EnterWorldRejectReason.None;
            return;
        }

        // On acceptance, every per-world cache is wiped before the state switches to InWorld, so
        // nothing from an earlier world session survives. Version counters are incremented rather
        // than zeroed, so observers that compare versions notice the change.
        if (response.Accepted)
        {
            CurrentSectorId = SectorId.None;
            LastGateTravelResult = null;
            GateTravelVersion = 0;
            ResetRespawnRequest();
            _hasGateTravelSnapshotBarrier = false;
            _gateTravelSnapshotBarrierTick = 0u;
            _npcs.Clear();
            _drops.Clear();
            _lootCollections.Clear();
            LastDropPickupResult = null;
            _resources.Clear();
            LastResourceCollectResult = null;
            _shipCargoState = null;
            LastResourceRefineResult = null;
            _pendingResourceRefineRequestId = Guid.Empty;
            _moveToHistory.Clear();
            _localPrediction.Reset();
            _localVisualCorrection.Reset();
            _localShipState = null;
            _remoteShipStates.Clear();
            _shipPods.Clear();
            _localShipDurability = null;
            _remoteShipDurability.Clear();
            _localShipLifecycle = null;
            _remoteShipLifecycles.Clear();
            ClearPlayerIdentities();
            ResetLeaderboardState();
            _lastCombatHit = null;
            _lastNpcCombatHit = null;
            _laserAmmunitionState = null;
            LaserAmmunitionStateVersion++;
            _configState = null;
            _arrayState = null;
            _lastAbilityFx = null;
            AbilityFxVersion++;
            _abilityFxQueue.Clear();
            _pendingNpcVisualHits.Clear();
            _pendingPvpVisualHits.Clear();
            _pendingLocalDamageVisual = false;
            _pendingLocalHullDamageVisual = false;
            _pendingLocalPvpHitSound = false;
            // The move-to sequence restarts at 0 together with the cleared move-to history above,
            // keeping sequence numbers and history entries consistent.
            _nextMoveToRequestSequence = 0u;
            // The world state and the new PlayerEntityId are set only after the reset, so snapshot
            // handling never sees InWorld alongside leftover state.
            CurrentWorldState = ClientWorldState.InWorld;
            PlayerEntityId = response.PlayerEntityId;
            LastEnterWorldRejectReason = EnterWorldRejectReason.None;

            GD.Print(
                $"[WORLD] Ingresso nel mondo riuscito. " +
                $"PlayerEntityId={PlayerEntityId}");

            return;
        }

        // A server rejection keeps the server's reason for display and clears the entity id.
        CurrentWorldState = ClientWorldState.Rejected;
        PlayerEntityId = 0;
        LastEnterWorldRejectReason = response.RejectReason;

        GD.PrintErr(
            $"[WORLD] Ingresso nel mondo rifiutato. " +
            $"Motivo={response.RejectReason}");
    }

    /// <summary>
    /// Finishes a login. It is accepted only from the server peer, while connected and while
    /// Authenticating.
    /// </summary>
    private void HandleLoginResponse(
        IClientTransportPeer fromPeer,
        ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer))
        {
            GD.PrintErr("[AUTH] LoginResponse ricevuta da un peer inatteso.");
            return;
        }

        if (CurrentState != ClientConnectionState.Connected)
        {
            GD.PrintErr("[AUTH] LoginResponse ignorata: client non connesso.");
            return;
        }

        if (CurrentAuthenticationState != ClientAuthenticationState.Authenticating)
        {
            GD.PrintErr("[AUTH] LoginResponse inattesa.");
            return;
        }

        // The authentication timer is stopped before decoding, so a malformed reply, an acceptance
        // and a rejection all end the wait.
        _authenticationTimer.Reset();

        if (!LoginResponseSerializer.TryDeserialize(
                data,
                out LoginResponsePacket loginResponse))
        {
            GD.PrintErr("[AUTH] LoginResponse non valida.");
            CurrentAuthenticationState = ClientAuthenticationState.Rejected;
            AuthenticatedAccountId = 0;
            return;
        }

        if (loginResponse.Accepted)
        {
            CurrentAuthenticationState = ClientAuthenticationState.Authenticated;
            AuthenticatedAccountId = loginResponse.AccountId;
            // The username recorded when the request was sent becomes the authenticated username,
            // and the pending value is cleared.
            _authenticatedUsername = _pendingLoginUsername;
            _pendingLoginUsername = string.Empty;

            GD.Print(
                $"[AUTH] Login riuscito. " +
                $"AccountId={AuthenticatedAccountId}");

            return;
        }

        // On rejection, both the pending and the authenticated username are cleared, so no name
        // from this attempt remains.
        CurrentAuthenticationState = ClientAuthenticationState.Rejected;
        AuthenticatedAccountId = 0;
        _pendingLoginUsername = string.Empty;
        _authenticatedUsername = string.Empty;
        LastLoginRejectReason = loginResponse.RejectReason;

        GD.PrintErr(
            $"[AUTH] Login rifiutato. " +
            $"Motivo={loginResponse.RejectReason}");
    }

    /// <summary>
    /// Measures round-trip time against the timestamp stored when the ping was sent. There is no
    /// peer or state check here, only decoding and a sequence lookup.
    /// </summary>
    private void HandlePong(
        IClientTransportPeer fromPeer,
        ReadOnlySpan<byte> data)
    {
        if (!PongSerializer.TryDeserialize(data, out PongPacket pong))
        {
            GD.PrintErr("[NET] Pong non valido.");
            return;
        }

        if (!_pendingPings.TryGetValue(pong.SequenceId, out var sentAt))
        {
            GD.PrintErr(
                $"[NET] Pong inatteso. " +
                $"SequenceId={pong.SequenceId}");
            return;
        }

        // Converts Stopwatch ticks to milliseconds. For example, 50,000 elapsed ticks at a
        // Frequency of 10,000,000 gives 5.0 ms.
        var elapsedTicks = Stopwatch.GetTimestamp() - sentAt;
        LastRttMilliseconds = elapsedTicks * 1000.0 / Stopwatch.Frequency;
        _pendingPings.Remove(pong.SequenceId);

        GD.Print(
            $"[NET] Pong ricevuto. " +
            $"SequenceId={pong.SequenceId}, " +
            $"RTT={LastRttMilliseconds:F1} ms");
    }

    /// <summary>
    /// Handles the handshake reply. There is no peer check; any decodable ConnectResponse is used.
    /// </summary>
    private void HandleConnectResponse(
    IClientTransportPeer fromPeer,
    ReadOnlySpan<byte> data)
    {
        if (!ConnectResponseSerializer.TryDeserialize(
            data,
            out ConnectResponsePacket response))
        {
            GD.PrintErr("[NET] ConnectResponse non valida.");
            return;
        }

        GD.Print(
            $"[NET] ConnectResponse ricevuta. " +
            $"Accepted={response.Accepted}, " +
            $"ServerProtocolVersion={response.ServerProtocolVersion}, " +
            $"RejectReason={response.RejectReason}");

        _handshakeTimer.Reset();

        // Acceptance moves the client to Connected and starts the ping timer, which CheckPingTimer
        // then uses for periodic pings.
        if (response.Accepted)
        {
            LastAttemptFailed = false;
            SetState(ClientConnectionState.Connected);
            _pingTimer.Restart();

            GD.Print("[NET] Handshake completato con successo.");
            return;
        }

        // On rejection, the reason and the server protocol version are kept for display. The
        // transport is not stopped here; _stopTransportAfterPoll is set instead.
        _pingTimer.Reset();
        LastConnectionRejectReason = response.RejectReason;
        LastServerProtocolVersion = response.ServerProtocolVersion;
        LastAttemptFailed = true;
        _stopTransportAfterPoll = true;
        SetState(ClientConnectionState.Rejected);

        GD.PrintErr(
            $"[NET] Handshake rifiutato. " +
            $"Motivo={response.RejectReason}");

        GD.PrintErr(
            $"[NET] Versione server richiesta={response.ServerProtocolVersion}");
    }

    /// <summary>
    /// LiteNetLib disconnect callback. It forwards only the reason's name.
    /// </summary>
    private void OnPeerDisconnected(
    NetPeer peer,
    DisconnectInfo disconnectInfo)
    {
        HandleTransportDisconnected(disconnectInfo.Reason.ToString());
    }

    /// <summary>
    /// Shared cleanup for a lost transport connection.
    /// </summary>
    private void HandleTransportDisconnected(string reason)
    {
        GD.Print(
            "[NET] Disconnesso dal server. " +
            "Motivo: "
            + reason);

        // These flags are read before ResetAuthenticationState, because that call sets the state
        // to NotAuthenticated and resets Google state, which would hide what was active at the
        // moment of the disconnect.
        var wasAuthenticated =
            CurrentAuthenticationState ==
            ClientAuthenticationState.Authenticated;
        var googleInterrupted = GoogleStage != GoogleLoginStage.Idle;
        var transportAttemptFailed =
            CurrentState == ClientConnectionState.Connecting ||
            CurrentState == ClientConnectionState.Handshaking;

        _serverPeer = null;
        _udpServerPeer = null;
        _connectionTimer.Reset();
        _handshakeTimer.Reset();
        _pingTimer.Reset();
        ResetAuthenticationState();
        _pendingPings.Clear();
        _expiredPingSequenceIds.Clear();
        SessionLost = wasAuthenticated;
        // A Google login counts as interrupted only if the account was not already authenticated.
        GoogleInterruptedByDisconnect = googleInterrupted && !wasAuthenticated;
        // The attempt is marked failed only when the disconnect happened while connecting or
        // handshaking; a drop from an established connection does not count.
        LastAttemptFailed = transportAttemptFailed;
        _stopTransportAfterPoll = true;

        if (wasAuthenticated)
        {
            GD.Print("[NET] Sessione autenticata persa senza logout.");
        }

        // A Rejected or TimedOut state is kept instead of being overwritten with Disconnected, so
        // the more specific outcome stays visible.
        if (CurrentState !=
                ClientConnectionState.Rejected &&
            CurrentState !=
                ClientConnectionState.TimedOut)
        {
            SetState(ClientConnectionState.Disconnected);
        }
    }

    /// <summary>
    /// Moves to TimedOut when Connecting lasts longer than the configured limit. It does nothing if
    /// the timer is not running or the state has already changed.
    /// </summary>
    private void CheckConnectionTimeout()
    {
        if (CurrentState != ClientConnectionState.Connecting)
        {
            return;
        }

        if (!_connectionTimer.IsRunning)
        {
            return;
        }

        if (_connectionTimer.ElapsedMilliseconds
            < ClientNetworkConfiguration.ConnectionTimeoutMilliseconds)
        {
            return;
        }

        _connectionTimer.Reset();

        GD.PrintErr(
            $"[NET] Timeout connessione dopo " +
            $"{ClientNetworkConfiguration.ConnectionTimeoutMilliseconds} ms.");
        LastAttemptFailed = true;

        SetState(ClientConnectionState.TimedOut);
        StopNetworkAfterTimeout();
    }

    /// <summary>
    /// Same pattern as the connection timeout, but for the Handshaking state and its own limit.
    /// </summary>
    private void CheckHandshakeTimeout()
    {
        if (CurrentState != ClientConnectionState.Handshaking)
        {
            return;
        }

        if (!_handshakeTimer.IsRunning)
        {
            return;
        }

        if (_handshakeTimer.ElapsedMilliseconds
            < ClientNetworkConfiguration.HandshakeTimeoutMilliseconds)
        {
            return;
        }

        _handshakeTimer.Reset();

        GD.PrintErr(
            $"[NET] Timeout handshake dopo " +
            $"{ClientNetworkConfiguration.HandshakeTimeoutMilliseconds} ms.");
        LastAttemptFailed = true;

        SetState(ClientConnectionState.TimedOut);
        StopNetworkAfterTimeout();
    }

    /// <summary>
    /// Sends a ping once the interval has elapsed while Connected.
    /// </summary>
    private void CheckPingTimer()
    {
        if (CurrentState != ClientConnectionState.Connected)
        {
            return;
        }

        if (!_pingTimer.IsRunning)
        {
            return;
        }

        if (_pingTimer.ElapsedMilliseconds < ClientNetworkConfiguration.PingIntervalMilliseconds)
        {
            return;
        }

        // The timer is restarted before sending, so the interval is measured from one ping to the
        // next, regardless of how long SendPing takes.
        _pingTimer.Restart();
        SendPing();
    }

    /// <summary>
    /// Tears down the connection after a timeout. It clears timers, pings and authentication state,
    /// stops the LiteNetLib client if it is running, closes the WSS peer and drops both peer
    /// references.
    /// </summary>
    private void StopNetworkAfterTimeout()
    {
        _connectionTimer.Reset();
        _handshakeTimer.Reset();
        _pingTimer.Reset();
        _pendingPings.Clear();
        _expiredPingSequenceIds.Clear();
        ResetAuthenticationState();

        if (_client.IsRunning)
        {
            _client.Stop();
        }

        CloseWssPeer();
        _serverPeer = null;
        _udpServerPeer = null;
    }

    /// <summary>
    /// Does nothing when the state is unchanged, so repeated calls do not log spurious transitions.
    /// </summary>
    private void SetState(ClientConnectionState newState)
    {
        if (CurrentState == newState)
        {
            return;
        }

        var oldState = CurrentState;
        CurrentState = newState;

        GD.Print(
            $"[NET] Stato connessione: " +
            $"{oldState} -> {newState}");
    }

    /// <summary>
    /// Sends a login request. It returns false without sending unless the handshake is done, the
    /// peer exists and is connected, no login is in progress or complete, and both fields are
    /// non-empty.
    /// </summary>
    public bool SendLoginRequest(
        string username,
        string password,
        bool rememberMe = false)
    {
        if (CurrentState != ClientConnectionState.Connected)
        {
            GD.PrintErr(
                "[AUTH] Impossibile effettuare il login: " +
                "handshake non completato.");
            return false;
        }

        if (_serverPeer is null)
        {
            GD.PrintErr(
                "[AUTH] Impossibile effettuare il login: " +
                "server peer non disponibile.");
            return false;
        }

        if (_serverPeer.ConnectionState != ConnectionState.Connected)
        {
            GD.PrintErr(
                "[AUTH] Impossibile effettuare il login: " +
                "peer non connesso.");
            return false;
        }

        if (CurrentAuthenticationState ==
            ClientAuthenticationState.Authenticating)
        {
            GD.PrintErr("[AUTH] Login già in corso.");
            return false;
        }

        if (CurrentAuthenticationState ==
            ClientAuthenticationState.Authenticated)
        {
            GD.PrintErr("[AUTH] Client già autenticato.");
            return false;
        }

        if (string.IsNullOrEmpty(username))
        {
            GD.PrintErr("[AUTH] Username non valido.");
            return false;
        }

        if (string.IsNullOrEmpty(password))
        {
            GD.PrintErr("[AUTH] Password non valida.");
            return false;
        }

        // A serializer ArgumentException is reported as a failed login attempt instead of being
        // thrown.
        var request = new LoginRequestPacket(username, password, rememberMe);
        byte[] payload;
        try
        {
            payload = LoginRequestSerializer.Serialize(request);
        }
        catch (ArgumentException)
        {
            GD.PrintErr("[AUTH] Impossibile serializzare la richiesta di login.");
            return false;
        }

        // Authentication state changes only after Send returns. If Send throws, the state stays as
        // it was and the exception propagates.
        try
        {
            _serverPeer.Send(
                payload,
                0,
                DeliveryMethod.ReliableOrdered);

            CurrentAuthenticationState =
                ClientAuthenticationState.Authenticating;
            LastAuthenticationWasRegistration = false;
            LastAuthenticationWasSessionToken = false;
            LastRegisterRejectReason = RegisterRejectReason.None;
            _pendingLoginUsername = username;
            // The username is remembered only when rememberMe is set; otherwise any remembered
            // name is cleared.
            _rememberUsername = rememberMe ? username : string.Empty;
            AuthenticatedAccountId = 0;
            LastLoginRejectReason = LoginRejectReason.None;

            _authenticationTimer.Restart();

            GD.Print("[AUTH] Richiesta di login inviata.");

            return true;
        }
        finally
        {
            // The finally block zeroes the serialized payload, which contains the password,
            // whether or not Send succeeded.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Resets all account-scoped state: timers, usernames, economy, shop, crafting, missions,
    /// events and faction data. It increments the related version counters, then sets the state to
    /// NotAuthenticated and finally resets Google and world state.
    /// </summary>
    private void ResetAuthenticationState()
    {
        _authenticationTimer.Reset();
        _pendingLoginUsername = string.Empty;
        _authenticatedUsername = string.Empty;
        _rememberUsername = string.Empty;
        LastAuthenticationWasSessionToken = false;
        _clans.Reset();
        _clanChat.Reset();
        _inventory.Reset();
        _shipEffectiveStats.Clear();
        ShipEffectiveStatsVersion++;
        _economyState = null;
        _lastEconomyResult = null;
        _pendingEconomyRequestId = 0;
        _pendingLaserPurchaseId = Guid.Empty;
        _lastLaserPurchaseResult = null;
        LaserPurchaseVersion++;
        ResetShopState();
        ResetOreSaleState();
        ResetPodSaleState();
        ResetItemSaleState();
        ResetHonorState();
        ResetLeaderboardState();
        _pendingSynthesisId = Guid.Empty;
        _lastSynthesisResult = null;
        _pendingUpgradeId = Guid.Empty;
        _lastUpgradeResult = null;
        ItemCraftVersion++;
        _pendingEconomyAction = default;
        EconomyVersion++;
        _auction.Reset();
        _accountProgressionState = null;
        _missionStates.Clear();
        MissionChainStatesVersion++;
        _dailyContracts = null;
        _encryptedCacheMarkers = null;
        GroupMarkers.Reset();
        DailyContractsVersion++;
        Boosters.Reset();
        Premium.Reset();
        ServerEvents.Reset();
        Invasions.Reset();
        FactionBosses.Reset();
        Spaceball.Reset();
        Rift.Reset();
        _accountFactionState = null;
        FactionStateVersion++;
        CurrentAuthenticationState =
            ClientAuthenticationState.NotAuthenticated;
        AuthenticatedAccountId = 0;
        LastLoginRejectReason = LoginRejectReason.None;
        LastAuthenticationWasRegistration = false;
        LastRegisterRejectReason = RegisterRejectReason.None;
        ResetGoogleState();
        ResetWorldState();
    }

}
