/*
 * Routes every packet received from the transport to its handler, or applies small state packets
 * inline, based on the type read from the packet header. A header that fails to parse is logged
 * and the packet is dropped. Most types are accepted only on channel 0 with ReliableOrdered
 * delivery; NpcSnapshot needs channel 2 with Sequenced delivery, and the connect, login,
 * world-entry, player spawn and world snapshot types are passed on with no channel check here.
 * Inline cases also require the sender to be the stored server peer, an authenticated session,
 * often an entered world, and a successful deserialize, and they drop the packet silently if any
 * check fails.
 */
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;
using Godot;
using System;
using TorvaRia.Shared.Serialization;
using TorvaRia.Shared.Packets;
using System.Linq;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    /// <summary>
    /// Receives the whole packet, header included, and passes the same span on unchanged, so each
    /// handler and serializer parses from the first byte and reads the header again itself. Channel
    /// and delivery method come from the transport and decide whether a gated case runs at all.
    /// </summary>
    private void DispatchPacket(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data, byte channelNumber, DeliveryMethod deliveryMethod)
    {
        // A packet whose header cannot be parsed is logged and dropped here, before any case can
        // run, so no handler ever sees a packet without a valid header.
        if (!PacketHeaderSerializer.TryDeserialize(data, out var header)) { GD.PrintErr("[NET] Pacchetto rifiutato: header non valido."); return; }
        switch (header.Type)
        {
            // The cases from here to PlayerIdentity's first neighbours that call a handler with no
            // condition accept the packet on any channel and delivery method; any further check is
            // left to the handler.
            case PacketType.ConnectResponse: HandleConnectResponse(fromPeer, data); break;
            case PacketType.Pong: HandlePong(fromPeer, data); break;
            case PacketType.LoginResponse: HandleLoginResponse(fromPeer, data); break;
            case PacketType.RegisterResponse: HandleRegisterResponse(fromPeer, data); break;
            case PacketType.SessionTokenIssued: HandleSessionTokenIssued(fromPeer, data); break;
            case PacketType.GoogleLoginStartResponse: HandleGoogleLoginStartResponse(fromPeer, data); break;
            case PacketType.GoogleLoginResult: HandleGoogleLoginResult(fromPeer, data); break;
            // This channel-0 ReliableOrdered gate repeats through most of the switch. A matching
            // type that arrives on another channel or with another delivery method hits break
            // without any log, so such drops leave no trace in the output.
            case PacketType.AccountProgressionState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleAccountProgressionState(fromPeer, data); break;
            case PacketType.MissionChainState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleMissionChainState(fromPeer, data); break;
            case PacketType.AccountFactionState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleAccountFactionState(fromPeer, data); break;
            // EnterWorldResponse, like the login packets above, is not gated on channel or
            // delivery method here.
            case PacketType.EnterWorldResponse: HandleEnterWorldResponse(fromPeer, data); break;
            case PacketType.GateTravelResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleGateTravelResult(fromPeer, data); break;
            case PacketType.MovementContext: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleMovementContext(fromPeer, data); break;
            // Player spawn, despawn and world snapshot packets are dispatched on any channel and
            // delivery method, unlike the NPC packets below, which are gated.
            case PacketType.PlayerSpawn: HandlePlayerSpawn(fromPeer, data); break;
            case PacketType.PlayerDespawn: HandlePlayerDespawn(fromPeer, data); break;
            case PacketType.WorldSnapshot: HandleWorldSnapshot(fromPeer, data); break;
            case PacketType.NpcSpawn: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleNpcSpawn(fromPeer, data); break;
            case PacketType.NpcDespawn: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleNpcDespawn(fromPeer, data); break;
            // NpcSnapshot is the only type bound to channel 2 with Sequenced delivery; the same
            // type sent on channel 0 reliably is dropped. With Sequenced delivery LiteNetLib
            // discards a snapshot that arrives after a newer one, so only fresh snapshots reach
            // the handler.
            case PacketType.NpcSnapshot: if (channelNumber == 2 && deliveryMethod == DeliveryMethod.Sequenced) HandleNpcSnapshot(fromPeer, data); break;
            case PacketType.NpcState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleNpcState(fromPeer, data); break;
            case PacketType.NpcCombatHit: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleNpcCombatHit(fromPeer, data); break;
            case PacketType.MissileAmmoState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleMissileAmmoState(fromPeer, data); break;
            case PacketType.LaserAmmunitionState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleLaserAmmunitionState(fromPeer, data); break;
            // The && chain short-circuits, so the payload is deserialized only after the channel,
            // peer, authentication and in-world checks pass. Radiation for any entity other than
            // the local PlayerEntityId is ignored. The time passed is seconds as a double, e.g.
            // 12345 ticks in milliseconds become 12.345.
            case PacketType.RadiationState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && IsInWorld && RadiationStateSerializer.TryDeserialize(data, out var radiationState) && radiationState.PlayerEntityId == PlayerEntityId) Radiation.Apply(radiationState, Time.GetTicksMsec() / 1000.0); break;
            // Only the Enabled flag is kept; the rest of the packet is discarded once the property
            // is set.
            case PacketType.AutoWeaveState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && IsInWorld && AutoWeaveSerializer.TryDeserialize(data, out AutoWeaveStatePacket autoWeaveState)) AutoWeaveEnabled = autoWeaveState.Enabled; break;
            // The result is stored and CpuActivateResultVersion is bumped on every accepted
            // packet, so two identical results in a row still produce two increments.
            case PacketType.CpuActivateResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && IsInWorld && CpuSerializer.TryDeserialize(data, out CpuActivateResultPacket cpuActivateResult)) { LastCpuActivateResult = cpuActivateResult; CpuActivateResultVersion++; } break;
            // Entries are keyed by the PlayerEntityId inside the packet, with no check against the
            // local player, so states for several ships can be held; a later packet for the same
            // id replaces the earlier one.
            case PacketType.ShipCpuState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && IsInWorld && CpuSerializer.TryDeserialize(data, out ShipCpuStatePacket shipCpuState)) _shipCpuStates[shipCpuState.PlayerEntityId] = shipCpuState; break;
            // Unlike its neighbours, this case does not require IsInWorld, so the flag can change
            // while the player is outside the world.
            case PacketType.AutoRefineState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && AutoRefineSerializer.TryDeserialize(data, out AutoRefineStatePacket autoRefineState)) AutoRefineEnabled = autoRefineState.Enabled; break;
            // The latest effect is stored and counted, then queued. When the queue already holds
            // AbilityFxQueueCapacity items, the oldest is removed first, so a full queue stays at
            // capacity: one dequeue, then one enqueue.
            case PacketType.AbilityFx: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && IsInWorld && AbilitySerializer.TryDeserializeFx(data, out var abilityFx)) { _lastAbilityFx = abilityFx; AbilityFxVersion++; if (_abilityFxQueue.Count >= AbilityFxQueueCapacity) _abilityFxQueue.Dequeue(); _abilityFxQueue.Enqueue(abilityFx); } break;
            // The formation sound plays only when an earlier array state exists and its ArrayId
            // differs from the new one. The very first state received, and updates that keep the
            // same ArrayId, replace the stored state silently.
            case PacketType.ArrayState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && IsInWorld && ArraySerializer.TryDeserializeState(data, out var arrayState)) { if (_arrayState is { } previousArray && previousArray.ArrayId != arrayState.ArrayId) Sound("ship/wingpod_formation"); _arrayState = arrayState; } break;
            // The whole stored config state is replaced by the new packet; nothing is merged.
            case PacketType.ConfigState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && IsInWorld && ConfigSerializer.TryDeserializeState(data, out var configState)) _configState = configState; break;
            // The missile packets through MissileDespawn all go to handlers under the channel-0
            // ReliableOrdered gate, so spawn, impact and despawn for a missile are handled in the
            // order the server sent them.
            case PacketType.MissileLaunchResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleMissileLaunchResult(fromPeer, data); break;
            case PacketType.MissileSpawn: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleMissileSpawn(fromPeer, data); break;
            case PacketType.MissileImpact: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleMissileImpact(fromPeer, data); break;
            case PacketType.MissileDespawn: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleMissileDespawn(fromPeer, data); break;
            // Drop, loot and resource packets are handed to their handlers under the same gate;
            // sender and session checks are left to each handler.
            case PacketType.DropSpawn: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleDropSpawn(fromPeer, data); break;
            case PacketType.DropDespawn: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleDropDespawn(fromPeer, data); break;
            case PacketType.LootCollection: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleLootCollection(fromPeer, data); break;
            case PacketType.DropPickupResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleDropPickupResult(fromPeer, data); break;
            case PacketType.ResourceState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleResourceState(fromPeer, data); break;
            case PacketType.ResourceCollectResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleResourceCollectResult(fromPeer, data); break;
            case PacketType.ShipCargoState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleShipCargoState(fromPeer, data); break;
            case PacketType.ResourceRefineResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleResourceRefineResult(fromPeer, data); break;
            // Ship state, pods, combat hits, durability and lifecycle are likewise delegated under
            // the channel-0 gate.
            case PacketType.ShipState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleShipState(fromPeer, data); break;
            case PacketType.ShipPods: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleShipPods(fromPeer, data); break;
            case PacketType.CombatHit: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleCombatHit(fromPeer, data); break;
            case PacketType.ShipDurability: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleShipDurability(fromPeer, data); break;
            case PacketType.ShipLifecycle: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleShipLifecycle(fromPeer, data); break;
            // NoteLocalIdentityRank runs only when the gate passes, and always after
            // HandlePlayerIdentity has returned for the same packet.
            case PacketType.PlayerIdentity: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) { HandlePlayerIdentity(fromPeer, data); NoteLocalIdentityRank(); } break;
            case PacketType.InventoryPage: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleInventoryPage(fromPeer, data); break;
            case PacketType.ShipEffectiveStats: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleShipEffectiveStats(fromPeer, data); break;
            case PacketType.InventoryTransferResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleInventoryTransferResult(fromPeer, data); break;
            // The economy, shop, sale, synthesis, upgrade and refinement-load results all go to
            // their handlers with only the channel and delivery gate applied here.
            case PacketType.EconomyState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleEconomyState(fromPeer, data); break;
            case PacketType.EconomyResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleEconomyResult(fromPeer, data); break;
            case PacketType.LaserPurchaseResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleLaserPurchaseResult(fromPeer, data); break;
            case PacketType.ShopPurchaseResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleShopPurchaseResult(fromPeer, data); break;
            case PacketType.ShopState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleShopState(fromPeer, data); break;
            case PacketType.OreSaleResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleOreSaleResult(fromPeer, data); break;
            case PacketType.WingPodSaleResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleWingPodSaleResult(fromPeer, data); break;
            case PacketType.ItemSaleResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleItemSaleResult(fromPeer, data); break;
            case PacketType.ItemSynthesisResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleItemSynthesisResult(fromPeer, data); break;
            case PacketType.ItemUpgradeResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleItemUpgradeResult(fromPeer, data); break;
            case PacketType.RefinementLoadResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleRefinementLoadResult(fromPeer, data); break;
            // Booster state needs authentication but not IsInWorld, and is applied with the
            // current time in seconds.
            case PacketType.BoosterState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && BoosterStateSerializer.TryDeserialize(data, out var boosterState)) Boosters.Apply(boosterState, Time.GetTicksMsec() / 1000.0); break;
            // Premium state is applied with no timestamp, unlike the booster and event states
            // around it.
            case PacketType.PremiumState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && PremiumStateSerializer.TryDeserialize(data, out var premiumState)) Premium.Apply(premiumState); break;
            // Order matters here: ServerEvents takes the new state first, then Invasions,
            // FactionBosses and Spaceball are each trimmed against the same packet by
            // RetainActive, all within one dispatch call.
            case PacketType.ServerEventsState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && ServerEventsSerializer.TryDeserialize(data, out var serverEventsState)) { ServerEvents.Apply(serverEventsState, Time.GetTicksMsec() / 1000.0); Invasions.RetainActive(serverEventsState); FactionBosses.RetainActive(serverEventsState); Spaceball.RetainActive(serverEventsState); } break;
            // Spaceball, faction boss and invasion states each need authentication but not
            // IsInWorld. Spaceball and invasion get seconds; faction boss state gets no time.
            case PacketType.SpaceballState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && SpaceballStateSerializer.TryDeserialize(data, out var spaceballState)) Spaceball.Apply(spaceballState, Time.GetTicksMsec() / 1000.0); break;
            case PacketType.FactionBossState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && FactionBossStateSerializer.TryDeserialize(data, out var bossState)) FactionBosses.Apply(bossState); break;
            case PacketType.InvasionState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && InvasionStateSerializer.TryDeserialize(data, out var invasionState)) Invasions.Apply(invasionState, Time.GetTicksMsec() / 1000.0); break;
            // Rift state and the spin, enter and completion results are delegated to handlers
            // under the channel-0 gate.
            case PacketType.RiftState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleRiftState(fromPeer, data); break;
            case PacketType.RiftSpinResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleRiftSpinResult(fromPeer, data); break;
            case PacketType.RiftEnterResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleRiftEnterResult(fromPeer, data); break;
            case PacketType.RiftCompletionResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleRiftCompletionResult(fromPeer, data); break;
            // Honor, kill rewards, leaderboards, statistics and wing pod level-ups are all
            // delegated without inline checks beyond channel and delivery.
            case PacketType.HonorState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleHonorState(fromPeer, data); break;
            case PacketType.KillReward: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleKillReward(fromPeer, data); break;
            case PacketType.HonorLeaderboard: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleHonorLeaderboard(fromPeer, data); break;
            case PacketType.Leaderboard: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleLeaderboard(fromPeer, data); break;
            case PacketType.PlayerStatistics: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandlePlayerStatistics(fromPeer, data); break;
            case PacketType.WingPodLevelUp: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleWingPodLevelUp(fromPeer, data); break;
            // A ping is applied only while the client is in a group and the sender is in that
            // group's member list. Unlike most Apply calls here, it gets raw milliseconds rather
            // than seconds. The sound plays only for pings from other players, not for the local
            // player's own.
            case PacketType.GroupPing: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && IsInWorld && _groups.HasGroup && GroupMarkerSerializer.TryDeserialize(data, out GroupPingPacket groupPing) && _groups.MemberPlayerEntityIds.Contains(groupPing.SenderPlayerEntityId)) { GroupMarkers.ApplyPing(groupPing, Time.GetTicksMsec()); if (groupPing.SenderPlayerEntityId != PlayerEntityId) Sound("ui/group_ping"); } break;
            // Target sharing uses the same group-membership check on the sharer, also with a
            // millisecond timestamp, but plays no sound.
            case PacketType.GroupTarget: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && IsInWorld && _groups.HasGroup && GroupMarkerSerializer.TryDeserialize(data, out GroupTargetPacket groupTarget) && _groups.MemberPlayerEntityIds.Contains(groupTarget.SharerPlayerEntityId)) GroupMarkers.ApplyTarget(groupTarget, Time.GetTicksMsec()); break;
            // The stored marker set is replaced wholesale by each accepted packet.
            case PacketType.EncryptedCacheMarkers: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && IsInWorld && EncryptedCacheMarkersSerializer.TryDeserialize(data, out var encryptedCacheMarkers)) _encryptedCacheMarkers = encryptedCacheMarkers; break;
            // Contracts are stored with the time they arrived, in seconds, so elapsed time can be
            // measured from that point; the version counter is bumped on each accepted packet.
            // IsInWorld is not required.
            case PacketType.DailyContractsState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && DailyContractsStateSerializer.TryDeserialize(data, out var dailyContracts)) { _dailyContracts = dailyContracts; _dailyContractsReceivedAt = Time.GetTicksMsec() / 1000.0; DailyContractsVersion++; } break;
            // Refinement pieces require IsInWorld; RefinementVersion increases only after Apply
            // returns.
            case PacketType.RefinementPiecesState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered && fromPeer == _serverPeer && IsAuthenticated && IsInWorld && RefinementPieceSerializer.TryDeserialize(data, out RefinementPiecesStatePacket refinementPieces)) { RefinementPieces.Apply(refinementPieces, Time.GetTicksMsec() / 1000.0); RefinementVersion++; } break;
            // Auction packets go straight to their handlers under the channel-0 gate.
            case PacketType.AuctionState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleAuctionState(fromPeer, data); break;
            case PacketType.AuctionResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleAuctionResult(fromPeer, data); break;
            // Chat messages and the end-of-history marker share channel 0 with reliable ordering,
            // so the marker reaches its handler after the history messages sent before it.
            case PacketType.ChatMessage: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleChatMessage(fromPeer, data); break;
            case PacketType.ChatHistoryEnd: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleChatHistoryEnd(fromPeer, data); break;
            // Group result, invitation, state and chat packets are all delegated under the
            // channel-0 ReliableOrdered gate.
            case PacketType.GroupActionResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleGroupActionResult(fromPeer, data); break;
            case PacketType.GroupInvitation: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleGroupInvitation(fromPeer, data); break;
            case PacketType.GroupState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleGroupState(fromPeer, data); break;
            case PacketType.GroupChatMessage: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleGroupChatMessage(fromPeer, data); break;
            case PacketType.GroupChatHistoryEnd: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleGroupChatHistoryEnd(fromPeer, data); break;
            // The clan pending reset, entry and end packets form a sequence; sharing the same
            // reliable ordered channel keeps them in send order, so entries arrive between their
            // reset and end.
            case PacketType.ClanActionResult: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleClanActionResult(fromPeer, data); break;
            case PacketType.ClanState: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleClanState(fromPeer, data); break;
            case PacketType.ClanPendingReset: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleClanPendingReset(fromPeer, data); break;
            case PacketType.ClanPendingEntry: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleClanPendingEntry(fromPeer, data); break;
            case PacketType.ClanPendingEnd: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleClanPendingEnd(fromPeer, data); break;
            case PacketType.ClanChatMessage: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleClanChatMessage(fromPeer, data); break;
            case PacketType.ClanChatHistoryEnd: if (channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered) HandleClanChatHistoryEnd(fromPeer, data); break;
            // Only types with no case reach here and are logged; a known type dropped by its gate
            // ends at break and is not logged.
            default: GD.PrintErr($"[NET] PacketType non gestito dal client: {header.Type}"); break;
        }
    }
}
