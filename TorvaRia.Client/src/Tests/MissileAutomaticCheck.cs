/*
 * Runs an end-to-end check of automatic missile fire through the real PostLoginScreen scene, as a
 * Godot SceneTree whose _Process advances a phase machine once per frame. Each phase polls the
 * network client and returns false to keep waiting, then verifies state with Check and moves on.
 * The path runs connect, login, faction, world entry, scene load, target pick, Fire and automatic
 * toggle, then ends in a zero-ammo, Stop-and-lost-target or NPC-death branch that quits with 0.
 * Any exception, the timeout included, quits with 1.
 */
using System;
using System.Reflection;
using System.Numerics;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests
{
    public partial class MissileAutomaticCheck : SceneTree
    {
        /// <summary>
        /// Phases in visiting order; after Npc a run follows ZeroAmmo, or Launch then Stopped and
        /// LostTarget, or Launch then Death and DeathCleanup.
        /// </summary>
        enum Phase { Connection, Authentication, Faction, World, Npc, Launch, Stopped, LostTarget, ZeroAmmo, Death, DeathCleanup }
        /// <summary>
        /// _stopped is reused as the start time of every timed wait, and _previousVersion is the
        /// MissileResultVersion baseline that a new launch result must move past.
        /// </summary>
        Phase _phase; ulong _started, _stopped; uint _previousVersion;
        int _initialAmmo, _expectedAmmo; bool _deathMode;
        uint _npcId;
        int _ammoAtDeath;
        PostLoginScreen _screen; CheckButton _automaticToggle; Button _fireButton;
        /// <summary>
        /// Resolved once when the type initializes, so a renamed private field fails the run before
        /// any phase executes.
        /// </summary>
        static readonly FieldInfo SelectedField = Field("_selectedNpcTargetId");
        static readonly FieldInfo RequestedField = Field("_requestedNpcFireTargetId");
        /// <summary>
        /// DGW_TEST_EXPECT_AMMO is required and must parse as an integer; death mode turns on only
        /// for the exact value "1".
        /// </summary>
        public override void _Initialize() { _started = Time.GetTicksMsec(); _expectedAmmo = int.Parse(RequiredEnvironment("DGW_TEST_EXPECT_AMMO")); _deathMode = System.Environment.GetEnvironmentVariable("DGW_TEST_NPC_DEATH") == "1"; }
        public override bool _Process(double delta)
        {
            try
            {
                // The whole run gets 30 s in death mode and 20 s otherwise, counted from
                // _Initialize.
                if (Time.GetTicksMsec() - _started > (ulong)(_deathMode ? 30000 : 20000)) throw new TimeoutException("Godot automatic missile check timed out");
                var network = Root.GetNode<NetworkService>("NetworkService");
                // Returning false keeps the tree running, so a missing client just waits for the
                // next frame.
                if (network.Client is not { } client) return false;
                switch (_phase)
                {
                    case Phase.Connection:
                        // Reconnect is called every frame until the client reports connected; only
                        // then is the login sent, once.
                        network.Reconnect(); if (!client.IsConnected) return false;
                        Check(client.SendLoginRequest(RequiredEnvironment("DGW_TEST_ACCOUNT"), RequiredEnvironment("DGW_TEST_ACCOUNT_PASSWORD"), false),"login request rejected");
                        _phase = Phase.Authentication; break;
                    case Phase.Authentication: if (!client.IsAuthenticated) return false; _phase = Phase.Faction; break;
                    case Phase.Faction:
                        if (!client.TryGetAccountFaction(out var faction)) return false;
                        // With no faction yet, faction One is requested and the phase repeats
                        // until the account faction reads back; any other faction fails the next
                        // Check.
                        if (faction.Faction == FactionId.None) { Check(client.SendChooseFactionRequest(FactionId.One),"faction request rejected"); return false; }
                        Check(faction.Faction == FactionId.One && client.SendEnterWorldRequest(),"world request rejected"); _phase = Phase.World; break;
                    case Phase.World:
                        if (!client.IsInWorld || !client.TryGetMissileAmmoState(out var ammo)) return false;
                        _initialAmmo = ammo.Ammunition;
                        // The server must report exactly the expected ammunition and no cooldown
                        // before any UI is created.
                        Check(_initialAmmo == _expectedAmmo && ammo.NextReadyTick == 0,"unexpected initial ammunition or cooldown");
                        var scene = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn");
                        _screen = scene.Instantiate<PostLoginScreen>();
                        _screen.SettingsFilePath = RequiredEnvironment("DGW_TEST_SETTINGS_PATH");
                        Root.AddChild(_screen);
                        var panel = _screen.GetNode<PanelContainer>("CombatSettingsPanel");
                        // The toggle is found by position, the second child of the panel's first
                        // VBoxContainer, so reordering that layout breaks this lookup.
                        _automaticToggle = panel.GetChild<VBoxContainer>(0).GetChild<CheckButton>(1);
                        _fireButton = (Button)(Field("_fireButton").GetValue(_screen) ?? throw new InvalidOperationException("fire button missing"));
                        Check(!_automaticToggle.ButtonPressed,"automatic toggle must default off in the scene");
                        _phase = Phase.Npc; break;
                    case Phase.Npc:
                        // A player snapshot is needed before NPC distances can be measured.
                        if (client.LocalPlayerSpatialState is not { HasSnapshot: true } player) return false;
                        uint target = 0;
                        // Takes the first Active NPC whose latest snapshot is under 110 units
                        // away; a target of 0 means none matched, so the phase retries next frame.
                        foreach (var npc in client.Npcs.Values)
                        {
                            if (!npc.TryGetState(out var state) || state.State != NpcLifecycleState.Active) continue;
                            // In death mode only Aggressive targets are accepted.
                            if (_deathMode && state.Type != NpcType.Aggressive) continue;
                                if (npc.SnapshotBuffer.TryGetLatest(out var position) && System.Numerics.Vector3.Distance(player.Position, position.Position) < 110f) { target = npc.NpcEntityId; break; }
                        }
                        if (target == 0) return false;
                        _npcId = target;
                        SelectedField.SetValue(_screen, target);
                        // The baseline is taken before pressing Fire so any launch result
                        // triggered by the press is seen later.
                        _previousVersion = client.MissileResultVersion; PressFire();
                        // With automatic off, Fire must set only the laser request for the target
                        // and leave no missile launch pending.
                        Check((uint)RequestedField.GetValue(_screen)==target && !client.HasPendingMissileLaunch,"scene Fire button did not request laser only");
                        _automaticToggle.ButtonPressed = true;
                        Check(_automaticToggle.ButtonPressed,"scene automatic toggle did not activate");
                        // With zero ammunition no result will arrive, so a timed wait replaces
                        // waiting for a version change.
                        if (_initialAmmo == 0) { _stopped = Time.GetTicksMsec(); _phase = Phase.ZeroAmmo; } else _phase = Phase.Launch;
                        break;
                    case Phase.ZeroAmmo:
                        // Gives automatic mode 350 ms in which a wrongful launch would show as a
                        // pending launch or a changed version.
                        if (Time.GetTicksMsec() - _stopped < 350) return false;
                        Check(!client.HasPendingMissileLaunch && client.MissileResultVersion == _previousVersion && client.TryGetMissileAmmoState(out var zero) && zero.Ammunition == 0,"scene automatic mode sent a missile with zero ammunition");
                        // The second press acts as Stop and must reset the laser request to 0.
                        PressFire(); Check((uint)RequestedField.GetValue(_screen)==0,"scene Stop did not clear laser request");
                        GD.Print("PASS G4 Godot scene: zero ammunition blocks automatic launch"); Quit(0); return true;
                    case Phase.Launch:
                        // A changed version means a launch result has arrived.
                        if (client.MissileResultVersion == _previousVersion) return false;
                        Check(client.LastMissileLaunchResult is { Status: MissileLaunchStatus.Accepted },"automatic missile was not accepted");
                        // For example, starting at 3 the accepted launch must leave exactly 2, and
                        // the client must refuse new launch requests during the cooldown.
                        Check(client.TryGetMissileAmmoState(out var afterFirst) && afterFirst.Ammunition == _initialAmmo - 1 && !client.CanRequestMissileLaunch,"ammunition or cooldown was not authoritative");
                        Check(!client.HasPendingMissileLaunch,"automatic mode bypassed the cooldown");
                        if (_deathMode) _phase = Phase.Death;
                        else { PressFire(); Check((uint)RequestedField.GetValue(_screen)==0,"scene Stop did not clear laser request"); _previousVersion = client.MissileResultVersion; _stopped = Time.GetTicksMsec(); _phase = Phase.Stopped; }
                        break;
                    case Phase.Stopped:
                        // Checked on every frame of the wait, so any result or pending launch
                        // within 5.5 s after Stop fails at once.
                        Check(client.MissileResultVersion == _previousVersion && !client.HasPendingMissileLaunch, "automatic missile continued after Stop");
                        if (Time.GetTicksMsec() - _stopped < 5500) return false;
                        Check(client.TryGetMissileAmmoState(out var afterStop) && afterStop.Ammunition == _initialAmmo - 1, "ammunition changed after Stop");
                        // Points the fire request at uint.MaxValue; LostTarget then expects the
                        // scene to have reset it to 0 within 200 ms without launching.
                        RequestedField.SetValue(_screen, uint.MaxValue); _stopped = Time.GetTicksMsec(); _phase = Phase.LostTarget; break;
                    case Phase.LostTarget:
                        if (Time.GetTicksMsec() - _stopped < 200) return false;
                        Check(!client.HasPendingMissileLaunch && client.MissileResultVersion == _previousVersion && (uint)RequestedField.GetValue(_screen) == 0,"scene did not clear lost target or launched at it");
                        GD.Print("PASS G4 Godot scene: toggle, Fire, automatic launch, cooldown, Stop and lost target"); Quit(0); return true;
                    case Phase.Death:
                        // Keeps waiting while the NPC is absent, not yet Wreck, or a launch is
                        // still pending; only the overall timeout ends this wait.
                        if (!client.Npcs.TryGetValue(_npcId, out var dyingNpc) || !dyingNpc.TryGetState(out var dead) || dead.State != NpcLifecycleState.Wreck || client.HasPendingMissileLaunch) return false;
                        // Ammunition must be one or two below the start, e.g. starting at 5 allows
                        // 3 or 4, so at least one and at most two missiles were spent before the
                        // Wreck.
                        Check(client.TryGetMissileAmmoState(out var deathAmmo) && deathAmmo.Ammunition >= _initialAmmo - 2 && deathAmmo.Ammunition < _initialAmmo,"unexpected ammunition at NPC death");
                        _ammoAtDeath = deathAmmo.Ammunition;
                        _previousVersion = client.MissileResultVersion;
                        _stopped = Time.GetTicksMsec();
                        _phase = Phase.DeathCleanup;
                        break;
                    case Phase.DeathCleanup:
                        // After 5.5 s the scene must have dropped selection, fire request, pending
                        // launch and every missile effect, with no ammunition spent since the
                        // death.
                        if (Time.GetTicksMsec() - _stopped < 5500) return false;
                        var effects = (MissileVisualEffects)(Field("_missileEffects").GetValue(_screen) ?? throw new InvalidOperationException("missile effects missing"));
                        Check((uint)RequestedField.GetValue(_screen)==0 && (uint)SelectedField.GetValue(_screen)==0 && !client.HasPendingMissileLaunch && client.MissileResultVersion == _previousVersion && client.TryGetMissileAmmoState(out var finalAmmo) && finalAmmo.Ammunition == _ammoAtDeath && effects.EffectCount == 0,"scene retained fire, missile or effects after real NPC death");
                        GD.Print("PASS G4 Godot scene: natural target loss ammo=" + _ammoAtDeath); Quit(0); return true;
                }
            }
            catch (Exception exception) { GD.PushError("FAIL G4 Godot WSS: " + exception); Quit(1); return true; }
            // Reached after a phase breaks; the new phase runs on the next frame.
            return false;
        }
        /// <summary>
        /// Emitting Pressed runs the scene's handler as a click would, without needing input
        /// events.
        /// </summary>
        void PressFire() => _fireButton.EmitSignal(BaseButton.SignalName.Pressed);
        static FieldInfo Field(string name) => typeof(PostLoginScreen).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) ?? throw new MissingFieldException(nameof(PostLoginScreen), name);
        /// <summary>
        /// An empty value counts as missing.
        /// </summary>
        static string RequiredEnvironment(string name) { var value = System.Environment.GetEnvironmentVariable(name); if (string.IsNullOrEmpty(value)) throw new InvalidOperationException(name + " missing"); return value; }
        /// <summary>
        /// A failed check throws, and the catch in _Process prints the message and quits with code
        /// 1.
        /// </summary>
        static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    }
}
