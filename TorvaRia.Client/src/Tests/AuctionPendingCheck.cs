/*
 * Runs the client's auction lifecycle offline as a Godot SceneTree script, checking how a
 * NetworkClient handles auction state packets, bid requests, results, timeouts and disconnects.
 * The test reaches private parts of the client through reflection. It turns DispatchPacket and
 * CheckAuctionBidTimeout into delegates, sets the connection, authentication and world properties
 * directly, and backdates the bid timestamp. One client, one fake Peer that records outgoing
 * bytes, and one serialized state packet are shared by every step. The steps must run in the
 * written order, because each check depends on the state earlier steps left behind. A failed Check
 * throws, which ends the run with exit code 1. Reaching the end prints PASS and exits with 0.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using LiteNetLib;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Deterministic offline validation for the complete auction lifecycle.
/// No server, packet service or game world is started.
/// </summary>
public partial class AuctionPendingCheck : SceneTree
{
    /// <summary>
    /// Overwrites the NetworkService autoload setting with an empty Variant when the tree is
    /// constructed, before _Initialize runs.
    /// </summary>
    public AuctionPendingCheck()
    {
        ProjectSettings.SetSetting(
            "autoload/NetworkService",
            new Variant());
    }

    /// <summary>
    /// Throws instead of logging, so the first unmet expectation aborts the scenario and reaches
    /// the catch in _Initialize, which reports the message and quits with code 1.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        if (!ok)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// The null-forgiving operator means a renamed field shows up as a NullReferenceException at
    /// first use, which the same catch turns into a failure.
    /// </summary>
    private static FieldInfo Field(string name) =>
        typeof(NetworkClient).GetField(
            name,
            BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>
    /// Backdates the private bid start time inside the client's _auction object to now minus the
    /// given number of seconds in Stopwatch ticks. With a Frequency of 10,000,000 and seconds = 6,
    /// the timestamp moves back 60,000,000 ticks, so the bid looks six seconds old without waiting.
    /// </summary>
    private static void AgeBid(NetworkClient client, int seconds)
    {
        typeof(ClientAuctionState)
            .GetField(
                "_bidStartedTimestamp",
                BindingFlags.Instance |
                    BindingFlags.NonPublic)!
            .SetValue(
                Field("_auction").GetValue(client),
                System.Diagnostics.Stopwatch.GetTimestamp() -
                    System.Diagnostics.Stopwatch.Frequency * seconds);
    }

    public override void _Initialize()
    {
        // Created outside the try so that the finally block can always disconnect it, whichever
        // way the run ends.
        var client = new NetworkClient();

        try
        {
            var peer = new Peer();
            // CreateDelegate throws unless DispatchPacket's parameters match the Dispatch delegate
            // declared at the bottom of this class.
            var dispatch = typeof(NetworkClient).GetMethod(
                "DispatchPacket",
                BindingFlags.Instance |
                    BindingFlags.NonPublic)!
                .CreateDelegate<Dispatch>(client);
            // Lets the test decide exactly when timeout processing runs, instead of relying on a
            // frame loop.
            var time = typeof(NetworkClient).GetMethod(
                    "CheckAuctionBidTimeout",
                    BindingFlags.Instance |
                        BindingFlags.NonPublic)!
                .CreateDelegate<Action>(client);
            // Baseline lot state used throughout. Later checks compare against it by value, and a
            // with-expression derives a leading variant from it.
            var state = new AuctionStatePacket(
                1,
                1,
                10_000,
                4_010,
                0,
                100,
                false);
            // Serialized once and resent many times. Slicing with [..^1] yields a payload one byte
            // short, which must be rejected.
            var stateBytes = AuctionStateSerializer.Serialize(state);

            void Set(string name, object value)
            {
                typeof(NetworkClient).GetProperty(name)!.SetValue(
                    client,
                    value);
            }

            // Installs the fake peer as the server peer and marks the client connected and
            // authenticated. World state is left unchanged, so callers set it separately.
            void Connect()
            {
                Field("_serverPeer").SetValue(client, peer);
                Set("CurrentState", ClientConnectionState.Connected);
                Set(
                    "CurrentAuthenticationState",
                    ClientAuthenticationState.Authenticated);
            }

            // Delivers bytes from the genuine peer on channel 0 with ReliableOrdered, the same
            // combination that Peer.Send enforces for outgoing traffic.
            void Data(byte[] data)
            {
                dispatch(
                    peer,
                    data,
                    0,
                    DeliveryMethod.ReliableOrdered);
            }

            // The auction id 1 matches the AuctionId that SendBid verifies on the outgoing
            // request.
            void Result(
                Guid request,
                AuctionResultCode code = AuctionResultCode.Accepted)
            {
                Data(
                    AuctionResultSerializer.Serialize(
                        new AuctionResultPacket(
                            request,
                            1,
                            code)));
            }

            // Confirms that exactly one packet left, decodes the last one and checks its bid
            // fields and the client's fresh pending state. It returns the decoded request so later
            // steps can answer with its RequestId.
            AuctionRequestPacket SendBid()
            {
                var sent = peer.Sent.Count;
                Check(
                    client.SendAuctionBid(100) &&
                        peer.Sent.Count == sent + 1,
                    "Bid not sent once");
                Check(
                    AuctionRequestSerializer.TryDeserialize(
                        peer.Sent[^1],
                        out var wire) &&
                        wire.Action == AuctionAction.Bid &&
                        wire.RequestId != Guid.Empty &&
                        wire.AuctionId == 1 &&
                        wire.Amount == 100,
                    "Bid wire payload changed");
                Check(
                    client.HasPendingAuctionBid &&
                        !client.AuctionBidTimedOut &&
                        !client.LastAuctionResult.HasValue,
                    "Bid did not start cleanly");
                return wire;
            }

            Connect();
            var version = client.AuctionVersion;

            // The dispatcher itself ignores unreachable/mismatched origins.
            dispatch(
                new Peer(),
                stateBytes,
                0,
                DeliveryMethod.ReliableOrdered);
            // The right peer is used here, but first the channel is wrong and then the delivery
            // method is wrong.
            dispatch(
                peer,
                stateBytes,
                1,
                DeliveryMethod.ReliableOrdered);
            dispatch(
                peer,
                stateBytes,
                0,
                DeliveryMethod.Sequenced);
            Data(stateBytes[..^1]);
            // A complete packet still has to be dropped while the client is unauthenticated, and
            // again while it is only entering the world.
            Set(
                "CurrentAuthenticationState",
                ClientAuthenticationState.NotAuthenticated);
            Data(stateBytes);
            Set(
                "CurrentAuthenticationState",
                ClientAuthenticationState.Authenticated);
            Set(
                "CurrentWorldState",
                ClientWorldState.EnteringWorld);
            Data(stateBytes);
            Set(
                "CurrentWorldState",
                ClientWorldState.NotInWorld);
            // None of the six deliveries may change the version, store a lot or make a bid
            // possible.
            Check(
                client.AuctionVersion == version &&
                    !client.TryGetAuctionState(out _) &&
                    !client.SendAuctionBid(100),
                "Invalid state packet applied");

            Set("CurrentWorldState", ClientWorldState.InWorld);
            Data(stateBytes);
            // Compares by value: the deserialized state must equal the original packet.
            Check(
                client.AuctionVersion != version &&
                    client.TryGetAuctionState(
                        out var observedState) &&
                    observedState == state,
                "Auction state ignored in world");

            Set("CurrentWorldState", ClientWorldState.NotInWorld);
            Data(stateBytes);
            // Leaving the world keeps the stored lot. Later bids succeed while the world state
            // stays NotInWorld, so from here the stored lot gates SendAuctionBid, and an amount of
            // zero is refused.
            Check(
                client.TryGetAuctionState(
                        out var retainedState) &&
                    retainedState == state &&
                    !client.SendAuctionBid(0),
                "Initial lot/amount validation");

            // A burst after the first bid must stay synchronously
            // guarded and may never fabricate a second active request.
            var active = SendBid();
            var sentBeforeBurst = peer.Sent.Count;
            // The second bid is refused on the spot, and the sent count proves that nothing
            // reached the wire.
            Check(
                !client.SendAuctionBid(200) &&
                    peer.Sent.Count == sentBeforeBurst,
                "Concurrent bid sent");

            version = client.AuctionVersion;
            // First a result with a random request id, then the correct id delivered through each
            // rejected path: foreign peer, channel 1, Sequenced, and a truncated payload.
            Result(Guid.NewGuid());
            var unreferenced = AuctionResultSerializer.Serialize(
                new AuctionResultPacket(
                    active.RequestId,
                    1,
                    AuctionResultCode.Accepted));
            dispatch(
                new Peer(),
                unreferenced,
                0,
                DeliveryMethod.ReliableOrdered);
            dispatch(
                peer,
                unreferenced,
                1,
                DeliveryMethod.ReliableOrdered);
            dispatch(
                peer,
                unreferenced,
                0,
                DeliveryMethod.Sequenced);
            Data(unreferenced[..^1]);
            Check(
                client.AuctionVersion == version &&
                    client.HasPendingAuctionBid &&
                    !client.LastAuctionResult.HasValue,
                "Unrelated/invalid result completed bid");

            // Not timed out at 4 s, timed out at 6 s after the bid
            // submission.  Only its UUID expires, without retry.
            AgeBid(client, 4);
            // Four seconds after submission the bid must still be pending.
            time();
            Check(
                client.HasPendingAuctionBid &&
                    !client.AuctionBidTimedOut,
                "Premature timeout");

            AgeBid(client, 6);
            time();
            // After six seconds the timeout bumps the version exactly once and drops the request
            // and the lot without inventing a result.
            Check(
                !client.HasPendingAuctionBid &&
                    client.AuctionBidTimedOut &&
                    client.AuctionVersion == version + 1 &&
                    !client.LastAuctionResult.HasValue &&
                    !client.TryGetAuctionState(out _) &&
                    !client.SendAuctionBid(100),
                "Timeout fabricated outcome or retained stale lot");

            version = client.AuctionVersion;
            // A second timeout pass and a late reply to the expired request must both be no-ops.
            // The unchanged sent count since the burst shows there was no automatic resend.
            time();
            Result(active.RequestId);
            Check(
                client.AuctionVersion == version &&
                    client.AuctionBidTimedOut &&
                    peer.Sent.Count == sentBeforeBurst,
                "Repeated timeout, late result or automatic retry");

            // A fresh state packet clears the timed-out flag and makes the lot available again.
            Data(stateBytes);
            Check(
                !client.AuctionBidTimedOut &&
                    client.TryGetAuctionState(
                        out observedState),
                "Query did not recover lot");

            // A timed-out old request finding a new session holder must
            // not clear/confirm the new pending bid.
            var newRequest = SendBid();
            Check(
                newRequest.RequestId != active.RequestId,
                "New bid reused expired UUID");
            // A reply to the expired request must leave the new pending bid alone.
            version = client.AuctionVersion;
            Result(active.RequestId);
            Check(
                client.HasPendingAuctionBid &&
                    client.AuctionVersion == version &&
                    !client.LastAuctionResult.HasValue,
                "Old result closed new bid");

            // State arriving before the result keeps the bid pending
            // until the result completes it.
            var previous = state;
            var succeeded = previous with
            {
                HighestBid = 100,
                MinimumNextBid = 200,
                IsLeader = true,
            };
            // The leading state arrives first, yet the bid stays pending until its own result
            // comes in.
            Data(
                AuctionStateSerializer.Serialize(
                    succeeded));
            Check(
                client.HasPendingAuctionBid,
                "State before result prematurely completed bid");
            // The bid is aged past the timeout, but its result is dispatched before time() runs.
            // The version is captured after the result, so the check shows that time() changed
            // nothing.
            AgeBid(client, 6);
            Result(newRequest.RequestId);
            version = client.AuctionVersion;
            time();
            Check(
                !client.HasPendingAuctionBid &&
                    !client.AuctionBidTimedOut &&
                    client.AuctionVersion == version &&
                    client.LastAuctionResult?.RequestId ==
                        newRequest.RequestId &&
                    client.TryGetAuctionState(
                        out observedState) &&
                    observedState.IsLeader,
                "Reply before timeout lost");

            // Resending the same result must not bump the version a second time.
            Result(newRequest.RequestId);
            Check(
                client.AuctionVersion == version,
                "Duplicate result reapplied");

            // Result processed before the lot state is also terminal.
            var laterRequest = SendBid();
            // Result first and state second: the NotCurrent result completes the bid, and the
            // state applied afterwards shows a non-leading lot.
            Result(
                laterRequest.RequestId,
                AuctionResultCode.NotCurrent);
            Data(stateBytes);
            Check(
                !client.HasPendingAuctionBid &&
                    client.LastAuctionResult?.Code ==
                        AuctionResultCode.NotCurrent &&
                    client.TryGetAuctionState(
                        out observedState) &&
                    !observedState.IsLeader,
                "Result before state lost");

            // Disconnect drops the pending bid, the result and the lot.
            var inFlight = SendBid();
            version = client.AuctionVersion;
            // The public Disconnect must clear the bid, the result and the lot, and it must raise
            // the version.
            client.Disconnect();
            Check(
                !client.HasPendingAuctionBid &&
                    !client.AuctionBidTimedOut &&
                    !client.LastAuctionResult.HasValue &&
                    !client.TryGetAuctionState(out _) &&
                    client.AuctionVersion > version,
                "Disconnect retained pending/result state");

            Connect();
            version = client.AuctionVersion;
            // After reconnecting, a reply to the pre-disconnect request must not restore anything
            // or bump the version.
            Result(inFlight.RequestId);
            Check(
                !client.TryGetAuctionState(out _) &&
                    !client.SendAuctionBid(100) &&
                    client.AuctionVersion == version,
                "New session retained old lot/result");

            // A bid that has already timed out is also fully cleared by disconnecting and
            // reconnecting.
            Data(stateBytes);
            SendBid();
            AgeBid(client, 6);
            time();
            client.Disconnect();
            Connect();
            Check(
                !client.AuctionBidTimedOut &&
                    !client.HasPendingAuctionBid &&
                    !client.LastAuctionResult.HasValue &&
                    !client.TryGetAuctionState(out _),
                "Disconnect retained timed-out state");

            GD.Print("PASS auction lifecycle: dispatcher guards, wire, " +
                "pending/timeout, stale/duplicate replies, both " +
                "state/result orders, no retry, public disconnect and " +
                "synthetic new session; offline");
            Quit(0);
        }
        catch (Exception error)
        {
            GD.PushError(
                "FAIL auction pending: " + error);
            // Any exception from a Check or from reflection ends here with exit code 1.
            Quit(1);
        }
        finally
        {
            // Runs on both the pass path and the fail path, after Quit has been requested.
            client.Disconnect();
        }
    }

    /// <summary>
    /// Fake transport that always reports Connected and records every payload. Send throws from
    /// inside the client's send call if auction traffic ever uses a channel other than 0 or a
    /// delivery method other than ReliableOrdered.
    /// </summary>
    private sealed class Peer : IClientTransportPeer
    {
        public ConnectionState ConnectionState =>
            ConnectionState.Connected;
        /// <summary>
        /// Read by SendBid and by the burst and no-retry checks, through counts and the last entry.
        /// </summary>
        public readonly List<byte[]> Sent = new();

        public void Send(
            byte[] data,
            byte channelNumber,
            DeliveryMethod deliveryMethod)
        {
            Check(
                channelNumber == 0 &&
                    deliveryMethod == DeliveryMethod.ReliableOrdered,
                "Auction wire channel changed");
            Sent.Add(data);
        }
    }

    /// <summary>
    /// A custom delegate is needed because ReadOnlySpan&lt;byte&gt; cannot be a generic type
    /// argument of Action. Its parameter list must match DispatchPacket for CreateDelegate to
    /// succeed.
    /// </summary>
    private delegate void Dispatch(
        IClientTransportPeer peer,
        ReadOnlySpan<byte> data,
        byte channel,
        DeliveryMethod delivery);
}
