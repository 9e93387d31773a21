/*
 * Manages per-world client state, gate travel, movement input and the inventory, economy, auction,
 * crafting and purchase exchanges with the server. Each inbound handler ignores a packet unless it
 * came from the current server peer, the client is in a suitable state and the bytes deserialize.
 * Most outbound requests check CanManageInventory and a per-feature pending marker, send, then
 * record a request id or Guid as pending and bump a version counter. The matching result handler
 * accepts only a result carrying that id, clears the marker, stores the result and bumps the
 * version again. Accepted transfers, syntheses and upgrades then re-query the whole inventory from
 * page 0.
 */
using System;
using System.Numerics;
using System.Threading;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    /// <summary>
    /// Returns every per-world cache to its not-in-world state, for example after leaving the
    /// world. Caches are cleared and request counters restart at 1. Version counters are
    /// incremented rather than zeroed, so an observer comparing against the last value it saw still
    /// notices that the data was cleared.
    /// </summary>
    private void ResetWorldState()
    {
        // An epoch of 0 with no new-context requirement lets HandleMovementContext accept the
        // first context the server sends after re-entry, whatever its epoch.
        _movementContextEpoch = 0UL; _movementContextReady = false; _awaitingGateTravelResult = false; _requiresNewMovementContext = false;
        _chat.Reset();
        _groups.Reset();
        _groupChat.Reset();
        LastChatHistoryEnd = null;
        CurrentSectorId = SectorId.None;
        LastGateTravelResult = null;
        GateTravelVersion = 0u;
        _hasGateTravelSnapshotBarrier = false;
        _gateTravelSnapshotBarrierTick = 0UL;
        ResetRespawnRequest();
        CurrentWorldState = ClientWorldState.NotInWorld;
        PlayerEntityId = 0u;
        LastEnterWorldRejectReason = EnterWorldRejectReason.None;
        _remotePlayerRegistry.Clear();
        _npcs.Clear();
        _drops.Clear();
        _lootCollections.Clear();
        LastDropPickupResult = null;
        _nextDropPickupRequestId = 1u;
        _resources.Clear();
        LastResourceCollectResult = null;
        _nextResourceCollectRequestId = 1u;
        _shipCargoState = null;
        LastResourceRefineResult = null;
        _pendingResourceRefineRequestId = Guid.Empty;
        _nextMovementInputSequence = 0u;
        _nextMoveToRequestSequence = 0u;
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
        // Incremented and not reset, for the reason given at the top of this method.
        LaserAmmunitionStateVersion++;
        _configState = null;
        _arrayState = null;
        _lastAbilityFx = null;
        AbilityFxVersion++;
        _abilityFxQueue.Clear();
        AutoWeaveEnabled = false;
        AutoRefineEnabled = false;
        _shipCpuStates.Clear();
        LastCpuActivateResult = null;
        Radiation.Reset();
        RefinementPieces.Reset();
        _pendingRefinementLoadId = Guid.Empty;
        _lastRefinementLoadResult = null;
        RefinementVersion++;
        // Array.Clear zeroes the elements but keeps both arrays at their existing lengths.
        System.Array.Clear(_missileStock);
        System.Array.Clear(_missileReadyTicks);
        _missileStateKnown = false;
        _nextMissileRequestSequence = 1u;
        _pendingMissileRequestSequence = 0u;
        LastMissileLaunchResult = null;
        MissileResultVersion++;
        _pendingNpcVisualHits.Clear();
        _pendingPvpVisualHits.Clear();
        _pendingLocalDamageVisual = false;
        _pendingLocalHullDamageVisual = false;
        _pendingLocalPvpHitSound = false;
        ResetKillRewardState();
        HasReceivedWorldSnapshot = false;
        LastReceivedServerTick = 0UL;
        _renderClock.Reset();
        _localPlayerSpatialState = null;
        _remotePlayerSpatialStates.Clear();
    }

    /// <summary>
    /// Adopts a movement context only for this player in the current sector, and never while a gate
    /// travel result is awaited or the local ship is a wreck. Epochs below the current one are
    /// ignored. After a gate jump, an epoch equal to the current one is also ignored. For example,
    /// with epoch 5 and a new context required, epoch 5 is dropped and 6 is taken; without that
    /// requirement, 5 is taken again. Once a context is accepted, SendMovementInput can send input.
    /// </summary>
    private void HandleMovementContext(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || CurrentState != ClientConnectionState.Connected || !IsAuthenticated || !IsInWorld || _awaitingGateTravelResult || (_localShipLifecycle is { State: ShipLifecycleState.Wreck }) || !MovementContextSerializer.TryDeserialize(data, out MovementContextPacket context) || context.PlayerEntityId != PlayerEntityId || context.SectorId != CurrentSectorId || context.MovementContextEpoch < _movementContextEpoch || (_requiresNewMovementContext && context.MovementContextEpoch <= _movementContextEpoch)) return;
        _movementContextEpoch = context.MovementContextEpoch;
        _movementContextReady = true;
        _requiresNewMovementContext = false;
    }

    /// <summary>
    /// Any gate travel result from the server ends the wait and invalidates the current movement
    /// context. Input therefore stays blocked until HandleMovementContext accepts a context again.
    /// </summary>
    private void HandleGateTravelResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || CurrentState != ClientConnectionState.Connected ||
            !IsAuthenticated || !IsInWorld || PlayerEntityId == 0u ||
            !GateTravelResultSerializer.TryDeserialize(data, out GateTravelResultPacket result))
            return;

        LastGateTravelResult = result;
        _awaitingGateTravelResult = false;
        _movementContextReady = false;
        // A jump through a real gate demands a strictly newer epoch, so a context resent from
        // before the jump cannot reopen movement.
        if (result.Accepted && result.GateId != GateId.None) _requiresNewMovementContext = true;
        // A rejected travel leaves the sector and every cache untouched.
        if (!result.Accepted) return;

        SectorId previousSectorId = CurrentSectorId;
        CurrentSectorId = result.SectorId;
        // An accepted result with no gate and either no previous sector or the same sector counts
        // as placement, not a sector change, so the caches are kept.
        if (result.GateId == GateId.None && (previousSectorId == SectorId.None || previousSectorId == result.SectorId))
            return;

        // The sector changed. Remote players, NPCs, drops, resources, hit feedback and chat are
        // dropped. Local ship state, inventory and economy data are kept.
        _chat.Reset();
        LastChatHistoryEnd = null;
        // Stores the travel's server tick together with a flag marking that a barrier is set.
        _hasGateTravelSnapshotBarrier = true;
        _gateTravelSnapshotBarrierTick = result.ServerTick;
        _remotePlayerRegistry.Clear();
        _npcs.Clear();
        _drops.Clear();
        _lootCollections.Clear();
        LastDropPickupResult = null;
        _resources.Clear();
        LastResourceCollectResult = null;
        _remotePlayerSpatialStates.Clear();
        _remoteShipStates.Clear();
        ClearRemoteShipPods();
        _remoteShipDurability.Clear();
        _remoteShipLifecycles.Clear();
        ClearRemotePlayerIdentities();
        _lastCombatHit = null;
        _lastNpcCombatHit = null;
        _pendingNpcVisualHits.Clear();
        _pendingPvpVisualHits.Clear();
        _pendingLocalDamageVisual = false;
        _pendingLocalHullDamageVisual = false;
        _pendingLocalPvpHitSound = false;
        _moveToHistory.Clear();
        _localPrediction.Reset();
        // The reset clears the predictor, so the maximum speed from the known local ship state is
        // applied again.
        if (_localShipState.HasValue) _localPrediction.TrySetMaximumSpeed(_localShipState.Value.MaximumSpeed);
        _localVisualCorrection.Reset();
        // The local spatial state is recreated and seeded with the arrival position, the travel
        // tick and a zero vector.
        _localPlayerSpatialState = new ClientPlayerSpatialState(PlayerEntityId);
        _localPlayerSpatialState.TryApplySnapshot(result.ServerTick, result.Position, System.Numerics.Vector3.Zero);
        _renderClock.Reset();
        // The render clock restarts from the travel tick, so timing from the old sector does not
        // carry over.
        _renderClock.ObserveSnapshot(result.ServerTick);
        LastReceivedServerTick = result.ServerTick;
        // Cleared so the client waits for the first world snapshot of the new sector.
        HasReceivedWorldSnapshot = false;
        GateTravelVersion++;
    }

    /// <summary>
    /// Requires a live, authenticated connection and a server peer in the Connected state. It is
    /// false only during EnteringWorld, so it also holds while not in the world.
    /// </summary>
    private bool CanManageInventory =>
        IsConnected && IsAuthenticated && CurrentWorldState != ClientWorldState.EnteringWorld &&
        _serverPeer is not null && _serverPeer.ConnectionState == LiteNetLib.ConnectionState.Connected;

    public bool SendAuctionQuery()
    {
        if (!CanManageInventory) return false;
        // A query targets no lot, so the id is Guid.Empty and both numbers are 0. No pending
        // marker is set, so queries can repeat freely.
        _serverPeer!.Send(AuctionRequestSerializer.Serialize(new AuctionRequestPacket(AuctionAction.Query, Guid.Empty, 0, 0)), 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendAuctionBid(long amount)
    {
        // The auction tracker decides whether a bid may begin and builds the packet. A refusal
        // sends nothing.
        if (!CanManageInventory || !_auction.TryBeginBid(amount, out AuctionRequestPacket request)) return false;
        _serverPeer!.Send(AuctionRequestSerializer.Serialize(request), 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendAuctionBid(long auctionId, long amount)
    {
        if (!CanManageInventory || !_auction.TryBeginBid(auctionId, amount, out AuctionRequestPacket request)) return false;
        _serverPeer!.Send(AuctionRequestSerializer.Serialize(request), 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        return true;
    }

    /// <summary>
    /// Skips 0, which _pendingEconomyRequestId holds when nothing is pending. For example, a
    /// counter at 4294967295 returns that value and wraps to 0. The next call moves it to 1 and
    /// returns 1.
    /// </summary>
    private uint NextEconomyRequestId()
    {
        if (_nextEconomyRequestId == 0u) _nextEconomyRequestId = 1u;
        return _nextEconomyRequestId++;
    }

    /// <summary>
    /// Refused while inventory pages are loading or an economy action is pending. The cached
    /// inventory, effective stats, economy state and last result are invalidated before sending,
    /// and the versions are bumped so views show the empty state. This query's id is not recorded
    /// as pending.
    /// </summary>
    public bool SendEconomyQuery()
    {
        if (!CanManageInventory || _inventory.IsLoading || HasPendingEconomyAction) return false;
        _inventory.BeginRefresh();
        _shipEffectiveStats.Clear();
        ShipEffectiveStatsVersion++;
        _economyState = null;
        _lastEconomyResult = null;
        EconomyVersion++;
        byte[] payload = EconomyRequestSerializer.Serialize(new EconomyRequestPacket(NextEconomyRequestId(), EconomyAction.Query, 0));
        _serverPeer!.Send(payload, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendEconomySelectShip(long shipId)
    {
        // SendEconomyAction accepts only SelectShip, and this is its sole caller.
        return SendEconomyAction(EconomyAction.SelectShip, shipId);
    }

    /// <summary>
    /// One purchase at a time. The quantity must be positive and the type known to
    /// LaserAmmunitionRules. A fresh Guid marks the request as pending, and the previous result is
    /// cleared so the view stops showing a stale outcome.
    /// </summary>
    public bool SendLaserPurchase(LaserAmmunitionType type, int quantity)
    {
        if (!CanManageInventory || !_inventory.IsComplete || !_economyState.HasValue || HasPendingLaserPurchase ||
            quantity <= 0 || !LaserAmmunitionRules.TryGet(type, out _)) return false;
        Guid id = Guid.NewGuid();
        _serverPeer!.Send(LaserPurchaseSerializer.Serialize(new LaserPurchaseRequestPacket(id, type, quantity)), 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        _pendingLaserPurchaseId = id; _lastLaserPurchaseResult = null; LaserPurchaseVersion++; return true;
    }

    /// <summary>
    /// The quantity must lie between 1 and FoundryRefinement.MaximumLoadQuantity inclusive, and the
    /// mineral must be loadable into the piece. Unlike synthesis and upgrade, this does not require
    /// a complete inventory or economy state.
    /// </summary>
    public bool SendRefinementLoad(RefinementPiece piece, ResourceType mineral, int quantity)
    {
        if (!CanManageInventory || HasPendingRefinementLoad || quantity < 1 || quantity > TorvaRia.Shared.Data.FoundryRefinement.MaximumLoadQuantity ||
            !TorvaRia.Shared.Data.FoundryRefinement.CanLoad(mineral, piece)) return false;
        Guid id = Guid.NewGuid();
        _serverPeer!.Send(RefinementPieceSerializer.Serialize(new RefinementLoadRequestPacket(id, piece, mineral, quantity)), 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        _pendingRefinementLoadId = id; _lastRefinementLoadResult = null; RefinementVersion++; return true;
    }

    /// <summary>
    /// Enum.IsDefined rejects integer values cast to the recipe type that name no recipe.
    /// </summary>
    public bool SendItemSynthesis(ItemSynthesisRecipe recipe)
    {
        if (!CanManageInventory || !_inventory.IsComplete || !_economyState.HasValue || HasPendingSynthesis ||
            !System.Enum.IsDefined<ItemSynthesisRecipe>(recipe)) return false;
        Guid id = Guid.NewGuid();
        _serverPeer!.Send(ItemSynthesisSerializer.Serialize(new ItemSynthesisRequestPacket(id, recipe)), 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        _pendingSynthesisId = id; _lastSynthesisResult = null; ItemCraftVersion++; return true;
    }

    /// <summary>
    /// Synthesis and upgrade both bump ItemCraftVersion but keep separate pending Guids, so one of
    /// each can be in flight at once.
    /// </summary>
    public bool SendItemUpgrade(long moduleId)
    {
        if (!CanManageInventory || !_inventory.IsComplete || !_economyState.HasValue || HasPendingUpgrade || moduleId <= 0) return false;
        Guid id = Guid.NewGuid();
        _serverPeer!.Send(ItemUpgradeSerializer.Serialize(new ItemUpgradeRequestPacket(id, moduleId)), 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        _pendingUpgradeId = id; _lastUpgradeResult = null; ItemCraftVersion++; return true;
    }

    /// <summary>
    /// Records the request id and the action before sending, so HandleEconomyResult can require
    /// both to match. Only SelectShip with a positive ship id passes, and only once the inventory
    /// is fully loaded and an economy state is known.
    /// </summary>
    private bool SendEconomyAction(EconomyAction action, long shipId)
    {
        if (!CanManageInventory || !_inventory.IsComplete || _inventory.IsLoading || HasPendingEconomyAction ||
            !_economyState.HasValue || action != EconomyAction.SelectShip || shipId <= 0)
            return false;
        uint requestId = NextEconomyRequestId();
        byte[] payload = EconomyRequestSerializer.Serialize(new EconomyRequestPacket(requestId, action, shipId));
        _pendingEconomyRequestId = requestId;
        _pendingEconomyAction = action;
        _lastEconomyResult = null;
        EconomyVersion++;
        _serverPeer!.Send(payload, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendChooseFactionRequest(FactionId faction)
    {
        // A faction can only be picked while the account is still None, and only one of the
        // three playable factions.
        if (!CanManageInventory || faction is not (FactionId.One or FactionId.Two or FactionId.Three)
            || !_accountFactionState.HasValue || _accountFactionState.Value.Faction != FactionId.None) return false;
        // Nothing is marked pending, so each call sends again until the account's faction state
        // changes from None.
        byte[] payload = ChooseFactionRequestSerializer.Serialize(new ChooseFactionRequestPacket(faction));
        _serverPeer!.Send(payload, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        return true;
    }

    /// <summary>
    /// The refresh begins only if page 0 was actually sent. Effective ship stats are cleared
    /// because the server supplies them afresh.
    /// </summary>
    public bool SendInventoryQuery()
    {
        if (!CanManageInventory || !TrySendInventoryPageRequest(0)) return false;
        _inventory.BeginRefresh();
        _shipEffectiveStats.Clear();
        ShipEffectiveStatsVersion++;
        return true;
    }

    /// <summary>
    /// Connection state is checked again because HandleInventoryPage also calls this for later
    /// pages.
    /// </summary>
    private bool TrySendInventoryPageRequest(ushort pageIndex)
    {
        if (!CanManageInventory) return false;

        byte[] payload = InventoryQueryRequestSerializer.Serialize(new InventoryQueryRequestPacket(pageIndex));
        _serverPeer!.Send(payload, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        return true;
    }

    public bool SendInventoryTransfer(
        InventoryTransferAction action,
        long moduleId,
        long shipId,
        short slotIndex,
        sbyte podSlotIndex = -1,
        byte configIndex = 0)
    {
        // TryBeginTransfer reserves a request id and marks a transfer as pending, so only one
        // transfer runs at a time. A ship id of 0 is refused before anything is reserved.
        if (shipId == 0 || !CanManageInventory || !_inventory.IsComplete || !_inventory.TryBeginTransfer(out uint requestId))
            return false;
        byte[] payload;
        try
        {
            payload = InventoryTransferRequestSerializer.Serialize(new InventoryTransferRequestPacket(
                requestId,
                action,
                moduleId,
                shipId,
                slotIndex,
                podSlotIndex,
                configIndex));
        }
        catch (ArgumentException)
        {
            // Serialization rejected a field, so the reservation is released. Without this, the
            // pending transfer would block every later transfer.
            _inventory.CancelPendingTransfer();
            return false;
        }

        _serverPeer!.Send(payload, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        return true;
    }

    /// <summary>
    /// The inventory tracker validates each page and yields the index to request next. Pages are
    /// chained one request at a time until a page reports HasMore as false. If the follow-up
    /// request cannot be sent, the inventory is reset so it is not left half-loaded.
    /// </summary>
    private void HandleInventoryPage(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory ||
            !InventoryPageSerializer.TryDeserialize(data, out InventoryPagePacket page) ||
            !_inventory.TryApplyPage(page, out ushort nextPageIndex))
            return;
        if (page.HasMore && !TrySendInventoryPageRequest(nextPageIndex))
            _inventory.Reset();
    }

    private void HandleShipEffectiveStats(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory ||
            !ShipEffectiveStatsSerializer.TryDeserialize(data, out ShipEffectiveStatsPacket stats))
            return;

        // Keyed by ship id, so a later packet for the same ship replaces the earlier one.
        _shipEffectiveStats[stats.ShipId] = stats;
        ShipEffectiveStatsVersion++;
    }

    private void HandleInventoryTransferResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory ||
            !InventoryTransferResultSerializer.TryDeserialize(data, out InventoryTransferResultPacket result) ||
            !_inventory.TryApplyTransferResult(result))
            return;
        // The result carries no inventory contents, so an accepted transfer reloads every page.
        if (result.Accepted) SendInventoryQuery();
    }

    private void HandleAuctionState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory ||
            !AuctionStateSerializer.TryDeserialize(data, out AuctionLotsPacket lots)) return;
        _auction.ApplyLots(lots);
    }

    private void HandleAuctionResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory ||
            !AuctionResultSerializer.TryDeserialize(data, out AuctionResultPacket result)) return;
        _auction.ApplyResult(result);
    }

    private void CheckAuctionBidTimeout() => _auction.CheckBidTimeout();

    /// <summary>
    /// When the tracker reports an expired reply, the whole inventory is requested again, but only
    /// if the connection still permits it.
    /// </summary>
    private void CheckInventoryReplyTimeout()
    {
        if (_inventory.CheckReplyTimeout() && CanManageInventory)
            SendInventoryQuery();
    }

    private void HandleEconomyState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory ||
            !EconomyStateSerializer.TryDeserialize(data, out EconomyStatePacket state))
            return;
        // The sound is chosen before _economyState is overwritten, so the previous and new states
        // can be compared along with the kill reward balance taken at this moment. The chosen key
        // is recorded for probes even when it is null.
        string? sound = EconomySoundKey(_economyState, state, TakeKillRewardBalance(KillRewardBalanceNow));
        LastEconomySoundForProbes = sound;
        if (sound is not null) Sound(sound);
        _economyState = state;
        EconomyVersion++;
    }

    /// <summary>
    /// A result must match both the pending request id and the pending action. Anything else,
    /// including replies to queries, is ignored here.
    /// </summary>
    private void HandleEconomyResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory ||
            !EconomyResultSerializer.TryDeserialize(data, out EconomyResultPacket result) ||
            result.RequestId != _pendingEconomyRequestId ||
            result.Action != _pendingEconomyAction)
            return;

        // Clearing the marker lets SendEconomyQuery and SendEconomyAction proceed again.
        _pendingEconomyRequestId = 0u;
        _pendingEconomyAction = default;
        _lastEconomyResult = result;
        EconomyVersion++;
        // Any outcome other than Accepted starts an inventory refresh.
        if (result.Code is not EconomyResultCode.Accepted)
            _inventory.BeginRefresh();
    }

    /// <summary>
    /// Results are matched to the pending request by Guid. Because each request gets a new Guid, a
    /// late reply to an earlier request does not match and is dropped.
    /// </summary>
    private void HandleRefinementLoadResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory ||
            !RefinementPieceSerializer.TryDeserialize(data, out RefinementLoadResultPacket result) ||
            result.RequestId != _pendingRefinementLoadId) return;
        _pendingRefinementLoadId = Guid.Empty; _lastRefinementLoadResult = result; RefinementVersion++;
        Sound(result.Accepted ? "economy/refine_start" : "ui/error");
    }

    private void HandleItemSynthesisResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory ||
            !ItemSynthesisSerializer.TryDeserialize(data, out ItemSynthesisResultPacket result) ||
            result.RequestId != _pendingSynthesisId) return;
        _pendingSynthesisId = Guid.Empty; _lastSynthesisResult = result; ItemCraftVersion++;
        Sound(result.Accepted ? "economy/craft_success" : "economy/craft_fail");
        // Accepted synthesis changes modules, so the whole inventory is reloaded.
        if (result.Accepted) SendInventoryQuery();
    }

    private void HandleItemUpgradeResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory ||
            !ItemUpgradeSerializer.TryDeserialize(data, out ItemUpgradeResultPacket result) ||
            result.RequestId != _pendingUpgradeId) return;
        _pendingUpgradeId = Guid.Empty; _lastUpgradeResult = result; ItemCraftVersion++;
        Sound(result.Accepted ? "economy/upgrade" : "economy/craft_fail");
        if (result.Accepted) SendInventoryQuery();
    }

    private void HandleLaserPurchaseResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory ||
            !LaserPurchaseSerializer.TryDeserialize(data, out LaserPurchaseResultPacket result) ||
            result.RequestId != _pendingLaserPurchaseId) return;
        _pendingLaserPurchaseId = Guid.Empty;
        _lastLaserPurchaseResult = result;
        LaserPurchaseVersion++;
        Sound(result.Code == LaserPurchaseCode.Accepted ? "economy/purchase" : "ui/error");
    }

    internal static void Sound(string key) => UI.GameAudio.Instance.Play(key, 0f, 1f);

    /// <summary>
    /// Returns false silently until a faction is chosen. Every other refusal logs an error.
    /// </summary>
    public bool SendEnterWorldRequest()
    {
        if (!_accountFactionState.HasValue || _accountFactionState.Value.Faction == FactionId.None) return false;
        if (CurrentState != ClientConnectionState.Connected) { GD.PrintErr("[WORLD] Impossibile entrare nel mondo: client non connesso."); return false; }
        if (_serverPeer is null) { GD.PrintErr("[WORLD] Impossibile entrare nel mondo: server peer non disponibile."); return false; }
        if (_serverPeer.ConnectionState != LiteNetLib.ConnectionState.Connected) { GD.PrintErr("[WORLD] Impossibile entrare nel mondo: peer non connesso."); return false; }
        if (!IsAuthenticated) { GD.PrintErr("[WORLD] Impossibile entrare nel mondo: account non autenticato."); return false; }
        if (CurrentWorldState == ClientWorldState.EnteringWorld) { GD.PrintErr("[WORLD] Ingresso nel mondo già in corso."); return false; }
        if (CurrentWorldState == ClientWorldState.InWorld) { GD.PrintErr("[WORLD] Client già presente nel mondo."); return false; }
        var request = new EnterWorldRequestPacket();
        byte[] payload;
        try { payload = EnterWorldRequestSerializer.Serialize(request); } catch (ArgumentException) { GD.PrintErr("[WORLD] Impossibile serializzare EnterWorldRequest."); return false; }
        _serverPeer.Send(payload, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        // Entering the world is set only after sending. While it holds, CanManageInventory is
        // false and a second enter request is refused. The entity id is cleared until the server
        // assigns one.
        CurrentWorldState = ClientWorldState.EnteringWorld;
        PlayerEntityId = 0u;
        LastEnterWorldRejectReason = EnterWorldRejectReason.None;
        GD.Print("[WORLD] EnterWorldRequest inviata.");
        return true;
    }

    /// <summary>
    /// Sends nothing until a movement context is ready, and never for a wrecked ship. Each call
    /// sends the axes together with the current movement context epoch.
    /// </summary>
    public bool SendMovementInput(float moveX, float moveY, float moveZ)
    {
        if (CurrentState != ClientConnectionState.Connected || _serverPeer is null ||
            _serverPeer.ConnectionState != LiteNetLib.ConnectionState.Connected ||
            !_movementContextReady || !IsAuthenticated || !IsInWorld || PlayerEntityId == 0u ||
            _localShipLifecycle is { State: ShipLifecycleState.Wreck })
            return false;

        // Each axis is clamped to the range -1 to 1 before encoding. For example, inputs of 1.7
        // and -3 become 1 and -1.
        moveX = Math.Clamp(moveX, -1.0f, 1.0f); moveY = Math.Clamp(moveY, -1.0f, 1.0f); moveZ = Math.Clamp(moveZ, -1.0f, 1.0f);
        sbyte encodedMoveX = FloatToMovementByte(moveX), encodedMoveY = FloatToMovementByte(moveY), encodedMoveZ = FloatToMovementByte(moveZ);
        uint sequence = _nextMovementInputSequence;
        byte[] payload = MovementInputSerializer.Serialize(new MovementInputPacket(sequence, encodedMoveX, encodedMoveY, encodedMoveZ, _movementContextEpoch));
        // Sent on channel 1 with Sequenced delivery, which lets LiteNetLib drop an input that
        // arrives after a newer one.
        _serverPeer.Send(payload, 1, LiteNetLib.DeliveryMethod.Sequenced);
        // Any non-zero axis hands control back to direct input: pending move-to history is
        // dropped, prediction is suspended and visual correction is reset. An all-zero input
        // leaves them untouched.
        if (encodedMoveX != 0 || encodedMoveY != 0 || encodedMoveZ != 0)
        {
            _moveToHistory.Clear(); _localPrediction.Suspend(); _localVisualCorrection.Reset();
        }
        // The sequence advances for every sent input, including all-zero ones. The first input
        // after a reset therefore carries sequence 0.
        _nextMovementInputSequence++;
        return true;
    }
}
