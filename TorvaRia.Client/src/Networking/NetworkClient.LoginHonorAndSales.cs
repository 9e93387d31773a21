/*
 * Runs several request and reply flows with the server on the shared NetworkClient state: Google
 * sign-in and registration, email registration, honor, player identities, leaderboards and
 * statistics, item, ore and wing pod sales, and kill rewards. Each Send method checks connection
 * and authentication state, serializes a packet, sends it reliable and ordered, and records what
 * it now waits for. Each Handle method drops packets that are not from the current server peer,
 * fail their state checks or do not deserialize, then stores the result and raises a version
 * counter that callers can poll to spot changes. Reset methods clear one area and also raise its
 * counter.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using LiteNetLib;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    #region Google login

    /// <summary>
    /// Sends the typed code only while a code is awaited, none is already in flight and no login is
    /// running or done; a code that TryNormalize refuses also returns false. On success it raises
    /// GoogleCodeAttempts and sets GoogleCodePending, which HandleGoogleLoginResult reads to tell a
    /// refused code from the first prompt.
    /// </summary>
    public bool SendGoogleLoginConfirm(string typed)
    {
        if (CurrentState != ClientConnectionState.Connected
            || _serverPeer is null
            || GoogleStage != GoogleLoginStage.WaitingCode
            || GoogleCodePending
            || CurrentAuthenticationState is ClientAuthenticationState.Authenticating
                or ClientAuthenticationState.Authenticated
            || !GoogleLoginConfirmation.TryNormalize(typed, out var normalized))
        {
            return false;
        }

        byte[] message;
        try
        {
            message = GoogleLoginSerializer.Serialize(new GoogleLoginConfirmRequestPacket(normalized));
        }
        catch (ArgumentException)
        {
            // The packet constructor or serializer refused the code, so nothing is sent and no
            // state changes.
            GD.PrintErr("[AUTH] Codice di Google non serializzabile.");
            return false;
        }
        _serverPeer!.Send(message, 0, DeliveryMethod.ReliableOrdered);
        GoogleCodeAttempts++;
        // Blocks a second confirm until a result arrives, since the guard above refuses while this
        // is true.
        GoogleCodePending = true;
        GoogleVersion++;
        GD.Print("[AUTH] Codice di conferma Google inviato.");
        return true;
    }

    /// <summary>
    /// Returns early at Idle so repeated cancels raise no version. Unlike ResetGoogleState, it
    /// keeps LastGoogleStart and LastGoogleResult for display.
    /// </summary>
    public void CancelGoogleLogin()
    {
        if (GoogleStage == GoogleLoginStage.Idle)
        {
            return;
        }
        GoogleStage = GoogleLoginStage.Idle;
        ResetGoogleCode();
        GoogleVersion++;
    }

    /// <summary>
    /// Unlike the confirm path, this does not check GoogleStage. A null inviteKey is sent as an
    /// empty string.
    /// </summary>
    public bool SendGoogleRegisterRequest(string nickname, DateOnly birthDate, bool acceptedTerms,
        string inviteKey = "")
    {
        if (CurrentState != ClientConnectionState.Connected || _serverPeer is null
            || CurrentAuthenticationState is ClientAuthenticationState.Authenticating
                or ClientAuthenticationState.Authenticated)
        {
            return false;
        }

        byte[] message;
        try
        {
            message = GoogleLoginSerializer.Serialize(
                new GoogleRegisterRequestPacket(nickname, birthDate, acceptedTerms, inviteKey ?? string.Empty));
        }
        catch (ArgumentException)
        {
            GD.PrintErr("[AUTH] Registrazione Google non serializzabile.");
            return false;
        }
        _serverPeer.Send(message, 0, DeliveryMethod.ReliableOrdered);
        // Entering Authenticating makes this method, SendRegisterRequest and
        // SendGoogleLoginConfirm refuse until the state changes.
        CurrentAuthenticationState = ClientAuthenticationState.Authenticating;
        LastAuthenticationWasRegistration = true;
        _pendingLoginUsername = nickname;
        // Clears the account id and both reject reasons so an earlier attempt's results are not
        // shown for this one.
        AuthenticatedAccountId = 0;
        LastLoginRejectReason = default;
        LastRegisterRejectReason = default;
        // Restarts the authentication timer for this attempt. The Google LoggedIn path and
        // HandleRegisterResponse reset it.
        _authenticationTimer.Restart();
        GD.Print("[AUTH] Registrazione Google inviata.");
        return true;
    }

    /// <summary>
    /// Reads the reply only while the stage is Starting. A reply that comes late or cannot be read
    /// is dropped without raising the version.
    /// </summary>
    private void HandleGoogleLoginStartResponse(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer)
            || GoogleStage != GoogleLoginStage.Starting
            || !GoogleLoginSerializer.TryDeserialize(data, out GoogleLoginStartResponsePacket response))
        {
            return;
        }
        LastGoogleStart = response;
        // Only Ready moves the flow forward. Any other status returns to Idle, and the
        // response stays in LastGoogleStart for the interface.
        GoogleStage = response.Status == GoogleLoginStartStatus.Ready
            ? GoogleLoginStage.WaitingBrowser
            : GoogleLoginStage.Idle;
        GoogleVersion++;
    }

    /// <summary>
    /// Ignored once authenticated. ConfirmationRequired keeps the flow in WaitingCode. Any other
    /// outcome ends the flow.
    /// </summary>
    private void HandleGoogleLoginResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer)
            || CurrentState != ClientConnectionState.Connected
            || CurrentAuthenticationState == ClientAuthenticationState.Authenticated
            || !GoogleLoginSerializer.TryDeserialize(data, out GoogleLoginResultPacket result))
        {
            return;
        }

        if (result.Outcome == GoogleLoginOutcome.ConfirmationRequired)
        {
            // ConfirmationRequired is accepted only while the browser is opening or a code is awaited.
            // After CancelGoogleLogin sets the stage to Idle, a late prompt is ignored.
            if (GoogleStage is not (
                GoogleLoginStage.WaitingBrowser or GoogleLoginStage.WaitingCode))
            {
                return;
            }
            LastGoogleResult = result;
            // A ConfirmationRequired reply that arrives while a code is in flight means the server refused
            // that code, so it counts as a rejection. One that arrives straight from the browser
            // stage, with no code sent yet, is only the first prompt.
            GoogleCodeRejected = GoogleCodePending;
            GoogleCodePending = false;
            GoogleStage = GoogleLoginStage.WaitingCode;
            GD.Print(GoogleCodeRejected
                ? $"[AUTH] Codice di Google errato. Tentativi rimasti={GoogleCodeAttemptsLeft}"
                : "[AUTH] Accesso con Google: serve il codice di conferma.");
            GoogleVersion++;
            return;
        }

        // Ending the flow clears the code flags but not GoogleCodeAttempts, which only
        // ResetGoogleCode sets back to 0.
        LastGoogleResult = result;
        GoogleStage = GoogleLoginStage.Idle;
        GoogleCodePending = false;
        GoogleCodeRejected = false;
        // LoggedIn takes the account id and nickname from the packet, stops the authentication
        // timer and clears the pending username.
        if (result.Outcome == GoogleLoginOutcome.LoggedIn)
        {
            _authenticationTimer.Reset();
            CurrentAuthenticationState = ClientAuthenticationState.Authenticated;
            AuthenticatedAccountId = result.AccountId;
            _authenticatedUsername = result.Nickname;
            _pendingLoginUsername = string.Empty;
            LastAuthenticationWasRegistration = false;
            GD.Print($"[AUTH] Accesso con Google riuscito. AccountId={AuthenticatedAccountId}");
        }
        else
        {
            // Other final outcomes are only stored and logged; CurrentAuthenticationState is left
            // as it was.
            GD.Print($"[AUTH] Accesso con Google: {result.Outcome}");
        }
        GoogleVersion++;
    }

    /// <summary>
    /// Full reset, which also drops the stored start and result packets.
    /// </summary>
    private void ResetGoogleState()
    {
        GoogleStage = GoogleLoginStage.Idle;
        LastGoogleStart = null;
        LastGoogleResult = null;
        ResetGoogleCode();
        GoogleVersion++;
    }

    /// <summary>
    /// Raises no version itself; each caller raises GoogleVersion after calling it.
    /// </summary>
    private void ResetGoogleCode()
    {
        GoogleCodeAttempts = 0;
        GoogleCodePending = false;
        GoogleCodeRejected = false;
    }

    #endregion

    #region Honor

    /// <summary>
    /// Raised by state packets, leaderboard packets and resets. HonorEventVersion rises only for
    /// state packets whose LastReason is not None, so it separates honor events from plain
    /// refreshes.
    /// </summary>
    public uint HonorVersion { get; private set; }
    public uint HonorEventVersion { get; private set; }

    /// <summary>
    /// Outside the world this returns false even if a state is cached; the out value is then the
    /// cached value or default.
    /// </summary>
    public bool TryGetHonorState(out HonorStatePacket state)
    {
        state = _honorState ?? default;
        return IsInWorld && _honorState.HasValue;
    }

    public bool TryGetHonorLeaderboard(out HonorLeaderboardPacket leaderboard)
    {
        leaderboard = _honorLeaderboard ?? default;
        return IsInWorld && _honorLeaderboard.HasValue;
    }

    /// <summary>
    /// Checks both the client state and the peer's own connection state. Unlike
    /// SendLeaderboardRequest, no throttle applies.
    /// </summary>
    public bool SendHonorLeaderboardRequest()
    {
        if (CurrentState != ClientConnectionState.Connected || _serverPeer is null
            || _serverPeer.ConnectionState != ConnectionState.Connected
            || !IsAuthenticated || !IsInWorld)
        {
            return false;
        }

        _serverPeer.Send(HonorSerializer.Serialize(new HonorLeaderboardRequestPacket()),
            0, DeliveryMethod.ReliableOrdered);
        return true;
    }

    private void HandleHonorState(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated
            || !IsInWorld || !HonorSerializer.TryDeserialize(data, out HonorStatePacket packet))
        {
            return;
        }

        // The rank-up sound needs a previous state, so the first state after a reset never plays
        // it.
        if (_honorState is { } previousState && IsBetterTitle(packet.TitleId, previousState.TitleId))
        {
            Sound("ui/honor_rank_up");
        }

        _honorState = packet;
        HonorVersion++;
        if (packet.LastReason != HonorReason.None)
        {
            HonorEventVersion++;
        }
    }

    /// <summary>
    /// Title id 0 means no title, and a lower nonzero id counts as better. For example, previous 5
    /// and next 3 gives true, previous 0 and next 7 gives true, next 0 always gives false, and
    /// previous 3 and next 5 gives false.
    /// </summary>
    internal static bool IsBetterTitle(byte next, byte previous)
    {
        return next != 0 && (previous == 0 || next < previous);
    }

    private void HandleHonorLeaderboard(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated
            || !IsInWorld
            || !HonorSerializer.TryDeserialize(data, out HonorLeaderboardPacket packet))
        {
            return;
        }
        _honorLeaderboard = packet;
        HonorVersion++;
    }

    private void ResetHonorState()
    {
        _honorState = null;
        _honorLeaderboard = null;
        HonorVersion++;
    }
    #endregion
    #region Player identity

    public uint PlayerIdentityVersion { get; private set; }

    /// <summary>
    /// Id 0 is never valid. The local player is answered from _localPlayerIdentity. A remote player
    /// must still be in _remotePlayerRegistry, so an identity cached for a player who left is not
    /// returned.
    /// </summary>
    public bool TryGetPlayerIdentity(uint playerEntityId, out PlayerIdentityPacket identity)
    {
        identity = default;
        if (!IsInWorld || playerEntityId == 0)
        {
            return false;
        }
        if (playerEntityId == PlayerEntityId)
        {
            if (!_localPlayerIdentity.HasValue)
            {
                return false;
            }
            identity = _localPlayerIdentity.Value;
            return true;
        }
        return _remotePlayerRegistry.Contains(playerEntityId)
            && _remotePlayerIdentities.TryGetValue(playerEntityId, out identity);
    }

    /// <summary>
    /// Needs the local PlayerEntityId to be set. Packets for an entity that is neither local nor in
    /// the registry are dropped without raising the version.
    /// </summary>
    private void HandlePlayerIdentity(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer)
            || CurrentState != ClientConnectionState.Connected || !IsAuthenticated
            || !IsInWorld || PlayerEntityId == 0
            || !PlayerIdentitySerializer.TryDeserialize(data, out PlayerIdentityPacket packet))
        {
            return;
        }

        if (packet.PlayerEntityId == PlayerEntityId)
        {
            _localPlayerIdentity = packet;
        }
        else if (_remotePlayerRegistry.Contains(packet.PlayerEntityId))
        {
            _remotePlayerIdentities[packet.PlayerEntityId] = packet;
        }
        else
        {
            return;
        }
        PlayerIdentityVersion += 1;
    }

    /// <summary>
    /// Raises the version only if an entry was actually removed.
    /// </summary>
    private void ForgetRemotePlayerIdentity(uint playerEntityId)
    {
        if (_remotePlayerIdentities.Remove(playerEntityId))
        {
            PlayerIdentityVersion += 1;
        }
    }

    /// <summary>
    /// Always raises the version, even when the map was already empty.
    /// </summary>
    private void ClearRemotePlayerIdentities()
    {
        _remotePlayerIdentities.Clear();
        PlayerIdentityVersion += 1;
    }

    private void ClearPlayerIdentities()
    {
        _localPlayerIdentity = null;
        ClearRemotePlayerIdentities();
    }
    #endregion
    #region Item sale

    /// <summary>
    /// A pending sale is tracked by its request Guid; Guid.Empty means none is pending.
    /// </summary>
    public bool HasPendingItemSale => _pendingItemSaleId != Guid.Empty;
    public ItemSaleResultPacket? LastItemSaleResult { get; private set; }
    public bool ItemSaleTimedOut { get; private set; }
    public uint ItemSaleVersion { get; private set; }

    /// <summary>
    /// Allows one item sale at a time and only positive module ids. A new Guid ties the reply to
    /// this request.
    /// </summary>
    public bool SendItemSale(long moduleId)
    {
        if (!CanManageInventory || HasPendingItemSale || moduleId <= 0)
        {
            return false;
        }

        var requestId = Guid.NewGuid();
        _serverPeer!.Send(
            ItemSaleSerializer.Serialize(new ItemSaleRequestPacket(requestId, moduleId)),
            0, DeliveryMethod.ReliableOrdered);
        _pendingItemSaleId = requestId;
        // The send timestamp is what CheckItemSaleTimeout measures against.
        _itemSaleSentTimestamp = Stopwatch.GetTimestamp();
        // Clears the last result and timeout flag so nothing from an earlier sale is shown while
        // this one waits.
        LastItemSaleResult = null;
        ItemSaleTimedOut = false;
        ItemSaleVersion++;
        return true;
    }

    /// <summary>
    /// Only a reply whose RequestId matches the pending id is taken. A reply for a sale already
    /// given up by the timeout no longer matches and is dropped.
    /// </summary>
    private void HandleItemSaleResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory
            || !ItemSaleSerializer.TryDeserialize(data, out ItemSaleResultPacket result)
            || result.RequestId != _pendingItemSaleId)
        {
            return;
        }

        _pendingItemSaleId = Guid.Empty;
        LastItemSaleResult = result;
        ItemSaleTimedOut = false;
        ItemSaleVersion++;
        // A refused sale is stored for display but changes neither credits nor inventory.
        if (result.Code != ItemSaleCode.Accepted)
        {
            return;
        }

        // The reply's Solaris replaces the credit count. For example, 100 credits and Solaris 250
        // play the credits sound and set credits to 250. If the two are equal, nothing changes and
        // EconomyVersion stays the same.
        if (_economyState is { } economy && economy.Credits != result.Solaris)
        {
            if (result.Solaris > economy.Credits)
            {
                Sound("loot/credits");
            }

            _economyState = economy with { Credits = result.Solaris };
            EconomyVersion++;
        }
        // Re-queries the inventory to show the sold module is gone, unless a query is already
        // loading.
        if (!_inventory.IsLoading)
        {
            SendInventoryQuery();
        }
    }

    /// <summary>
    /// Compares elapsed Stopwatch ticks with Frequency times the timeout. For example, at
    /// 10,000,000 ticks per second and a timeout of 5 seconds, the sale times out after 50,000,000
    /// ticks.
    /// </summary>
    private void CheckItemSaleTimeout()
    {
        if (!HasPendingItemSale
            || Stopwatch.GetTimestamp() - _itemSaleSentTimestamp
                < (long)(Stopwatch.Frequency * ItemSaleReplyTimeoutSeconds))
        {
            return;
        }

        // The outcome is unknown, so the pending id is dropped, ItemSaleTimedOut is set and the
        // inventory is queried again to match the server.
        _pendingItemSaleId = Guid.Empty;
        LastItemSaleResult = null;
        ItemSaleTimedOut = true;
        ItemSaleVersion++;
        if (CanManageInventory && !_inventory.IsLoading)
        {
            SendInventoryQuery();
        }
    }

    /// <summary>
    /// Clears the pending sale without setting ItemSaleTimedOut and raises ItemSaleVersion.
    /// </summary>
    private void ResetItemSaleState()
    {
        _pendingItemSaleId = Guid.Empty;
        LastItemSaleResult = null;
        ItemSaleTimedOut = false;
        ItemSaleVersion++;
    }
    #endregion
    #region Kill rewards

    /// <summary>
    /// Rewards wait here until a consumer takes them with TryDequeueKillReward.
    /// </summary>
    public int PendingKillRewardCount => _killRewards.Count;

    public bool TryDequeueKillReward(out KillRewardPacket reward) => _killRewards.TryDequeue(out reward);

    /// <summary>
    /// The queue is bounded: when it holds KillRewardQueueCapacity items, the oldest is dropped
    /// before the new one is added. Only rewards with credits or vanadium arm the balance window.
    /// </summary>
    private void HandleKillReward(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld
            || !KillRewardSerializer.TryDeserialize(data, out KillRewardPacket packet))
        {
            return;
        }

        if (_killRewards.Count >= KillRewardQueueCapacity)
        {
            _killRewards.Dequeue();
        }
        _killRewards.Enqueue(packet);
        if (packet.Credits > 0 || packet.VanadiumCents > 0)
        {
            ArmKillRewardBalance(KillRewardBalanceNow);
        }
    }

    /// <summary>
    /// Clears queued rewards and sets the window end to 0, which TakeKillRewardBalance treats as
    /// not armed.
    /// </summary>
    private void ResetKillRewardState()
    {
        _killRewards.Clear();
        _killRewardBalanceUntilMsec = 0;
    }

    internal string LastEconomySoundForProbes { get; private set; }

    /// <summary>
    /// Uses the probe clock when it is set, and otherwise Godot's milliseconds since start.
    /// </summary>
    private static ulong KillRewardBalanceNow => KillRewardBalanceClockForProbes?.Invoke() ?? Time.GetTicksMsec();

    /// <summary>
    /// Sets the end of the window. A later reward moves the end further out instead of adding to
    /// it.
    /// </summary>
    internal void ArmKillRewardBalance(ulong nowMsec)
    {
        _killRewardBalanceUntilMsec = nowMsec + KillRewardBalanceWindowMsec;
    }

    /// <summary>
    /// Works one time per arming: it returns whether the window is armed and not yet over, then
    /// always disarms it. For example, armed at 1000 with a 500 ms window gives an end of 1500, so
    /// a take at 1400 returns true and a second take returns false.
    /// </summary>
    internal bool TakeKillRewardBalance(ulong nowMsec)
    {
        var fresh = _killRewardBalanceUntilMsec != 0 && nowMsec <= _killRewardBalanceUntilMsec;
        _killRewardBalanceUntilMsec = 0;
        return fresh;
    }

    /// <summary>
    /// Returns no sound right after a kill reward or when there is no earlier state. A vanadium
    /// rise wins over a credits rise, and drops give null. For example, credits 100 to 150 with
    /// vanadium unchanged gives "loot/credits".
    /// </summary>
    internal static string EconomySoundKey(EconomyStatePacket? previous, EconomyStatePacket next, bool afterKillReward)
    {
        if (afterKillReward || previous is not { } before)
        {
            return null;
        }
        if (next.VanadiumCents > before.VanadiumCents)
        {
            return "loot/aetherium";
        }
        return next.Credits > before.Credits ? "loot/credits" : null;
    }
    #endregion
    #region Leaderboards

    public uint LeaderboardVersion { get; private set; }
    public uint StatisticsVersion { get; private set; }
    internal uint LocalRankUpCount { get; private set; }

    /// <summary>
    /// Undefined enum values and a client not in the world return false. Otherwise the throttle
    /// decides whether the request goes out now.
    /// </summary>
    public bool SendLeaderboardRequest(LeaderboardCategory category, LeaderboardScope scope)
    {
        if (!Enum.IsDefined(category) || !Enum.IsDefined(scope) || !CanSendLeaderboardRequest())
        {
            return false;
        }
        if (_leaderboardThrottle.Request(new LeaderboardRequestPacket(category, scope),
            Time.GetTicksMsec(), out var due))
        {
            TransmitLeaderboardRequest(due);
        }
        return true; // a held-back refresh becomes pending and is sent when cooldown ends
    }

    /// <summary>
    /// The returned version is the LeaderboardVersion at the time that entry was stored, so a
    /// caller can check each category and scope pair against the last version it saw.
    /// </summary>
    public bool TryGetLeaderboard(LeaderboardCategory category, LeaderboardScope scope,
        out LeaderboardPacket leaderboard, out uint version)
    {
        leaderboard = default;
        version = 0;
        if (!IsInWorld || !_leaderboards.TryGetValue((category, scope), out var cached))
        {
            return false;
        }
        leaderboard = cached.Packet;
        version = cached.Version;
        return true;
    }

    public bool TryGetPlayerStatistics(out PlayerStatisticsPacket statistics)
    {
        statistics = _playerStatistics ?? default;
        return IsInWorld && _playerStatistics.HasValue;
    }

    private bool CanSendLeaderboardRequest()
    {
        return CurrentState == ClientConnectionState.Connected
            && _serverPeer is not null
            && _serverPeer.ConnectionState == ConnectionState.Connected
            && IsAuthenticated
            && IsInWorld;
    }

    /// <summary>
    /// If a request is held back but sending is no longer possible, for example after leaving the
    /// world, the throttle is reset and the request is dropped instead of being kept.
    /// </summary>
    private void FlushPendingLeaderboardRequest()
    {
        if (!_leaderboardThrottle.HasPending)
        {
            return;
        }
        if (!CanSendLeaderboardRequest())
        {
            _leaderboardThrottle.Reset();
            return;
        }
        if (_leaderboardThrottle.TryTakeDue(Time.GetTicksMsec(), out var due))
        {
            TransmitLeaderboardRequest(due);
        }
    }

    private void TransmitLeaderboardRequest(LeaderboardRequestPacket packet)
    {
        _serverPeer!.Send(LeaderboardSerializer.Serialize(packet), 0, DeliveryMethod.ReliableOrdered);
    }

    private void HandleLeaderboard(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld
            || !LeaderboardSerializer.TryDeserialize(data, out LeaderboardPacket leaderboard))
        {
            return;
        }
        // The counter is raised before storing, so each stored entry gets a new, higher version.
        LeaderboardVersion += 1;
        _leaderboards[(leaderboard.Category, leaderboard.Scope)] = (leaderboard, LeaderboardVersion);
    }

    /// <summary>
    /// Statistics also carry the local rank, which feeds the rank-up tracking.
    /// </summary>
    private void HandlePlayerStatistics(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !IsAuthenticated || !IsInWorld
            || !LeaderboardSerializer.TryDeserialize(data, out PlayerStatisticsPacket statistics))
        {
            return;
        }
        _playerStatistics = statistics;
        StatisticsVersion += 1;
        NoteLocalRank(statistics.RankId);
    }

    private void NoteLocalIdentityRank()
    {
        if (_localPlayerIdentity is { } identity)
        {
            NoteLocalRank(identity.RankId);
        }
    }

    /// <summary>
    /// Unlike honor titles, a higher rank id counts as a rank-up here. For example, known 3 and new
    /// 4 counts a rank-up and plays the sound. With nothing known yet (0), the first rank is only
    /// recorded, and drops are recorded silently.
    /// </summary>
    private void NoteLocalRank(byte rankId)
    {
        if (rankId == 0)
        {
            return; // not ranked yet
        }
        if (_knownLocalRankId != 0 && rankId > _knownLocalRankId)
        {
            LocalRankUpCount++;
            Sound("ui/honor_rank_up");
        }
        _knownLocalRankId = rankId;
    }

    /// <summary>
    /// Resetting _knownLocalRankId to 0 stops the first rank after a reset from counting as a
    /// rank-up.
    /// </summary>
    private void ResetLeaderboardState()
    {
        _leaderboards.Clear();
        _leaderboardThrottle.Reset();
        _playerStatistics = null;
        _knownLocalRankId = 0;
        LeaderboardVersion += 1;
        StatisticsVersion += 1;
    }
    #endregion
    #region Ore sale

    public bool HasPendingOreSale => _pendingOreSaleId != Guid.Empty;
    public OreSaleResultPacket? LastOreSaleResult { get; private set; }
    public uint OreSaleVersion { get; private set; }

    /// <summary>
    /// At least one amount must be nonzero. The ushort values are added as int, so 65535 + 1 + 0
    /// gives 65536, not 0. Unlike item sales, there is no reply timeout.
    /// </summary>
    public bool SendOreSale(ushort ferrite, ushort silicium, ushort cobalt)
    {
        if (!CanManageInventory || HasPendingOreSale || ferrite + silicium + cobalt == 0)
        {
            return false;
        }

        var requestId = Guid.NewGuid();
        _serverPeer!.Send(
            OreSaleSerializer.Serialize(new OreSaleRequestPacket(requestId, ferrite, silicium, cobalt)),
            0, DeliveryMethod.ReliableOrdered);
        _pendingOreSaleId = requestId;
        LastOreSaleResult = null;
        OreSaleVersion++;
        return true;
    }

    /// <summary>
    /// A matching reply is only stored; credits and inventory are not touched here.
    /// </summary>
    private void HandleOreSaleResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory
            || !OreSaleSerializer.TryDeserialize(data, out OreSaleResultPacket result)
            || result.RequestId != _pendingOreSaleId)
        {
            return;
        }

        _pendingOreSaleId = Guid.Empty;
        LastOreSaleResult = result;
        OreSaleVersion++;
    }

    private void ResetOreSaleState()
    {
        _pendingOreSaleId = Guid.Empty;
        LastOreSaleResult = null;
        OreSaleVersion++;
    }
    #endregion
    #region Wing pod sale

    public bool HasPendingPodSale => _pendingPodSaleId != Guid.Empty;
    public WingPodSaleResultPacket? LastPodSaleResult { get; private set; }
    public uint PodSaleVersion { get; private set; }

    /// <summary>
    /// Same single-pending rule as item sales, with a positive module id and no reply timeout.
    /// </summary>
    public bool SendWingPodSale(long moduleId)
    {
        if (!CanManageInventory || HasPendingPodSale || moduleId <= 0)
        {
            return false;
        }

        var requestId = Guid.NewGuid();
        _serverPeer!.Send(
            WingPodSaleSerializer.Serialize(new WingPodSaleRequestPacket(requestId, moduleId)),
            0, DeliveryMethod.ReliableOrdered);
        _pendingPodSaleId = requestId;
        LastPodSaleResult = null;
        PodSaleVersion++;
        return true;
    }

    /// <summary>
    /// Replies with any other RequestId are dropped; a match clears the pending id and stores the
    /// result.
    /// </summary>
    private void HandleWingPodSaleResult(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) || !CanManageInventory
            || !WingPodSaleSerializer.TryDeserialize(data, out WingPodSaleResultPacket result)
            || result.RequestId != _pendingPodSaleId)
        {
            return;
        }

        _pendingPodSaleId = Guid.Empty;
        LastPodSaleResult = result;
        PodSaleVersion++;
    }

    private void ResetPodSaleState()
    {
        _pendingPodSaleId = Guid.Empty;
        LastPodSaleResult = null;
        PodSaleVersion++;
    }
    #endregion
    #region Account registration

    public bool LastAuthenticationWasRegistration { get; private set; }
    public RegisterRejectReason LastRegisterRejectReason { get; private set; }

    /// <summary>
    /// Same state checks and follow-up as SendGoogleRegisterRequest, but the packet also carries
    /// email and password.
    /// </summary>
    public bool SendRegisterRequest(string nickname, string email, string password,
        DateOnly birthDate, bool acceptedTerms, string inviteKey = "")
    {
        if (CurrentState != ClientConnectionState.Connected || _serverPeer is null
            || CurrentAuthenticationState is ClientAuthenticationState.Authenticating
                or ClientAuthenticationState.Authenticated)
        {
            return false;
        }

        byte[] message;
        try
        {
            message = RegistrationSerializer.Serialize(new RegisterRequestPacket(
                nickname, email, password, birthDate, acceptedTerms, inviteKey ?? string.Empty));
        }
        catch (ArgumentException)
        {
            GD.PrintErr("[AUTH] Richiesta di registrazione non serializzabile.");
            return false;
        }

        // The serialized bytes, which include the password, are zeroed after Send, in a finally
        // block so this also happens if Send throws.
        try
        {
            _serverPeer.Send(message, 0, DeliveryMethod.ReliableOrdered);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(message);
        }
        CurrentAuthenticationState = ClientAuthenticationState.Authenticating;
        LastAuthenticationWasRegistration = true;
        _pendingLoginUsername = nickname;
        AuthenticatedAccountId = 0;
        LastLoginRejectReason = default;
        LastRegisterRejectReason = default;
        _authenticationTimer.Restart();
        GD.Print("[AUTH] Richiesta di registrazione inviata.");
        return true;
    }

    /// <summary>
    /// Handled only while a registration attempt is Authenticating; other replies are dropped and
    /// the timer keeps running.
    /// </summary>
    private void HandleRegisterResponse(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer)
            || CurrentState != ClientConnectionState.Connected
            || CurrentAuthenticationState != ClientAuthenticationState.Authenticating
            || !LastAuthenticationWasRegistration)
        {
            return;
        }
        // The timer is reset before parsing, so a reply that cannot be read still ends the
        // attempt.
        _authenticationTimer.Reset();

        RegisterResponsePacket response;
        // An unreadable reply is treated as a rejection with InvalidRequest, so the state never
        // stays stuck in Authenticating.
        if (!RegistrationSerializer.TryDeserialize(data, out response))
        {
            response = RegisterRequestMalformedResponse();
        }

        if (response.Accepted)
        {
            CurrentAuthenticationState = ClientAuthenticationState.Authenticated;
            AuthenticatedAccountId = response.AccountId;
            // On success the username is the nickname saved when the request was sent.
            _authenticatedUsername = _pendingLoginUsername;
            _pendingLoginUsername = string.Empty;
            GD.Print($"[AUTH] Registrazione riuscita. AccountId={AuthenticatedAccountId}");
        }
        else
        {
            // Any refusal, including EmailVerificationSent, leaves the client Rejected and not
            // logged in, with the reason kept for display.
            CurrentAuthenticationState = ClientAuthenticationState.Rejected;
            AuthenticatedAccountId = 0;
            _pendingLoginUsername = string.Empty;
            LastRegisterRejectReason = response.Reason;
            if (response.Reason == RegisterRejectReason.EmailVerificationSent)
            {
                // Not a failure: the account exists and waits on the mail link.
                GD.Print("[AUTH] Registrazione ricevuta: email di conferma inviata, nessun accesso.");
            }
            else
            {
                GD.PrintErr($"[AUTH] Registrazione rifiutata. Motivo={response.Reason}");
            }
        }

        static RegisterResponsePacket RegisterRequestMalformedResponse()
            => new(RegisterRejectReason.InvalidRequest, 0);
    }
    #endregion
}
