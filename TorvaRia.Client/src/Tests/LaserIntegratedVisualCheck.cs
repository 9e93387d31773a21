/*
 * Drives two cooperating Godot client processes, a "pilot" and an "observer", through login,
 * faction choice and world entry, then a scripted exchange of laser fire. It checks that the beams
 * drawn by PostLoginScreen match the combat hits the server reports. Each process advances a phase
 * state machine once per frame in _Process, and the two coordinate only through marker files in a
 * shared fixture directory. The pilot fires X1 and then X2 at the observer, and X2 at an NPC,
 * while the observer verifies each beam from its own view. Private screen state is read through
 * reflection, screenshots are saved asynchronously after a drawn frame, and any exception writes a
 * failure marker and quits with code 1.
 */
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using System;
using Godot;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Reflection;
using Environment = System.Environment;
using Vector3 = System.Numerics.Vector3;

namespace TorvaRia.Client.Tests;

public partial class LaserIntegratedVisualCheck : SceneTree
{
    private PostLoginScreen _screen;
    /// <summary>
    /// Field initializers run when the instance is constructed, so a missing environment variable
    /// throws before _Initialize and never reaches the failure handler in _Process.
    /// </summary>
    private readonly string _directory = Environment.GetEnvironmentVariable("DGW_LASER_DIRECTORY")
        ?? throw new InvalidOperationException("Missing laser fixture directory");
    private readonly string _role = Environment.GetEnvironmentVariable("DGW_LASER_ROLE")
        ?? throw new InvalidOperationException("Missing laser fixture role");
    /// <summary>
    /// Millisecond tick from _Initialize, used as the base for the 75 000 ms deadline checked on
    /// every frame.
    /// </summary>
    private ulong _started;
    private uint _peerId;
    private uint _npcId;
    /// <summary>
    /// Phases 0–4 are shared by both roles. From phase 4 the pilot continues to 6–14, while the
    /// observer goes to 5 and then 20–23.
    /// </summary>
    private int _phase;
    private ulong _finishAfter;
    /// <summary>
    /// _capturePending stays true while an async Capture is in flight, so a finish phase cannot
    /// quit before its screenshot is written.
    /// </summary>
    private bool _factionRequested, _capturePending;
    private bool Pilot => _role == "pilot";
    private NetworkClient Client
        => GetRoot().GetNode<NetworkService>("NetworkService").Client;
    /// <summary>
    /// Throws instead of returning, so every failed expectation is handled by the single catch in
    /// _Process.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
    private System.Exception _captureError;

    /// <summary>
    /// Reads a non-public instance field of PostLoginScreen from _screen by name. It is only usable
    /// once phase 3 has set _screen. A misspelled field and a null value both raise
    /// MissingFieldException, and a wrong T raises InvalidCastException.
    /// </summary>
    private T Field<T>(string name)
    {
        object value = typeof(PostLoginScreen).GetField(name,
            BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(_screen);
        if (value == null) throw new MissingFieldException(name);
        return (T)value;
    }

    private string PathFor(string name) => Path.Combine(_directory, name);
    /// <summary>
    /// Writes to a .tmp file first and then renames over the target, so the other process, polling
    /// with Has and ReadAllText, never sees a half-written marker.
    /// </summary>
    private void Mark(string name, string content = "ok")
    {
        File.WriteAllText(PathFor(name + ".tmp"), content);
        File.Move(PathFor(name + ".tmp"), PathFor(name), true);
    }
    private bool Has(string name) => File.Exists(PathFor(name));

    public override void _Initialize()
    {
        Check(_role == "pilot" || _role == "observer", "invalid role");
        // Viewport size and content scale size are set equal, so the root texture read in Capture
        // has this exact pixel size.
        Root.Size = new Vector2I(960, 540);
        Root.ContentScaleSize = Root.Size;
        _started = Time.GetTicksMsec();
    }

    /// <summary>
    /// Returning false keeps the main loop running; the process ends only through Quit in Finish or
    /// in the catch.
    /// </summary>
    public override bool _Process(double delta)
    {
        try
        {
            Check(Time.GetTicksMsec() - _started < 75_000,
                $"laser probe deadline role={_role} phase={_phase}");
            // Exceptions from the async Capture cannot propagate here by themselves, so they are
            // stored and rethrown to reach the same failure path.
            if (_captureError != null) throw _captureError;
            switch (_phase)
            {
                case 0:
                    // Reconnect is called on each frame spent in phase 0 until Client reports a
                    // connection.
                    GetRoot().GetNode<NetworkService>("NetworkService").Reconnect();
                    if (Client.IsConnected)
                    {
                        Check(Client.SendLoginRequest(
                            Environment.GetEnvironmentVariable("DGW_TEST_ACCOUNT"),
                            Environment.GetEnvironmentVariable("DGW_TEST_ACCOUNT_PASSWORD")),
                            "login request");
                        _phase = 1;
                    }
                    break;
                case 1:
                    // Phase 1 only polls; the login reply arrives asynchronously through the
                    // client.
                    if (Client.IsAuthenticated) _phase = 2;
                    break;
                case 2:
                    if (Client.TryGetAccountFaction(out AccountFactionStatePacket faction))
                    {
                        // With no faction yet, FactionId.One is requested once, and the phase
                        // keeps polling until the faction state turns non-None on a later frame.
                        if (faction.Faction == FactionId.None)
                        {
                            if (!_factionRequested)
                            {
                                Check(Client.SendChooseFactionRequest(FactionId.One),
                                    "choose faction");
                                _factionRequested = true;
                            }
                        }
                        else
                        {
                            Check(Client.SendEnterWorldRequest(), "enter world request");
                            _phase = 3;
                        }
                    }
                    break;
                case 3:
                    // Waits for an in-world spatial snapshot, because later phases read
                    // LocalPlayerSpatialState.Position.
                    if (Client.IsInWorld && Client.LocalPlayerSpatialState is
                        { HasSnapshot: true })
                    {
                        var scene = GD.Load<PackedScene>(
                            "res://Scenes/UI/PostLoginScreen.tscn");
                        _screen = scene.Instantiate<PostLoginScreen>();
                        // A per-role settings file keeps the two processes from sharing one config
                        // in the fixture directory.
                        _screen.SettingsFilePath = PathFor(_role + "-settings.cfg");
                        GetRoot().AddChild(_screen);
                        // The ready marker carries this player's entity id, which the other role
                        // parses into _peerId.
                        Mark(_role + "-ready", Client.PlayerEntityId.ToString());
                        _phase = 4;
                    }
                    break;
                case 4:
                    string otherRole = Pilot ? "observer" : "pilot";
                    if (Has(otherRole + "-ready"))
                    {
                        // A malformed id makes uint.Parse throw, which ends in the failure path.
                        _peerId = uint.Parse(File.ReadAllText(PathFor(otherRole + "-ready")));
                        // Proceeds only once the peer is a known remote player whose visual exists
                        // on the screen and is visible.
                        if (Client.RemotePlayers.Contains(_peerId) &&
                            Field<Dictionary<uint, MeshInstance3D>>("_remotePlayerVisuals")
                                .TryGetValue(_peerId, out MeshInstance3D peerVisual) &&
                            peerVisual.Visible)
                        {
                            // The pilot waits for the observer in phase 6. The observer moves 30
                            // scene units along X, converted to world units, keeping its Z.
                            if (Pilot) { _phase = 6; break; }
                            var anchor = Client.LocalPlayerSpatialState.Position;
                            Check(Client.SendMoveToRequest(
                                anchor.X + 30f * SectorSceneScale.SceneToWorld, anchor.Z),
                                "observer move");
                            _phase = 5;
                        }
                    }
                    break;
                case 5:
                    Vector3 position = Client.LocalPlayerSpatialState.Position;
                    // Stays in phase 5 while still within 23 scene units (in world units) of the
                    // fixed point; the marker is written once it is farther away.
                    if (Vector3.Distance(position,
                        new Vector3(-4642.857f, 0, -3250)) < 23f *
                        SectorSceneScale.SceneToWorld)
                        break;
                    Mark("observer-positioned", "ok");
                    _phase = 20;
                    break;
                case 6:
                    // The pilot starts firing only after the observer is positioned and the server
                    // reports X1 selected with at least 2 rounds.
                    if (Has("observer-positioned") && Client.TryGetLaserAmmunitionState(
                        out LaserAmmunitionStatePacket ammoState) &&
                        ammoState.Type == LaserAmmunitionType.X1 &&
                        ammoState.RemainingAmmunition >= 2)
                    {
                        Check(Client.SendCombatFireRequest(
                            CombatFireAction.Start, _peerId), "x1 PvP start");
                        _phase = 7;
                    }
                    break;
                case 7:
                    // Waits until a visible X1 beam from this player appears on the peer, then
                    // cross-checks the server's last combat hit for type and attacker.
                    if (PvpBeam(LaserAmmoProfile.X1, Client.PlayerEntityId, _peerId))
                    {
                        Check(Client.TryGetLastCombatHit(out var combatHit) &&
                            combatHit.LaserAmmunitionType == LaserAmmunitionType.X1 &&
                            combatHit.AttackerPlayerEntityId == Client.PlayerEntityId,
                            "x1 server hit");
                        // Capture returns at its first await, so the PNG is written on a later
                        // frame, with _capturePending set until then.
                        Capture("pilot-pvp-x1"); Mark("pilot-pvp-x1", "ok");
                        Check(Client.SendCombatFireRequest(CombatFireAction.Stop, 0),
                            "x1 PvP stop");
                        _phase = 8;
                    }
                    break;
                case 8:
                    // Waits for the observer's X1 confirmation before switching ammunition, so the
                    // observer's phase 20 sees an X1 beam.
                    if (Has("observer-pvp-x1"))
                    {
                        Check(Client.SendLaserAmmunitionSelectRequest(
                            LaserAmmunitionType.X2), "select x2");
                        _phase = 9;
                    }
                    break;
                case 9:
                    // Fires only once the server confirms X2 is selected with at least 2 rounds.
                    if (Client.TryGetLaserAmmunitionState(
                        out LaserAmmunitionStatePacket x2State) &&
                        x2State.Type == LaserAmmunitionType.X2 &&
                        x2State.RemainingAmmunition >= 2)
                    {
                        Check(Client.SendCombatFireRequest(
                            CombatFireAction.Start, _peerId), "x2 PvP start");
                        _phase = 10;
                    }
                    break;
                case 10:
                    if (PvpBeam(LaserAmmoProfile.X2, Client.PlayerEntityId, _peerId))
                    {
                        Check(Client.TryGetLastCombatHit(out var x2CombatHit) &&
                            x2CombatHit.LaserAmmunitionType == LaserAmmunitionType.X2,
                            "x2 server hit");
                        Capture("pilot-pvp-x2"); Mark("pilot-pvp-x2", "ok");
                        Check(Client.SendCombatFireRequest(CombatFireAction.Stop, 0),
                            "x2 PvP stop");
                        _phase = 11;
                    }
                    break;
                case 11:
                    if (Has("observer-pvp-x2"))
                    {
                        // Picks the first Active NPC with a snapshot sample in enumeration order.
                        // The inner break leaves only the foreach, and if none qualifies the phase
                        // retries on the next frame.
                        foreach (var npc in Client.Npcs.Values)
                        {
                            if (npc.TryGetState(out NpcStatePacket npcState) &&
                                npcState.State == NpcLifecycleState.Active &&
                                npc.SnapshotBuffer.TryGetLatest(out var sample))
                            {
                                _npcId = npc.NpcEntityId;
                                Check(Client.SendMoveToRequest(
                                    sample.Position.X, sample.Position.Z), "approach NPC");
                                _phase = 12;
                                break;
                            }
                        }
                    }
                    break;
                case 12:
                    // Starts firing once the latest NPC sample is within 95 world units of the
                    // player.
                    if (Client.Npcs.TryGetValue(_npcId, out var targetNpc) &&
                        targetNpc.SnapshotBuffer.TryGetLatest(out var npcSample) &&
                        Vector3.Distance(Client.LocalPlayerSpatialState.Position,
                            npcSample.Position) <= 80f + 15f)
                    {
                        Check(Client.SendNpcFireRequest(
                            CombatFireAction.Start, _npcId), "x2 NPC start");
                        _phase = 13;
                    }
                    break;
                case 13:
                    if (NpcBeam(LaserAmmoProfile.X2, Client.PlayerEntityId))
                    {
                        Check(Client.TryGetLastNpcCombatHit(out var npcHit) &&
                            npcHit.Direction == NpcCombatDirection.PlayerToNpc &&
                            npcHit.LaserAmmunitionType == LaserAmmunitionType.X2,
                            "x2 server NPC hit");
                        Capture("pilot-npc-x2"); Mark("pilot-npc-x2", "ok");
                        Check(Client.SendNpcFireRequest(CombatFireAction.Stop, 0), "NPC stop");
                        // A 1000 ms grace period runs before Finish may be called.
                        _finishAfter = Time.GetTicksMsec() + 1000;
                        _phase = 14;
                    }
                    break;
                case 14:
                    // The pilot exits only after the observer's NPC marker exists, its own capture
                    // has finished, and the grace period is over.
                    if (Has("observer-npc-x2") && !_capturePending &&
                        Time.GetTicksMsec() >= _finishAfter) Finish();
                    break;
                case 20:
                    // The observer looks for the peer's X1 beam on itself, the reverse of the
                    // pilot's call in phase 7.
                    if (PvpBeam(LaserAmmoProfile.X1, _peerId, Client.PlayerEntityId))
                    {
                        Check(Client.TryGetLastCombatHit(out var hit) &&
                            hit.LaserAmmunitionType == LaserAmmunitionType.X1,
                            "observer x1 server hit");
                        Capture("observer-pvp-x1"); Mark("observer-pvp-x1", "ok");
                        _phase = 21;
                    }
                    break;
                case 21:
                    if (PvpBeam(LaserAmmoProfile.X2, _peerId, Client.PlayerEntityId))
                    {
                        Check(Client.TryGetLastCombatHit(out var x2Hit) &&
                            x2Hit.LaserAmmunitionType == LaserAmmunitionType.X2,
                            "observer x2 server hit");
                        Capture("observer-pvp-x2"); Mark("observer-pvp-x2", "ok");
                        _phase = 22;
                    }
                    break;
                case 22:
                    // The observer learns the target NPC id from the server's last NPC hit made by
                    // the peer, then checks the beam on that NPC.
                    if (Client.TryGetLastNpcCombatHit(out var peerNpcHit) &&
                        peerNpcHit.Direction == NpcCombatDirection.PlayerToNpc &&
                        peerNpcHit.PlayerEntityId == _peerId)
                    {
                        _npcId = peerNpcHit.NpcEntityId;
                        if (NpcBeam(LaserAmmoProfile.X2, _peerId))
                        {
                            Capture("observer-npc-x2"); Mark("observer-npc-x2", "ok");
                            _finishAfter = Time.GetTicksMsec() + 1000; _phase = 23;
                        }
                    }
                    break;
                case 23:
                    if (!_capturePending && Time.GetTicksMsec() >= _finishAfter) Finish();
                    break;
            }
        }
        catch (Exception exception)
        {
            GD.PushError($"FAIL BAL-1.10K {_role}: {exception}");
            // The failure marker holds the full exception text for this role.
            Mark(_role + "-failure", exception.ToString());
            Quit(1);
        }
        return false;
    }

    /// <summary>
    /// Looks up the beam keyed by the target entity id. The tuple's stored attacker must equal the
    /// expected attacker; the until element is not consulted.
    /// </summary>
    private bool PvpBeam(LaserAmmoProfile profile, uint attacker, uint target)
        => Field<Dictionary<uint, (LaserVolley beam, ulong until, uint attacker)>>(
                "_remoteHitBeams").TryGetValue(target, out var value) &&
            CheckVisualBeam(value.beam, value.attacker, attacker, profile);

    /// <summary>
    /// Keyed by _npcId, which phase 11 or 22 must set first.
    /// </summary>
    private bool NpcBeam(LaserAmmoProfile profile, uint attacker)
        => Field<Dictionary<uint, (LaserVolley beam, ulong until, uint attacker)>>(
                "_npcHitBeams").TryGetValue(_npcId, out var value) &&
            CheckVisualBeam(value.beam, value.attacker, attacker, profile);

    /// <summary>
    /// Returns false, meaning keep waiting, when the attacker, profile or visibility does not match
    /// yet. It throws once a matching beam is visible but wrong. For example, an expected red of
    /// 0.50 passes a halo red of 0.505 but fails at 0.52; alpha is not compared.
    /// </summary>
    private bool CheckVisualBeam(LaserVolley beam, uint actualAttacker,
        uint expectedAttacker, LaserAmmoProfile profile)
    {
        if (actualAttacker != expectedAttacker || beam.Profile != profile ||
            !beam.Visible) return false;
        // The local player uses its own mesh field. For a remote attacker the dictionary indexer
        // throws KeyNotFoundException if no visual exists.
        MeshInstance3D attackerVisual = expectedAttacker == Client.PlayerEntityId
            ? Field<MeshInstance3D>("_localPlayerMesh")
            : Field<Dictionary<uint, MeshInstance3D>>("_remotePlayerVisuals")[expectedAttacker];
        // The muzzle must sit within 12 units of the attacker's mesh in global space.
        Check(beam.GetNode<MeshInstance3D>("Muzzle0").GlobalPosition.DistanceTo(
            attackerVisual.GlobalPosition) < 12f,
            "laser muzzle does not follow authoritative attacker visual");
        // The cast throws if Halo0's material override is not a StandardMaterial3D.
        var halo = (StandardMaterial3D)beam.GetNode<MeshInstance3D>(
            "Halo0").MaterialOverride;
        Color expectedColor = LaserVolley.AmmoColor(profile);
        Check(Mathf.Abs(halo.AlbedoColor.R - expectedColor.R) < .01f &&
            Mathf.Abs(halo.AlbedoColor.G - expectedColor.G) < .01f &&
            Mathf.Abs(halo.AlbedoColor.B - expectedColor.B) < .01f,
            "visual beam color differs from authoritative laser type");
        return true;
    }

    private async void Capture(string name)
    {
        // The backdrop is hidden for the captured frame and restored in finally, even if saving
        // fails.
        _capturePending = true;
        SectorBackdrop backdrop = Field<SectorBackdrop>("_sectorBackdrop");
        backdrop.Visible = false;
        try
        {
            // Awaiting FramePostDraw ensures the root texture holds a frame drawn after the
            // backdrop was hidden.
            await ToSignal(RenderingServer.Singleton,
                RenderingServer.SignalName.FramePostDraw);
            using Image image = Root.GetTexture().GetImage();
            Check(image.SavePng(PathFor(name + ".png")) == Error.Ok,
                "save real-hit capture");
        }
        catch (System.Exception exception)
        {
            _captureError = exception;
        }
        finally
        {
            backdrop.Visible = true;
            _capturePending = false;
        }
    }

    private void Finish()
    {
        // Printed only on a successful run, just before exiting with code 0.
        GD.Print($"PASS BAL-1.10K Godot {_role}: real x1/x2 PvP and x2 NPC hit visuals");
        Quit(0);
    }
}
