using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using LiteNetLib;
using LiteNetLib.Utils;

namespace TorvaRia.Client.Networking
{
    /// <summary>
    /// The single UDP or WSS connection between this client and the server. Manages the connection
    /// state machine (DISCONNECTED &gt; CONNECTING &gt; CONNECTED &gt; AUTHENTICATING &gt; AUTHENTICATED
    /// &gt; ENTERING_WORLD &gt; IN_WORLD), performs the protocol handshake, explicit login, explicit
    /// user-driven enter-world retries, lightweight round-trip measurement through <see cref="PingPacket"/> /
    /// <see cref="PongPacket"/>, remote-player registry maintenance, and held logout with reconnection.
    /// </summary>
    public sealed partial class NetworkClient
    {
        // Server announced it is closing gracefully; drop the transport itself after this
        // poll's listener events have been consumed so the DisconnectInfo is not lost.
        private bool _stopTransportAfterPoll;
        private ClientPlayerSpatialState _localPlayerSpatialState;
        private const int MaximumQueuedLootCollections = 64;

        private ShipCargoStatePacket? _shipCargoState;
        /// <summary>
        /// Guid.Empty means no refinery load is pending; HasPendingResourceRefineRequest tests
        /// exactly that.
        /// </summary>
        private Guid _pendingResourceRefineRequestId;
        private ShipStatePacket? _localShipState;
        private ShipDurabilityPacket? _localShipDurability;
        private ShipLifecyclePacket? _localShipLifecycle;
        private CombatHitPacket? _lastCombatHit;
        private NpcCombatHitPacket? _lastNpcCombatHit;
        private LaserAmmunitionStatePacket? _laserAmmunitionState;
        /// <summary>
        /// False until StoreMissileState first runs, so missile reads report unknown rather than a
        /// zero stock.
        /// </summary>
        private bool _missileStateKnown;
        /// <summary>
        /// Zero means no launch is awaiting its result; HasPendingMissileLaunch tests exactly that.
        /// </summary>
        private uint _pendingMissileRequestSequence;
        private AbilityFxPacket? _lastAbilityFx;

        /// <summary>
        /// How many fired-ability presentations the client remembers. Only LIFESTEAL crosses
        /// this today and it fires roughly once per second, so 16 holds ~15 s of presentation
        /// history. Must exceed the bounded per-peer send backlog so a fan-out burst into a
        /// congested client can never push an unconsumed entry out before the player's next
        /// local fire - which would delete that fire's feedback and contradict the shot. Growth
        /// symmetric to the resource FX queue (EntityInterpolator, which caps at the same 16).
        /// </summary>
        internal const int AbilityFxQueueCapacity = 16;
        private ArrayStatePacket? _arrayState;
        private ConfigStatePacket? _configState;
        /// <summary>
        /// Cap for the NPC visual-hit queue that TryDequeueNpcVisualHit drains oldest first.
        /// </summary>
        private const int MaximumPendingNpcVisualHits = 32;
        /// <summary>
        /// Cap for the PvP visual-hit queue, the same size as the NPC one.
        /// </summary>
        private const int MaximumPendingPvpVisualHits = 32;
        /// <summary>
        /// Set by any incoming damage and cleared only by TryConsumeLocalDamageVisual.
        /// </summary>
        private bool _pendingLocalDamageVisual;
        /// <summary>
        /// Meaningful only while _pendingLocalDamageVisual is set; both are cleared together.
        /// </summary>
        private bool _pendingLocalHullDamageVisual;
        private bool _pendingLocalPvpHitSound;
        private AccountProgressionStatePacket? _accountProgressionState;
        private DailyContractsStatePacket? _dailyContracts;
        private EncryptedCacheMarkersPacket? _encryptedCacheMarkers;
        /// <summary>
        /// Receipt time in seconds from Godot.Time.GetTicksMsec() / 1000. TryGetDailyContracts
        /// subtracts it from the current reading to age the server's SecondsToReset.
        /// </summary>
        private double _dailyContractsReceivedAt;
        private AccountFactionStatePacket? _accountFactionState;
        private bool _hasGateTravelSnapshotBarrier;
        private ulong _gateTravelSnapshotBarrierTick;
        private EconomyStatePacket? _economyState;
        private EconomyResultPacket? _lastEconomyResult;

        // Laser purchase tracks its own in-flight request so the result can arrive at any time and
        // still land in LastLaserPurchaseResult. Independent from _lastEconomyResult, which is the
        // one-shot event signal the merchant screens poll.
        private Guid _pendingLaserPurchaseId;
        private LaserPurchaseResultPacket? _lastLaserPurchaseResult;

        // Synthesis & refinement are independent result streams, same background-authority pattern.
        private Guid _pendingSynthesisId;
        private ItemSynthesisResultPacket? _lastSynthesisResult;
        private Guid _pendingRefinementLoadId;
        private RefinementLoadResultPacket? _lastRefinementLoadResult;
        private Guid _pendingUpgradeId;
        private ItemUpgradeResultPacket? _lastUpgradeResult;

        // Generic economy service tracking. Only the latest request can change visible
        // state, so a delayed old reply is transport noise rather than a second success.
        private uint _pendingEconomyRequestId;
        /// <summary>
        /// Read together with _pendingEconomyRequestId, where zero means no economy request is in
        /// flight.
        /// </summary>
        private EconomyAction _pendingEconomyAction;
        private readonly EventBasedNetListener _listener;
        private readonly NetManager _client;
        private readonly Stopwatch _connectionTimer;
        private readonly Stopwatch _handshakeTimer;
        private readonly Stopwatch _pingTimer;
        private readonly Stopwatch _authenticationTimer;
        private uint _nextMovementInputSequence;
        private uint _nextMoveToRequestSequence;
        private ulong _movementContextEpoch;
        private bool _movementContextReady;
        private bool _awaitingGateTravelResult;
        private bool _requiresNewMovementContext;
        private IClientTransportPeer _serverPeer;
        private NetPeer _udpServerPeer;
        private WssClientTransportPeer _wssPeer;
        private System.Threading.Tasks.Task _wssConnectTask;
        public const string GoogleSignInHost = "accounts.google.com";
        private HonorStatePacket? _honorState;
        private HonorLeaderboardPacket? _honorLeaderboard;
        private PlayerIdentityPacket? _localPlayerIdentity;

        // Liveness deadline for an in-flight item-sale request. The client stores no price, so a
        // silent broker must not latch the Sell action forever.
        public const double ItemSaleReplyTimeoutSeconds = 10.0;
        /// <summary>
        /// Guid.Empty means no item sale is awaiting a reply.
        /// </summary>
        private Guid _pendingItemSaleId;
        private long _itemSaleSentTimestamp;

        /// <summary>
        /// Maximum number of SHIP_DEATH kill rewards this client remembers before the
        /// oldest is dropped. Independent from the massacre reward: the reap guarantee
        /// lets one kill emit the per-kill reward plus a streak-tier reward in the same
        /// authoritative frame, and the server can emit two kills a frame across all
        /// parties (attacker, assist partner, victim). Sized for a few frames of
        /// accumulation, so a bounded burst cannot evict an unconsumed reward silently.
        /// </summary>
        public const int KillRewardQueueCapacity = 16;

        /// <summary>
        /// How long a freshly earned per-kill credit balance suppresses a massacre
        /// acknowledgement. A PLAYER_KILL that totals at least the pending massacre
        /// window's reward proves that reward was not a burst credit: per-kill credit
        /// balances are not a suppression source, and a pending window's value is
        /// final, so the order in which the two notices counted is no longer
        /// asserted. Must stay below the 3 second massacre window; receipt-local.
        /// </summary>
        internal const ulong KillRewardBalanceWindowMsec = 2000;
        private ulong _killRewardBalanceUntilMsec;
        /// <summary>Probe-only monotonic-ms source.</summary>
        internal static Func<ulong> KillRewardBalanceClockForProbes;

        private PlayerStatisticsPacket? _playerStatistics;
        private byte _knownLocalRankId;
        private Guid _pendingOreSaleId;
        private Guid _pendingPodSaleId;

        /// <summary>
        /// How long after a death the client waits before re-requesting respawn, in case the
        /// first RESPAWN_REQUEST datagram is lost. The server's handler early-returns on any
        /// request not aimed at a currently-dead player, so a redundant one is harmless.
        /// </summary>
        private const double RespawnRequestRetrySeconds = 3.0;
        private long _respawnRequestTimestamp;

        /// <summary>
        /// The last moment the LOCAL ship was confirmed alive, from any source: a snapshot
        /// entity or the authority's SHIP_LIFECYCLE alive packet. SHIP_LIFECYCLE(DESTROYED)
        /// is the sole death trigger (see it's handler), and the server emits it only on a
        /// LOCAL alive-edge - a rebind needs re-arming from any other source.
        /// </summary>
        private long _localLifecycleReceivedAt;

        // Merchant purchase (Express Merchants) bookkeeping: mirrors the other result-stream
        // patterns - the authority's ResultPacket is read independently of CurrentState so a
        // response that lands late still reaches the panel.
        private Guid _pendingShopPurchaseId;
        private ShopPurchaseResultPacket? _lastShopPurchaseResult;
        private ShopStatePacket? _shopState;

        /// <summary>
        /// Machine-readable reason the most recent connection ended, or
        /// <see cref="ConnectionRejectReason.None"/> when it ended for any other reason
        /// (or the credentials were accepted).
        /// </summary>
        public ConnectionRejectReason LastConnectionRejectReason { get; private set; }

        /// <summary>
        /// The server's wire protocol version, captured from either acceptance or a
        /// version-mismatch rejection. Zero when the server never reported one: protocol
        /// v4 and older do not carry it in the rejection payload.
        /// </summary>
        public ushort LastServerProtocolVersion { get; private set; }

        /// <summary>
        /// True when the most recent connection attempt did not reach an established
        /// connection: either it timed out or the connect request was rejected. A session
        /// that connected and was later dropped by the server is reported through
        /// <see cref="SessionLost"/> instead.
        /// </summary>
        public bool LastAttemptFailed { get; private set; }

        /// <summary>
        /// True when the most recent established session ended without the player choosing
        /// to disconnect - kicked, timed out, pinged out, or banned. Cleared when a fresh
        /// connection attempt starts.
        /// </summary>
        public bool SessionLost { get; private set; }

        /// <summary>
        /// True when the most recent \"sign in with Google\" flow was killed by a
        /// disconnect or timeout rather than failing on its own merits - the transport
        /// stopped before the immediate connection-state re-resolution that
        /// \"EnsureConnected\" runs after a successful login could fire. Lets the
        /// caller tell those two failures apart instead of guessing Google itself
        /// refused. Cleared on every fresh connection attempt.
        /// </summary>
        public bool GoogleInterruptedByDisconnect { get; private set; }

        /// <summary>
        /// Resets every connection-outcome flag at the start of a fresh attempt. Without this, a
        /// reject reason, a lost-session flag or a Google-interruption flag from the previous
        /// attempt would be read as this attempt's result.
        /// </summary>
        private void ClearConnectionOutcome()
        {
            LastConnectionRejectReason = ConnectionRejectReason.None;
            // Zero is the "server never reported a version" value, so a stale version from an
            // earlier server does not carry over.
            LastServerProtocolVersion = 0;
            LastAttemptFailed = false;
            SessionLost = false;
            GoogleInterruptedByDisconnect = false;
            // A close announced on the previous connection must not tear down the new one at its
            // first poll.
            _stopTransportAfterPoll = false;
        }

        /// <summary>
        /// Does the deferred stop that the graceful-close notice asks for. It runs after the poll's
        /// listener events have been consumed. Until then the peers stay set, so the disconnect
        /// event can still be read against them.
        /// </summary>
        private void StopTransportIfRequested()
        {
            if (!_stopTransportAfterPoll)
            {
                return;
            }

            // Cleared before any teardown, so the stop runs once per request and a second call in
            // the same poll returns at the guard.
            _stopTransportAfterPoll = false;
            _connectionTimer.Reset();
            _handshakeTimer.Reset();
            _pingTimer.Reset();
            // Ping bookkeeping is dropped with the transport, so a pong that lands on a later
            // connection finds no entry from this one.
            _pendingPings.Clear();
            _expiredPingSequenceIds.Clear();
            // The UDP manager is stopped only if it is running; on a WSS-only session there is
            // nothing to stop.
            if (_client.IsRunning)
            {
                _client.Stop();
            }

            CloseWssPeer();
            // Peers are nulled after the WSS close, so code that checks for a peer sees none from
            // here on, and IsRunning turns false once the UDP manager is also stopped.
            _serverPeer = null;
            _udpServerPeer = null;
        }

        /// <summary>
        /// Live NPCs in the sector, keyed by their NPC ship id. Hydrated from SHIP_SPAWN /
        /// SHIP_DESPAWN so the targeting overlay can render enemies even before they take damage.
        /// </summary>
        public IReadOnlyDictionary<uint, ClientNpcSpatialState> Npcs => _npcs;

        /// <summary>
        /// Looted-cargo crates currently in the sector, keyed by drop id. A crate appears here from
        /// its DROP_SPAWN and is removed when DropController confirms the collection animation.
        /// </summary>
        public IReadOnlyDictionary<uint, DropSpawnPacket> Drops => _drops;

        /// <summary>
        /// The most recent drop-collection resolution the server reported, or null before any.
        /// <see cref="DropPickupResultPacket.Accepted"/> false carries no reason because the
        /// authority deliberately collapses every failure to one value.
        /// </summary>
        public DropPickupResultPacket? LastDropPickupResult { get; private set; }

        /// <summary>
        /// The drop this client most recently asked about, or null once it resolved. Records the
        /// definition/amount that was sent so a successful reply can be shown without inventing a
        /// client-side economy value. Cleared by the result whatever it says.
        /// </summary>
        public DropSpawnPacket? LastDropPickupRequested { get; private set; }

        /// <summary>Takes the oldest unconsumed loot collection, in arrival order.</summary>
        public bool TryDequeueLootCollection(out LootCollectionPacket packet)
            => _lootCollections.TryDequeue(out packet);
        /// <summary>
        /// Resources in the sector, keyed by their sd_resources id. Hydrated from
        /// RESOURCE_SPAWN / RESOURCE_STATE / RESOURCE_DESPAWN.
        /// </summary>
        public IReadOnlyDictionary<uint, ResourceStatePacket> Resources => _resources;

        /// <summary>
        /// The last collect reply, or null before one has arrived. The panel reads this to
        /// surface a resolved failure (depleted, too far, hull full); an OK arrives through
        /// the ordinary inventory path instead, so the panel can treat the two the same way.
        /// </summary>
        public ResourceCollectResultPacket? LastResourceCollectResult { get; private set; }

        /// <summary>
        /// The last refinery-load reply, or null. Feeds the same panel the laser and mineral
        /// purchase paths do, so a refusal is readable rather than a silent no-op.
        /// </summary>
        public ResourceRefineResultPacket? LastResourceRefineResult { get; private set; }

        /// <summary>True while a refinery-load request is unresolved.</summary>
        public bool HasPendingResourceRefineRequest
            => _pendingResourceRefineRequestId != Guid.Empty;

        /// <summary>
        /// The caller's carried raw ore. Absent until the first reply, at which point it
        /// describes both the fill and seconds remaining to the next dump. Always a copy,
        /// so a caller patching its view cannot corrupt the cached state.
        /// </summary>
        public bool TryGetShipCargoState(out ShipCargoStatePacket state)
        {
            // Defaulted first so the out value is defined on every false path.
            state = default;
            // All three conditions must hold; cargo is world-scoped and is not exposed while
            // docked or after logout.
            if (!IsAuthenticated || !IsInWorld || !_shipCargoState.HasValue)
            {
                return false;
            }

            state = _shipCargoState.Value;
            return true;
        }

        /// <summary>Increments whenever an authentic ammunition or weapon-control snapshot arrives.</summary>
        public uint LaserAmmunitionStateVersion { get; private set; }

        /// <summary>Latest exact missile-launch resolution for any torpedo type.</summary>
        public MissileLaunchResultPacket? LastMissileLaunchResult { get; private set; }

        /// <summary>Increments with every fresh resolution, including an identical value.</summary>
        public uint MissileResultVersion { get; private set; }

        /// <summary>True while a current exact missile request awaits its authoritative resolution.</summary>
        public bool HasPendingMissileLaunch => _pendingMissileRequestSequence != 0;

        /// <summary>Exact authoritative inbound torpedo presentation.</summary>
        public event System.Action<MissileSpawnPacket> MissileSpawnReceived;

        /// <summary>Exact authoritative point burst presentation.</summary>
        public event System.Action<MissileImpactPacket> MissileImpactReceived;

        /// <summary>Exact authoritative vanish of a live torpedo presentation.</summary>
        public event System.Action<MissileDespawnPacket> MissileDespawnReceived;

        /// <summary>
        /// The caller's own spatial missile stock. Capturing this promotes the client to an
        /// explicitly missile-aware caller, after which unchanged values are still exact.
        /// Unknown until a targeted authoritative reply arrives.
        /// </summary>
        public bool TryGetMissileAmmoState(out MissileAmmoStatePacket state)
            => TryGetMissileAmmoState(MissileType.Rocket, out state);

        /// <summary>The caller's exact stock for one torpedo type, captured from a targeted reply.</summary>
        public bool TryGetMissileAmmoState(
            MissileType type,
            out MissileAmmoStatePacket state)
        {
            state = default;
            // An uncatalogued type returns false here rather than indexing the stock and
            // ready-tick arrays with a cast that the catalog does not cover.
            if (!IsInWorld || !_missileStateKnown
                || !MissileCatalog.TryGet(type, out var definition))
            {
                return false;
            }

            // Stock is indexed by the missile type, but the ready tick is indexed by the
            // definition's slot. Types that map to the same slot read and write the same ready
            // tick.
            state = new MissileAmmoStatePacket(
                _missileStock[(int)type],
                _missileReadyTicks[(int)definition.Slot],
                type);
            return true;
        }

        /// <summary>
        /// Records the exact stock and the launch rule's ready tick from an authoritative
        /// reply. Only missile-type spawn/result packets call this; the matter-cannon's
        /// ammunition packet deliberately does not (its independent laser ready tick is
        /// a different slot that a torpedo reply must never move).
        /// </summary>
        private void StoreMissileState(
            MissileType type,
            int ammunition,
            ulong nextReadyTick)
        {
            // An uncatalogued type is ignored entirely, and the known flag is left as it was.
            if (!MissileCatalog.TryGet(type, out var definition))
            {
                return;
            }

            _missileStock[(int)type] = ammunition;
            _missileReadyTicks[(int)definition.Slot] = nextReadyTick;
            // One flag covers every type. After any store, a read succeeds for every catalogued
            // type and returns whatever its array entries hold.
            _missileStateKnown = true;
        }

        /// <summary>
        /// The caller's parsed laser ammunition and weapon-control readiness. Unknown until an
        /// authentic FULL spatial packet or targeted fire result arrives.
        /// </summary>
        public bool TryGetLaserAmmunitionState(out LaserAmmunitionStatePacket state)
        {
            // World-scoped, so leaving the world hides the cached ammunition state even though it
            // is kept.
            state = default;
            if (!IsInWorld || !_laserAmmunitionState.HasValue)
            {
                return false;
            }

            state = _laserAmmunitionState.Value;
            return true;
        }

        /// <summary>Increments with every fresh fired-ability presentation, including an identical one.</summary>
        public uint AbilityFxVersion { get; private set; }

        /// <summary>
        /// Takes the oldest unconsumed fired-ability presentation, in arrival order. Every
        /// received FX is retained rather than collapsed last-wins, because an ability (its
        /// weapon fire included) may legitimately begin a second after an earlier one without
        /// the first being acknowledged yet - one slot would erase or merge those meanings.
        /// The queue is bounded and sending PEEKS before dequeue, so the unavoidable cost is
        /// that a congested client can age out the oldest unreceived entry rather than grow
        /// memory or mutate obsolete presentation state.
        /// </summary>
        public bool TryDequeueAbilityFx(out AbilityFxPacket fx)
            => _abilityFxQueue.TryDequeue(out fx);

        /// <summary>
        /// The most recent fired-ability presentation, replayed by neither side. Chained
        /// states make a skipped version unrecoverable, so a consumer that cares only about
        /// the newest state takes positions from here and relies on the queue purely for the
        /// discrete fire edges that must not be merged away.
        /// </summary>
        public bool TryGetLastAbilityFx(out AbilityFxPacket fx)
        {
            // The newest fire only. Discrete fires come through TryDequeueAbilityFx instead.
            fx = default;
            if (!IsInWorld || !_lastAbilityFx.HasValue)
            {
                return false;
            }

            fx = _lastAbilityFx.Value;
            return true;
        }

        /// <summary>
        /// The caller's parsed guarded power-array arc, elapsed switch time, and current
        /// authority eligibility. Unknown until an authentic FULL spatial packet arrives.
        /// </summary>
        public bool TryGetArrayState(out ArrayStatePacket state)
        {
            // Hidden outside the world, like the other spatial snapshot reads.
            state = default;
            if (!IsInWorld || !_arrayState.HasValue)
            {
                return false;
            }

            state = _arrayState.Value;
            return true;
        }

        /// <summary>
        /// True when this client's locally applied tick has reached the authority's cooldown
        /// tick for its active Power Array — i.e. the next switch request is worth sending.
        /// Deliberately optimistic when the server predates the cooldown protocol half: with
        /// no <see cref="ArrayStatePacket.NextReadyTick"/> to consult, refusing to ever try
        /// would permanently lock the key. A request that still lands early is rejected
        /// server-side and reflected back exactly as before.
        /// </summary>
        public bool CanRequestArraySwitch
            => IsInWorld && (!_arrayState.HasValue
               || LastReceivedServerTick >= _arrayState.Value.NextReadyTick);

        /// <summary>
        /// The caller's loaded combat configuration, its authority-parsed duty state, the tick
        /// each completes, and the post-overheat guard arc. Unknown until an authentic FULL
        /// spatial packet arrives.
        /// </summary>
        public bool TryGetConfigState(out ConfigStatePacket state)
        {
            // Hidden outside the world, like the array state.
            state = default;
            if (!IsInWorld || !_configState.HasValue)
            {
                return false;
            }

            state = _configState.Value;
            return true;
        }

        /// <summary>
        /// True when this client's locally applied tick has reached the cooldown tick for
        /// its loaded configuration. Optimistic under the same rule as array switching:
        /// without a tick to consult, refusing forever would permanently lock the key.
        /// </summary>
        public bool CanRequestConfigSwitch
            => IsInWorld && (!_configState.HasValue
               || LastReceivedServerTick >= _configState.Value.NextReadyTick);

        /// <summary>
        /// True when the local tick has reached the authority's next-ready tick <b>and</b> the
        /// caller holds at least one torpedo. False while the ammunition state is still unknown.
        /// </summary>
        public bool CanRequestMissileLaunch
            => CanRequestMissileLaunchOf(MissileType.Rocket);

        /// <summary>
        /// Readiness for one torpedo type, by the same rule, against the selected type's own
        /// stock and independent clock.
        /// </summary>
        public bool CanRequestMissileLaunchOf(MissileType type)
            => TryGetMissileAmmoState(type, out var ammo)
               && ammo.Ammunition > 0
               && LastReceivedServerTick >= ammo.NextReadyTick
               && !HasPendingMissileLaunch
               // Optimistic while lifecycle is unknown; a positive destroyed/honored fact is
               // the only suppression path, so a request that still lands gets the server's
               // authoritative rejection rather than a premature local lock-out.
               && !(_localShipLifecycle is { State: ShipLifecycleState.Wreck });

        /// <summary>
        /// Stable id of the sector the client currently reports. Defaults to the honored sanctum and is
        /// updated by the gate-travel result handler when the server completes a jump.
        /// </summary>
        public SectorId CurrentSectorId { get; private set; }

        /// <summary>
        /// The most recent gate-travel response, or null before any travel request has
        /// been answered. The gate prompt reads the destination out of this when
        /// democracy forbids the jump.
        /// </summary>
        public GateTravelResultPacket? LastGateTravelResult { get; private set; }

        /// <summary>
        /// Increments whenever a gate-travel response arrives. Read alongside
        /// <see cref="LastGateTravelResult"/> so a caller can detect the response it is
        /// waiting for, which matters because honored and contested jumps answer with
        /// identical code and payload.
        /// </summary>
        public uint GateTravelVersion { get; private set; }

        /// <summary>
        /// Increments when faction allegiance state changes.  Retained so faction queries, sector
        /// snapshots, renderers, labels, chat, and diplomacy outcomes can refresh controlled UI
        /// without inventing per-call dirty flags.
        /// </summary>
        public uint FactionStateVersion { get; private set; }

        public uint ShipEffectiveStatsVersion { get; private set; }

        /// <summary>
        /// Versioned chat identity, history, diagnostics, and outbound mutation surface.
        /// </summary>
        public ClientChatState Chat => _chat;

        public ChatHistoryEndPacket? LastChatHistoryEnd { get; private set; }

        /// <summary>Versioned group identity, roster, payouts, rallies, and mutation buffers.</summary>
        public ClientGroupState Groups => _groups;

        public ClientClanState Clans => _clans;
        public ClientClanChatState ClanChat => _clanChat;

        public string AuthenticatedUsername => _authenticatedUsername;

        /// <summary>Exclusive group-chat history plus boot-scoped mute identities.</summary>
        public ClientGroupChatState GroupChat => _groupChat;

        /// <summary>
        /// True from send until the server answers. The command panel gates its purchase button
        /// on this so a fired-but-unanswered upgrade can't create a second one.
        /// </summary>
        public bool HasPendingLaserPurchase => _pendingLaserPurchaseId != Guid.Empty;

        /// <summary>
        /// The authority's answer for the MOST RECENT laser purchase, or null before one arrives.
        /// Survives closing the panel, so a success or a refusal that lands after navigation is
        /// still readable. Compare <see cref="LaserPurchaseVersion"/> to notice a new one.
        /// </summary>
        public LaserPurchaseResultPacket? LastLaserPurchaseResult => _lastLaserPurchaseResult;

        /// <summary>Increments on each new result, so a consumer can tell a fresh answer apart from a stale one.</summary>
        public uint LaserPurchaseVersion { get; private set; }

        /// <summary>True from send until the server answers a synthesis request.</summary>
        public bool HasPendingSynthesis => _pendingSynthesisId != Guid.Empty;

        /// <summary>The authority's answer for the most recent synthesis, or null before one arrives.</summary>
        public ItemSynthesisResultPacket? LastSynthesisResult => _lastSynthesisResult;

        /// <summary>True from send until the server answers a refinement-load request.</summary>
        public bool HasPendingRefinementLoad => _pendingRefinementLoadId != Guid.Empty;

        /// <summary>The authority's answer for the most recent refinement load, or null before one arrives.</summary>
        public RefinementLoadResultPacket? LastRefinementLoadResult => _lastRefinementLoadResult;

        /// <summary>Increments on each new refinement result.</summary>
        public uint RefinementVersion { get; private set; }

        /// <summary>True from send until the server answers an item-upgrade request.</summary>
        public bool HasPendingUpgrade => _pendingUpgradeId != Guid.Empty;

        /// <summary>The authority's answer for the most recent item upgrade, or null before one arrives.</summary>
        public ItemUpgradeResultPacket? LastUpgradeResult => _lastUpgradeResult;

        /// <summary>Increments on each new synthesis or upgrade result.</summary>
        public uint ItemCraftVersion { get; private set; }

        // ---------------- Consolidated purchase service (Shop/ItemTrade surfaces) ----------------
        // Generic tracking lifted directly from the three bespoke request families above: the panel
        // reads these instead of caching its own request id or invalidating a pending display copy.
        // Mirrors the laser/synthesis/refinement background-result pattern deliberately.

        /// <summary>Increments on each new economy result.</summary>
        public uint EconomyVersion { get; private set; }

        /// <summary>
        /// True from send until the server answers any economy request. The ItemTrade
        /// panel gates its single shared Exchange button on this instead of once per
        /// request family.
        /// </summary>
        public bool HasPendingEconomyAction
            => _pendingEconomyRequestId != 0;

        /// <summary>
        /// The authority's answer to the most recent economy request or broadcast.
        /// A reply may arrive before or after navigation and is deliberately not
        /// mirrored into <see cref="ConnectionState"/>.
        /// </summary>
        public EconomyResultPacket? LastEconomyResult => _lastEconomyResult;

        /// <summary>
        /// True once a live bid's authority turn expired without a reply. Cleared by the next bid
        /// or hammer request. Deliberately NOT reset by a fresh authentication, so a timeout
        /// answered across a reconnect still restores the button.
        /// </summary>
        public bool AuctionBidTimedOut => _auction.BidTimedOut;

        public uint AuctionVersion => _auction.Version;
        public bool HasPendingAuctionBid => _auction.HasPendingBid;

        /// <summary>
        /// Zero stands for "no bid pending", so the id is not exposed once the bid has resolved.
        /// </summary>
        public long PendingAuctionId
            => _auction.HasPendingBid ? _auction.PendingAuctionId : 0;
        public AuctionResultPacket? LastAuctionResult => _auction.LastResult;

        /// <summary>
        /// Seconds left in the current authority hand-off turn, whoever holds it: the winner's
        /// 30 second card purchase window, or a pending bidder's claim period. Zero at any value
        /// at or below the authority-sent allowance and past the 10 second close grace.
        /// Receipt-local countdown, never authority state.
        /// </summary>
        public long AuctionTurnRemainingMs
            => IsAuthenticated ? _auction.TurnRemainingMs : 0;

        /// <summary>
        /// The shared auction service's newest multi-lot snapshot. Auction is one service among
        /// several, not an exclusive product mode, so this never affects gameplay input gates.
        /// </summary>
        public bool TryGetAuctionState(out AuctionStatePacket state)
        {
            // Gated on authentication only, not world entry, so a docked panel can read the
            // auction.
            state = default;
            if (!IsAuthenticated || !_auction.State.HasValue)
            {
                return false;
            }

            state = _auction.State.Value;
            return true;
        }

        /// <summary>
        /// Every lot in the latest authority snapshot, each carrying the viewer's own economy
        /// balances. The singular accessor exists only because the service once had exactly one
        /// lot; this reads the current, multi-lot shape.
        /// </summary>
        public bool TryGetAuctionLots(out IReadOnlyList<AuctionStatePacket> lots)
        {
            // Lots start as an empty array, so a false return never hands out null.
            lots = Array.Empty<AuctionStatePacket>();
            // An empty lot list counts as unavailable, the same as no snapshot.
            if (!IsAuthenticated || _auction.Lots.Count == 0)
            {
                return false;
            }

            lots = _auction.Lots;
            return true;
        }

        /// <summary>
        /// Normalized inventory and equipment state.  A caller may read this after navigation;
        /// revisions identify stale failures and explicit loading invalidates it across reconnect.
        /// </summary>
        public ClientInventoryState Inventory => _inventory;

        /// <summary>
        /// The authority's current fitted-equipment derivation for an owned inventory instance. No
        /// client-side arithmetic or persistence contract is introduced.
        /// </summary>
        public bool TryGetShipEffectiveStats(long shipId, out ShipEffectiveStatsPacket stats)
        {
            stats = default;
            // Short-circuits when unauthenticated, leaving stats at default without consulting a
            // cache that may belong to an earlier session.
            return IsAuthenticated && _shipEffectiveStats.TryGetValue(shipId, out stats);
        }

        /// <summary>
        /// Per-account credits, authority-authored item catalog, and economy action
        /// surface. Null before the initial push, and on booting this whole path is
        /// unreachable because login itself carries a read, so there is no
        /// client-triggered request to add for a not-yet-received value.
        /// </summary>
        public bool TryGetEconomyState(out EconomyStatePacket state)
        {
            // Account-scoped, so world entry is not required.
            state = default;
            if (!IsAuthenticated || !_economyState.HasValue)
            {
                return false;
            }

            state = _economyState.Value;
            return true;
        }

        /// <summary>
        /// Authentic account allegiance. Available before world entry because a docked panel can
        /// send an explicit pact action without entering space, and every requested mutation still
        /// re-authorizes on the server against the authentic character.
        /// </summary>
        public bool TryGetAccountFaction(
            out AccountFactionStatePacket state)
        {
            // Authentication is the only gate, which matches the docked pact panel described
            // above.
            state = default;
            if (!IsAuthenticated || !_accountFactionState.HasValue)
            {
                return false;
            }

            state = _accountFactionState.Value;
            return true;
        }

        /// <summary>
        /// Scaled persistent combat bounty, current mastery, and MP curves for the
        /// authenticated character. Deliberately not gated to IN_WORLD: its one
        /// lifecycle publication is character-scoped and precedes enter-world.
        /// </summary>
        public bool TryGetAccountProgression(
            out AccountProgressionStatePacket state)
        {
            // No IsInWorld check: the progression state is valid from authentication onward.
            state = default;
            if (!IsAuthenticated || !_accountProgressionState.HasValue)
            {
                return false;
            }

            state = _accountProgressionState.Value;
            return true;
        }

        /// <summary>
        /// World-scoped distress markers for encrypted caches, replacing the
        /// complete current-sector set atomically. This is deliberately distinct
        /// from normal combat pickup so a hostile area remains readable without
        /// changing Crumble, minerals, bounties, or wreckage.
        /// </summary>
        public bool TryGetEncryptedCacheMarkers(
            out EncryptedCacheMarker[] markers)
        {
            // Set to the empty array first, so markers is never null when the method returns
            // false.
            markers = Array.Empty<EncryptedCacheMarker>();
            if (!IsInWorld
                || !_encryptedCacheMarkers.HasValue
                || _encryptedCacheMarkers.Value.SectorId != CurrentSectorId)
            {
                return false;
            }

            markers = _encryptedCacheMarkers.Value.Markers;
            // A known but empty set still returns false, so callers treat "no markers" and "not
            // yet known" the same way.
            return markers.Length != 0;
        }

        /// <summary>
        /// Increments only when DC_DAILY_CONTRACTS actually changes, including an initial
        /// progression push and a reset. Ordinary combat does not advance it.
        /// </summary>
        public uint DailyContractsVersion { get; private set; }

        /// <summary>
        /// UTC-bucket Daily Contracts progress. It is deliberately independent of world
        /// entry, target presence, current ship/location, and sector lifecycle flags.
        /// </summary>
        public bool TryGetDailyContracts(
            out DailyContractsStatePacket state,
            out int secondsToReset)
        {
            state = default;
            secondsToReset = 0;
            if (!IsAuthenticated || !_dailyContracts.HasValue)
            {
                return false;
            }

            state = _dailyContracts.Value;
            // Counts down locally from receipt instead of waiting for a new push. The elapsed time
            // is in seconds on the same Godot tick clock that set _dailyContractsReceivedAt.
            var elapsedSeconds = Godot.Time.GetTicksMsec() / 1000.0
                                 - _dailyContractsReceivedAt;
            // Ceiling rounds a part second up and Max keeps the value at zero or above. For
            // example, with SecondsToReset 3600 received at 100.0 s and read at 130.4 s, 3600 -
            // 30.4 = 3569.6 gives 3570. A read 4000 s later gives 0, not a negative value.
            secondsToReset = Math.Max(
                0,
                (int)Math.Ceiling(state.SecondsToReset - elapsedSeconds));
            return true;
        }

        /// <summary>
        /// Field-name compatible Enlistment snapshot for UI that has always read Enlistment.
        /// It delegates to the paired Front chain, whose record also adds track identity.
        /// </summary>
        public bool TryGetMissionChainState(out MissionChainStatePacket state)
            => TryGetMissionChainState(1, out state);

        /// <summary>
        /// The named mission chain's authenticated state. Returned by value: callers re-read
        /// each frame, and a live reference into the cache would let a later state push
        /// rewrite what a panel is mid-way through drawing.
        /// </summary>
        public bool TryGetMissionChainState(byte chainId, out MissionChainStatePacket state)
        {
            state = default;
            // The same authentication short-circuit as the other account-scoped reads. The cached
            // record is copied into state.
            return IsAuthenticated && _missionStates.TryGetValue(chainId, out state);
        }

        /// <summary>
        /// Every mission chain this account has authenticated state for, keyed by chain id. Empty
        /// (not null) when unauthenticated, matching the empty-return convention of
        /// <see cref="TryGetMissionChainState"/>'s siblings.
        /// </summary>
        public IReadOnlyDictionary<byte, MissionChainStatePacket> MissionChainStates
            => IsAuthenticated ? _missionStates : EmptyMissionStates;

        public uint MissionChainStatesVersion { get; private set; }

        /// <summary>
        /// The authenticated state for one parallel progression track, resolved from
        /// <see cref="MissionChainStates"/>. IsStale when no snapshot is available yet (boot,
        /// reconnect, or logout) rather than reusing a previous account's chain.
        /// </summary>
        public MissionTrackState GetMissionTrack(MissionTrack track)
        {
            // Front uses slot 1 and every other track shares slot 0. Asking for a different
            // non-Front track therefore fails the Track check and rebuilds that slot.
            var slot = track == MissionTrack.Front ? 1 : 0;
            // uint.MaxValue marks the unauthenticated view. After logout the first read differs
            // from any authenticated version, so the cache is rebuilt against the empty chain set
            // instead of returning the previous account's track.
            var version = IsAuthenticated ? MissionChainStatesVersion : uint.MaxValue;
            // Rebuilds only when the version or the track changed. Otherwise the cached struct is
            // returned without resolving again.
            if (_missionTrackVersions[slot] != version || _missionTracks[slot].Track != track)
            {
                _missionTracks[slot] = MissionTrackState.Resolve(track, MissionChainStates);
                _missionTrackVersions[slot] = version;
            }

            return _missionTracks[slot];
        }

        /// <summary>
        /// Returns the latest authoritative spatial destruction/respawn status for a local
        /// or remote in-sector player. Known honored-sanctum players are explicitly safe.
        /// </summary>
        public bool TryGetShipLifecycle(uint playerEntityId, out ShipLifecyclePacket state)
        {
            state = default;
            if (!IsInWorld)
            {
                return false;
            }

            // The local id is checked first. If no local lifecycle has arrived yet, the lookup
            // falls through to the remote tables, which answer only if the id is also in the
            // registry.
            if (playerEntityId == PlayerEntityId && _localShipLifecycle.HasValue)
            {
                state = _localShipLifecycle.Value;
                return true;
            }

            // Registry membership is required, so a lifecycle still cached for a player who has
            // left the registry is not returned.
            return _remotePlayerRegistry.Contains(playerEntityId)
                   && _remoteShipLifecycles.TryGetValue(playerEntityId, out state);
        }

        /// <summary>Returns the latest observed hull/sorties/cost state for a live player ship.</summary>
        public bool TryGetShipDurability(uint playerEntityId, out ShipDurabilityPacket state)
        {
            state = default;
            if (!IsInWorld)
            {
                return false;
            }

            if (playerEntityId == PlayerEntityId && _localShipDurability.HasValue)
            {
                state = _localShipDurability.Value;
                return true;
            }

            // Same registry gate as lifecycle. A durability row kept for a departed player stays
            // hidden.
            return _remotePlayerRegistry.Contains(playerEntityId)
                   && _remoteShipDurability.TryGetValue(playerEntityId, out state);
        }

        /// <summary>The most recent player-versus-player combat hit, while in world.</summary>
        public bool TryGetLastCombatHit(out CombatHitPacket hit)
        {
            // Only the latest PvP hit is kept; the visual queue holds the ones still to be drawn.
            hit = default;
            if (!IsInWorld || !_lastCombatHit.HasValue)
            {
                return false;
            }

            hit = _lastCombatHit.Value;
            return true;
        }

        /// <summary>The most recent combat hit involving an NPC, while in world.</summary>
        public bool TryGetLastNpcCombatHit(out NpcCombatHitPacket hit)
        {
            // Only the latest NPC hit is kept here, separate from the visual queue.
            hit = default;
            if (!IsInWorld || !_lastNpcCombatHit.HasValue)
            {
                return false;
            }

            hit = _lastNpcCombatHit.Value;
            return true;
        }

        /// <summary>Takes the oldest NPC hit still waiting for its visual presentation.</summary>
        public bool TryDequeueNpcVisualHit(out NpcCombatHitPacket hit)
        {
            hit = default;
            if (!IsInWorld || _pendingNpcVisualHits.Count == 0)
            {
                return false;
            }

            // Outside the world the queue is left as it is, not drained. Hits queued before
            // leaving stay until the next in-world read.
            hit = _pendingNpcVisualHits.Dequeue();
            return true;
        }

        /// <summary>Takes the oldest player-versus-player hit still waiting for its visual presentation.</summary>
        public bool TryDequeuePvpVisualHit(out CombatHitPacket hit)
        {
            hit = default;
            if (!IsInWorld || _pendingPvpVisualHits.Count == 0)
            {
                return false;
            }

            // Same rule as the NPC queue: the oldest first, and nothing is removed while out of
            // world.
            hit = _pendingPvpVisualHits.Dequeue();
            return true;
        }

        /// <summary>
        /// Consumes the pending local damage flash, reporting whether any of the damage since
        /// the last call reached the hull.
        /// </summary>
        public bool TryConsumeLocalDamageVisual(out bool reachedHull)
        {
            reachedHull = false;
            if (!IsInWorld || !_pendingLocalDamageVisual)
            {
                return false;
            }

            // Both flags are read and cleared together, so the next flash reports only damage that
            // arrives after this call.
            reachedHull = _pendingLocalHullDamageVisual;
            _pendingLocalDamageVisual = false;
            _pendingLocalHullDamageVisual = false;
            return true;
        }

        /// <summary>
        /// Coalesces every hit between consumes into one pending flash, however many arrive.
        /// </summary>
        private void QueueLocalDamageVisual(float hullDamage)
        {
            _pendingLocalDamageVisual = true;
            // OR-assigned, so once any hit since the last consume reached the hull, the flag stays
            // true until consumed. A zero hull-damage hit never clears it.
            _pendingLocalHullDamageVisual |= hullDamage > 0f;
        }

        /// <summary>Consumes the pending hit sound for the local player's landed PvP shot.</summary>
        public bool TryConsumeLocalPvpHitSound()
        {
            if (!IsInWorld || !_pendingLocalPvpHitSound)
            {
                return false;
            }

            // A flag, not a counter. Several landed shots before one consume play a single sound.
            _pendingLocalPvpHitSound = false;
            return true;
        }

        /// <summary>True once an authenticated server has delivered a spatial snapshot for this world.</summary>
        public bool HasReceivedWorldSnapshot { get; private set; }

        /// <summary>
        /// Increments from the server's existing 60 Hz world tick, reset on world transitions.
        /// Spatial snapshots only carry every third tick, so callers needing responsive input cooldowns
        /// should prefer this over inferring ticks from snapshot sequence deltas.
        /// </summary>
        public ulong LastReceivedServerTick { get; private set; }

        /// <summary>
        /// The cached state is shown only while in world and only when it belongs to the current
        /// player entity.
        /// </summary>
        public bool TryGetLocalShipState(out ShipStatePacket state)
        {
            state = default;
            if (!IsInWorld || !_localShipState.HasValue)
            {
                return false;
            }

            state = _localShipState.Value;
            // The cached state is copied out before the id check. On a false return the out value
            // may still hold a ship state stored for a different entity id than the current
            // PlayerEntityId.
            return state.PlayerEntityId == PlayerEntityId;
        }

        /// <summary>Full slot layout of a pilot's pod cluster for live ships, for silhouette pip display.</summary>
        public bool TryGetShipPods(uint playerEntityId, out ShipPodEntry[] pods)
        {
            // Null rather than an empty array on every false path, so callers must check the
            // return before reading pods.
            pods = null;
            // Pods are served for the local entity or a registered remote player. Any other id
            // returns false even if a pod entry remains cached.
            if (IsInWorld && (playerEntityId == PlayerEntityId || _remotePlayerRegistry.Contains(playerEntityId)))
            {
                return _shipPods.TryGetValue(playerEntityId, out pods);
            }
            return false;
        }

        /// <summary>
        /// The power array a pilot has currently selected, from their spatial snapshot
        /// stream. Never null: a ship with no reported array - no spatial data yet, or a
        /// one-byte legacy payload - still renders as the default pattern rather than as
        /// a missing ship.
        /// </summary>
        public string ShipArrayOf(uint playerEntityId)
            => _shipArrays.TryGetValue(playerEntityId, out var array)
                ? array
                : "standard_array";

        public bool TryGetRemoteShipState(uint playerEntityId, out ShipStatePacket state)
        {
            state = default;
            // The registry check comes before the state lookup, so only players currently
            // registered in the sector are reported.
            return IsInWorld
                   && _remotePlayerRegistry.Contains(playerEntityId)
                   && _remoteShipStates.TryGetValue(playerEntityId, out state);
        }

        /// <summary>
        /// Number of times client-local gameplay discarded the unauthenticated visible state and
        /// resumed the authority-owned state, including across an attached control request.
        /// </summary>
        public int LocalCorrectionSnaps => _localVisualCorrection.Snaps;

        /// <summary>
        /// Local player's render target in authoritative-server ticks, for the sector renderer
        /// to drive remote-player interpolation against.
        /// </summary>
        public bool TryGetRenderTargetTick(out double targetTick)
            => _renderClock.TryGetTargetTick(out targetTick);

        /// <summary>
        /// Hull center position, extrapolated to NOW by the active control stream's measured
        /// latency between server corrections.
        /// </summary>
        public bool TryGetLocalPredictedPosition(out Vector3 position)
        {
            position = default;
            if (!IsInWorld || !_localPrediction.TryGetVisualPosition(out position))
            {
                return false;
            }

            // The correction offset is applied to the raw prediction first, and the constraint
            // runs last. The returned position is therefore always the constrained one, whatever
            // offset the correction adds.
            position = _localVisualCorrection.Apply(
                position,
                Stopwatch.GetTimestamp());
            // Swapping this with the correction step would let the offset carry the result back
            // past the constraint.
            position = _localPrediction.ConstrainVisualPosition(position);
            return true;
        }

        /// <summary>
        /// Latest measured WSS or UDP round-trip time, in milliseconds. Measured from a dedicated
        /// timestamp rather than read back from the transport, so the value is the same regardless
        /// of which transport carried the PING/PONG exchange. Zero before the first response.
        /// </summary>
        public double LastRttMilliseconds { get; private set; }

        /// <summary>Remote players currently known in the sector.</summary>
        public RemotePlayerRegistry RemotePlayers => _remotePlayerRegistry;
        public ClientConnectionState CurrentState { get; private set; }
        public ClientAuthenticationState CurrentAuthenticationState { get; private set; }
        public long AuthenticatedAccountId { get; private set; }
        public ClientWorldState CurrentWorldState { get; private set; }
        public uint PlayerEntityId { get; private set; }
        public EnterWorldRejectReason LastEnterWorldRejectReason { get; private set; }
        public LoginRejectReason LastLoginRejectReason { get; private set; }

        /// <summary>
        /// Returned without any world or authentication check, so it can hold the last values after
        /// leaving the world.
        /// </summary>
        public ClientPlayerSpatialState LocalPlayerSpatialState => _localPlayerSpatialState;

        /// <summary>
        /// Unlike the other remote accessors, this has no world or registry gate. It answers from
        /// whatever the spatial table holds.
        /// </summary>
        public bool TryGetRemotePlayerSpatialState(uint playerEntityId, out ClientPlayerSpatialState state)
            => _remotePlayerSpatialStates.TryGetValue(playerEntityId, out state);

        /// <summary>
        /// Fires with each authoritative world snapshot's transform rows, in snapshot order
        /// and BEFORE per-entity state publication - a presentation repair that re-forms a
        /// presentation from its current transform must see that same tick's stop, never the
        /// prior one's still-moving state. The broadcast invariant is synchronous, single-
        /// threaded delivery inside this poll, so a subscriber may rely on observing its
        /// values before any of this tick's other snapshot-driven events fire.
        /// </summary>
        public event Action<WorldSnapshotPacket> WorldSnapshotReceived;
        /// <summary>
        /// WSS has no running state of its own, so a non-null WSS peer counts as running.
        /// </summary>
        public bool IsRunning => _client.IsRunning || _wssPeer is not null;
        /// <summary>
        /// Connected is one exact state, so later stages such as Authenticated are not reported as
        /// connected here.
        /// </summary>
        public bool IsConnected => CurrentState == ClientConnectionState.Connected;
        /// <summary>
        /// True only in InWorld; EnteringWorld still reads as false, so world-scoped getters stay
        /// closed during entry.
        /// </summary>
        public bool IsInWorld => CurrentWorldState == ClientWorldState.InWorld;
        /// <summary>
        /// Authentication and world entry are separate states. Account-scoped reads test this,
        /// while spatial reads test IsInWorld.
        /// </summary>
        public bool IsAuthenticated => CurrentAuthenticationState == ClientAuthenticationState.Authenticated;
    }
}
