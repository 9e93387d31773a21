/*
 * Runs a two-process end-to-end check inside Godot, where one process acts as pilot and the other
 * as observer, and the two coordinate only through marker files in a shared directory. Each frame
 * `_Process` moves a phase state machine forward: connect, log in, make sure the account is in
 * faction One, enter the world, create the real `PostLoginScreen`, then swap player ids with the
 * peer. The pilot then flies to the 1-1/1-2 gate, starts a gate charge through the screen's own
 * private method, moves during the charge and checks that it lands in sector 1-2. The observer
 * moves aside, watches the pilot's remote Dart move, and checks that it despawns. Private screen
 * state is read through reflection, and any failure writes a failure marker and quits with exit
 * code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

public partial class BalanceVisualJourneyCheck : Godot.SceneTree
{
    /// <summary>
    /// The pilot runs Connect through Peer, then ReadyToFly, Flying, Settling, Charging and Jumped.
    /// The observer runs Connect through Peer, then ObserverMove, ObserveFlight, ObserveDespawn and
    /// Finish.
    /// </summary>
    private enum Phase
    {
        Connect,
        Login,
        Faction,
        World,
        Peer,
        ObserverMove,
        ReadyToFly,
        Flying,
        Settling,
        Charging,
        Jumped,
        ObserveFlight,
        ObserveDespawn,
        Finish
    }

    private Phase _phase;
    private PostLoginScreen? _screen;
    private string _directory = "";
    private string _role = "";
    /// <summary>
    /// Tick count in milliseconds taken in `_Initialize`, used for the 85-second deadline.
    /// </summary>
    private ulong _started;
    private ulong _flightStarted;
    private uint _peerId;
    /// <summary>
    /// `GateTravelVersion` saved just before the charge starts, so a later change in it shows that
    /// a gate travel result arrived.
    /// </summary>
    private uint _gateVersion;
    private float _startDistance;
    private float _arrivalDistance;
    /// <summary>
    /// Largest distance from `_chargeStart` seen while still charging in sector 1-1.
    /// </summary>
    private float _chargeMoveDistance;
    private double _flightSeconds;
    private double _expectedFlightSeconds;
    private Vector3 _chargeStart;
    /// <summary>
    /// Set while an async screenshot is in flight; Jumped and Finish wait on it before quitting.
    /// </summary>
    private bool _capturePending;
    private bool _factionRequested;
    /// <summary>
    /// `Capture` is async void, so its exceptions are stored here and rethrown at the start of the
    /// next `_Process`.
    /// </summary>
    private Exception? _captureError;
    private NetworkClient Client => GetRoot().GetNode<NetworkService>("NetworkService").Client;
    private bool Pilot => _role == "pilot";

    /// <summary>
    /// Throws only when the variable is unset; an empty value is returned as is.
    /// </summary>
    private static string Required(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException($"Missing {name}");

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Reads a private instance field of `PostLoginScreen` from `_screen`, so it only works after
    /// the World phase has set `_screen`. An absent field or a null value throws
    /// `MissingFieldException`, and a wrong `T` throws `InvalidCastException`.
    /// </summary>
    private T Field<T>(string name)
    {
        object value = typeof(PostLoginScreen)
            .GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?
            .GetValue(_screen)
            ?? throw new MissingFieldException(name);
        return (T)value;
    }

    public override void _Initialize()
    {
        _started = Godot.Time.GetTicksMsec();
        _directory = Required("DGW_BAL16_DIRECTORY");
        _role = Required("DGW_BAL16_ROLE");
        Check(_role is "pilot" or "observer", "invalid role");
        // The viewport and content scale are both fixed at 960x540, so screenshots and the click
        // point computed later use the same pixel size.
        Root.Size = new Godot.Vector2I(960, 540);
        Root.ContentScaleSize = Root.Size;
    }

    public override bool _Process(double delta)
    {
        try
        {
            // The 85,000 ms budget covers the whole run from `_Initialize`, and the message names
            // the phase that timed out.
            Check(Godot.Time.GetTicksMsec() - _started < 85_000, $"BAL-1.6H deadline in {_phase}");
            if (_captureError is not null)
            {
                throw _captureError;
            }

            NetworkClient client = Client;
            switch (_phase)
            {
                case Phase.Connect:
                    // `Reconnect` is called on every frame of this phase until `IsConnected` is
                    // true. The login request goes out only once, because the phase then moves on.
                    GetRoot().GetNode<NetworkService>("NetworkService").Reconnect();
                    if (client.IsConnected)
                    {
                        Check(client.SendLoginRequest(
                            Required("DGW_TEST_ACCOUNT"), Required("DGW_TEST_ACCOUNT_PASSWORD"), false),
                            "login intention");
                        _phase = Phase.Login;
                    }
                    break;
                case Phase.Login:
                    if (client.IsAuthenticated)
                    {
                        _phase = Phase.Faction;
                    }
                    break;
                case Phase.Faction:
                    // Stays here until the server has reported the account faction.
                    // `_factionRequested` makes sure the choose-faction request is sent only once
                    // while the faction is still None.
                    if (client.TryGetAccountFaction(out AccountFactionStatePacket account))
                    {
                        if (account.Faction == FactionId.None)
                        {
                            if (!_factionRequested)
                            {
                                Check(client.SendChooseFactionRequest(FactionId.One), "faction intention");
                                _factionRequested = true;
                            }
                        }
                        else
                        {
                            // A faction other than One fails the check, and short-circuiting then
                            // skips the enter-world request.
                            Check(account.Faction == FactionId.One && client.SendEnterWorldRequest(), "world intention");
                            _phase = Phase.World;
                        }
                    }
                    break;
                case Phase.World:
                    if (client.IsInWorld)
                    {
                        ClientPlayerSpatialState? local = client.LocalPlayerSpatialState;
                        // The screen is created only after the first local snapshot arrives. Each
                        // role gets its own settings file, so the two processes never write the
                        // same config.
                        if (local?.HasSnapshot == true)
                        {
                            _screen = Godot.GD.Load<Godot.PackedScene>("res://Scenes/UI/PostLoginScreen.tscn")
                                .Instantiate<PostLoginScreen>();
                            _screen.SettingsFilePath = System.IO.Path.Combine(_directory, $"{_role}-settings.cfg");
                            GetRoot().AddChild(_screen);
                            // Publishes this process's entity id, which the peer parses as
                            // `_peerId`.
                            Mark($"{_role}-ready", client.PlayerEntityId.ToString());
                            _phase = Phase.Peer;
                        }
                    }
                    break;
                case Phase.Peer:
                    // The pilot waits for `observer-ready` and the observer waits for
                    // `pilot-ready`. The id is parsed again on every frame until the peer's visual
                    // is ready.
                    if (TryRead(Pilot ? "observer-ready" : "pilot-ready", out string peer))
                    {
                        _peerId = uint.Parse(peer);
                        if (PeerVisualReady())
                        {
                            CheckLocalShipAndHud();
                            if (Pilot)
                            {
                                _phase = Phase.ReadyToFly;
                            }
                            else
                            {
                                _phase = Phase.ObserverMove;
                            }
                        }
                    }
                    break;
                case Phase.ObserverMove:
                    // Moves 12 scene units along X and 6 along Z, turned into world units through
                    // `SceneToWorld`. The request is sent once, then the observer waits in
                    // ObserveFlight.
                    Vector3 observerPosition = client.LocalPlayerSpatialState!.Position;
                    Check(client.SendMoveToRequest(
                        observerPosition.X + 12f * SectorSceneScale.SceneToWorld,
                        observerPosition.Z + 6f * SectorSceneScale.SceneToWorld),
                        "observer positioning intention");
                    _phase = Phase.ObserveFlight;
                    break;
                case Phase.ReadyToFly:
                    // Waits until the observer has written its positioned marker and the
                    // observer's Dart is still shown correctly.
                    if (TryRead("observer-positioned", out _) && PeerVisualReady())
                    {
                        Capture("home-two-dart");
                        GateCatalog.TryGet(GateCatalog.Between(SectorId.S1_1, SectorId.S1_2), out GateDefinition gate);
                        Vector3 origin = client.LocalPlayerSpatialState!.Position;
                        Vector3 destination = new(gate.PositionXZ.X, 0, gate.PositionXZ.Y);
                        _startDistance = Vector3.Distance(origin, destination);
                        // The pilot must start within 1 world unit of the fixed home spawn
                        // (-4642.857, 0, -3250), judged by comparing both distances to the gate.
                        float actual = Vector3.Distance(destination, new Vector3(-4642.857f, 0f, -3250f));
                        Check(MathF.Abs(_startDistance - actual) < 1f, $"home spawn to gate distance: {_startDistance}");
                        Check(client.TryGetLocalShipState(out ShipStatePacket stateAtMove) && stateAtMove.MaximumSpeed > 0f,
                            "authoritative Dart speed");
                        // 300 world units are taken off the start distance before dividing by the
                        // server's maximum speed. For example, a distance of 2300 at speed 100
                        // gives an expected 20 seconds.
                        _expectedFlightSeconds = (_startDistance - 300f) / stateAtMove.MaximumSpeed;
                        Check(client.SendMoveToRequest(gate.PositionXZ.X, gate.PositionXZ.Y), "MoveTo gate intention");
                        _flightStarted = Godot.Time.GetTicksMsec();
                        _phase = Phase.Flying;
                    }
                    break;
                case Phase.Flying:
                    GateCatalog.TryGet(GateCatalog.Between(SectorId.S1_1, SectorId.S1_2), out GateDefinition activeGate);
                    Vector3 position = client.LocalPlayerSpatialState!.Position;
                    _arrivalDistance = Vector3.Distance(position, new Vector3(activeGate.PositionXZ.X, 0, activeGate.PositionXZ.Y));
                    // Flight time is measured on the first frame inside the activation radius.
                    // With an expected 20 seconds, it must fall strictly between 19 and 28
                    // seconds.
                    if (activeGate.IsWithinActivationRadius(position))
                    {
                        _flightSeconds = (Godot.Time.GetTicksMsec() - _flightStarted) / 1000.0;
                        Check(_flightSeconds > _expectedFlightSeconds * 0.95 && _flightSeconds < _expectedFlightSeconds * 1.4,
                            $"measured flight outside broad expected interval: {_flightSeconds} expected {_expectedFlightSeconds}");
                        Capture("gate-arrival");
                        _phase = Phase.Settling;
                    }
                    break;
                case Phase.Settling:
                    GateCatalog.TryGet(GateCatalog.Between(SectorId.S1_1, SectorId.S1_2), out GateDefinition settledGate);
                    ClientPlayerSpatialState settled = client.LocalPlayerSpatialState!;
                    // Waits until the ship has stopped and the gate-arrival capture has finished.
                    // The charge is then started through the screen's private
                    // `TrySendNearestGateTravel`, and `_chargingGateId` confirms that the screen
                    // really began charging this gate.
                    if (settled.Velocity.Length() <= 0.01f && !_capturePending)
                    {
                        Check(settledGate.IsWithinActivationRadius(settled.Position), "ship stopped inside the gate");
                        _gateVersion = client.GateTravelVersion;
                        _chargeStart = settled.Position;
                        typeof(PostLoginScreen)
                            .GetMethod("TrySendNearestGateTravel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                            !.Invoke(_screen, null);
                        Check(Field<GateId>("_chargingGateId") == settledGate.Id, "real UI gate charge started");
                        // A world click during the charge orders a move, so the ship is expected
                        // to travel while charging.
                        ClickWorldAwayFromHud();
                        _phase = Phase.Charging;
                    }
                    break;
                case Phase.Charging:
                    // While still in 1-1 with an unchanged version, the largest displacement is
                    // tracked. Any other mix of sector and version simply waits for the next
                    // frame.
                    if (client.CurrentSectorId == SectorId.S1_1 && client.GateTravelVersion == _gateVersion)
                    {
                        _chargeMoveDistance = MathF.Max(
                            _chargeMoveDistance,
                            Vector3.Distance(client.LocalPlayerSpatialState!.Position, _chargeStart));
                    }
                    else if (client.CurrentSectorId == SectorId.S1_2 && client.GateTravelVersion != _gateVersion)
                    {
                        // The arrival counts only if the last result was accepted for the 1-1 to
                        // 1-2 gate and the ship moved more than 100 world units during the charge.
                        Check(client.LastGateTravelResult is { Accepted: true } result
                            && result.GateId == GateCatalog.Between(SectorId.S1_1, SectorId.S1_2),
                            "server accepted the 1-1 to 1-2 gate");
                        Check(_chargeMoveDistance > 100, $"ship moved during the gate charge: {_chargeMoveDistance}");
                        Capture("sector-arrival");
                        // The observer waits on this marker before it checks the despawn.
                        Mark("pilot-jumped", System.Text.Json.JsonSerializer.Serialize(new {
                            flightSeconds=_flightSeconds,
                            expectedFlightSeconds=_expectedFlightSeconds,
                            startDistance=_startDistance,
                            arrivalDistance=_arrivalDistance,
                            chargeMoveDistance=_chargeMoveDistance,
                            sector=client.CurrentSectorId.ToString() }));
                        _phase = Phase.Jumped;
                    }
                    break;
                case Phase.Jumped:
                    // Waits for the sector-arrival screenshot to finish before quitting.
                    if (!_capturePending)
                    {
                        Finish();
                    }
                    break;
                case Phase.ObserveFlight:
                    // The observer reads its own marker here. Until that marker exists, it waits
                    // to be more than 10 scene units from the home spawn, then captures and writes
                    // the marker. After that, the next frame takes the second branch.
                    if (!TryRead("observer-positioned", out _))
                    {
                        if (Vector3.Distance(client.LocalPlayerSpatialState!.Position,
                            new Vector3(-4642.857f, 0f, -3250f)) > 10f * SectorSceneScale.SceneToWorld)
                        {
                            Check(PeerVisualReady(), "pilot visual after observer movement");
                            Capture("observer-two-dart");
                            Mark("observer-positioned", "ready");
                        }
                    }
                    else if (client.TryGetRemotePlayerSpatialState(_peerId, out ClientPlayerSpatialState? moving)
                    && moving.SnapshotBuffer.TryGetLatest(out ClientPlayerSnapshotSample moment)
                    && Vector3.Distance(moment.Position, new Vector3(-4642.857f, 0f, -3250f)) >=
                    25f * SectorSceneScale.SceneToWorld)
                    {
                        Check(PeerVisualReady(), "moving remote Dart visual");
                        Mark("observer-saw-flight", "ready");
                        _phase = Phase.ObserveDespawn;
                    }
                    break;
                case Phase.ObserveDespawn:
                    // Waits until the pilot reports its jump and the client has dropped the pilot
                    // from `RemotePlayers`. The observer must still be in 1-1, and the screen must
                    // have removed the pilot's mesh entry.
                    if (TryRead("pilot-jumped", out _) && !client.RemotePlayers.Contains(_peerId))
                    {
                        Check(client.CurrentSectorId == SectorId.S1_1
                            && !Field<Dictionary<uint, Godot.MeshInstance3D>>("_remotePlayerVisuals").ContainsKey(_peerId),
                            "remote Dart despawn after sector transfer");
                        _phase = Phase.Finish;
                    }
                    break;
                case Phase.Finish:
                    if (!_capturePending)
                    {
                        Finish();
                    }
                    break;
            }
        }
        catch (Exception error)
        {
            Godot.GD.PushError($"FAIL BAL-1.6H {_role}: {error}");
            Mark($"{_role}-failure", error.ToString());
            Quit(1);
        }

        // Returning false keeps the scene tree running until `Quit` is called.
        return false;
    }

    /// <summary>
    /// Returns false instead of throwing, so callers can poll it each frame. It needs all of these:
    /// a Dart remote ship state, at least one snapshot, and a visible mesh entry for the peer. The
    /// mesh must then be the same object as `_dartMesh`, with a uniform Dart player scale.
    /// </summary>
    private bool PeerVisualReady()
    {
        if (!Client.TryGetRemoteShipState(_peerId, out ShipStatePacket state) || state.ShipType != ShipType.Dart
            || !Client.TryGetRemotePlayerSpatialState(_peerId, out ClientPlayerSpatialState? spatial)
            || !spatial.SnapshotBuffer.TryGetLatest(out _)
            || !Field<Dictionary<uint, Godot.MeshInstance3D>>("_remotePlayerVisuals").TryGetValue(_peerId, out Godot.MeshInstance3D? visual)
            || !visual.Visible)
        {
            return false;
        }

        return ReferenceEquals(visual.Mesh, Field<Godot.Mesh>("_dartMesh"))
            && visual.Scale.IsEqualApprox(Godot.Vector3.One * ShipVisualScale.Player(ShipType.Dart));
    }

    /// <summary>
    /// Throws on the first missing piece: the local ship state must be a Dart, the local mesh must
    /// share `_dartMesh` at Dart scale, hull must be above zero, and the top bar, ammo bar and
    /// action dock must be visible in the tree.
    /// </summary>
    private void CheckLocalShipAndHud()
    {
        Check(Client.TryGetLocalShipState(out ShipStatePacket localShip) && localShip.ShipType == ShipType.Dart,
            "authoritative local Dart");
        Godot.MeshInstance3D localVisual = Field<Godot.MeshInstance3D>("_localPlayerMesh");
        Check(ReferenceEquals(localVisual.Mesh, Field<Godot.Mesh>("_dartMesh"))
            && localVisual.Scale.IsEqualApprox(Godot.Vector3.One * ShipVisualScale.Player(ShipType.Dart)),
            "local imported Dart mesh and scale");
        Check(Client.TryGetShipDurability(Client.PlayerEntityId, out ShipDurabilityPacket durability)
            && durability.Hull > 0 && Field<Godot.HBoxContainer>("_hudTopBar").IsVisibleInTree()
            && Field<AmmoBarView>("_ammoBar").IsVisibleInTree() && Field<Godot.PanelContainer>("_actionDock").IsVisibleInTree(),
            "world HUD");
    }

    private void ClickWorldAwayFromHud()
    {
        Godot.SubViewportContainer view = Field<Godot.SubViewportContainer>("_worldPreview");
        Godot.Rect2 rect = view.GetGlobalRect();
        Type type = typeof(PostLoginScreen);
        // The point is shifted left by 25% of the width and up by 15% of the height from the
        // center. For a 960x540 rect at the origin, that gives (240, 189).
        Godot.Vector2 pointer = rect.GetCenter() - new Godot.Vector2(rect.Size.X * .25f, rect.Size.Y * .15f);
        // The point must be inside the preview, must not be over the HUD according to the screen's
        // own `IsPointerOverHud`, and must be outside the minimap rect.
        Check(rect.HasPoint(pointer) && !(bool)type
            .GetMethod("IsPointerOverHud", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(_screen, new object[] { pointer })! && !((Godot.Rect2)type
                .GetMethod("GetMinimapRect", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(_screen, null)!).HasPoint(pointer),
            "world click point away from the HUD");
        // A press followed by a release makes one full left click at the same point.
        foreach (bool pressed in new[] { true, false })
        {
            Root.PushInput(new Godot.InputEventMouseButton
            {
                Position = pointer,
                GlobalPosition = pointer,
                ButtonIndex = Godot.MouseButton.Left,
                Pressed = pressed
            });
        }
    }

    /// <summary>
    /// Writes to a `.tmp` file and then moves it over the target with overwrite. The other process
    /// therefore sees either no marker or the full text, never a partial write.
    /// </summary>
    private void Mark(string name, string value)
    {
        string path = System.IO.Path.Combine(_directory, name);
        System.IO.File.WriteAllText(path + ".tmp", value);
        System.IO.File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Missing files and IOExceptions whose low 16 HResult bits are 32 or 33 both report false, so
    /// the caller retries next frame. Any other IOException propagates to the caller.
    /// </summary>
    private bool TryRead(string name, out string value)
    {
        string path = System.IO.Path.Combine(_directory, name);
        if (System.IO.File.Exists(path))
        {
            try
            {
                value = System.IO.File.ReadAllText(path);
                return true;
            }
            catch (System.IO.IOException error) when ((error.HResult & 0xFFFF) is 32 or 33)
            {
            }
        }

        value = "";
        return false;
    }

    private async void Capture(string name)
    {
        // Only one capture runs at a time, and a call made while another is pending is dropped
        // without notice.
        if (_capturePending)
        {
            return;
        }

        _capturePending = true;
        try
        {
            // Waits for the frame to finish drawing, so the image shows the current frame.
            await ToSignal(Godot.RenderingServer.Singleton, Godot.RenderingServer.SignalName.FramePostDraw);
            using Godot.Image image = Root.GetTexture().GetImage();
            // The file is saved as `{role}-{name}.png` in the shared directory, and a failed save
            // is turned into a check failure.
            Check(image.SavePng(System.IO.Path.Combine(_directory, $"{_role}-{name}.png")) == Godot.Error.Ok,
                "capture " + name);
        }
        catch (Exception error)
        {
            // Rethrown by the next `_Process`, which fails the run.
            _captureError = error;
        }
        finally
        {
            _capturePending = false;
        }
    }

    private void Finish()
    {
        // The pilot writes its flight numbers as JSON and the observer writes a fixed sentence.
        // `Quit` is then called without a code, unlike the failure path.
        Mark($"{_role}-passed", Pilot
            ? System.Text.Json.JsonSerializer.Serialize(
                new { flightSeconds = _flightSeconds, startDistance = _startDistance,
                    arrivalDistance = _arrivalDistance, chargeMoveDistance = _chargeMoveDistance })
            : "remote moving Dart seen and despawned after gate");
        Godot.GD.Print("PASS BAL-1.6H Godot " + _role);
        Quit();
    }
}
