/*
 * Drives one headless Godot client through an end-to-end missile lifecycle check against a live
 * server. Two processes run it side by side, one launching and one observing, and they coordinate
 * through marker files in a shared directory. _Process advances a Phase state machine once per
 * frame: connect, log in, pick a faction, enter the world, load the real PostLoginScreen, get into
 * position at a fixed distance from a target, press the missile ammo slot, then wait for the spawn
 * and despawn events the scenario calls for. The network callbacks OnSpawn and OnDespawn set flags
 * that the phases poll, and private scene and client fields are read or written through
 * reflection. A failed Check or the 25-second deadline throws, which _Process catches before
 * quitting with exit code 1.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Vector3 = System.Numerics.Vector3;

namespace TorvaRia.Client.Tests;

public partial class MissileNetworkLifecycleCheck : SceneTree
{
    /// <summary>
    /// Current step of the state machine; a phase that is not yet satisfied breaks and is
    /// re-evaluated on the next frame.
    /// </summary>
    private Phase _phase;
    /// <summary>
    /// Millisecond tick taken in _Initialize; the 25000 ms deadline in _Process is measured from
    /// it.
    /// </summary>
    private ulong _started;
    /// <summary>
    /// Tick at which the lifecycle transition completed; Cleanup waits at least 1200 ms after it
    /// before asserting.
    /// </summary>
    private ulong _ended;
    private bool _attacker;
    /// <summary>
    /// True only for the target-lost scenario, where the target is the peer player rather than an
    /// NPC and the despawn reason expected is TargetLost.
    /// </summary>
    private bool _targetDisconnect;
    private string _scenario = "";
    /// <summary>
    /// Tick at which the gate charge began; End requires at least 1900 ms to have passed before the
    /// sector change counts.
    /// </summary>
    private ulong _chargeStarted;
    private int _initialAmmo;
    private string _directory = "";
    /// <summary>
    /// Missile entity id from the first spawn packet; the impact handler and OnDespawn ignore
    /// packets for any other id.
    /// </summary>
    private uint _missile;
    private uint _attackerId;
    private uint _target;
    /// <summary>
    /// Set by network callbacks and polled by the phases; _launchAudioActive becomes true only
    /// inside OnSpawn.
    /// </summary>
    private bool _spawnSeen, _despawnSeen, _impactSeen, _launchAudioActive;
    private PostLoginScreen? _screen;
    private MissileVisualEffects? _effects;
    private IReadOnlyList<AudioStreamPlayer>? _voices;
    /// <summary>
    /// _capturePending is true while Capture awaits a drawn frame, and Cleanup holds until it
    /// clears.
    /// </summary>
    private bool _render, _capturePending;
    /// <summary>
    /// Holds an exception from the async void Capture, which has no caller to receive it, so the
    /// next _Process call rethrows it.
    /// </summary>
    private Exception? _captureError;
    private Vector3 _resumeOrigin;
    /// <summary>
    /// Offset along -X from the target; Positioning accepts distances in [520, 600) and Configured
    /// requires 560 within 0.1.
    /// </summary>
    private const float LaunchDistance = 560f;
    private const float LaunchDistanceTolerance = 40f;
    /// <summary>
    /// Next move-to sequence read from the client just before the resume request; MovementResume
    /// expects exactly this value to be acknowledged.
    /// </summary>
    private uint _resumeSequence;
    private ulong _resumeTick;

    public override void _Initialize()
    {
        // Role, scenario, expected ammunition and marker directory all come from the environment;
        // Required throws on any variable that is unset or empty.
        _started = Time.GetTicksMsec();
        _attacker = Required("DGW_TEST_G7_ROLE") == "attacker";
        _scenario = Required("DGW_TEST_G7_SCENARIO");
        _targetDisconnect = _scenario == "target-lost";
        _initialAmmo = int.Parse(Required("DGW_TEST_EXPECT_AMMO"));
        _directory = Required("DGW_TEST_G7_DIRECTORY");
        _render = System.Environment.GetEnvironmentVariable("DGW_TEST_G7_RENDER") == "1";
        if (_render)
        {
            int width = int.Parse(Required("DGW_TEST_G7_WIDTH"));
            // Height is width * 9 / 16 with integer division, e.g. 1280 gives 720 and 1000 gives
            // 562.
            Root.Size = new Vector2I(width, width * 9 / 16);
            // Content scale matches the window so the captured texture is laid out at the
            // requested resolution.
            Root.ContentScaleSize = Root.Size;
        }
    }

    /// <summary>
    /// Returning true ends the main loop; false keeps it running for another frame.
    /// </summary>
    public override bool _Process(double delta)
    {
        try
        {
            Check(Time.GetTicksMsec() - _started < 25000, "G7 deadline in " + _phase);
            if (_captureError != null) throw _captureError;
            var client = Root.GetNode<NetworkService>("NetworkService").Client;
            switch (_phase)
            {
                case Phase.Connect:
                    // Reconnect is called on every frame of this phase until the client reports a
                    // connection.
                    Root.GetNode<NetworkService>("NetworkService").Reconnect();
                    if (!client.IsConnected) break;
                    Check(client.SendLoginRequest(Required("DGW_TEST_ACCOUNT"), Required("DGW_TEST_ACCOUNT_PASSWORD")), "login intention");
                    _phase = Phase.Login;
                    break;
                case Phase.Login:
                    if (!client.IsAuthenticated) break;
                    _phase = Phase.Faction;
                    break;
                case Phase.Faction:
                    // Until the account faction is known, or after choosing FactionId.One, this phase
                    // repeats on the next frame.
                    if (!client.TryGetAccountFaction(out var account)) break;
                    if (account.Faction == FactionId.None)
                    {
                        Check(client.SendChooseFactionRequest(FactionId.One), "faction intention");
                        break;
                    }

                    Check(account.Faction == FactionId.One && client.SendEnterWorldRequest(), "world intention");
                    _phase = Phase.World;
                    break;
                case Phase.World:
                    // Waits for both world entry and the first ammunition state, which must equal
                    // the expected count.
                    if (!client.IsInWorld || !client.TryGetMissileAmmoState(out var ammo)) break;
                    Check(ammo.Ammunition == _initialAmmo, "initial G7 ammunition");
                    _screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
                    _screen.SettingsFilePath = Required("DGW_TEST_SETTINGS_PATH");
                    Root.AddChild(_screen);
                    // Pulls the screen's private effects node so spawn and cleanup can be checked
                    // against the real scene.
                    _effects = Field<MissileVisualEffects>("_missileEffects");
                    _voices = GameAudio.Instance.EffectPlayers;
                    // Before any launch the effect player pool may hold at most 12 players and no
                    // missile effect may be active.
                    Check(_voices.Count <= 12 && _effects.EffectCount == 0, "initial budgets");
                    // Handlers are attached only after _effects is set, because OnSpawn
                    // dereferences it.
                    client.MissileSpawnReceived += OnSpawn;
                    client.MissileDespawnReceived += OnDespawn;
                    client.MissileImpactReceived += packet =>
                    {
                        if (packet.MissileEntityId == _missile) _impactSeen = true;
                    };
                    // Publishes this client's entity id under its role's ready marker so the peer
                    // can target it.
                    Mark(_attacker ? "attacker-ready" : "observer-ready", client.PlayerEntityId.ToString());
                    _phase = Phase.Ready;
                    break;
                case Phase.Ready:
                    // Gate and wreck wait for an externally written setup-ready marker and then
                    // continue in Configured.
                    if (_scenario is "gate" or "wreck")
                    {
                        if (TryReadMark("setup-ready", out _)) _phase = Phase.Configured;
                        break;
                    }
                    // In the other scenarios the observer does no positioning and goes straight to
                    // End to wait for spawn and despawn.
                    if (!_attacker)
                    {
                        _phase = Phase.End;
                        break;
                    }
                    // The launching side waits for the observer's marker, which carries its entity
                    // id, and for its own first position snapshot.
                    if (!TryReadMark("observer-ready", out var observerText)) break;
                    var player = client.LocalPlayerSpatialState;
                    if (player == null || !player.HasSnapshot) break;
                    if (_targetDisconnect)
                    {
                        // In target-lost the observer is the target, and its entity id comes from
                        // its marker.
                        _target = uint.Parse(observerText);
                        if (!client.TryGetRemotePlayerSpatialState(_target, out var observer)
                            || !observer.SnapshotBuffer.TryGetLatest(out var observerSample)) break;
                        // Moves to 560 units on the -X side of the target at the same Z.
                        Check(client.SendMoveToRequest(observerSample.Position.X - LaunchDistance, observerSample.Position.Z),
                            "PvP positioning intention");
                    }
                    else
                    {
                        // Only Active, Aggressive NPCs that have a snapshot count. best is set
                        // only when the current nearest one lies within 600.
                        uint best = 0, nearest = 0;
                        float nearestDistance = float.MaxValue;
                        Vector3 nearestPosition = default;
                        foreach (var npc in client.Npcs.Values)
                        {
                            if (!npc.TryGetState(out var state) || state.State != NpcLifecycleState.Active
                                || state.Type != NpcType.Aggressive
                                || !npc.SnapshotBuffer.TryGetLatest(out var sample)) continue;

                            float distance = Vector3.Distance(player.Position, sample.Position);
                            if (distance >= nearestDistance) continue;
                            nearest = npc.NpcEntityId;
                            nearestDistance = distance;
                            nearestPosition = sample.Position;
                            // Example: if the nearest NPC is at 700, best stays 0 and the client
                            // moves toward it; the search repeats next frame and picks it once it
                            // is inside 600.
                            if (distance < 600f) best = npc.NpcEntityId;
                        }
                        if (best == 0)
                        {
                            if (nearest != 0)
                                Check(client.SendMoveToRequest(nearestPosition.X, nearestPosition.Z), "approach intention");
                            break;
                        }
                        // The chosen NPC's latest sample is read again to compute the launch spot
                        // 560 units along -X from it.
                        Check(client.Npcs[best].SnapshotBuffer.TryGetLatest(out var targetSample), "target position");
                        _target = best;
                        Check(client.SendMoveToRequest(targetSample.Position.X - LaunchDistance, targetSample.Position.Z),
                            "authoritative positioning intention");
                    }
                    _phase = Phase.Positioning;
                    break;
                case Phase.Configured:
                    // Each side reads the other role's ready marker to learn the target id.
                    if (!TryReadMark(_attacker ? "observer-ready" : "attacker-ready", out var targetText)) break;
                    _target = uint.Parse(targetText);
                    var setupPlayer = client.LocalPlayerSpatialState;
                    // Setup must already have placed the two ships between 559.9 and 560.1 apart;
                    // until then this phase keeps waiting.
                    if (setupPlayer == null || !setupPlayer.HasSnapshot
                        || !client.TryGetRemotePlayerSpatialState(_target, out var configuredTarget)
                        || !configuredTarget.SnapshotBuffer.TryGetLatest(out var configuredSample)
                        || Math.Abs(Vector3.Distance(setupPlayer.Position, configuredSample.Position)
                            - LaunchDistance) > 0.1f) break;
                    // The observer reports that it is positioned and then waits in End.
                    if (!_attacker)
                    {
                        Mark("observer-positioned", "ready");
                        _phase = Phase.End;
                        break;
                    }
                    if (!TryReadMark("observer-positioned", out _)) break;
                    // The combat target is written straight into the screen's private selection
                    // field.
                    SetField("_selectedCombatTargetId", _target);
                    if (_scenario == "gate")
                    {
                        GateDefinition gate = default;
                        GateCatalog.TryGet(GateCatalog.Between(SectorId.S1_1, SectorId.S1_2), out gate);
                        // Waits until the player is inside the activation radius of the S1_1–S1_2
                        // gate.
                        if (!gate.IsWithinActivationRadius(setupPlayer.Position)) break;
                        // Calls the screen's private gate-travel method, as its own UI would, then
                        // confirms that this gate is now charging.
                        typeof(PostLoginScreen).GetMethod("TrySendNearestGateTravel", BindingFlags.Instance | BindingFlags.NonPublic)!
                            .Invoke(_screen, null);
                        Check(Field<GateId>("_chargingGateId") == gate.Id, "real gate charge started");
                        _chargeStarted = Time.GetTicksMsec();
                        _phase = Phase.Charging;
                    }
                    else
                    {
                        LaunchFromScene(client);
                    }
                    break;
                case Phase.Charging:
                    // The sector must stay S1_1 for the whole charge.
                    Check(client.CurrentSectorId == SectorId.S1_1, "no travel before charge ends");
                    var visuals = Field<SectorGateVisuals>("_sectorGateVisuals");
                    // Reads the gate visuals' private charge effect; a null value means the charge
                    // was cancelled, which fails the check.
                    var charge = (GateChargeEffect?)typeof(SectorGateVisuals).GetField("_charge", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(visuals);
                    Check(charge != null, "charge not cancelled before launch");
                    // The launch waits until 1.85 of charge has elapsed, so the missile is in
                    // flight when the charge completes.
                    if (charge!.Elapsed >= 1.85) LaunchFromScene(client);
                    break;
                case Phase.Positioning:
                    var localSpatial = client.LocalPlayerSpatialState;
                    if (localSpatial == null || !localSpatial.HasSnapshot) break;
                    Vector3 targetPosition;
                    if (_targetDisconnect)
                    {
                        if (!client.TryGetRemotePlayerSpatialState(_target, out var remote)
                            || !remote.SnapshotBuffer.TryGetLatest(out var sample)) break;
                        targetPosition = sample.Position;
                    }
                    else
                    {
                        if (!client.Npcs.TryGetValue(_target, out var npc)
                            || !npc.SnapshotBuffer.TryGetLatest(out var sample)) break;
                        targetPosition = sample.Position;
                    }
                    float targetDistance = Vector3.Distance(localSpatial.Position, targetPosition);
                    // At 600 or more it re-approaches. Below 520, or while still moving, it waits,
                    // so a launch happens only when stationary within [520, 600).
                    if (targetDistance >= 600f)
                    {
                        Check(client.SendMoveToRequest(targetPosition.X - LaunchDistance, targetPosition.Z),
                            "re-approach intention");
                        break;
                    }
                    if (targetDistance < 520f || localSpatial.Velocity.Length() > 0.01f) break;
                    // A player target goes into the combat selection field and an NPC target into
                    // the NPC selection field.
                    SetField(_targetDisconnect ? "_selectedCombatTargetId" : "_selectedNpcTargetId", _target);
                    LaunchFromScene(client);
                    break;
                case Phase.Launch:
                    if (!_spawnSeen) break;
                    // After the spawn, the last launch result must be Accepted for that same
                    // missile, and the ammunition must have dropped by exactly one.
                    Check(client.LastMissileLaunchResult is { Status: MissileLaunchStatus.Accepted } result
                        && result.MissileEntityId == _missile && client.TryGetMissileAmmoState(out var after)
                        && after.Ammunition == _initialAmmo - 1, "accepted launch and authoritative spend");
                    // Target-lost, gate and wreck end their flight elsewhere. The default scenario
                    // disconnects this client while the missile is still flying.
                    if (_targetDisconnect || _scenario is "gate" or "wreck")
                    {
                        _phase = Phase.End;
                        break;
                    }
                    Check(!_impactSeen && _effects != null && _effects.EffectCount == 1, "missile still in flight before disconnect");
                    client.Disconnect();
                    _ended = Time.GetTicksMsec();
                    _phase = Phase.Cleanup;
                    break;
                case Phase.End:
                    Check(!_impactSeen, "interrupted missile must not impact before lifecycle transition");
                    // In target-lost the observer is the missile's target, and it disconnects
                    // itself once it has seen the spawn.
                    if (_targetDisconnect && !_attacker && _spawnSeen)
                    {
                        client.Disconnect();
                        _ended = Time.GetTicksMsec();
                        _phase = Phase.Cleanup;
                        break;
                    }
                    // Every remaining path waits for the despawn of the tracked missile.
                    if (!_despawnSeen) break;
                    if (_scenario == "gate" && _attacker)
                    {
                        // In gate the launching side also waits to arrive in S1_2 and checks that
                        // the travel result names this gate.
                        if (client.CurrentSectorId != SectorId.S1_2) break;
                        Check(client.LastGateTravelResult is { Accepted: true } travel
                            && travel.GateId == GateCatalog.Between(SectorId.S1_1, SectorId.S1_2),
                            "actual gate travel accepted");
                        Check(Time.GetTicksMsec() - _chargeStarted >= 1900, "charge completed before transport");
                    }
                    // A wreck attacker waits until its own ship is reported Wreck.
                    if (_scenario == "wreck" && _attacker
                        && (!client.TryGetShipLifecycle(client.PlayerEntityId, out var ship)
                            || ship.State != ShipLifecycleState.Wreck)) break;
                    Check(_spawnSeen && !_impactSeen, "observer receives despawn after spawn, without impact");
                    _ended = Time.GetTicksMsec();
                    _phase = Phase.Cleanup;
                    break;
                case Phase.Cleanup:
                    // Holds for at least 1200 ms after the transition, and while a render capture
                    // is still pending.
                    if (Time.GetTicksMsec() - _ended < 1200 || _capturePending) break;
                    if (_attacker)
                    {
                        // The launching side must see the same missile id in the observer's spawn
                        // marker.
                        if (!TryReadMark("observer-spawn", out var observedMissile)) break;
                        Check(observedMissile == _missile.ToString(), "same missile observed");
                    }
                    // The effects node keeps its 16 pooled children, and none of them may remain
                    // active.
                    Check(_effects != null && _effects.EffectCount == 0 && _effects.GetChildCount() == 16,
                        "no active missile/trail/flash after network lifecycle");
                    // No effect player may still be playing, and launch audio must have been
                    // recorded during the spawn.
                    Check(_voices!.All(voice => !voice.Playing) && _launchAudioActive,
                        "launch voice activated, no retained voices after cleanup");
                    // The respawn request can be sent on every Cleanup frame for as long as the
                    // client allows it.
                    if (_scenario == "wreck" && _attacker && client.IsLocalShipDestroyed
                        && client.CanRequestRespawn)
                    {
                        client.SendRespawnRequest();
                    }
                    // In wreck both sides wait until the launching ship's lifecycle is back to
                    // Active.
                    if (_scenario == "wreck"
                        && (!client.TryGetShipLifecycle(_attackerId, out var restored)
                            || restored.State != ShipLifecycleState.Active)) break;
                    // The `is "gate" or "wreck"` pattern applies only to _scenario, so this branch
                    // runs just for the launching side in those two scenarios.
                    if (_attacker && _scenario is "gate" or "wreck")
                    {
                        var local = client.LocalPlayerSpatialState;
                        // Sends zero movement input first, then records the position, server tick
                        // and next move-to sequence as the baseline.
                        if (local == null || !local.HasSnapshot || !client.SendMovementInput(0, 0, 0)) break;
                        _resumeOrigin = local.Position;
                        _resumeTick = local.ServerTick;
                        _resumeSequence = (uint)typeof(NetworkClient).GetField("_nextMoveToRequestSequence",
                            BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(client)!;
                        // A 2-unit step along X; its sign depends on whether the origin X is below
                        // 8497.
                        float aimX = _resumeOrigin.X < 8497f ? 2 : -2;
                        Check(client.SendMoveToRequest(_resumeOrigin.X + aimX, _resumeOrigin.Z),
                            "post-transition movement intention");
                        _phase = Phase.MovementResume;
                        break;
                    }
                    return Finish();
                case Phase.MovementResume:
                    var history = (ClientMoveToHistory)typeof(NetworkClient).GetField("_moveToHistory",
                        BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(client)!;
                    var resumed = client.LocalPlayerSpatialState;
                    // Resumption counts only with a newer server tick, an acknowledgement of
                    // exactly the recorded sequence, at least 1.9 of the 2 units covered, and the
                    // ship at rest again.
                    if (resumed == null || !resumed.HasSnapshot || resumed.ServerTick <= _resumeTick
                        || !history.HasAcknowledgement || history.LastAcknowledgedSequence != _resumeSequence
                        || Vector3.Distance(resumed.Position, _resumeOrigin) < 1.9f
                        || resumed.Velocity.Length() > 0.01f) break;
                    GD.Print("PASS STAB-2 Godot WSS: " + _scenario
                        + ", movement resumed with owner ACK=" + _resumeSequence
                        + " and authoritative displacement");
                    return Finish();
            }
        }
        catch (Exception error)
        {
            GD.PushError("FAIL G7 Godot scene: " + error);
            Quit(1);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Prints the pass summary and quits normally; returning true stops the main loop.
    /// </summary>
    private bool Finish()
    {
        GD.Print("PASS G7 Godot scene: " + (_attacker ? "attacker" : "observer") + " scenario=" + _scenario
            + " missile=" + _missile + " attacker=" + _attackerId
            + " spawn/trail, launch voice activation and cleanup; no visual/listening assessment");
        Quit();
        return true;
    }

    /// <summary>
    /// Launches through the scene's real ammo button. The button name uses a 1-based index, so slot
    /// index 2 maps to AmmoSlot3. Emitting Pressed runs the screen's own handler, which must leave
    /// a pending missile launch; the phase then becomes Launch.
    /// </summary>
    private void LaunchFromScene(NetworkClient client)
    {
        var bar = Field<AmmoBarView>("_ammoBar");
        int slot = bar.Slots.ToList().IndexOf("missile");
        Check(slot >= 0, "missile slot in ammo bar");
        var button = bar.FindChild("AmmoSlot" + (slot + 1)) as Button;
        button!.EmitSignal(BaseButton.SignalName.Pressed);
        Check(client.HasPendingMissileLaunch, "scene manual missile intention");
        _phase = Phase.Launch;
    }

    /// <summary>
    /// async void: it waits for FramePostDraw so the viewport texture holds a drawn frame. Errors
    /// are stored in _captureError, and the pending flag is always cleared in finally.
    /// </summary>
    private async void Capture(string name)
    {
        _capturePending = true;
        try
        {
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            using var image = Root.GetTexture().GetImage();
            // Saves as role-name.png in the marker directory, e.g. observer-flight.png.
            Check(image.SavePng(Path.Combine(_directory, (_attacker ? "attacker" : "observer") + "-" + name + ".png"))
                == Error.Ok, "rendered capture");
        }
        catch (Exception error) { _captureError = error; }
        finally { _capturePending = false; }
    }

    /// <summary>
    /// Runs from the client's spawn event. Only one spawn is allowed per run, and it records the
    /// missile and launching-player ids.
    /// </summary>
    private void OnSpawn(MissileSpawnPacket spawn)
    {
        Check(!_spawnSeen, "unexpected second missile");
        _missile = spawn.MissileEntityId;
        _attackerId = spawn.AttackerPlayerEntityId;
        // The pool keeps 16 children, and exactly one effect must be active at spawn.
        Check(_effects!.EffectCount == 1 && _effects.GetChildCount() == 16, "real scene spawn effect");
        // Exactly one visible pooled missile node must exist, with at least one emitting particle
        // trail.
        Check(_effects.GetChildren().OfType<Node3D>().Single(child =>
            child.Name.ToString().StartsWith("PooledMissile_", StringComparison.Ordinal) && child.Visible)
            .GetChildren().OfType<CpuParticles3D>().Any(trail => trail.Emitting),
            "real scene missile trail");
        int active = _voices!.Count(voice => voice.Playing);
        // Between 1 and 8 effect players must be playing the launch sound.
        Check(active > 0 && active <= 8, "bounded launch audio voices");
        _launchAudioActive = true;
        _spawnSeen = true;
        if (_render) Capture("flight");
        if (!_attacker)
        {
            Mark("observer-spawn", _missile.ToString());
            // In wreck the observer starts laser fire at the launching ship so that ship becomes a
            // wreck during the flight.
            if (_scenario == "wreck")
            {
                Check(Root.GetNode<NetworkService>("NetworkService").Client.SendCombatFireRequest(
                    CombatFireAction.Start, _attackerId),
                    "laser intention to destroy prepared attacker");
            }
        }
    }

    private void OnDespawn(MissileDespawnPacket despawn)
    {
        // Despawns for other missiles are ignored.
        if (despawn.MissileEntityId != _missile) return;
        // The expected reason depends on the scenario: WorldChanged for gate, TargetLost for
        // target-lost and AttackerGone otherwise. The scene effect must already be gone.
        Check(despawn.Reason == (_scenario == "gate" ? MissileDespawnReason.WorldChanged
            : _targetDisconnect ? MissileDespawnReason.TargetLost
            : MissileDespawnReason.AttackerGone) && _effects!.EffectCount == 0,
            "authoritative despawn removed scene effect");
        _despawnSeen = true;
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it into place, so a reader never sees a partial marker;
    /// File.Move throws if the target already exists, so each marker is written once per directory.
    /// </summary>
    private void Mark(string name, string value)
    {
        string path = Path.Combine(_directory, name);
        File.WriteAllText(path + ".tmp", value);
        File.Move(path + ".tmp", path);
    }

    /// <summary>
    /// Existence is checked first, then the file is opened with ReadWrite and Delete sharing so the
    /// peer can still write or move files. For the two filtered IOException codes it reports the
    /// marker as absent and is retried on a later frame; any other IO error propagates.
    /// </summary>
    private bool TryReadMark(string name, out string value)
    {
        value = "";
        string path = Path.Combine(_directory, name);
        if (!File.Exists(path)) return false;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            value = reader.ReadToEnd();
            return true;
        }
        catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33) { return false; }
    }

    /// <summary>
    /// Throws MissingFieldException when the screen has no such private instance field, so a
    /// renamed field fails loudly.
    /// </summary>
    private static FieldInfo SceneField(string name) => typeof(PostLoginScreen)
        .GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) ?? throw new MissingFieldException(name);
    private T Field<T>(string name) => (T)SceneField(name).GetValue(_screen)!;
    private void SetField(string name, object value) => SceneField(name).SetValue(_screen, value);
    /// <summary>
    /// An empty value is treated the same as an unset one.
    /// </summary>
    private static string Required(string name) => System.Environment.GetEnvironmentVariable(name)
        is { Length: > 0 } value ? value : throw new InvalidOperationException(name + " missing");
    /// <summary>
    /// Throws with the message. Inside _Process the exception is caught, logged as a failure, and
    /// the run quits with exit code 1.
    /// </summary>
    private static void Check(bool value, string message)
    { if (!value) throw new InvalidOperationException(message); }
    private enum Phase { Connect, Login, Faction, World, Ready, Configured, Charging, Positioning, Launch, End, Cleanup, MovementResume }
}
