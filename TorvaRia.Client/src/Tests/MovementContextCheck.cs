/*
 * Runs as a Godot SceneTree script that drives NetworkClient's movement gating through a scripted
 * series of server messages, with no real transport. Reflection puts a recording fake peer into
 * the client, sets its connection, login, world, player and sector properties, and binds private
 * packet handlers as delegates, so serialized packets can be fed straight in. After each message
 * it checks whether movement input, move-to requests and move-to retries are refused or sent,
 * decoding the last recorded packet to compare its context epoch. All steps share one client and
 * one Sent list, so their order matters: each expectation depends on the epoch, sector and ship
 * state left by earlier steps. A failed check throws, which ends the run with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using LiteNetLib;
using Vector3 = System.Numerics.Vector3;

namespace TorvaRia.Client.Tests;

/// <summary>Check the client-side movement context without server transport.</summary>
public partial class MovementContextCheck : SceneTree
{
    public MovementContextCheck()
    {
        // Sets the NetworkService autoload setting to an empty value before the tree starts, so
        // the check builds and drives its own client instead.
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    /// <summary>
    /// Every assertion goes through here; the exception is caught in _Initialize, which turns it
    /// into a failing exit.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    public override void _Initialize()
    {
        var client = new NetworkClient();
        // Writes a property of the client by name through reflection, so the test can place the
        // client in the connected, authenticated, in-world state without a handshake.
        void Property(string name, object value)
        {
            typeof(NetworkClient).GetProperty(name)!.SetValue(client, value);
        }
        // Turns a private instance handler into a Handler bound to this client; the method must
        // match Handler's peer-and-span signature or CreateDelegate throws.
        Handler Bind(string name)
        {
            var method = typeof(NetworkClient).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
            return method.CreateDelegate<Handler>(client);
        }
        // Both send paths must refuse at once; an && stops early, so the target request is only
        // tried when the input was refused.
        void Blocked(string message) => Check(
            !client.SendMovementInput(1f, 0f, 0f) && !client.SendMoveToRequest(10f, 20f),
            message);
        try
        {
            var peer = new Peer();
            // The fake peer replaces the server connection, so every packet the client sends lands
            // in peer.Sent.
            typeof(NetworkClient).GetField(
                "_serverPeer",
                BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(client, peer);
            var context = Bind("HandleMovementContext");
            var gateTravel = Bind("HandleGateTravelResult");
            var lifecycle = Bind("HandleShipLifecycle");
            // Retry is the third independent path guarded by the context and gates.
            var retry = typeof(NetworkClient).GetMethod(
                    "RetryLatestMoveToRequest",
                    BindingFlags.Instance | BindingFlags.NonPublic)!
                .CreateDelegate<Action>(client);
            // The live retry history is fetched so RetryGuard can seed and clear it directly.
            var history = (ClientMoveToHistory)typeof(NetworkClient).GetField(
                "_moveToHistory",
                BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(client)!;

            Property("CurrentState", ClientConnectionState.Connected);
            Property("CurrentAuthenticationState", ClientAuthenticationState.Authenticated);
            Property("CurrentWorldState", ClientWorldState.InWorld);
            Property("PlayerEntityId", 42u);
            Property("CurrentSectorId", SectorId.S1_1);
            // Feeds a movement-context packet for the given epoch; the defaults match the client's
            // own player 42 and sector 1-1, so a bare SendContext(n) is the valid case.
            void SendContext(ulong epoch, SectorId sector = SectorId.S1_1, uint owner = 42)
            {
                var bytes = MovementContextSerializer.Serialize(
                    new MovementContextPacket(owner, epoch, sector, 10));
                context(peer, bytes);
            }
            // Seeds one history entry, calls the retry, then expects exactly one new MoveTo packet
            // carrying the given epoch, or no new packet when retry should be refused.
            void RetryGuard(ulong epoch, bool allowed)
            {
                history.Clear();
                // Frequency / 10 is a tenth of a second in Stopwatch ticks, so the seeded entry is
                // dated 100 ms in the past.
                var completedTimestamp = Stopwatch.GetTimestamp() -
                                         Stopwatch.Frequency / 10;
                Check(history.TryRecordSent(100, 10f, 20f, 10UL, completedTimestamp),
                      "Retry seed");
                var before = peer.Sent.Count;
                retry();
                Check(allowed
                          ? peer.Sent.Count == before + 1 &&
                            MoveToRequestSerializer.TryDeserialize(
                                peer.Sent[^1], out var retriedPacket) &&
                            retriedPacket!.MovementContextEpoch == epoch
                          : peer.Sent.Count == before,
                      "Retry context/gate guard");
                // Clearing again keeps the seeded entry from being retried by later steps.
                history.Clear();
            }

            // Right after the client state is set, and before any context packet, both send paths
            // must still be refused.
            Blocked("Movement allowed before server context");
            // Neither packet may unlock movement: owner 99 is not PlayerEntityId 42, and 1-2 is
            // not the current sector 1-1.
            SendContext(1, SectorId.S1_1, 99);
            SendContext(1, SectorId.S1_2);
            Blocked("Invalid owner/sector unlocked movement");
            // A packet matching owner 42 and sector 1-1 is the first that unlocks movement, with
            // epoch 1.
            SendContext(1);
            Check(client.SendMovementInput(1f, 0f, 0f), "Initial movement blocked");
            var movement = MovementInputSerializer.TryDeserialize(
                peer.Sent[^1],
                out var movementPacket);
            Check(movement && movementPacket!.MovementContextEpoch == 1, "Input missed epoch");
            Check(client.SendMoveToRequest(10, 20), "Initial target blocked");
            var target = MoveToRequestSerializer.TryDeserialize(
                peer.Sent[^1],
                out var targetPacket);
            Check(target && targetPacket!.MovementContextEpoch == 1, "Target missed epoch");
            Check(client.SendGateTravelRequest(GateCatalog.Between(SectorId.S1_1, SectorId.S1_2)),
                  "Gate not sent");
            // A pending gate request does not lock movement; input keeps going out with epoch 1.
            Check(client.SendMovementInput(1f, 0f, 0f) &&
                  MovementInputSerializer.TryDeserialize(peer.Sent[^1], out movementPacket) &&
                  movementPacket!.MovementContextEpoch == 1,
                  "Movement blocked during the gate charge");
            Check(client.SendMoveToRequest(10f, 20f), "Target blocked during the gate charge");
            SendContext(1);
            RetryGuard(1, true);
            // A rejected gate result (TooFar, staying in 1-1) must lock movement until a fresh
            // context packet arrives.
            gateTravel(peer, GateTravelResultSerializer.Serialize(
                new GateTravelResultPacket(
                    GateCatalog.Between(SectorId.S1_1, SectorId.S1_2),
                    SectorId.S1_1,
                    false,
                    GateTravelRejectReason.TooFar,
                    11,
                    Vector3.Zero)));
            Blocked("Rejected gate resumed before metadata");
            // After a rejection the same epoch 1 is accepted again, unlike after an accepted gate.
            SendContext(1);
            Check(client.SendMoveToRequest(10f, 20f), "Rejected gate did not resume");
            Check(client.SendGateTravelRequest(
                GateCatalog.Between(SectorId.S1_1, SectorId.S1_2)),
                "Second gate not sent");
            var ownPods = new TorvaRia.Shared.Packets.ShipPodEntry[]
                { new(0, 5003, 3) };
            var ownPodsPacket = new TorvaRia.Shared.Packets.ShipPodsPacket(
                42u, ownPods, "standard_array");
            Bind("HandleShipPods")(
                peer, TorvaRia.Shared.Serialization.ShipPodsSerializer.Serialize(ownPodsPacket));
            // Remote pods for entity 77 are written straight into the private dictionary so the
            // gate can be shown to drop them.
            var shipPods = (Dictionary<uint, TorvaRia.Shared.Packets.ShipPodEntry[]>)typeof(NetworkClient).GetField(
                "_shipPods",
                BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(client)!;
            shipPods[77u] = new TorvaRia.Shared.Packets.ShipPodEntry[]
                { new(1, 5003, 1) };
            Check(client.TryGetShipPods(42u, out var pods) && pods.Length == 1,
                  "Own pods not stored");
            // An accepted gate moves the player to sector 1-2; own pods (level 3) must survive,
            // remote entries must be removed.
            gateTravel(peer, GateTravelResultSerializer.Serialize(
                new GateTravelResultPacket(
                    GateCatalog.Between(SectorId.S1_1, SectorId.S1_2),
                    SectorId.S1_2,
                    true,
                    GateTravelRejectReason.None,
                    12,
                    Vector3.Zero)));
            Check(client.TryGetShipPods(42u, out pods) &&
                  pods.Length == 1 && pods[0].Level == 3,
                  "Own Wing-Pods lost after the gate");
            Check(!shipPods.ContainsKey(77u), "Remote Wing-Pods kept after the gate");
            // After an accepted gate the old epoch 1, even for the new sector, must not unlock
            // movement; only the higher epoch 2 does.
            SendContext(1, SectorId.S1_2);
            Blocked("Accepted gate reused epoch");
            SendContext(2, SectorId.S1_2);
            Check(client.SendMovementInput(1f, 0f, 0f) &&
                  MovementInputSerializer.TryDeserialize(peer.Sent[^1], out movementPacket) &&
                  movementPacket!.MovementContextEpoch == 2,
                  "Gate epoch not used");
            // A Wreck lifecycle state for the player locks movement even though the current
            // context is sent again.
            lifecycle(peer, ShipLifecycleSerializer.Serialize(new ShipLifecyclePacket(
                42, ShipLifecycleState.Wreck, 13, 0, 0, 0, RespawnFreeReason.None)));
            SendContext(2, SectorId.S1_2);
            Blocked("Wreck moved");
            // Returning to Active stands for the respawn; like the gate, it requires an epoch
            // above 2.
            lifecycle(peer, ShipLifecycleSerializer.Serialize(new ShipLifecyclePacket(
                42, ShipLifecycleState.Active, 113, 0,
                173, 0,
                RespawnFreeReason.None)));
            SendContext(2, SectorId.S1_2);
            Blocked("Respawn reused epoch");
            SendContext(3, SectorId.S1_2);
            Check(client.SendMoveToRequest(10f, 20f) &&
                  MoveToRequestSerializer.TryDeserialize(peer.Sent[^1], out targetPacket) &&
                  targetPacket!.MovementContextEpoch == 3,
                  "Respawn epoch not used");
            RetryGuard(3, true);
            // A late context with epoch 1 must be ignored: movement stays unlocked and still
            // carries epoch 3.
            SendContext(1, SectorId.S1_2);
            Check(client.SendMovementInput(1f, 0f, 0f) &&
                  MovementInputSerializer.TryDeserialize(peer.Sent[^1], out movementPacket) &&
                  movementPacket!.MovementContextEpoch == 3,
                  "Stale context replaced current epoch");
            // Disconnecting must drop the context so both send paths refuse again.
            client.Disconnect();
            Blocked("Disconnect preserved movement");
            GD.Print("PASS movement context: owner/sector, initial wait, " +
                     "movement during the gate charge, gate accepted/rejected, " +
                     "own Wing-Pods kept through the gate, stale metadata, " +
                     "wreck/respawn, serialized epochs, disconnect; synthetic transport");
            Quit();
        }
        catch (Exception ex)
        {
            // Any exception, including a failed Check, lands here and ends the run with exit code
            // 1.
            GD.PushError("FAIL movement context: " + ex);
            Quit(1);
        }
        finally
        {
            // Runs on both the pass and fail paths; in the pass case the client was already
            // disconnected above.
            client.Disconnect();
        }
    }

    /// <summary>
    /// A dedicated delegate type is used because the handlers take a ReadOnlySpan&lt;byte&gt;
    /// parameter.
    /// </summary>
    private delegate void Handler(
        IClientTransportPeer peer,
        ReadOnlySpan<byte> data);

    /// <summary>
    /// The client only reads the state and records the transmitted packet.
    /// </summary>
    private sealed class Peer : IClientTransportPeer
    {
        /// <summary>
        /// Always reports Connected, so the client's state checks never see a dropped link.
        /// </summary>
        public ConnectionState ConnectionState => ConnectionState.Connected;
        /// <summary>
        /// Every sent payload is appended in order; tests read the newest one with Sent[^1].
        /// </summary>
        public readonly List<byte[]> Sent = new();

        /// <summary>
        /// The channel and delivery method are ignored; only the bytes are kept.
        /// </summary>
        public void Send(
            byte[] data,
            byte channelNumber,
            DeliveryMethod deliveryMethod)
            => Sent.Add(data);
    }
}
