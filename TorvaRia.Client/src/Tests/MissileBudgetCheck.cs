/*
 * Runs a scripted end-to-end client check inside Godot: it connects, logs in, picks faction One,
 * enters the world, loads the post-login screen and then tests the HUD, laser ammunition
 * selection, a synthetic missile, laser and audio budget probe, the automatic-launch toggle and a
 * real manual missile launch. _Process advances one Phase state machine once per frame, and Next
 * stamps the time that each phase's waits measure from. Every failed Check throws, and the catch
 * in _Process prints FAIL and quits with exit code 1. Reflection helpers reach private fields and
 * methods of the PostLoginScreen instance, which exists only from the World phase on. Options come
 * from --g9- command-line user arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using System.Reflection;
using System.Text.Json;
using Options = System.Collections.Generic.Dictionary<string, string>;
using Packets = TorvaRia.Shared.Packets;
using NetworkClient = TorvaRia.Client.Networking.NetworkClient;
using NetworkService = TorvaRia.Client.Networking.NetworkService;
using UI = TorvaRia.Client.UI;

namespace TorvaRia.Client.Tests;

using PostLoginScreen = TorvaRia.Client.UI.PostLoginScreen;

public partial class MissileBudgetCheck : Node
{
	/// <summary>
	/// Phases run in declaration order, except that Budget skips ReviewMix when no audio recording
	/// was requested.
	/// </summary>
	private enum Phase { Connect, Login, Faction, World, Warmup, LaserSelected, LaserRestored, Budget,
		ReviewMix, ToggleOn, ToggleOff, Manual, Launch, Impact, Finish }

	private Phase _phase = Phase.Connect;
	/// <summary>
	/// _started anchors the 45 s deadline, _phaseStarted is set by Next, and a _cycleStarted of 0
	/// means no 300 ms budget cycle has started yet.
	/// </summary>
	private ulong _started, _phaseStarted, _cycleStarted;
	private NetworkClient _client = null!;
	private PostLoginScreen _screen = null!;
	private UI.MissileVisualEffects _effects = null!;
	private IReadOnlyList<AudioStreamPlayer> _voices = null!;
	private readonly List<UI.LaserVolley> _lasers = new();
	/// <summary>
	/// _frameMs holds measured wall-clock intervals between Budget frames, and _deltaMs holds
	/// Godot's own delta for the same frames.
	/// </summary>
	private readonly List<double> _frameMs = new(), _deltaMs = new();
	private ulong _lastFrameUsec;
	private double _budgetDurationSeconds;
	/// <summary>
	/// _memoryMin starts at long.MaxValue so that the first working-set sample replaces it.
	/// </summary>
	private long _memoryMin = long.MaxValue, _memoryMax;
	private int _peakEffects, _peakVoices, _cycles, _initialAmmo;
	/// <summary>
	/// Read once from the shared constants, and FindNpc treats half of this range as close enough
	/// to launch.
	/// </summary>
	private static readonly float WeaponFireRange = TorvaRia.Shared.Data.SharedDataCatalog.Current.Constants
		.GetProperty("WEAPON_FIRE_RANGE").GetSingle();
	/// <summary>
	/// _npc is written by FindNearestNpc (0 means none found), and _actualMissile stays 0 until a
	/// missile spawn packet arrives.
	/// </summary>
	private uint _npc, _actualMissile;
	/// <summary>
	/// _capturePending prevents overlapping screenshots, and _budgetCaptured limits the budget
	/// screenshot to one.
	/// </summary>
	private bool _impact, _capturePending, _budgetCaptured;
	/// <summary>
	/// Exceptions raised inside the async Capture are stored here and rethrown on the next
	/// _Process, so they still fail the run.
	/// </summary>
	private Exception? _captureError;
	private readonly Options _options = new();
	private string _output = null!, _input = null!;
	private AudioEffectRecord? _recording;
	/// <summary>
	/// An index of -1 means no record effect was added to the master bus, and _reviewCue is the
	/// next cue to play in ReviewMix.
	/// </summary>
	private int _recordEffectIndex = -1, _reviewCue;
	private readonly List<object> _audioClips = new();
	/// <summary>
	/// Twenty keys, more than the 12 pooled voices, so playing all of them in one frame must fill
	/// the whole pool.
	/// </summary>
	private static readonly string[] SaturationKeys =
	{
		"missiles/rocket_launch", "missiles/salvo_launch", "missiles/torpedo_launch",
		"missiles/emp_impact", "missiles/cryo_impact", "missiles/swarm_impact",
		"missiles/buster_impact", "missiles/leech_impact", "combat/explosion_small",
		"combat/explosion_medium", "combat/explosion_large", "combat/explosion_boss",
		"combat/hit_hull", "combat/hit_shield", "combat/laser_fire",
		"combat/laser_fire_heavy", "combat/critical_hit", "combat/shield_down",
		"combat/miss", "combat/target_lock"
	};

	public override void _Ready()
	{
		// Sets the root's content scale size to the current window size, so layout checks run
		// against the real window dimensions.
		GetTree().Root.ContentScaleSize = GetTree().Root.Size;
		_started = Time.GetTicksMsec();
		// Keeps only arguments shaped like --g9-name=value. The slice from 5 drops the "--g9-"
		// prefix, so "--g9-input=touch" stores input=touch, and arguments without '=' are ignored.
		foreach (var arg in OS.GetCmdlineUserArgs())
		{
			if (!arg.StartsWith("--g9-", StringComparison.Ordinal)) continue;
			int index = arg.IndexOf('=');
			if (index > 0) _options[arg[5..index]] = arg[(index + 1)..];
		}
		// Option throws for a missing key, so input, output and initial are required at startup.
		_input = Option("input");
		_output = Option("output");
		DirAccess.MakeDirRecursiveAbsolute(_output);
		// The server's starting missile ammunition is compared against this value in the World
		// phase, and the manual launch expects exactly one less.
		_initialAmmo = int.Parse(Option("initial"));
		_client = GetNode<NetworkService>("/root/NetworkService").Client;
		// Each spawn packet overwrites the tracked missile id and requests a screenshot. Capture
		// ignores the request while another capture is still pending.
		_client.MissileSpawnReceived += packet => { _actualMissile = packet.MissileEntityId; Capture("manual-flight"); };
		_client.MissileImpactReceived += packet =>
		{
			// Only the impact of the tracked missile counts, so other missiles' impacts do not end
			// the Impact phase.
			if (packet.MissileEntityId == _actualMissile) _impact = true;
		};
	}

	public override void _Process(double delta)
	{
		try
		{
			// The whole run must finish within 45 s of _Ready, and the failure message names the
			// phase that stalled.
			Check(Time.GetTicksMsec() - _started < 45_000, $"G9 deadline in {_phase}");
			if (_captureError is not null) throw _captureError;
			var now = Time.GetTicksMsec();
			switch (_phase)
			{
				case Phase.Connect:
					// Reconnect is called on every frame of this phase until the client reports a
					// connection.
					GetNode<NetworkService>("/root/NetworkService").Reconnect();
					if (!_client.IsConnected) break;
					Check(_client.SendLoginRequest(Option("account"), Option("password")), "login");
					Next(Phase.Login);
					break;
				case Phase.Login:
					if (_client.IsAuthenticated) Next(Phase.Faction);
					break;
				case Phase.Faction:
					if (!_client.TryGetAccountFaction(out var faction)) break;
					// While the faction is None, the choose request is sent on every frame. Any
					// faction other than One fails the enter-world check.
					if (faction.Faction is Packets.FactionId.None)
						Check(_client.SendChooseFactionRequest(Packets.FactionId.One), "faction");
					else
					{
						// If the faction is not One, the check fails before any enter-world
						// request is sent, because && short-circuits.
						Check(faction.Faction is Packets.FactionId.One && _client.SendEnterWorldRequest(), "enter world");
						Next(Phase.World);
					}
					break;
				case Phase.World:
					// Waits until the client is in the world and has received a missile ammunition
					// state.
					if (!_client.IsInWorld || !_client.TryGetMissileAmmoState(out var initial)) break;
					Check(initial.Ammunition == _initialAmmo, "initial ammunition");
					// The screen is created only here, so the Field, SetField, Call and AmmoSlot
					// helpers cannot be used in earlier phases.
					_screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
					_screen.SettingsFilePath = _output + "/settings.cfg";
					GetTree().Root.AddChild(_screen);
					_effects = Field<UI.MissileVisualEffects>("_missileEffects");
					_voices = UI.GameAudio.Instance.EffectPlayers;
					// The saturation and cleanup checks later assume exactly 12 effect voices.
					Check(_voices.Count == 12, "pooled effect voices");
					if (_options.GetValueOrDefault("record") == "1")
					{
						Check(AudioServer.GetDriverName() != "Dummy", "review requires a real audio backend");
						_recording = new AudioEffectRecord { Format = AudioStreamWav.FormatEnum.Format16Bits };
						// The record effect is appended after the bus's existing effects, and this
						// index is what _ExitTree removes.
						_recordEffectIndex = AudioServer.GetBusEffectCount(0);
						AudioServer.AddBusEffect(0, _recording);
					}
					Next(Phase.Warmup);
					break;
				case Phase.Warmup:
					// Waits at least 2 s after World and for a first local spatial snapshot before
					// probing the HUD.
					if (now - _phaseStarted < 2000 || !_client.LocalPlayerSpatialState.HasSnapshot) break;
					CheckStarterShipHud();
					CheckActionBounds();
					CheckWheelZoom();
					CheckInfoPanels();
					Check(_client.TryGetLaserAmmunitionState(out var initialLaser)
						&& initialLaser.Type is Packets.LaserAmmunitionType.X1, "initial laser selection from server");
					Check(AmmoActive(UI.HudAmmo.Kind(Packets.LaserAmmunitionType.X1))
						&& AmmoSlot(UI.HudAmmo.Kind(Packets.LaserAmmunitionType.X1))
							.GetNode<Label>("Count").Text.Length > 0,
						"authoritative laser stock shown in ammo bar");
					// Selects X2 through a real click, and LaserSelected waits until both the
					// server state and the HUD show X2.
					Click(AmmoSlot(UI.HudAmmo.Kind(Packets.LaserAmmunitionType.X2)));
					Next(Phase.LaserSelected);
					break;
				case Phase.LaserSelected:
					if (!_client.TryGetLaserAmmunitionState(out var temporaryLaser)
						|| temporaryLaser.Type is not Packets.LaserAmmunitionType.X2
						|| !AmmoActive(UI.HudAmmo.Kind(Packets.LaserAmmunitionType.X2))) break;
					// The switch back to X1 is sent directly as a request rather than through the
					// UI.
					Check(_client.SendLaserAmmunitionSelectRequest(Packets.LaserAmmunitionType.X1),
						"restore x1 laser selection");
					Next(Phase.LaserRestored);
					break;
				case Phase.LaserRestored:
					if (!_client.TryGetLaserAmmunitionState(out var restoredLaser)
						|| restoredLaser.Type is not Packets.LaserAmmunitionType.X1
						|| !AmmoActive(UI.HudAmmo.Kind(Packets.LaserAmmunitionType.X1))) break;
					for (int index = 0; index < 4; ++index)
					{
						// Creates one volley per profile index 0 to 3 under the world root, and
						// these are posed on every Budget frame.
						var laser = new UI.LaserVolley((UI.LaserAmmoProfile)index, 4, false);
						Field<Node3D>("_worldRoot").AddChild(laser);
						_lasers.Add(laser);
					}
					// A zero cycle start forces the first spawn cycle on the first Budget frame.
					_cycleStarted = 0;
					_recording?.SetRecordingActive(true);
					Next(Phase.Budget);
					// Set after Next so the first measured frame interval starts at phase entry.
					_lastFrameUsec = Time.GetTicksUsec();
					break;
				case Phase.Budget:
					// After 8 s the probe ends: synthetic effects, world audio and the laser
					// volleys are all removed.
					if (now - _phaseStarted >= 8000)
					{
						_budgetDurationSeconds = (now - _phaseStarted) / 1000.0;
						_effects.Clear();
						Call("StopWorldAudio", true);
						foreach (var laser in _lasers) laser.QueueFree();
						_lasers.Clear();
						if (_recording != null)
						{
							SaveAudio("audio-saturation");
							// SaveAudio stopped the recorder, so it is restarted here to capture
							// the ReviewMix cues as a separate clip.
							_recording.SetRecordingActive(true);
							Next(Phase.ReviewMix);
						}
						else
						{
							// Without recording, the settings panel is opened here; with
							// recording, ReviewMix opens it when it finishes.
							SetField("_activeInfoPanel", Field<PanelContainer>("_settingsPanel"));
							Next(Phase.ToggleOn);
						}
						break;
					}
					// Every 300 ms all effects are reset and respawned, so each cycle starts from
					// an empty budget.
					if (_cycleStarted == 0 || now - _cycleStarted >= 300)
					{
						_effects.Clear();
						Call("StopWorldAudio", true);
						var center = _client.LocalPlayerSpatialState.Position;
						// Four synthetic missiles get ids uint.MaxValue-1 to -4, placed 10 units
						// along -x with z offsets of -3, -1, 1 and 3 (index*2-5).
						for (uint index = 1; index <= 4; ++index)
						{
							Call("OnMissileSpawn", new Packets.MissileSpawnPacket(uint.MaxValue - index,
								_client.PlayerEntityId, Packets.MissileTargetKind.Npc, _client.PlayerEntityId,
								_client.CurrentSectorId, center + new System.Numerics.Vector3(-10, 0, (int)(index * 2 - 5)),
								_client.LastReceivedServerTick, TorvaRia.Shared.Data.MissileType.Rocket, 1));
						}
						Check(_effects.EffectCount == 4, "four missile effects created");
						// A fifth spawn at the player's position must leave the count at 4,
						// because the missile effect cap is four.
						Call("OnMissileSpawn", new Packets.MissileSpawnPacket(uint.MaxValue - 5,
							_client.PlayerEntityId, Packets.MissileTargetKind.Npc, _client.PlayerEntityId,
							_client.CurrentSectorId, center, _client.LastReceivedServerTick,
							TorvaRia.Shared.Data.MissileType.Rocket, 1));
						Check(_effects.EffectCount == 4, "fifth missile rejected");
						var hits = Field<Dictionary<uint, ulong>>("_npcHitFlashUntil");
						Check(hits.Count == 0, "no real combat during synthetic budget probe");
						// Four hit-flash entries expiring 350 ms later, plus four missiles, must
						// use up all eight shared effect slots; clearing the entries frees four
						// again.
						for (uint index = 1; index <= 4; ++index) hits[uint.MaxValue - index] = now + 350;
						Check((int)Call("AvailableMissileEffectSlots") == 0, "four missiles plus four hit slots exhaust eight");
						hits.Clear();
						Check((int)Call("AvailableMissileEffectSlots") == 4, "four shared slots available again");
						// Twenty keys on a 12-voice pool must leave every voice playing.
						foreach (var key in SaturationKeys) UI.GameAudio.Instance.Play(key);
						Check(_voices.Count(v => v.Playing) == 12, "audio saturation capped at the pool");
						_cycleStarted = now;
						_cycles++;
					}
					// Lasers sit 9 units along +x at z offsets -3, -1, 1 and 3. The progress value
					// (now - cycle start) / 300 runs from 0 to 1 across each cycle.
					var local = Field<MeshInstance3D>("_localPlayerMesh");
					for (int index = 0; index < _lasers.Count; ++index)
						_lasers[index].UpdatePose(local, local.GlobalPosition +
							new Vector3(9, 0, index * 2 - 3), (now - _cycleStarted) / 300f, true);
					// Takes one screenshot after at least four cycles and at least 150 ms into a
					// cycle, while effects are mid-flight.
					if (_cycles >= 4 && !_budgetCaptured && now - _cycleStarted >= 150)
					{
						Capture("budget-four-missiles-four-lasers");
						_budgetCaptured = true;
					}
					_peakEffects = Math.Max(_peakEffects, _effects.EffectCount);
					_peakVoices = Math.Max(_peakVoices, _voices.Count(v => v.Playing));
					Check(_effects.EffectCount <= 4 && _voices.Count(v => v.Playing) <= 12, "live budgets");
					ulong frame = Time.GetTicksUsec();
					// Wall-clock milliseconds since the previous Budget frame. For example, 16 700
					// µs gives 16.7.
					_frameMs.Add((frame - _lastFrameUsec) / 1000.0);
					_lastFrameUsec = frame;
					_deltaMs.Add(delta * 1000.0);
					// The process working set is sampled on every 15th recorded frame to limit the
					// cost of the call.
					if (_frameMs.Count % 15 == 0)
					{
						using Process process = Process.GetCurrentProcess();
						long memory = process.WorkingSet64;
						_memoryMin = Math.Min(_memoryMin, memory);
						_memoryMax = Math.Max(_memoryMax, memory);
					}
					break;
				case Phase.ReviewMix:
					// Cues play 800 ms apart, at 0, 800, 1600, 2400 and 3200 ms, and the fifth
					// plays all four sounds together. At most one cue starts per frame, and the
					// clip is saved at 4800 ms.
					var cues = new[] { new[] { "missiles/rocket_launch" }, new[] { "combat/explosion_small" },
						new[] { "combat/hit_shield" }, new[] { "combat/hit_hull" },
						new[] { "missiles/rocket_launch", "combat/explosion_small",
							"combat/hit_shield", "combat/hit_hull" } };
					if (_reviewCue < cues.Length && now - _phaseStarted >= (ulong)(_reviewCue * 800L))
						foreach (string cue in cues[_reviewCue++]) UI.GameAudio.Instance.Play(cue);
					if (now - _phaseStarted >= 4800)
					{
						SaveAudio("audio-mix");
						SetField("_activeInfoPanel", Field<PanelContainer>("_settingsPanel"));
						Next(Phase.ToggleOn);
					}
					break;
				case Phase.ToggleOn:
					// Each toggle step waits 200 ms so that the click is processed before its
					// effect is checked.
					if (now - _phaseStarted < 200) break;
					Click(Toggle());
					Next(Phase.ToggleOff);
					break;
				case Phase.ToggleOff:
					if (now - _phaseStarted < 200) break;
					// Both the button and the screen's private flag must agree after the first
					// click, and the second click turns automatic launch off.
					Check(Toggle().ButtonPressed && Field<bool>("_automaticMissileLaunchEnabled"), "UI toggle on");
					Click(Toggle()); Next(Phase.Manual);
					break;
				case Phase.Manual:
					if (now - _phaseStarted < 200) break;
					Check(!Toggle().ButtonPressed && !Field<bool>("_automaticMissileLaunchEnabled"), "UI toggle off");
					SetField("_activeInfoPanel", null);
					// FindNpc returns true only within range. Otherwise it sends a move request,
					// and the check repeats on the next frame.
					if (FindNpc()) { SetField("_selectedNpcTargetId", _npc); Next(Phase.Launch); }
					break;
				case Phase.Launch:
					if (now - _phaseStarted < 200) break;
					// Looked up before branching so that a missing missile slot fails even on
					// keyboard input.
					var launch = AmmoSlot("missile");
					Check(_client.CanRequestMissileLaunch, "manual missile launch possible");
					// Resumes the recorder that SaveAudio stopped, so the manual launch and impact
					// form their own clip; this does nothing when not recording.
					_recording?.SetRecordingActive(true);
					if (_input == "keyboard")
					{
						// Keyboard input sends a press and release of R instead of clicking the
						// slot.
						Input.ParseInputEvent(new InputEventKey { Keycode = Key.R, PhysicalKeycode = Key.R, Pressed = true });
						Input.ParseInputEvent(new InputEventKey { Keycode = Key.R, PhysicalKeycode = Key.R, Pressed = false });
					}
					else Click(launch);
					Next(Phase.Impact);
					break;
				case Phase.Impact:
					// Waits until the launch is accepted, a spawn was received, the ammunition
					// changed and the screen has seen the client's latest missile result version.
					if (_client.LastMissileLaunchResult is { Status: Packets.MissileLaunchStatus.Accepted } result
						&& _actualMissile != 0
						&& _client.TryGetMissileAmmoState(out var afterLaunch)
						&& afterLaunch.Ammunition != _initialAmmo
						&& Field<uint>("_seenMissileResultVersion") == _client.MissileResultVersion)
					{
						Check(result.MissileEntityId == _actualMissile
							&& _client.TryGetMissileAmmoState(out var spent)
							&& spent.Ammunition == _initialAmmo - 1, "UI launch accepted, authoritative spend");
						// The phase ends only when the cooldown overlay, the feedback text and the
						// tracked impact are all present; until then these conditions are
						// re-evaluated each frame.
						if (AmmoSlot("missile").GetNode<Control>("Cooldown").Visible)
						{
							Check(Field<Label>("_actionFeedbackLabel").Text.Contains(
								"Razzo lanciato", StringComparison.OrdinalIgnoreCase),
								"missile cooldown visible in ammo bar");
							if (_impact) { Capture("cooldown-after-impact"); Next(Phase.Finish); }
						}
					}
					break;
				case Phase.Finish:
					// Waits 1.2 s and for any pending screenshot before the final cleanup checks.
					if (now - _phaseStarted < 1200 || _capturePending) break;
					CheckActionBounds();
					Check(_effects.EffectCount == 0 && _effects.GetChildCount() == 16 && _voices.All(v => !v.Playing), "effect and voice cleanup");
					if (_recording != null) SaveAudio("audio-manual");
					WriteMetrics();
					GD.Print($"PASS G9 scene: {OS.GetName()} input={_input} size={GetViewport().GetVisibleRect().Size} " +
						$"ammunition={_initialAmmo}->{_initialAmmo - 1} effects={_peakEffects} " +
						$"voices={_peakVoices} cycles={_cycles}; synthetic VFX load, no listening assessment");
					// Quits with exit code 0 and stops further _Process calls.
					GetTree().Quit(); SetProcess(false);
					break;
			}
		}
		catch (Exception exception)
		{
			// Any thrown check, reflection error or stored capture error ends the run with exit
			// code 1.
			GD.PushError("FAIL G9 scene: " + exception);
			GetTree().Quit(1);
			SetProcess(false);
		}
	}

	/// <summary>
	/// Every per-phase wait measures from the _phaseStarted time stamped here.
	/// </summary>
	private void Next(Phase phase)
	{
		_phase = phase;
		_phaseStarted = Time.GetTicksMsec();
	}

	/// <summary>
	/// Stops recording and reads the clip as 16-bit little-endian samples, interleaved across
	/// channels. Bytes 0x00 and 0x80 give -32768, which normalizes to -1.0 and is counted as
	/// clipping. For duration, 88 200 stereo samples at 44 100 Hz give 1 s. RMS is the square root
	/// of mean power, and a summary object is added to _audioClips for metrics.
	/// </summary>
	private void SaveAudio(string name)
	{
		_recording!.SetRecordingActive(false);
		using AudioStreamWav? recording = _recording.GetRecording();
		Check(recording != null && recording.Format == AudioStreamWav.FormatEnum.Format16Bits, "16-bit audio recording");
		byte[] data = recording.Data;
		int samples = data.Length / 2;
		double power = 0;
		double peak = 0;
		int clipping = 0;
		for (int index = 0; index < samples; ++index)
		{
			short value = (short)(data[index * 2] | (data[index * 2 + 1] << 8));
			double normalized = value / 32768.0;
			power += normalized * normalized;
			peak = Math.Max(peak, Math.Abs(normalized));
			if (value is short.MinValue or short.MaxValue) clipping++;
		}
		double seconds = (double)samples / (recording.MixRate * (recording.Stereo ? 2 : 1));
		// Rejects clips of 0.2 s or less and clips whose peak is zero.
		Check(seconds > 0.2 && peak > 0, $"non-empty, non-silent audio: {name}");
		Check(recording.SaveToWav(_output + "/" + name + ".wav") == Error.Ok, "audio WAV saved");
		_audioClips.Add(new { file = name + ".wav", seconds, recording.MixRate,
			channels = recording.Stereo ? 2 : 1, peak, rms = Math.Sqrt(power / samples), clipping });
	}

	public override void _ExitTree()
	{
		// Removes the master-bus recorder only if World added one.
		if (_recordEffectIndex < 0) return;
		_recording!.SetRecordingActive(false);
		AudioServer.RemoveBusEffect(0, _recordEffectIndex);
	}

	/// <summary>
	/// Checks that the server gave a Dart ship, that the imported Dart mesh is used at the expected
	/// scale, and that hull, top bar, ammo bar and action dock are present.
	/// </summary>
	private void CheckStarterShipHud()
	{
		Check(_client.TryGetLocalShipState(out var ship) && ship.ShipType is Packets.ShipType.Dart,
			"new account must receive authoritative Dart state");
		Check(Field<Mesh>("_dartMesh") != null, "low-poly Dart mesh must load from the imported scene");
		var local = Field<MeshInstance3D>("_localPlayerMesh");
		Check(local.Visible && local.Mesh == Field<Mesh>("_dartMesh")
			&& local.Scale.IsEqualApprox(Vector3.One * UI.ShipVisualScale.Player(Packets.ShipType.Dart)),
			"local Dart uses the imported mesh and current visual scale");
		Check(_client.TryGetShipDurability(_client.PlayerEntityId, out var durability)
			&& durability.Hull > 0 && Field<HBoxContainer>("_hudTopBar").IsVisibleInTree()
			&& Field<UI.AmmoBarView>("_ammoBar").IsVisibleInTree()
			&& Field<PanelContainer>("_actionDock").IsVisibleInTree(),
			"authoritative starter hull and gameplay controls visible");
	}

	/// <summary>
	/// Checks the action dock's layout: two rows, six combat actions and at least one loadout
	/// command, with every visible button fully inside the viewport. Every child of the rows must
	/// be a Button, or the foreach cast throws.
	/// </summary>
	private void CheckActionBounds()
	{
		var viewport = GetViewport().GetVisibleRect();
		var rows = Field<VBoxContainer>("_actionRows");
		Check(rows.GetChildCount() == 2, "action dock has a combat row and a loadout row");
		Check(rows.GetChild<HBoxContainer>(0).GetChildCount() == 6, "all six gameplay actions present");
		Check(rows.GetChild<HBoxContainer>(1).GetChildCount() >= 1,
			"loadout row carries at least one command");
		foreach (HBoxContainer row in rows.GetChildren())
			foreach (Button button in row.GetChildren())
			{
				if (!button.Visible) continue;
				Rect2 rect = button.GetGlobalRect();
				// Rect2.HasPoint excludes the far edge, so the end corner is pulled in by 0.1
				// before testing.
				Check(viewport.HasPoint(rect.Position) && viewport.HasPoint(rect.End - Vector2.One * .1f),
					"entire action button inside viewport: " + button.Text);
			}
	}

	/// <summary>
	/// Skipped for touch. The test feeds wheel events straight to the screen's _Input: wheel-up
	/// over the world must shrink the camera size, wheel-down must restore it, and wheel-up over
	/// the HUD must leave it unchanged.
	/// </summary>
	private void CheckWheelZoom()
	{
		if (_input == "touch") return;
		Camera3D camera = Field<Camera3D>("_previewCamera");
		float baseline = camera.Size;
		Vector2 worldTarget = Field<SubViewportContainer>("_worldPreview").GetGlobalRect().GetCenter();
		_screen._Input(new InputEventMouseButton
			{ Position = worldTarget, ButtonIndex = MouseButton.WheelUp, Pressed = true });
		Check(camera.Size < baseline, "world wheel-up zooms in");
		_screen._Input(new InputEventMouseButton
			{ Position = worldTarget, ButtonIndex = MouseButton.WheelDown, Pressed = true });
		Check(Mathf.IsEqualApprox(camera.Size, baseline), "world wheel-down restores the previous view");
		Vector2 hudTarget = Field<HBoxContainer>("_hudTopBar").GetGlobalRect().GetCenter();
		_screen._Input(new InputEventMouseButton
			{ Position = hudTarget, ButtonIndex = MouseButton.WheelUp, Pressed = true });
		Check(Mathf.IsEqualApprox(camera.Size, baseline),
			"wheel over HUD must not zoom the world");
	}

	/// <summary>
	/// The automatic-launch switch is the second child of the settings panel's first VBoxContainer.
	/// </summary>
	private CheckButton Toggle() =>
		Field<PanelContainer>("_settingsPanel").GetChild<VBoxContainer>(0).GetChild<CheckButton>(1);

	/// <summary>
	/// Sends a press and release at the control's center, as touch index 0 or as a left mouse
	/// button, after checking that the control is visible and that its center is inside the
	/// viewport.
	/// </summary>
	private void Click(Control control)
	{
		Check(control.IsVisibleInTree(), "input control visible");
		Vector2 position = control.GetGlobalRect().GetCenter();
		Check(GetViewport().GetVisibleRect().HasPoint(position), "input control inside viewport");
		if (_input == "touch")
		{
			Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = position, Pressed = true });
			Input.ParseInputEvent(new InputEventScreenTouch { Index = 0, Position = position, Pressed = false });
			return;
		}
		Input.ParseInputEvent(new InputEventMouseButton
		{
			Position = position, GlobalPosition = position, ButtonIndex = MouseButton.Left, Pressed = true
		});
		Input.ParseInputEvent(new InputEventMouseButton
		{
			Position = position, GlobalPosition = position, ButtonIndex = MouseButton.Left, Pressed = false
		});
	}

	/// <summary>
	/// Opens each of the seven panels by emitting Pressed, checks that it is the only visible
	/// panel, then emits Pressed again and checks that it closed.
	/// </summary>
	private void CheckInfoPanels()
	{
		var buttons = Field<Dictionary<PanelContainer, Button>>("_infoButtons");
		Check(buttons.Count == 7, "seven information panels");
		foreach (var pair in buttons)
		{
			pair.Value.EmitSignal(BaseButton.SignalName.Pressed);
			Check(pair.Key.Visible && pair.Value.ButtonPressed, "panel opens: " + pair.Value.Text);
			foreach (PanelContainer other in buttons.Keys)
				if (other != pair.Key) Check(!other.Visible, "exclusive panel: " + pair.Value.Text);
			pair.Value.EmitSignal(BaseButton.SignalName.Pressed);
			Check(!pair.Key.Visible && !pair.Value.ButtonPressed, "panel closes: " + pair.Value.Text);
		}
		GD.Print("PASS Godot authenticated information panels: seven open/close/exclusive; no clan mutation");
	}

	/// <summary>
	/// Picks the closest active aggressive NPC that has a snapshot; ties keep the first one found.
	/// An id of 0 means none was found.
	/// </summary>
	private bool FindNearestNpc(out System.Numerics.Vector3 position)
	{
		position = default;
		float nearest = float.MaxValue;
		uint nearestId = 0;
		foreach (var state in _client.Npcs.Values)
		{
			if (!state.TryGetState(out var npc) || npc.State != Packets.NpcLifecycleState.Active
				|| npc.Type != Packets.NpcType.Aggressive
				|| !state.SnapshotBuffer.TryGetLatest(out var snapshot)) continue;
			float distance = System.Numerics.Vector3.Distance(snapshot.Position, _client.LocalPlayerSpatialState.Position);
			if (distance >= nearest) continue;
			nearest = distance;
			nearestId = state.NpcEntityId;
			position = snapshot.Position;
		}
		_npc = nearestId;
		return nearestId != 0;
	}

	/// <summary>
	/// Returns true only within half the fire range; otherwise it issues a move toward the NPC's
	/// x/z position and returns false.
	/// </summary>
	private bool FindNpc()
	{
		if (!FindNearestNpc(out System.Numerics.Vector3 position)) return false;
		if (System.Numerics.Vector3.Distance(position, _client.LocalPlayerSpatialState.Position)
			<= WeaponFireRange * .5f) return true;
		_client.SendMoveToRequest(position.X, position.Z);
		return false;
	}

	/// <summary>
	/// Waits for FramePostDraw so the viewport texture holds a finished frame, and clears the
	/// pending flag even if saving fails.
	/// </summary>
	private async void Capture(string name)
	{
		if (_capturePending) return;
		_capturePending = true;
		try
		{
			await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
			using var image = GetViewport().GetTexture().GetImage();
			Check(image.SavePng(_output + "/" + name + ".png") == Error.Ok, "render capture");
		}
		catch (Exception exception) { _captureError = exception; }
		finally { _capturePending = false; }
	}

	private void WriteMetrics()
	{
		// Nearest-rank percentile rounded up. With 100 values, p95 reads sorted index ceil(99 ×
		// 0.95) = 95.
		static double Percentile(List<double> list, double q)
		{ var ordered = list.OrderBy(v => v).ToArray(); return ordered[(int)Math.Ceiling((ordered.Length - 1) * q)]; }
		// Requires at least 60 frames, at least 10 cycles and the full effect and voice peaks, so
		// a short or unsaturated probe fails.
		Check(_frameMs.Count >= 60 && _cycles >= 10 && _peakEffects == 4 && _peakVoices == 12, "representative probe duration");
		var metrics = new
		{
			platform = OS.GetName(), input = _input, viewport = GetViewport().GetVisibleRect().Size.ToString(),
			duration_seconds = _budgetDurationSeconds, frames = _frameMs.Count, cycles = _cycles,
			frame_ms = new { p50 = Percentile(_frameMs, .5), p95 = Percentile(_frameMs, .95), max = _frameMs.Max() },
			delta_ms = new { p50 = Percentile(_deltaMs, .5), p95 = Percentile(_deltaMs, .95), max = _deltaMs.Max() },
			memory_bytes = new { min = _memoryMin, max = _memoryMax }, effects_peak = _peakEffects, voices_peak = _peakVoices,
			driver = AudioServer.GetDriverName(), samples = _audioClips,
			launch = _recording == null ? null : "0 launch, 0.8 missile impact, 1.6 NPC hit, 2.4 local damage, 3.2 all four; synthetic pool calls",
			slots = "4 missile + 4 synthetic hit slots = 8; 0 available, then 4 restored",
			limitations = "Synthetic VFX saturation, four real LaserVolley renderers; not MMO capacity. " +
				(_recording == null ? "Audio Playing only. " : "Master bus WAVs from real backend; not speaker/hardware capture or listening assessment. Mix cues are synthetic, manual launch/impact are authoritative. ") +
				"Automated input, no human listening or physical device. Frame interval uses monotonic wall time including capture/scheduling stalls, not GPU time. Godot delta is a separate clamped diagnostic."
		};
		using Godot.FileAccess file = Godot.FileAccess.Open(_output + "/metrics.json", Godot.FileAccess.ModeFlags.Write);
		Check(file != null, "metrics file");
		file.StoreString(JsonSerializer.Serialize(metrics, new JsonSerializerOptions { WriteIndented = true }));
	}

	/// <summary>
	/// Missing options fail with the full argument name, for example "Missing --g9-output".
	/// </summary>
	private string Option(string name)
	{
		if (!_options.TryGetValue(name, out string? value))
			throw new InvalidOperationException($"Missing --g9-{name}");
		return value;
	}

	/// <summary>
	/// Looks up a non-public instance field of PostLoginScreen, and throws MissingFieldException if
	/// no field has that name.
	/// </summary>
	private static FieldInfo SceneField(string name) =>
		typeof(PostLoginScreen).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
		?? throw new MissingFieldException(name);

	private T Field<T>(string name) => (T)SceneField(name).GetValue(_screen)!;

	/// <summary>
	/// A kind's position in Slots maps to a 1-based node name, so the kind at index 0 is found as
	/// "AmmoSlot1".
	/// </summary>
	private Button AmmoSlot(string kind)
	{
		UI.AmmoBarView ammo = Field<UI.AmmoBarView>("_ammoBar");
		int index = ammo.Slots.ToList().IndexOf(kind);
		Check(index >= 0, kind + " missing from the ammo bar");
		return (Button)ammo.FindChild($"AmmoSlot{index + 1}", true, false);
	}

	private bool AmmoActive(string kind) => AmmoSlot(kind).GetNode<Control>("Active").Visible;

	private void SetField(string name, object? value) => SceneField(name).SetValue(_screen, value);

	/// <summary>
	/// Invokes a non-public PostLoginScreen instance method on the current screen by name.
	/// </summary>
	private object? Call(string name, params object?[] args) =>
		typeof(PostLoginScreen).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_screen, args);

	/// <summary>
	/// All checks throw InvalidOperationException, which the handler in _Process turns into a
	/// failed run.
	/// </summary>
	private static void Check(bool condition, string message)
	{
		if (!condition) throw new InvalidOperationException(message);
	}
}
