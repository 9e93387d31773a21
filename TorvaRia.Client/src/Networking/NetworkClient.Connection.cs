/*
 * Manages the client's connection over either a LiteNetLib UDP peer or a WSS transport, and feeds
 * incoming packets from both into one DispatchPacket path. Connect or ConnectWss resets the
 * timers, ping bookkeeping and authentication state, starts the transport and enters Connecting.
 * When the transport reports connected, OnTransportConnected stores the peer, enters Handshaking
 * and sends a ConnectRequest on channel 0. PollEvents must be called repeatedly: it pumps the
 * active transport, then runs the timeout checks, the ping timer, the move-to retry, the
 * leaderboard flush and the local prediction update. The class also declares the state
 * dictionaries, queues and state objects for players, NPCs, ships, drops, missions and other
 * features.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TorvaRia.Client.Configuration;
using TorvaRia.Shared;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using LiteNetLib;
using LiteNetLib.Utils;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    private readonly Dictionary<uint, ClientPlayerSpatialState> _remotePlayerSpatialStates = new();

    private readonly Dictionary<uint, ClientNpcSpatialState> _npcs = new();

    private readonly Dictionary<uint, DropSpawnPacket> _drops = new();
    private readonly Queue<LootCollectionPacket> _lootCollections = new();
    private uint _nextDropPickupRequestId = 1;
    private readonly Dictionary<uint, ResourceStatePacket> _resources = new();
    private uint _nextResourceCollectRequestId = 1;

    private readonly Dictionary<uint, ShipStatePacket> _remoteShipStates = new();

    private readonly Dictionary<uint, ShipPodEntry[]> _shipPods = new();

    private readonly Dictionary<uint, string> _shipArrays = new();

    private readonly Dictionary<uint, ShipDurabilityPacket> _remoteShipDurability = new();

    private readonly Dictionary<uint, ShipLifecyclePacket> _remoteShipLifecycles = new();

    private readonly int[] _missileStock = new int[256];
    private readonly ulong[] _missileReadyTicks = new ulong[TorvaRia.Shared.Data.MissileCatalog.CooldownSlotCount];
    private uint _nextMissileRequestSequence = 1;

    private readonly Queue<AbilityFxPacket> _abilityFxQueue = new();

    private readonly Queue<NpcCombatHitPacket> _pendingNpcVisualHits =
        new();

    private readonly Queue<CombatHitPacket> _pendingPvpVisualHits =
        new();

    private readonly Dictionary<byte, MissionChainStatePacket> _missionStates = new();
    private readonly ClientInventoryState _inventory = new();

    private readonly Dictionary<long, ShipEffectiveStatsPacket> _shipEffectiveStats = new();
    private readonly ClientChatState _chat = new();
    private readonly ClientGroupState _groups = new();
    public ClientGroupMarkers GroupMarkers { get; } = new();
    private readonly ClientClanState _clans = new();
    private readonly ClientClanChatState _clanChat = new();
    private string _pendingLoginUsername = string.Empty;
    private string _authenticatedUsername = string.Empty;
    private readonly ClientGroupChatState _groupChat = new();
    private uint _nextEconomyRequestId = 1;
    private readonly ClientAuctionState _auction = new();
    /// <summary>
    /// Two entries, one per channel, kept in step with _missionTrackVersions, whose entries start
    /// at uint.MaxValue - 1 rather than 0.
    /// </summary>
    private readonly MissionTrackState[] _missionTracks = new MissionTrackState[2];

    // Ultimo version ricevuto per canale.
    private readonly uint[] _missionTrackVersions = { uint.MaxValue - 1, uint.MaxValue - 1 };

    private readonly ClientRenderClock _renderClock = new();
    public SmoothnessMeter Smoothness { get; } = new();
    private readonly ClientMoveToHistory _moveToHistory = new();
    private readonly ClientLocalPrediction _localPrediction = new();
    private readonly ClientLocalVisualCorrection _localVisualCorrection = new();

    private uint _nextPingSequenceId = 1;

    /// <summary>
    /// Maps a ping sequence id to the Stopwatch timestamp taken just before it was sent;
    /// CheckPendingPingTimeouts removes entries that wait too long.
    /// </summary>
    private readonly Dictionary<uint, long> _pendingPings = new();
    /// <summary>
    /// Reused scratch list: expired ids are collected here and removed afterwards, because removing
    /// from _pendingPings while enumerating it would throw InvalidOperationException.
    /// </summary>
    private readonly List<uint> _expiredPingSequenceIds = new();
    private readonly RemotePlayerRegistry _remotePlayerRegistry = new();

    public ClientRadiationState Radiation { get; } = new();
    public ClientRefinementPiecesState RefinementPieces { get; } = new();
    public ClientBoosterState Boosters { get; } = new();
    public ClientPremiumState Premium { get; } = new();

    public ClientServerEventState ServerEvents { get; } = new();

    public ClientInvasionState Invasions { get; } = new();

    public ClientFactionBossState FactionBosses { get; } = new();
    public ClientSpaceballState Spaceball { get; } = new();
    private readonly Dictionary<uint, ShipCpuStatePacket> _shipCpuStates = new();
    private readonly Dictionary<uint, PlayerIdentityPacket> _remotePlayerIdentities = new();

    private readonly Queue<KillRewardPacket> _killRewards = new();

    /// <summary>
    /// One cached leaderboard per category and scope pair, stored together with its version.
    /// </summary>
    private readonly Dictionary<
        (LeaderboardCategory, LeaderboardScope),
        (LeaderboardPacket Packet, uint Version)> _leaderboards = new();

    private readonly LeaderboardRequestThrottle _leaderboardThrottle = new();

    public ClientRiftState Rift { get; } = new();

    private string _rememberUsername = string.Empty;

    /// <summary>
    /// Creates the LiteNetLib listener and manager and subscribes the connect, disconnect and
    /// receive handlers; the stopwatches are created stopped and start only when a connection
    /// attempt begins.
    /// </summary>
    public NetworkClient()
    {
        _listener = new EventBasedNetListener();

        _client = new NetManager(
            _listener);

        _connectionTimer = new Stopwatch();

        _handshakeTimer = new Stopwatch();

        _pingTimer = new Stopwatch();
        _authenticationTimer = new Stopwatch();
        _nextMovementInputSequence = 0;
        _listener.PeerConnectedEvent +=
            OnPeerConnected;

        _listener.PeerDisconnectedEvent +=
            OnPeerDisconnected;

        _listener.NetworkReceiveEvent +=
            OnNetworkReceive;

        HasReceivedWorldSnapshot = false;
        LastReceivedServerTick = 0;
    }

    /// <summary>
    /// Returns true without restarting if already running. Otherwise it resets per-connection state
    /// and returns true once the connect is issued, because the result arrives later through
    /// OnPeerConnected or a timeout. It returns false only when NetManager.Start fails.
    /// </summary>
    public bool Connect()
    {
        if (IsRunning)
        {
            GD.Print("[NET] Il client di rete è già avviato.");

            return true;
        }

        _serverPeer = null;
        _udpServerPeer = null;
        ClearConnectionOutcome();

        _connectionTimer.Reset();

        _handshakeTimer.Reset();

        _pingTimer.Reset();
        ResetAuthenticationState();

        _nextPingSequenceId = 1;

        _pendingPings.Clear();
        _expiredPingSequenceIds.Clear();

        LastRttMilliseconds = 0;

        SetState(
            ClientConnectionState.Connecting);

        // Three channels: 0 for reliable traffic, 1 for world snapshots and 2 for NPC snapshots,
        // matching the checks in OnNetworkReceive. The count is set before Start is called.
        _client.ChannelsCount = 3;

        if (!_client.Start())
        {
            GD.PrintErr(
                "[NET] Impossibile avviare LiteNetLib.");

            SetState(
                ClientConnectionState.Disconnected);

            return false;
        }

        GD.Print(
            "[NET] LiteNetLib avviato.");

        GD.Print(
            "[NET] Connessione a " +
            $"{ClientNetworkConfiguration.ServerHost}:" +
            $"{ProtocolConstants.ServerPort}...");

        _connectionTimer.Restart();
        // Connect returns a peer right away, before the connection completes; OnPeerConnected
        // later overwrites it with the peer the library reports as connected.
        _udpServerPeer = _client.Connect(
            ClientNetworkConfiguration.ServerHost,
            ProtocolConstants.ServerPort,
            ProtocolConstants.ConnectionKey);
        return true;
    }

    /// <summary>向 WSS 端点发起连接。</summary>
    /// <param name="loopbackCertificateSha256">SHA-256 del certificato, passato a
    /// WssClientTransportPeer per il pinning; null se non usato.</param>
    public bool ConnectWss(Uri endpoint,
                           string? loopbackCertificateSha256 = null)
    {
        // Unlike Connect, an already-running client makes this return false.
        if (IsRunning)
        {
            return false;
        }

        _serverPeer = null;
        _udpServerPeer = null;
        ClearConnectionOutcome();

        _connectionTimer.Reset();
        _handshakeTimer.Reset();
        _pingTimer.Reset();
        ResetAuthenticationState();
        _nextPingSequenceId = 1;
        _pendingPings.Clear();
        _expiredPingSequenceIds.Clear();
        LastRttMilliseconds = 0;

        // Building the peer or starting ConnectAsync can throw synchronously. The fields are then
        // cleared and the state goes back to Disconnected, so no half-built WSS peer is left
        // behind.
        try
        {
            _wssPeer = new WssClientTransportPeer(endpoint, loopbackCertificateSha256);
            // The task is not awaited here; PollWss inspects it on later polls.
            _wssConnectTask = _wssPeer.ConnectAsync();
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NET] WSS non avviato: " + ex.Message);
            _wssPeer = null;
            _wssConnectTask = null;
            SetState(ClientConnectionState.Disconnected);
            return false;
        }

        SetState(ClientConnectionState.Connecting);
        _connectionTimer.Restart();
        return true;
    }

    /// <summary>
    /// The order matters. The transport is pumped first so that received packets update state
    /// before the timeout checks run. The second IsRunning check stops the timeout and send steps
    /// from running once StopTransportIfRequested has stopped the transport.
    /// </summary>
    public void PollEvents()
    {
        if (!IsRunning)
        {
            return;
        }

        if (_wssPeer is not null)
        {
            PollWss();
        }
        else
        {
            _client.PollEvents();
        }

        StopTransportIfRequested();

        if (!IsRunning)
        {
            return;
        }

        CheckConnectionTimeout();

        CheckHandshakeTimeout();

        CheckAuthenticationTimeout();
        CheckAuctionBidTimeout();
        CheckInventoryReplyTimeout();
        CheckItemSaleTimeout();

        CheckPingTimer();

        CheckPendingPingTimeouts();
        RetryLatestMoveToRequest();
        FlushPendingLeaderboardRequest();
        UpdateLocalPrediction();
    }

    /// <summary>
    /// 把 WSS 传输里到达客户端的入站包泵送到同一条分发管线。
    /// </summary>
    private void PollWss()
    {
        // The finished connect task is handled once, because the field is nulled before its result
        // is examined.
        if (_wssConnectTask is not null && _wssConnectTask.IsCompleted)
        {
            Task connectTask = _wssConnectTask;
            _wssConnectTask = null;
            // Success needs both a task that completed without fault and a socket still in
            // Connected state. A task that finishes with a closed socket counts as failure and
            // logs "connessione chiusa" because there is no exception.
            if (connectTask.IsCompletedSuccessfully
                && _wssPeer!.ConnectionState == ConnectionState.Connected)
            {
                OnTransportConnected(_wssPeer, "WSS");
            }
            else
            {
                GD.PrintErr(
                    "[NET] Connessione WSS fallita: "
                    + (connectTask.Exception?.GetBaseException().Message
                       ?? "connessione chiusa"));
                CloseWssPeer();
                LastAttemptFailed = true;
                SetState(ClientConnectionState.Disconnected);
                return;
            }
        }

        // Until OnTransportConnected runs, _serverPeer is null and no datagrams are read.
        if (_serverPeer is null)
        {
            return;
        }

        // A socket that closes after connecting is handled as a transport disconnect, and the peer
        // is disposed first.
        if (_wssPeer!.ConnectionState != ConnectionState.Connected)
        {
            CloseWssPeer();
            HandleTransportDisconnected("WssClosed");
            return;
        }

        // Drains every queued datagram in a single poll.
        while (_wssPeer.TryReceive(out byte[]? datagram))
        {
            // The first byte is the packet type, so an empty datagram cannot be routed and is
            // skipped.
            if (datagram!.Length == 0)
            {
                continue;
            }

            PacketType type = (PacketType)datagram[0];
            // WSS has no channels, so the channel and delivery method are rebuilt from the type
            // byte to match UDP: NpcSnapshot maps to 2, WorldSnapshot to 1, everything else to
            // 0 with ReliableOrdered.
            byte channel = type switch
            {
                PacketType.NpcSnapshot => 2,
                PacketType.WorldSnapshot => 1,
                _ => 0
            };
            // Channel 0 gets ReliableOrdered, and channels 1 and 2 get Sequenced; for example a
            // WorldSnapshot becomes channel 1 with Sequenced.
            DeliveryMethod delivery = channel == 0
                ? DeliveryMethod.ReliableOrdered
                : DeliveryMethod.Sequenced;

            DispatchPacket(
                _wssPeer,
                datagram,
                channel,
                delivery);
        }
    }

    /// <summary>
    /// The fields are cleared before disposal, so a repeated call or a later poll sees no WSS peer
    /// and returns early.
    /// </summary>
    private void CloseWssPeer()
    {
        if (_wssPeer is null)
        {
            return;
        }
        WssClientTransportPeer peer = _wssPeer;
        _wssPeer = null;
        _wssConnectTask = null;
        // 故意的 fire-and-forget:不等待 close 握手完成。
        peer.DisposeAsync();
    }

    /// <summary>
    /// The check acts only while authenticating with the timer running. Once the configured timeout
    /// is reached, it clears the account id and reject reason and sets TimedOut. Resetting the
    /// timer keeps the timeout from firing twice.
    /// </summary>
    private void CheckAuthenticationTimeout()
    {
        if (CurrentAuthenticationState
            != ClientAuthenticationState.Authenticating)
        {
            return;
        }

        if (!_authenticationTimer.IsRunning)
        {
            return;
        }

        if (_authenticationTimer.ElapsedMilliseconds
            < ClientNetworkConfiguration.AuthenticationTimeoutMilliseconds)
        {
            return;
        }

        _authenticationTimer.Reset();
        AuthenticatedAccountId = 0;
        LastLoginRejectReason = LoginRejectReason.None;
        CurrentAuthenticationState = ClientAuthenticationState.TimedOut;

        GD.PrintErr(
            "[AUTH] Timeout login dopo " +
            "5000 ms.");
    }

    /// <summary>
    /// Skipped unless Connected and at least one ping is outstanding, so an idle client does no
    /// timestamp work.
    /// </summary>
    private void CheckPendingPingTimeouts()
    {
        if (CurrentState
            != ClientConnectionState.Connected)
        {
            return;
        }

        if (_pendingPings.Count == 0)
        {
            return;
        }

        long now =
            Stopwatch.GetTimestamp();

        _expiredPingSequenceIds.Clear();

        foreach (KeyValuePair<uint, long> pendingPing
                 in _pendingPings)
        {
            uint sequenceId = pendingPing.Key;

            long sentTimestamp = pendingPing.Value;

            // Converts the tick difference to milliseconds; with Frequency 10,000,000 and a
            // difference of 25,000,000 ticks, the wait is 25,000,000 * 1000 / 10,000,000 = 2500
            // ms.
            double waitingMilliseconds =
                (now - sentTimestamp) * 1000d /
                Stopwatch.Frequency;

            if (waitingMilliseconds
                < ClientNetworkConfiguration.PendingPingTimeoutMilliseconds)
            {
                continue;
            }

            _expiredPingSequenceIds.Add(
                sequenceId);

            GD.PrintErr(
                $"[NET] Ping scaduto. " +
                $"SequenceId={sequenceId}, " +
                $"Attesa={waitingMilliseconds:F0} ms");
        }

        // Removal happens only after the enumeration above has finished.
        foreach (uint sequenceId
                 in _expiredPingSequenceIds)
        {
            _pendingPings.Remove(sequenceId);
        }
    }

    /// <summary>
    /// Stops whichever transport is in use: the UDP manager only if it is running, and the WSS peer
    /// only if it exists. It then clears the peers and sets Disconnected.
    /// </summary>
    public void Disconnect()
    {
        _connectionTimer.Reset();

        _handshakeTimer.Reset();

        _pingTimer.Reset();

        _pendingPings.Clear();
        _expiredPingSequenceIds.Clear();
        ResetAuthenticationState();
        ClearConnectionOutcome();

        if (_client.IsRunning)
        {
            _client.Stop();
        }
        CloseWssPeer();

        _serverPeer = null;
        _udpServerPeer = null;
        SetState(ClientConnectionState.Disconnected);

        GD.Print(
            "[NET] Client di rete arrestato.");
    }

    /// <summary>
    /// LiteNetLib callback. The raw NetPeer is kept so OnNetworkReceive can compare senders, and
    /// the wrapped peer goes to the path shared with WSS.
    /// </summary>
    private void OnPeerConnected(
        NetPeer peer)
    {
        _udpServerPeer = peer;
        OnTransportConnected(new UdpClientTransportPeer(peer), "LiteNetLib");
    }

    /// <summary>
    /// Shared by both transports. Resetting the connection timer ends the connect timeout, and the
    /// handshake timer starts just before the ConnectRequest goes out.
    /// </summary>
    private void OnTransportConnected(IClientTransportPeer peer, string transport)
    {
        _serverPeer = peer;
        _connectionTimer.Reset();
        GD.Print("[NET] Connessione " + transport + " riuscita.");
        SetState(ClientConnectionState.Handshaking);
        _handshakeTimer.Restart();
        SendConnectRequest();
    }

    /// <summary>
    /// Sent on channel 0 with ReliableOrdered. If the peer is missing or not connected it only
    /// logs, so no handshake request is sent.
    /// </summary>
    private void SendConnectRequest()
    {
        if (_serverPeer is null || _serverPeer.ConnectionState != ConnectionState.Connected)
        {
            GD.PrintErr(
                "[NET] Impossibile inviare ConnectRequest: " +
                "server non connesso.");

            return;
        }

        ConnectRequestPacket packet = new(
            ProtocolConstants.CurrentProtocolVersion);

        byte[] data =
            ConnectRequestSerializer.Serialize(
                packet);

        _serverPeer.Send(
            data,
            0,
            DeliveryMethod.ReliableOrdered);

        GD.Print(
            $"[NET] ConnectRequest inviato. " +
            $"ProtocolVersion={packet.ProtocolVersion}, " +
            $"Channel=0, " +
            $"Bytes={data.Length}");
    }

    /// <summary>
    /// Runs only when Connected and the peer is connected. The send time is recorded under the
    /// sequence id before sending, so a reply can be matched to it.
    /// </summary>
    private void SendPing()
    {
        if (CurrentState
            != ClientConnectionState.Connected)
        {
            return;
        }

        if (_serverPeer is null
            || _serverPeer.ConnectionState != ConnectionState.Connected)
        {
            return;
        }

        PingPacket packet =
            new(_nextPingSequenceId);

        byte[] data =
            PingSerializer.Serialize(
                packet);

        long sentTimestamp =
            Stopwatch.GetTimestamp();

        _pendingPings[
            _nextPingSequenceId] =
            sentTimestamp;

        _serverPeer.Send(
            data,
            0,
            DeliveryMethod.ReliableOrdered);

        GD.Print(
            $"[NET] Ping inviato. " +
            $"SequenceId={packet.SequenceId}");

        // After uint.MaxValue the counter wraps to 0 and is moved to 1, so 0 is never used as a
        // ping id; for example 4294967295 is followed by 1.
        _nextPingSequenceId++;

        if (_nextPingSequenceId == 0)
        {
            _nextPingSequenceId = 1;
        }
    }

    /// <summary>
    /// LiteNetLib receive handler. It drops packets on unknown channels or from unexpected peers
    /// and passes the rest to DispatchPacket with the channel and delivery method the library
    /// reported.
    /// </summary>
    private void OnNetworkReceive(
        NetPeer fromPeer,
        NetPacketReader dataReader,
        byte channelNumber,
        DeliveryMethod deliveryMethod)
    {
        try
        {
            bool isReliableChannel =
                channelNumber == 0;

            bool isWorldChannel =
                channelNumber == 1;

            bool isCombatChannel =
                channelNumber == 2;

            if (!isReliableChannel &&
                !isWorldChannel &&
                !isCombatChannel)
            {
                GD.PrintErr(
                    $"[NET] Pacchetto ignorato: " +
                    $"canale non valido ({channelNumber}).");

                return;
            }

            // The span reads the reader's buffer, so DispatchPacket must be finished with it
            // before the finally block recycles the reader.
            ReadOnlySpan<byte> packetData =
                dataReader.GetRemainingBytesSpan();

            if (isCombatChannel)
            {
                // Channel 2 carries only NpcSnapshot; an empty packet or any other type
                // arriving there is dropped without logging.
                if (packetData.Length == 0 ||
                    packetData[0] !=
                    (byte)PacketType.NpcSnapshot)
                {
                    return;
                }
            }

            // Packets from any peer other than the connected UDP server peer are dropped, and so
            // are packets that arrive before OnTransportConnected has set _serverPeer.
            if (fromPeer != _udpServerPeer
                || _serverPeer is null)
            {
                return;
            }

            DispatchPacket(
                _serverPeer,
                packetData,
                channelNumber,
                deliveryMethod);
        }
        finally
        {
            // Runs on every return path, including the early drops, so each reader goes back to
            // the library.
            dataReader.Recycle();
        }
    }
}
