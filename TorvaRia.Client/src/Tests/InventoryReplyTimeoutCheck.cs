/*
 * Runs a NetworkClient offline to check how its inventory replies time out. A fake peer records
 * each outgoing packet. The private DispatchPacket is bound as a delegate so the test can feed in
 * server replies. The private CheckInventoryReplyTimeout is called directly after the stored
 * Stopwatch timestamps are moved back in time. The test proves that a stalled page load or an
 * unanswered transfer is released only once the wait passes a point between 4 and 6 seconds, and
 * that a late result is ignored. It then proves that a retry gets a fresh id and a rejection
 * unlocks new transfers, and it exits with code 0 on pass or 1 on any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using LiteNetLib;

namespace TorvaRia.Client.Tests;

public partial class InventoryReplyTimeoutCheck : SceneTree
{
    /// <summary>
    /// Matches the parameter list of the private DispatchPacket, so CreateDelegate can bind that
    /// method to the client instance.
    /// </summary>
    private delegate void Dispatch(
        IClientTransportPeer peer,
        ReadOnlySpan<byte> data,
        byte channel,
        DeliveryMethod delivery);

    public InventoryReplyTimeoutCheck() =>
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());

    private static void Check(bool ok, string message)
    {
        if (!ok) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// The null-forgiving lookup turns a renamed field into a NullReferenceException inside the
    /// try, so it is reported as FAIL.
    /// </summary>
    private static FieldInfo Field(string name) =>
        typeof(NetworkClient).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>
    /// Simulates elapsed time without sleeping. For example, seconds 6.0 stores now minus 6 ×
    /// Stopwatch.Frequency ticks, so the next timeout check sees a 6 s wait.
    /// </summary>
    private static void Age(NetworkClient client, string field, double seconds) =>
        typeof(ClientInventoryState).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(client.Inventory, Stopwatch.GetTimestamp() - (long)(Stopwatch.Frequency * seconds));

    public override void _Initialize()
    {
        var client = new NetworkClient();
        // Declared before the try so the local functions below can capture them.
        Peer peer = null!;
        Dispatch dispatch = null!;
        InventoryEntryPacket weapon = default;
        try
        {
            peer = new Peer();
            // The fake peer and the forced Connected and Authenticated states stand in for a real
            // session.
            Field("_serverPeer").SetValue(client, peer);
            SetState("CurrentState", ClientConnectionState.Connected, client);
            SetState("CurrentAuthenticationState", ClientAuthenticationState.Authenticated, client);
            dispatch = typeof(NetworkClient)
                .GetMethod("DispatchPacket", BindingFlags.Instance | BindingFlags.NonPublic)!
                .CreateDelegate<Dispatch>(client);
            var check = typeof(NetworkClient)
                .GetMethod("CheckInventoryReplyTimeout", BindingFlags.Instance | BindingFlags.NonPublic)!
                .CreateDelegate<Action>(client);
            // This is the single entry carried by every page the test dispatches.
            weapon = new InventoryEntryPacket(
                InventoryEntryKind.WeaponModule, 1, 1, 7, 0, -1, 1, -1, 0, 0);
            ClientInventoryState state = client.Inventory;

            // The first query must ask for page 0. A page flagged with more pages must make the
            // client ask for page 1.
            Check(client.SendInventoryQuery() && Index(peer) == 0, "first page not requested");
            Page(0, true);
            Check(state.IsLoading && Index(peer) == 1, "second page not requested");
            int sent = peer.Sent.Count;
            // At 4 s nothing may be resent. At 6 s exactly one new query for page 0 must go out
            // while loading continues.
            Age(client, "_pageWaitStartedTimestamp", 4.0);
            check();
            Check(state.IsLoading && peer.Sent.Count == sent, "page wait expired early");
            Age(client, "_pageWaitStartedTimestamp", 6.0);
            check();
            Check(peer.Sent.Count == sent + 1 && Index(peer) == 0 && state.IsLoading,
                "stalled load not restarted");
            Page(0, false);
            Check(state.IsComplete && state.Entries.Count == 1, "restarted load did not complete");

            sent = peer.Sent.Count;
            // A complete inventory must not be queried again by the timeout check.
            check();
            Check(peer.Sent.Count == sent, "a complete inventory was reloaded");

            sent = peer.Sent.Count;
            // An unequip with ship 0 and config 0 must be refused locally: nothing is sent and no
            // transfer is left pending.
            Check(!client.SendInventoryTransfer(
                    InventoryTransferAction.Unequip, 7, 0, -1, -1, 0) &&
                  peer.Sent.Count == sent && !state.HasPendingTransfer,
                "legacy all-zero unequip was sent");
            Check(client.SendInventoryTransfer(
                    InventoryTransferAction.Unequip, 7, 5, 0, -1, 1), "transfer not sent");
            // Parses the last sent packet to confirm that the wire fields match the arguments. Its
            // RequestId is kept for the late reply below.
            Check(InventoryTransferRequestSerializer.TryDeserialize(
                      peer.Sent[^1], out InventoryTransferRequestPacket sentRequest) &&
                  sentRequest.Action == InventoryTransferAction.Unequip &&
                  sentRequest.ModuleId == 7 && sentRequest.ShipId == 5 &&
                  sentRequest.SlotIndex == 0 && sentRequest.PodSlotIndex == -1 &&
                  sentRequest.ConfigIndex == 1, "unequip wire payload without the exact place");
            // Only one transfer may be pending at a time.
            Check(!client.SendInventoryTransfer(
                    InventoryTransferAction.Unequip, 7, 5, 0, -1, 1), "second transfer while one is pending");
            sent = peer.Sent.Count;
            // The transfer wait uses the same 4 s and 6 s pattern. Expiry clears the pending flag,
            // sets ReplyTimedOut, records no result and sends one query for page 0.
            Age(client, "_transferStartedTimestamp", 4.0);
            check();
            Check(state.HasPendingTransfer && peer.Sent.Count == sent, "transfer wait expired early");
            Age(client, "_transferStartedTimestamp", 6.0);
            check();
            Check(!state.HasPendingTransfer && state.ReplyTimedOut &&
                  state.LastTransferResult == null,
                "expired transfer still pending or given an invented outcome");
            Check(peer.Sent.Count == sent + 1 && Index(peer) == 0,
                "inventory not re-read after the lost reply");

            // A result carrying the expired id must change nothing and send nothing.
            Dispatch(InventoryTransferResultSerializer.Serialize(
                new InventoryTransferResultPacket(
                    sentRequest.RequestId, true, InventoryTransferRejectReason.None)));
            Check(state.LastTransferResult == null && peer.Sent.Count == sent + 1,
                "late result applied");
            // Completes the re-read that the timeout started.
            Page(0, false);

            Check(client.SendInventoryTransfer(
                      InventoryTransferAction.Unequip, 7, 5, 0, -1, 1),
                  "no transfer after the timeout");
            // The new request must use a different id, and sending it clears ReplyTimedOut.
            Check(InventoryTransferRequestSerializer.TryDeserialize(
                      peer.Sent[^1], out InventoryTransferRequestPacket retryRequest) &&
                  retryRequest.RequestId != sentRequest.RequestId &&
                  !state.ReplyTimedOut, "new transfer reused the expired id");
            // A rejection must release the pending transfer, record a non-accepted result and
            // allow the next send.
            Dispatch(InventoryTransferResultSerializer.Serialize(
                new InventoryTransferResultPacket(
                    retryRequest.RequestId, false,
                    InventoryTransferRejectReason.Rejected)));
            Check(!state.HasPendingTransfer && state.LastTransferResult != null &&
                  !state.LastTransferResult!.Value.Accepted, "throttled rejection did not unlock");
            Check(client.SendInventoryTransfer(
                      InventoryTransferAction.Unequip, 7, 5, 0, -1, 1),
                  "no transfer after a rejection");

            GD.Print(
                "PASS inventory reply timeout: stalled page reload, lost transfer result " +
                "unlocks after 5 s and re-reads, no early expiry, no retry, late result " +
                "ignored, throttled rejection unlocks; offline");
            Quit(0);
        }
        catch (Exception error)
        {
            GD.PushError("FAIL inventory reply timeout: " + error);
            Quit(1);
        }
        finally
        {
            // Runs after both the pass and fail paths, because Quit does not stop execution here.
            client.Disconnect();
        }

        void SetState(string name, object value, NetworkClient client) =>
            typeof(NetworkClient).GetProperty(name)!.SetValue(client, value);

        void Dispatch(byte[] data)
        {
            dispatch(peer, data, 0, DeliveryMethod.ReliableOrdered);
        }

        void Page(ushort index, bool more)
        {
            Dispatch(InventoryPageSerializer.Serialize(
                new InventoryPagePacket(index, more, new[] { weapon })));
        }

        // Fails unless the most recent packet is an inventory query, then returns the page it
        // asked for.
        ushort Index(Peer peer)
        {
            Check(InventoryQueryRequestSerializer.TryDeserialize(
                      peer.Sent[^1], out InventoryQueryRequestPacket request),
                "last packet is not an inventory query");
            return request.PageIndex;
        }
    }

    /// <summary>
    /// Always reports Connected and appends each sent buffer in order, so Sent[^1] is the newest
    /// packet.
    /// </summary>
    private sealed class Peer : IClientTransportPeer
    {
        public readonly List<byte[]> Sent = [];

        public ConnectionState ConnectionState => ConnectionState.Connected;

        public void Send(byte[] data, byte channelNumber, DeliveryMethod deliveryMethod) =>
            Sent.Add(data);
    }
}
