/*
 * Builds and sends the client's outbound requests to the server. These cover movement, gate
 * travel, combat, missiles, abilities, loot, resources, chat, groups, clans, CPU effects and
 * Google sign-in. Each Send method checks connection state and its own preconditions, and returns
 * false without sending if any check fails. Otherwise it serializes a packet, sends it to the
 * server peer and returns true. Most requests go reliably ordered on channel 0. Move commands go
 * sequenced on channel 1 and are also recorded in a move history, which RetryLatestMoveToRequest
 * and UpdateLocalPrediction use for resends and local prediction.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
using System;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using LiteNetLib;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    /// <summary>
    /// Asks the server to travel through a gate. Besides the shared session checks, it refuses when
    /// the movement context is not ready, the ship is a wreck, GateCatalog does not know the gate,
    /// or the gate does not start in CurrentSectorId. Only gates leading out of the sector the
    /// client believes it is in can be requested.
    /// </summary>
    public bool SendGateTravelRequest(GateId gateId)
    {
        if (!_movementContextReady ||
            CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            !IsInWorld ||
            PlayerEntityId == 0 ||
            _localShipLifecycle?.State == ShipLifecycleState.Wreck ||
            !GateCatalog.TryGet(gateId, out var gate) ||
            gate.FromSector != CurrentSectorId)
        {
            return false;
        }

        var bytes = GateTravelRequestSerializer.Serialize(
            new GateTravelRequestPacket(gateId));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        // Set only after the packet is handed to the peer, so a refused request never leaves the
        // client waiting for a gate travel result.
        _awaitingGateTravelResult = true;
        return true;
    }

    /// <summary>
    /// Sends a point-to-move command and starts local prediction toward it. Non-finite coordinates
    /// are refused outright rather than clamped, because NaN would pass through Math.Clamp
    /// unchanged.
    /// </summary>
    public bool SendMoveToRequest(float destinationX, float destinationZ)
    {
        if (!_movementContextReady ||
            CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            !IsInWorld ||
            PlayerEntityId == 0 ||
            _localShipLifecycle?.State == ShipLifecycleState.Wreck ||
            !float.IsFinite(destinationX) ||
            !float.IsFinite(destinationZ))
        {
            return false;
        }

        // Finite but out-of-range targets are pulled to the edge instead of refused. For example,
        // (20000, -12000) becomes (14500, -10500), and these clamped values are what is sent,
        // recorded and predicted.
        destinationX = Math.Clamp(destinationX, -14500f, 14500f);
        destinationZ = Math.Clamp(destinationZ, -10500f, 10500f);

        // The packet carries the current movement context epoch alongside the sequence number;
        // retries rebuild the packet with the epoch current at retry time.
        var packet = new MoveToRequestPacket(
            _nextMoveToRequestSequence,
            destinationX,
            destinationZ,
			_movementContextEpoch);
        var bytes = MoveToRequestSerializer.Serialize(packet);
        // Channel 1 with Sequenced delivery keeps move traffic apart from the reliable channel 0
        // requests. LiteNetLib drops a sequenced packet that arrives after a newer one, so a stale
        // move cannot override a later one. A lost move is only resent through
        // RetryLatestMoveToRequest.
        _serverPeer.Send(
            bytes,
            1,
            DeliveryMethod.Sequenced);

        var sentTimestamp = Stopwatch.GetTimestamp();
        // Prediction only starts when the history accepted the command and a position snapshot
        // exists to predict from. The send has already happened either way, so the method still
        // returns true.
        if (_moveToHistory.TryRecordSent(
                packet.InputSequence,
                destinationX,
                destinationZ,
                LastReceivedServerTick,
                sentTimestamp) &&
            _localPlayerSpatialState is { HasSnapshot: true })
        {
            _localPrediction.TrySetTarget(
                _localPlayerSpatialState.Position,
                destinationX,
                destinationZ,
                sentTimestamp);
        }

        // The sequence advances after every sent move, even when the history refused it, so each
        // packet on the wire gets a fresh sequence number.
        _nextMoveToRequestSequence++;
        return true;
    }

    /// <summary>
    /// Selects laser ammunition. Unlike movement and combat, this is allowed while the ship is a
    /// wreck. The type only has to be known to LaserAmmunitionRules.
    /// </summary>
    public bool SendLaserAmmunitionSelectRequest(LaserAmmunitionType type)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            !IsInWorld ||
            PlayerEntityId == 0 ||
            !LaserAmmunitionRules.TryGet(type, out _))
        {
            return false;
        }

        var bytes = LaserAmmunitionSerializer.Serialize(new LaserAmmunitionSelectRequestPacket(type));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendAbilityUseRequest(
        string abilityId,
        AbilityTargetKind targetKind = AbilityTargetKind.None,
        uint targetEntityId = 0U)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            !IsInWorld ||
            PlayerEntityId == 0 ||
            !AbilityCatalog.TryGet(abilityId, out _) ||
            !Enum.IsDefined(targetKind) ||
            targetKind == AbilityTargetKind.None != (targetEntityId == 0U) ||
            targetEntityId == PlayerEntityId)
        {
            return false;
        }

        var bytes = AbilitySerializer.Serialize(new AbilityUseRequestPacket(abilityId, targetKind, targetEntityId));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    /// <summary>
    /// Besides the shared checks, the id must exist in ArrayCatalog and the CanRequestArraySwitch
    /// gate must be open.
    /// </summary>
    public bool SendArraySwitchRequest(string arrayId)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            !IsInWorld ||
            PlayerEntityId == 0 ||
            !ArrayCatalog.Exists(arrayId) ||
            !CanRequestArraySwitch)
        {
            return false;
        }

        var bytes = ArraySerializer.Serialize(new ArraySwitchRequestPacket(arrayId));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    /// <summary>
    /// Sends a payload-free switch request, so apart from the session checks the only condition is
    /// CanRequestConfigSwitch.
    /// </summary>
    public bool SendConfigSwitchRequest()
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            !IsInWorld ||
            PlayerEntityId == 0 ||
            !CanRequestConfigSwitch)
        {
            return false;
        }

        var bytes = ConfigSerializer.Serialize(new ConfigSwitchRequestPacket());
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool AutoWeaveEnabled { get; private set; }
    public bool AutoRefineEnabled { get; private set; }
    /// <summary>
    /// Looks up the last CPU state received for a player. The null-forgiving operator only silences
    /// nullability, so the out value is meaningful only when this returns true.
    /// </summary>
    public bool TryGetShipCpuState(uint playerEntityId, out ShipCpuStatePacket state) =>
        _shipCpuStates.TryGetValue(playerEntityId, out state!);

    /// <summary>
    /// False both when the local player is not cloaked and when no CPU state has been received for
    /// it yet.
    /// </summary>
    public bool IsCpuCloaked => TryGetShipCpuState(PlayerEntityId, out var local) && local.Cloaked;

    public CpuActivateResultPacket? LastCpuActivateResult { get; private set; }
    public uint CpuActivateResultVersion { get; private set; }

    /// <summary>
    /// Only effects that CpuSerializer.IsActivatable accepts are sent; LastCpuActivateResult and
    /// CpuActivateResultVersion are not touched by sending.
    /// </summary>
    public bool SendCpuActivateRequest(CpuEffect effect)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !IsInWorld || PlayerEntityId == 0 ||
            !CpuSerializer.IsActivatable(effect))
            return false;
        var bytes = CpuSerializer.Serialize(new CpuActivateRequestPacket(effect));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    /// <summary>
    /// Auto refine and auto weave only send the requested setting. AutoRefineEnabled and
    /// AutoWeaveEnabled are not changed by these sends.
    /// </summary>
    public bool SendAutoRefineRequest(bool enabled)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            !IsInWorld ||
            PlayerEntityId == 0)
            return false;
        var bytes = AutoRefineSerializer.Serialize(new AutoRefineRequestPacket(enabled));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendAutoWeaveRequest(bool enabled)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            !IsInWorld ||
            PlayerEntityId == 0)
            return false;
        var bytes = AutoWeaveSerializer.Serialize(new AutoWeaveRequestPacket(enabled));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendCombatFireRequest(
        CombatFireAction action,
        uint targetPlayerEntityId)
    {
        // Start needs a known remote player as target and a live ship. Stop must carry
        // target 0. Any other action is refused.
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            !IsInWorld ||
            PlayerEntityId == 0 ||
            (action == CombatFireAction.Start &&
             _localShipLifecycle?.State == ShipLifecycleState.Wreck) ||
            (action == CombatFireAction.Start &&
             !_remotePlayerRegistry.Contains(targetPlayerEntityId)) ||
            (action == CombatFireAction.Stop && targetPlayerEntityId != 0) ||
            (action != CombatFireAction.Start &&
             action != CombatFireAction.Stop))
        {
            return false;
        }

        // A Stop is not blocked by a wrecked ship or an unknown target, so firing can be stopped
        // whenever the session checks pass.
        var bytes =
            CombatFireRequestSerializer.Serialize(
                new CombatFireRequestPacket(
                    action,
                    targetPlayerEntityId));

        _serverPeer.Send(
            bytes,
            0,
            DeliveryMethod.ReliableOrdered);

        return true;
    }
    /// <summary>
    /// Unlike the other combat requests, this one does not check IsInWorld. Whether the missile
    /// type may be launched is left to CanRequestMissileLaunchOf.
    /// </summary>
    public bool SendMissileLaunchRequest(MissileTargetKind targetKind, uint targetEntityId, MissileType type = MissileType.Rocket)
    {
        // An NPC target must be known, in the current sector and in the Active state. Only the
        // Player and Npc kinds are accepted, and target 0 is always refused.
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            PlayerEntityId == 0 ||
            !CanRequestMissileLaunchOf(type) ||
            targetEntityId == 0 ||
            (targetKind == MissileTargetKind.Player && !_remotePlayerRegistry.Contains(targetEntityId)) ||
            (targetKind == MissileTargetKind.Npc &&
             (!_npcs.TryGetValue(targetEntityId, out var npc) ||
              npc.SectorId != CurrentSectorId ||
              !npc.TryGetState(out var npcState) ||
              npcState.State != NpcLifecycleState.Active)) ||
            targetKind is not MissileTargetKind.Player and not MissileTargetKind.Npc)
            return false;
        // Post-increment hands out the current value and skips 0 on wrap. If the counter is
        // uint.MaxValue, that value is used and the counter becomes 1 instead of 0.
        var sequence=_nextMissileRequestSequence++;
        if(_nextMissileRequestSequence==0U)_nextMissileRequestSequence=1U;
        var bytes=MissileProtocolSerializer.Serialize(new MissileLaunchRequestPacket(
            sequence,targetKind,targetEntityId,type));
        // Recorded as the outstanding launch before sending; a newer launch overwrites it, so only
        // the latest sequence is tracked.
        _pendingMissileRequestSequence=sequence;
        _serverPeer.Send(bytes,0,DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendNpcFireRequest(
        CombatFireAction action,
        uint targetNpcEntityId)
    {
        // Start at an NPC needs a live ship and a live NPC in the current sector. Stop must
        // carry target 0. Any other action is refused.
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            !IsInWorld ||
            PlayerEntityId == 0 ||
            (action == CombatFireAction.Start &&
             (_localShipLifecycle?.State == ShipLifecycleState.Wreck ||
              !_npcs.TryGetValue(targetNpcEntityId, out var target) ||
              target.SectorId != CurrentSectorId ||
              !target.TryGetState(out var targetState) ||
              targetState.State != NpcLifecycleState.Active)) ||
            (action == CombatFireAction.Stop && targetNpcEntityId != 0) ||
            (action != CombatFireAction.Start &&
             action != CombatFireAction.Stop))
        {
            return false;
        }

        var bytes =
            NpcFireRequestSerializer.Serialize(
                new NpcFireRequestPacket(action, targetNpcEntityId));

        _serverPeer.Send(
            bytes,
            0,
            DeliveryMethod.ReliableOrdered);

        return true;
    }

    /// <summary>
    /// A pickup needs a live ship and a drop the client knows of in the current sector.
    /// </summary>
    public bool SendDropPickupRequest(uint dropEntityId)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !IsInWorld || PlayerEntityId == 0 || _localShipLifecycle?.State == ShipLifecycleState.Wreck ||
            !_drops.TryGetValue(dropEntityId, out var drop) ||
            drop.SectorId != CurrentSectorId)
        {
            return false;
        }

        // Same wrap rule as missile sequences: after the counter wraps, 0 is skipped.
        var requestId = _nextDropPickupRequestId++;
        if (_nextDropPickupRequestId == 0)
            _nextDropPickupRequestId = 1;
        var bytes = DropPickupRequestSerializer.Serialize(new DropPickupRequestPacket(requestId, dropEntityId));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        // The previous result is cleared and the requested drop remembered only after a successful
        // send, so a refused call leaves the last result in place.
        LastDropPickupResult = null;
        LastDropPickupRequested = drop;
        return true;
    }

    public bool SendResourceCollectRequest(uint resourceEntityId)
    {
        // A resource must be known, marked available and in the current sector; a wrecked ship
        // cannot collect.
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !IsInWorld || PlayerEntityId == 0 || _localShipLifecycle?.State == ShipLifecycleState.Wreck ||
            !_resources.TryGetValue(resourceEntityId, out var resource) ||
            !resource.IsAvailable ||
            resource.SectorId != CurrentSectorId)
        {
            return false;
        }

        var requestId = _nextResourceCollectRequestId++;
        if (_nextResourceCollectRequestId == 0)
            _nextResourceCollectRequestId = 1;

        var bytes =
            ResourceCollectRequestSerializer.Serialize(
                new ResourceCollectRequestPacket(
                    requestId,
                    resourceEntityId));

        _serverPeer.Send(
            bytes,
            0,
            DeliveryMethod.ReliableOrdered);

        // Clearing the last result starts a new collect attempt; unlike drops, nothing records
        // which resource was asked for.
        LastResourceCollectResult = null;

        return true;
    }

    /// <summary>
    /// TryEncodeText serves only as a validity check. Its encoded output is discarded, and the
    /// serializer receives the original string.
    /// </summary>
    public bool SendChatMessage(ChatChannel channel, string text)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !IsInWorld || PlayerEntityId == 0 ||
            !ChatWireRules.IsUserWritable(channel) ||
            !ChatWireRules.TryEncodeText(text, out _))
            return false;
        var bytes = ChatSendRequestSerializer.Serialize(new ChatSendRequestPacket(channel, text));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    /// <summary>
    /// History may be asked for any channel that ChatWireRules.IsValidChannel accepts; this is a
    /// separate check from the IsUserWritable rule used for sending.
    /// </summary>
    public bool SendChatHistoryRequest(ChatChannel channel)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !IsInWorld || PlayerEntityId == 0 ||
            !ChatWireRules.IsValidChannel(channel))
        {
            return false;
        }

        var bytes = ChatHistoryRequestSerializer.Serialize(new ChatHistoryRequestPacket(channel));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        LastChatHistoryEnd = null;
        return true;
    }

    public bool SendGroupAction(GroupAction action, uint targetPlayerEntityId = 0)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !IsInWorld || PlayerEntityId == 0 ||
            !GroupWireRules.IsValidActionTarget(action, targetPlayerEntityId))
        {
            return false;
        }

        var bytes = GroupActionRequestSerializer.Serialize(new GroupActionRequestPacket(action, targetPlayerEntityId));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    /// <summary>
    /// Clan requests need only an authenticated connection, not a world presence or a player
    /// entity. ClanWireRules validates the whole packet before it is serialized.
    /// </summary>
    public bool SendClanAction(ClanActionRequestPacket request)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !ClanWireRules.IsValidRequest(request))
            return false;
        var bytes = ClanActionRequestSerializer.Serialize(request);
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendClanChatMessage(string text)
    {
        // own?.ClanId is null when there is no own clan, so the pattern requires membership in a
        // clan with a positive id.
        var own = _clans.OwnClan;
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            own?.ClanId is null or <= 0 ||
            !ChatWireRules.TryEncodeText(text, out _))
        {
            return false;
        }

        var bytes = ClanChatSendRequestSerializer.Serialize(new ClanChatSendRequestPacket(text));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendClanChatHistoryRequest()
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated ||
            _clans.OwnClan?.ClanId is null or <= 0)
        {
            return false;
        }

        var bytes = ClanChatHistoryRequestSerializer.Serialize(
            new ClanChatHistoryRequestPacket());
        _serverPeer.Send(
            bytes,
            0,
            DeliveryMethod.ReliableOrdered);
        _clanChat.ClearHistoryEnd();
        return true;
    }

    /// <summary>
    /// Group chat, pings, targets and group history need a current group but, unlike most requests,
    /// not a nonzero PlayerEntityId.
    /// </summary>
    public bool SendGroupChatMessage(string text)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !IsInWorld || !_groups.HasGroup ||
            !ChatWireRules.TryEncodeText(text, out _))
        {
            return false;
        }

        var bytes = GroupChatSendRequestSerializer.Serialize(new GroupChatSendRequestPacket(text));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendGroupPing(float x, float z)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !IsInWorld || !_groups.HasGroup)
            return false;
        // Coordinates are clamped with the same bounds as move commands before validation. A NaN
        // passes through the clamp unchanged, so refusing it is left to
        // GroupMarkerRules.IsValidPoint.
        x = Math.Clamp(x, -14500f, 14500f);
        z = Math.Clamp(z, -10500f, 10500f);
        if (!GroupMarkerRules.IsValidPoint(x, z))
            return false;
        var bytes = GroupMarkerSerializer.Serialize(new GroupPingRequestPacket(x, z));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendGroupTarget(GroupTargetKind kind, uint entityId)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !IsInWorld || !_groups.HasGroup ||
            !GroupMarkerRules.IsValidTarget(kind, entityId))
            return false;
        var bytes = GroupMarkerSerializer.Serialize(new GroupTargetRequestPacket(kind, entityId));
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendGroupChatHistoryRequest()
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !IsInWorld || !_groups.HasGroup)
        {
            return false;
        }

        var bytes = GroupChatHistoryRequestSerializer.Serialize(new GroupChatHistoryRequestPacket());
        _serverPeer.Send(bytes, 0, DeliveryMethod.ReliableOrdered);
        _groupChat.ClearHistoryEnd();
        return true;
    }

    /// <summary>
    /// Only one refine may be outstanding, since HasPendingResourceRefineRequest blocks a second
    /// send. Cargo state must already be present, and the recipe must be a defined enum value.
    /// </summary>
    public bool SendResourceRefineRequest(ResourceRefineRecipe recipe)
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected } ||
            !IsAuthenticated || !IsInWorld || PlayerEntityId == 0 ||
            _localShipLifecycle?.State == ShipLifecycleState.Wreck ||
            !_shipCargoState.HasValue ||
            HasPendingResourceRefineRequest ||
            !Enum.IsDefined(recipe))
        {
            return false;
        }

        // A fresh Guid identifies this refine, unlike the wrapping counters used for drops and
        // resources. It becomes the pending id once the packet is sent.
        var requestId = Guid.NewGuid();
        var bytes =
            ResourceRefineRequestSerializer.Serialize(
                new ResourceRefineRequestPacket(
                    requestId,
                    recipe));

        _serverPeer.Send(
            bytes,
            0,
            DeliveryMethod.ReliableOrdered);

        _pendingResourceRefineRequestId = requestId;
        LastResourceRefineResult = null;

        return true;
    }
    /// <summary>
    /// Resends the latest move command when the history reports that a retry is due. It repeats the
    /// session checks of SendMoveToRequest but validates no coordinates, since the history holds
    /// values that were already clamped.
    /// </summary>
    private void RetryLatestMoveToRequest()
    {
        if (!_movementContextReady ||
            CurrentState != ClientConnectionState.Connected ||
            !IsAuthenticated ||
            !IsInWorld ||
            PlayerEntityId == 0 ||
            _localShipLifecycle?.State == ShipLifecycleState.Wreck ||
            _serverPeer is not { ConnectionState: ConnectionState.Connected })
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        if (!_moveToHistory.TryGetRetry(now, out var command))
            return;

        // The original input sequence and destination are reused, but the epoch is read fresh, so
        // a retry after a context change carries the new epoch.
        var packet = new MoveToRequestPacket(
            command.InputSequence,
            command.DestinationX,
            command.DestinationZ,
            _movementContextEpoch);
        var bytes = MoveToRequestSerializer.Serialize(packet);
        _serverPeer.Send(
            bytes,
            1,
            DeliveryMethod.Sequenced);
        // Marked only after the send, with the same timestamp that was used to ask the history for
        // the retry.
        _moveToHistory.MarkRetried(command.InputSequence, now);
    }
    /// <summary>
    /// Advances local prediction on each call while it is active. When the latest unconfirmed move
    /// has expired in the history, prediction is suspended and visual correction reset instead, and
    /// that call skips the update.
    /// </summary>
    private void UpdateLocalPrediction()
    {
        if (!IsInWorld || !_localPrediction.IsActive)
            return;

        var now = Stopwatch.GetTimestamp();
        if (_moveToHistory.IsLatestUnconfirmedExpired(now))
        {
            _localPrediction.Suspend();
            _localVisualCorrection.Reset();
            return;
        }

        _localPrediction.Update(now);
    }

    /// <summary>
    /// Maps a value to a signed byte: clamped to [-1, 1], scaled by 127 and rounded with
    /// MathF.Round's default to-even rule. For example, 0.5 gives 63.5, which rounds to 64, and -1
    /// gives -127, so -128 never occurs.
    /// </summary>
    private static sbyte FloatToMovementByte(float value)
    {
        var clamped = Math.Clamp(value, -1.0f, 1.0f);
        var scaled = MathF.Round(clamped * sbyte.MaxValue);
        return (sbyte)scaled;
    }
    public GoogleLoginStage GoogleStage { get; private set; }

    public GoogleLoginStartResponsePacket? LastGoogleStart { get; private set; }
    public GoogleLoginResultPacket? LastGoogleResult { get; private set; }
    public uint GoogleVersion { get; private set; }
    public int GoogleCodeAttempts { get; private set; }
    /// <summary>
    /// Never negative: once GoogleCodeAttempts reaches or passes
    /// GoogleLoginConfirmation.MaxAttempts, the result stays 0.
    /// </summary>
    public int GoogleCodeAttemptsLeft =>
        Math.Max(0, GoogleLoginConfirmation.MaxAttempts - GoogleCodeAttempts);
    public bool GoogleCodePending { get; private set; }
    public bool GoogleCodeRejected { get; private set; }

    /// <summary>
    /// Accepts a URL only when it parses as absolute, uses https, and has a host equal to
    /// GoogleSignInHost ignoring case. An explicit non-default port or any user-info part before
    /// the host makes it fail.
    /// </summary>
    public static bool IsGoogleSignInUrl(string url) =>
        !string.IsNullOrEmpty(url) &&
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        string.Equals(uri.Host, GoogleSignInHost, StringComparison.OrdinalIgnoreCase) &&
        uri.IsDefaultPort &&
        string.IsNullOrEmpty(uri.UserInfo);

    /// <summary>
    /// Starts Google sign-in. It is refused while disconnected, without a peer, or while
    /// authentication is in progress or already complete.
    /// </summary>
    public bool SendGoogleLoginStart()
    {
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is null ||
            CurrentAuthenticationState is
                ClientAuthenticationState.Authenticating or
                ClientAuthenticationState.Authenticated)
        {
            return false;
        }

        _serverPeer.Send(
            GoogleLoginSerializer.Serialize(new GoogleLoginStartRequestPacket()),
            0,
            DeliveryMethod.ReliableOrdered);
        // Both earlier responses and the code state are cleared before GoogleVersion is bumped, so
        // the new version value never pairs with results from a previous attempt.
        GoogleStage = GoogleLoginStage.Starting;
        LastGoogleStart = null;
        LastGoogleResult = null;
        ResetGoogleCode();
        GoogleVersion++;
        return true;
    }
}
