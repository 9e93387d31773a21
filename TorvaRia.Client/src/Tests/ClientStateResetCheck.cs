/*
 * Seeds one NetworkClient with non-default values across identity, world caches, pending requests,
 * sequence counters, missile slots, auction, leaderboards, Rift, Premium and Google login state,
 * then calls the public Disconnect and asserts that each seeded value is back to its empty or
 * starting value. Private fields are written and read through reflection via the Field and
 * Property helpers, and every assertion goes through Check. The whole seed, disconnect and verify
 * cycle runs twenty times on the same instance. A pass prints a summary and quits with code 0,
 * while any thrown exception is reported and quits with code 1.
 */
using Godot;
using System;
using TorvaRia.Client.Networking;
using System.Reflection;
using System.Linq;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Data;

namespace TorvaRia.Client.Tests;

public partial class ClientStateResetCheck : SceneTree
{
    /// <summary>
    /// Sets the NetworkService autoload setting to an empty Variant before the tree initializes, so
    /// the check uses only the client it constructs itself.
    /// </summary>
    public ClientStateResetCheck()
    {
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }
    
    /// <summary>
    /// Throws MissingFieldException for an unknown name, so a renamed private field fails the check
    /// instead of silently seeding or verifying nothing.
    /// </summary>
    private static FieldInfo Field(string name) => typeof(NetworkClient).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) ?? throw new MissingFieldException(name);
    /// <summary>
    /// GetProperty with default flags finds only public properties, and the null-forgiving operator
    /// turns an unknown name into a NullReferenceException.
    /// </summary>
    private static void Property(NetworkClient c,string name,object value){typeof(NetworkClient).GetProperty(name)!.SetValue(c,value);}
    /// <summary>
    /// A failed condition throws, which skips the rest of the run and lands in the catch that
    /// reports FAIL and exits with code 1.
    /// </summary>
    private static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }

    public override void _Initialize()
    {
        var client=new NetworkClient();
        // The finally block disconnects the client on both the pass and fail paths.
        try
        {
            // Reseeding the same instance after each reset shows that Disconnect still clears
            // everything on later passes, not only on a fresh client.
            for(int iteration=0;iteration<20;iteration++)
            {
                // Every value differs from its default, so each later comparison against zero,
                // false or Idle can only pass if the reset ran.
                Property(client,"CurrentAuthenticationState",ClientAuthenticationState.Authenticated);Property(client,"AuthenticatedAccountId",123L);Property(client,"CurrentWorldState",ClientWorldState.InWorld);Property(client,"PlayerEntityId",42U);Property(client,"CurrentSectorId",SectorId.S1_1);Property(client,"HasReceivedWorldSnapshot",true);Property(client,"LastReceivedServerTick",500UL);
                // Entity id 99 is reused as the key in the private dictionaries below.
                Check(client.RemotePlayers.TryAdd(99U),"Remote seed");
                foreach(string dict in new[]{"_drops","_resources","_remoteShipStates","_remoteShipDurability","_remoteShipLifecycles"})
                {
                    // Generic argument 1 is the dictionary's value type, which is
                    // default-constructed and stored under key 99.
                    var field=Field(dict);var values=field.FieldType.GetGenericArguments()[1];
                    ((System.Collections.IDictionary)field.GetValue(client)!).Add((uint)99,Activator.CreateInstance(values));
                }
                // Nullable.GetUnderlyingType yields the wrapped struct type, so each field becomes
                // non-null; the null-forgiving operator assumes every listed field is a Nullable
                // of a struct.
                foreach(var field in new[]{"_laserAmmunitionState","_localShipState","_localShipDurability","_localShipLifecycle","_shipCargoState","_economyState","_accountFactionState","_configState","_arrayState","_lastAbilityFx"}.Select(Field))
                    field.SetValue(client,Activator.CreateInstance(Nullable.GetUnderlyingType(field.FieldType)!));
                // This reference is kept and checked again after Disconnect, so the reset has to
                // clear this same auction object.
                ClientAuctionState auction=(ClientAuctionState)Field("_auction").GetValue(client)!;
                auction.ApplyState(new(1,1,10000,4010,0,100,false));
                // The successful bid leaves a pending bid, which HasPendingAuctionBid must report
                // as gone after the reset.
                Check(auction.TryBeginBid(100,out _),"Auction pending seed");
                Field("_missileStateKnown").SetValue(client,true);
                ((int[])Field("_missileStock").GetValue(client)!)[2]=7;
                ((ulong[])Field("_missileReadyTicks").GetValue(client)!)[1]=99;
                // The starting values expected after reset differ: 1 for the next missile request
                // and 0 for the next movement input.
                Field("_pendingMissileRequestSequence").SetValue(client,17U);
                Field("_nextMissileRequestSequence").SetValue(client,18U);
                Field("_nextMovementInputSequence").SetValue(client,20U);
                Field("_movementContextEpoch").SetValue(client,17UL);
                Field("_movementContextReady").SetValue(client,true);
                Field("_awaitingGateTravelResult").SetValue(client,true);
                Field("_requiresNewMovementContext").SetValue(client,true);
                Field("_pendingResourceRefineRequestId").SetValue(client,Guid.NewGuid());
                Field("_pendingLaserPurchaseId").SetValue(client,Guid.NewGuid());
                Field("_playerStatistics").SetValue(client,new PlayerStatisticsPacket(1,2,3,4,5,6));
                Field("_knownLocalRankId").SetValue(client,(byte)7);
                ((System.Collections.IDictionary)Field("_leaderboards").GetValue(client)!).Add((LeaderboardCategory.HonorLifetime,LeaderboardScope.Faction),(new LeaderboardPacket(LeaderboardCategory.HonorLifetime,LeaderboardScope.Faction,Array.Empty<LeaderboardEntry>(),0,0),1U));
                // Adds one gate state per Rift catalog entry plus an active run, so TryGet has
                // data before the reset.
                client.Rift.Apply(new(7,41,9,1,true,100,TorvaRia.Shared.Data.RiftDiscountFlags.None,(RiftCatalog.All.Select(r=>new RiftGateState(r.NetworkId,TorvaRia.Shared.Data.RiftPartsMask.Of(0),false,0,0,0,0,1)).ToList()),new RiftActiveRun(1,RiftRunPhase.SubWave,3,10,2,2,0,0,0,4,0)),1);
                // Spin 42 is marked sent and then answered, which fills RecentSpins and
                // LastRiftNetworkId for the next check.
                client.Rift.MarkSpinSent(42,1);Check(client.Rift.ApplySpinResult(new(42,1,RiftSpinCode.Ok,1,1,100,TorvaRia.Shared.Data.RiftDiscountFlags.None,0,2,true,2,true,Array.Empty<RiftPoolMask>(),Array.Empty<RiftSpinEntry>())),"Rift spin seed");
                Check(client.Rift.RecentSpins.Count==1&&client.Rift.LastRiftNetworkId==1,"Rift log seed");
                client.Rift.ApplyCompletion(RiftCompletionResultPacket.Create(RiftCatalog.All[0],false,2,Array.Empty<RiftRareDrop>(),-1));
                // Spin 43 stays unanswered, so HasPendingSpin(1) can later show that pending spins
                // were dropped.
                client.Rift.MarkSpinSent(43,1);
                // With the state applied above, the first action number handed out is 10.
                Check(client.Rift.TryGetNextActionNumber(RiftAction.ExitSave,1,0,out var riftOne)&&riftOne==10,"Rift action number");
                client.Rift.MarkActionSent(riftOne,RiftAction.ExitSave,1,0,1);
                // Resending the unacknowledged ExitSave reuses number 10, while a different action
                // takes 11; the ExitSave stays pending for the reset to clear.
                Check(client.Rift.TryGetNextActionNumber(RiftAction.ExitSave,1,0,out var retryOne)&&retryOne==10&&client.Rift.TryGetNextActionNumber(RiftAction.Continue,1,5_000,out var continueOne)&&continueOne==11,"Rift action resend number");
                // Premium state is applied so that TryGet succeeds before the reset and must fail
                // afterwards.
                client.Premium.Apply(new PremiumStatePacket(4_000_000_000L,true,TorvaRia.Shared.Data.PremiumCatalog.DailyAetherium,3600));
                Check(client.Premium.TryGet(out _),"Premium seed");
                Property(client,"GoogleStage",GoogleLoginStage.WaitingCode);Property(client,"GoogleCodeAttempts",3);
                Property(client,"GoogleCodePending",true);Property(client,"GoogleCodeRejected",true);
                // Captures version counters before the reset; the checks below require each one to
                // change, and the missile result counter must strictly increase.
                uint googleVersion=client.GoogleVersion,premiumVersion=client.Premium.Version,riftVersion=client.Rift.Version,statsVersion=client.StatisticsVersion,missileResultVersion=client.MissileResultVersion;
                client.Disconnect();
                // Each group of checks names the area that kept state, so a failure message points
                // to what the reset missed.
                Check(!client.IsRunning&&!client.IsAuthenticated&&!client.IsInWorld&&client.PlayerEntityId==0&&client.AuthenticatedAccountId==0&&client.CurrentSectorId==0,"Identity survived disconnect");
                Check(client.RemotePlayers.Count==0&&client.Npcs.Count==0&&client.Drops.Count==0&&client.Resources.Count==0,"World cache survived");
                Check(!client.HasReceivedWorldSnapshot&&client.LastReceivedServerTick==0&&client.LocalPlayerSpatialState==null,"Snapshot survived");
                Check(!(client.HasPendingMissileLaunch||client.HasPendingResourceRefineRequest||client.HasPendingLaserPurchase||client.LastLaserPurchaseResult!=null||client.CanRequestMissileLaunch||client.TryGetLaserAmmunitionState(out _)||client.TryGetMissileAmmoState(out _)||client.TryGetLocalShipState(out _)||client.TryGetShipCargoState(out _)||client.TryGetConfigState(out _)||client.TryGetArrayState(out _)||client.TryGetLastAbilityFx(out _)),"Pending state survived");
                foreach(var name in new[]{"_laserAmmunitionState","_localShipState","_localShipDurability","_localShipLifecycle","_shipCargoState","_economyState","_accountFactionState","_configState","_arrayState","_lastAbilityFx"})Check(Field(name).GetValue(client)==null,name+" survived");
                // All missile stock and ready-tick slots must be zero, not only slots 2 and 1 that
                // were seeded.
                Check(!(bool)Field("_missileStateKnown").GetValue(client)!&&((int[])Field("_missileStock").GetValue(client)!).All(stock=>stock==0)&&((ulong[])Field("_missileReadyTicks").GetValue(client)!).All(tick=>tick==0),"Missile stocks or cooldown slots survived");
                Check(auction.State==null&&auction.LastResult==null&&!client.HasPendingAuctionBid&&!client.AuctionBidTimedOut,"Auction state survived");
                Check((uint)Field("_nextMissileRequestSequence").GetValue(client)! ==1&&(uint)Field("_nextMovementInputSequence").GetValue(client)! ==0&&client.MissileResultVersion>missileResultVersion,"Sequence/UI reset");
                Check((ulong)Field("_movementContextEpoch").GetValue(client)! ==0&&!(bool)Field("_movementContextReady").GetValue(client)!&&!(bool)Field("_awaitingGateTravelResult").GetValue(client)!&&!(bool)Field("_requiresNewMovementContext").GetValue(client)!,"Movement context survived");
                Check(Field("_playerStatistics").GetValue(client)==null&&!client.TryGetPlayerStatistics(out _)&&(byte)Field("_knownLocalRankId").GetValue(client)! ==0&&((System.Collections.IDictionary)Field("_leaderboards").GetValue(client)!).Count==0&&!client.TryGetLeaderboard(LeaderboardCategory.HonorLifetime,LeaderboardScope.Faction,out _,out _)&&client.StatisticsVersion!=statsVersion,"Leaderboards or statistics survived");
                // Covers the spin and the action left pending, the completion, the spin log and
                // the next spin number.
                Check(!client.Rift.TryGet(out _)&&client.Rift.LastSpinResult==null&&client.Rift.LastEnterResult==null&&client.Rift.RecentSpins.Count==0&&client.Rift.LastCompletion==null&&client.Rift.LastRiftNetworkId==0&&!client.Rift.HasPendingSpin(1)&&!client.Rift.HasPendingAction(1)&&!client.Rift.TryGetNextSpinNumber(out _)&&client.Rift.Version!=riftVersion,"Rift state survived");
                Check(!client.Premium.TryGet(out _)&&!client.Premium.TryTakeGrant(out _)&&client.Premium.Version!=premiumVersion,"Premium state survived");
                // With attempts back at 0, the remaining Google code attempts are expected to be
                // 5.
                Check(client.GoogleStage==GoogleLoginStage.Idle&&client.GoogleCodeAttempts==0&&!client.GoogleCodePending&&!client.GoogleCodeRejected&&client.GoogleCodeAttemptsLeft==5&&client.GoogleVersion!=googleVersion,"Google confirmation state survived");
                // A second Disconnect on an already reset client must not throw before the next
                // pass seeds it again.
                client.Disconnect();
            }
            // Reached only after all twenty passes succeed.
            GD.Print("PASS client reset: 20 seeded sessions, public disconnect, identities/caches/pending actions/sequences/leaderboards/Rift/Premium/Google code cleared; offline");
            Quit();
        }
        catch(Exception ex) { GD.PushError("FAIL client reset: "+ex); Quit(1); }
        finally { client.Disconnect(); }
    }
}
