using System;
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
namespace TorvaRia.Client.UI;

/// <summary>The public game's UI sounds. One shared, autoloaded instance, so screens
/// - including the ship builder and the login form - can simply call
/// <see cref="Play"/> without wiring sounds through every controller.</summary>
public sealed partial class GameAudio : Node
{
    public const string MusicBus = "Music";
    public const string AmbienceBus = "Ambience";
    public const string EffectsBus = "Effects";
    public const string InterfaceBus = "Interface";
    /// <summary>Voices for world effects. Interface gets its own pool, so a burst of
    /// combat hits cannot swallow a click, and vice versa.</summary>
    internal const int EffectVoices = 12;
    private const int InterfaceVoices = 4;
    /// <summary>How many Kenney variants one cue rolls between.</summary>
    private const int MaximumVariants = 6;
    /// <summary>Re-triggering inside this window is ignored, so a full-auto requirement
    /// resolving tick-by-tick cannot buzz.</summary>
    private const ulong RetriggerMilliseconds = 45;
    private const float MusicFadeSeconds = 2f;
    /// <summary>Effectively silence, but <see cref="AudioStreamPlayer.Stop"/> is needed
    /// below this, because a stream still playing at -60 dB is still being mixed.</summary>
    private const float SilentDb = -60f;

    /// <summary>Bus levels, in dB - mixing roughly sets up the final result, and what a
    /// player does with the sliders is an extra +-: Music sits quiet, because everything
    /// finished here can be made a touch louder, but cannot be made quieter once it
    /// clips.</summary>
    private static readonly (string Name, float Db)[] Buses =
    {
        (MusicBus, -14f), (AmbienceBus, -12f), (EffectsBus, -9f), (InterfaceBus, -4f),
    };

    private static GameAudio? _instance;

    /// <summary>The shared instance. Reachable from the autoload because the combat
    /// pipeline's pure classes have no Godot node path of their own.</summary>
    public static GameAudio Instance
    {
        get
        {
            // Also covers a freed instance, which is replaced by a fresh one.
            if (_instance is null || !GodotObject.IsInstanceValid(_instance))
            {
                _instance = new GameAudio { Name = "GameAudio" };
                if (Engine.GetMainLoop() is SceneTree tree)
                    tree.Root.CallDeferred(Node.MethodName.AddChild, _instance);
            }
            return _instance;
        }
    }

    private readonly Dictionary<string, AudioStream[]> _variants = new();
    private readonly Dictionary<string, ulong> _lastPlayed = new();
    private readonly List<AudioStreamPlayer> _effectPlayers = new();
    private readonly List<AudioStreamPlayer> _interfacePlayers = new();
    private readonly Dictionary<string, Slot> _slots = new();
    private readonly Random _random = new();

    // Music is two players at once, crossfaded - so changing screen or sector fades
    // rather than cuts, and cutting one off mid-way can never leave a half-faded song
    // playing.
    private readonly AudioStreamPlayer[] _music = new AudioStreamPlayer[2];
    private int _musicCurrent;
    private string? _musicKey;
    private readonly Dictionary<string, float> _volumePercent = new();

    public GameAudio()
    {
        EnsureBuses();
        // 12 effect voices, 4 interface voices and 2 music players are created as children before
        // the node is in a tree.
        for (int i = 0; i < EffectVoices; i++) _effectPlayers.Add(NewPlayer(EffectsBus));
        for (int i = 0; i < InterfaceVoices; i++) _interfacePlayers.Add(NewPlayer(InterfaceBus));
        for (int i = 0; i < _music.Length; i++) _music[i] = NewPlayer(MusicBus);
    }

    private AudioStreamPlayer NewPlayer(string bus)
    {
        var player = new AudioStreamPlayer { Bus = bus };
        AddChild(player);
        return player;
    }

    /// <summary>Godot's own bus names, in plain language for the settings screen.</summary>
    internal static string BusLabel(string bus) => bus switch
    {
        MusicBus => "Musica", AmbienceBus => "Ambiente", EffectsBus => "Effetti", _ => "Interfaccia",
    };

    internal static IEnumerable<string> VolumeBuses { get { foreach (var (Name, _) in Buses) yield return Name; } }

    /// <summary>0..100, because that is what a slider and a Steam audio setting mean.
    /// 100 is the tuned mix unchanged.</summary>
    public float VolumePercent(string bus) => _volumePercent.TryGetValue(bus, out var percent) ? percent : 100f;

    public void SetVolumePercent(string bus, float percent)
    {
        int index = AudioServer.GetBusIndex(bus);
        // Unknown buses are not recorded, so VolumePercent keeps reporting 100 for them.
        if (index < 0) return;
        percent = Mathf.Clamp(percent, 0f, 100f);
        _volumePercent[bus] = percent;
        // A bus that exists but is not in Buses is offset from 0 dB.
        float db = 0f;
        foreach (var (Name, Db) in Buses)
            if (Name == bus) db = Db;
        // Mute at zero instead of sending the bus to -inf dB - Mathf.LinearToDb(0)
        // is negative infinity, and a bus volume that is not a number is how an audio
        // device gets confused into producing a full-level burst.
        AudioServer.SetBusMute(index, percent <= 0f);
        // The player's slider is an offset on the tuned level: 50 % adds LinearToDb(0.5), about -6
        // dB, so Music lands near -20 dB. The 0.1 floor keeps the value finite; 0 % would
        // otherwise give -inf, and 0.1 % gives -60 dB under the mute.
        AudioServer.SetBusVolumeDb(index, db + Mathf.LinearToDb(Math.Max(percent, 0.1f) / 100f));
    }

    /// <summary>Applied once at startup, from the same settings file the Sistema menu
    /// writes. A fresh install with no file keeps 100 %.</summary>
    public void LoadVolumes(string path)
    {
        var config = new ConfigFile();
        // An unreadable or absent file leaves the current levels as they are.
        if (config.Load(path) != Error.Ok) return;
        foreach (string bus in VolumeBuses)
            SetVolumePercent(bus, (float)config.GetValue("audio", bus.ToLowerInvariant(), 100f).AsDouble());
    }

    /// <summary>Rewrites the settings file without touching its other sections - it
    /// also holds window and control settings written elsewhere.</summary>
    public void SaveVolume(string path, string bus)
    {
        var config = new ConfigFile();
        // The load result is ignored on purpose. An existing file keeps its other sections, and an
        // absent one is written with only this key.
        config.Load(path);
        // The key is lowercased the same way LoadVolumes reads it.
        config.SetValue("audio", bus.ToLowerInvariant(), VolumePercent(bus));
        if (config.Save(path) != Error.Ok) GD.PushWarning("Impossibile salvare il volume.");
    }

    /// <summary>Idempotent, because <see cref="SettingsStore"/> runs on the login
    /// screen, before the autoload has ever been created.</summary>
    internal static void EnsureBuses()
    {
        foreach (var (name, db) in Buses)
        {
            if (AudioServer.GetBusIndex(name) >= 0) continue;
            AudioServer.AddBus();
            // AddBus appends, so the new bus is the last index.
            int index = AudioServer.BusCount - 1;
            AudioServer.SetBusName(index, name);
            AudioServer.SetBusSend(index, "Master");
            AudioServer.SetBusVolumeDb(index, db);
        }
    }

    /// <summary>The variants of one cue, loaded once. Probed from WAV first to keep the
    /// override - small effects are authored as WAV, and taking the ogg first meant a cue
    /// kept its ogg twin's bass-heavy boom instead of the Kenney sound sitting next to
    /// it.</summary>
    internal AudioStream[] Variants(string key)
    {
        if (_variants.TryGetValue(key, out var cached)) return cached;
        var loaded = new List<AudioStream>();
        // Variant 1 is the bare key and the others are key_2 to key_6. A missing bare key does not
        // end the search, but any later gap does.
        for (int i = 1; i <= MaximumVariants; i++)
        {
            var stream = Load(i == 1 ? key : $"{key}_{i}");
            if (stream is not null) loaded.Add(stream);
            else if (i > 1) break; // numbering is contiguous; one gap ends the set
        }
        // An empty result is cached too, so a missing cue is probed on disk only once.
        return _variants[key] = loaded.ToArray();
    }

    private static AudioStream? Load(string key)
    {
        foreach (string extension in new[] { ".wav", ".ogg" })
        {
            string path = "res://Assets/Audio/" + key + extension;
            if (ResourceLoader.Exists(path)) return GD.Load<AudioStream>(path);
        }
        return null;
    }

    private AudioStream? Pick(string key)
    {
        var variants = Variants(key);
        return variants.Length == 0 ? null : variants[_random.Next(variants.Length)];
    }

    /// <summary>One-shot. Missing audio leaves the interface silent; that is acceptable,
    /// since audio is never required for play.</summary>
    public void Play(string key, float volumeDb = 0f, float pitch = 1f)
    {
        if (!IsInsideTree()) return;
        ulong now = Time.GetTicksMsec();
        // The window starts only when a voice actually took the cue, because _lastPlayed is
        // written inside the pool loop. A cue dropped for lack of voices does not block the next
        // attempt.
        if (_lastPlayed.TryGetValue(key, out var last) && now - last < RetriggerMilliseconds) return;
        var stream = Pick(key);
        if (stream is null) return;
        // Two pools, by cue name, because cues that queued behind the world's voices
        // arrived late and out of step - a dash's single tick started while its
        // still-playing trail cues held the only free slot. Only that route goes away;
        // the world keeps EffectVoices to itself, so combat shots cannot take them.
        var pool = key.StartsWith("ui/", StringComparison.Ordinal) ? _interfacePlayers : _effectPlayers;
        foreach (var player in pool)
        {
            if (player.Playing) continue;
            _lastPlayed[key] = now;
            player.Stream = stream;
            player.VolumeDb = volumeDb;
            // A random factor between 0.97 and 1.03, so repeats of one cue do not sound identical.
            player.PitchScale = pitch * (0.97f + (float)_random.NextDouble() * 0.06f);
            player.Play();
            return;
        }
        // Every voice busy: drop the cue rather than cut one already sounding.
    }

    /// <summary>Fires a cue later. Pacing one cue after another from a per-frame tick
    /// produced thundercrack runs - the tick itself has no idea how long the cue it just
    /// started lasts. Cancelled, like the heartbeat, by <see cref="StopEffects"/>, so a
    /// tail pending when the ship explodes goes with it.</summary>
    public void PlayAfter(string key, float seconds, float volumeDb = 0f)
        => _delayed.Add((key, volumeDb, Time.GetTicksMsec() + (ulong)(Math.Max(0f, seconds) * 1000f)));

    /// <summary>
    /// At is an absolute tick in milliseconds. PlayAfter with 0.25 s gives now + 250, and a
    /// negative delay fires on the next frame.
    /// </summary>
    private readonly List<(string Key, float VolumeDb, ulong At)> _delayed = new();

    internal IReadOnlyList<AudioStreamPlayer> EffectPlayers => _effectPlayers;

    /// <summary>Silences every world effect voice at once and drops the cues still
    /// waiting in <see cref="PlayAfter"/>.</summary>
    public void StopEffects()
    {
        // Only world voices stop here. Interface voices, slots and music carry on.
        foreach (var player in _effectPlayers) player.Stop();
        _delayed.Clear();
    }

    /// <summary>Looping players, for sounds whose rhythm is the information - a damage
    /// shape that repeats faster as you wear it down. Plays for the first time too, so a
    /// slot never waits on the next gameplay tick to exist.</summary>
    public void SetSlot(string slot, string key, float volumeDb = 0f, bool loop = true,
        string bus = EffectsBus, float fadeSeconds = 0.3f)
    {
        if (!IsInsideTree()) return;
        if (!_slots.TryGetValue(slot, out var player))
        {
            // The bus is fixed by the first call for this slot. Later calls with another bus reuse
            // the existing player.
            player = new Slot { Player = NewPlayer(bus) };
            _slots[slot] = player;
        }
        player.TargetDb = volumeDb;
        player.StopWhenSilent = false;
        // 60 dB is the whole span from SilentDb to 0 dB, so 0.3 s gives 200 dB per second. Zero
        // means jump, and _Process caps that step at 1000 dB per frame.
        player.FadePerSecond = fadeSeconds <= 0f ? float.MaxValue : 60f / fadeSeconds;
        // Already on this sound: level changes go through TuneSlot, so a slot is never
        // restarted - a restart would audibly click at that frequency.
        if (player.Key == key && player.Player.Playing) return;
        var stream = Pick(key);
        player.Key = key;
        // Key stays set, but IsSlotPlaying reports false because the player has stopped.
        if (stream is null) { player.Player.Stop(); return; }
        // Only Ogg streams get the loop flag here. Other formats keep their own loop settings.
        if (stream is AudioStreamOggVorbis ogg) ogg.Loop = loop;
        player.Player.Stream = stream;
        // Starts at silence and fades in through _Process, unless a zero fade asked for an
        // immediate level.
        player.Player.VolumeDb = fadeSeconds <= 0f ? volumeDb : SilentDb;
        player.Player.PitchScale = 1f;
        player.Player.Play();
    }

    /// <summary>Changes a playing slot's level without restarting it, so several sounds
    /// can cross-fade between states continuously - a slot is restarted only when its
    /// sound actually changes, and restarting is audibly a click at that frequency. Also
    /// sets the player's pitch - a throttled sound can lean on <see cref="AudioStreamPlayer.PitchScale"/>
    /// as a second, continuous cue, so two stages of the same shape stay tellable apart.</summary>
    public void TuneSlot(string slot, float volumeDb, float pitch = 1f)
    {
        // A slot that is fading out ignores tuning, so a late tune cannot hold it above SilentDb.
        if (!_slots.TryGetValue(slot, out var player) || player.StopWhenSilent) return;
        player.TargetDb = volumeDb;
        player.Player.PitchScale = Mathf.Clamp(pitch, 0.5f, 2f);
    }

    public void StopSlot(string slot, float fadeSeconds = 0.3f)
    {
        if (!_slots.TryGetValue(slot, out var player)) return;
        // Clearing Key makes IsSlotPlaying false at once. It also makes the next SetSlot start a
        // fresh stream even with the same key.
        player.Key = null;
        if (fadeSeconds <= 0f) { player.Player.Stop(); return; }
        player.TargetDb = SilentDb;
        player.FadePerSecond = 60f / fadeSeconds;
        // _Process stops the player once it reaches SilentDb.
        player.StopWhenSilent = true;
    }

    public bool IsSlotPlaying(string slot)
        => _slots.TryGetValue(slot, out var player) && player.Key is not null && player.Player.Playing;

    /// <summary>Crossfades to a new track - or, with null, just fades the current one
    /// out. Restarting the same track is a no-op, so every screen can simply ask for
    /// its own music on entry without worrying about being re-entered.</summary>
    public void SetMusic(string? key)
    {
        if (key == _musicKey) return;
        // The key is stored before the tree check, so a request made before the node is attached
        // is replayed by _Ready.
        _musicKey = key;
        if (!IsInsideTree()) return;
        // Loop at the source: both tracks exist to repeat for as long as the player is
        // somewhere, and neither authored timeline is sample-exact at the seam, so an
        // engine-side loop would leave exactly the stutter this was written to stop.
        var stream = key is null ? null : Pick(key);
        if (stream is AudioStreamOggVorbis ogg) ogg.Loop = true;
        // The indices flip between 0 and 1. The new current fades up in _Process and the previous
        // one, no longer current, fades down and is stopped there.
        _musicCurrent = 1 - _musicCurrent;
        var incoming = _music[_musicCurrent];
        if (stream is null)
        {
            // With no new track, the current index points at a stopped player, and only the
            // previous one fades out.
            incoming.Stop(); // the other one is already fading out; nothing to bring in
            return;
        }
        incoming.Stream = stream;
        // Starts silent and rises to 0 dB in _Process.
        incoming.VolumeDb = SilentDb;
        incoming.Play();
    }

    public string? MusicKey => _musicKey;

    /// <summary>One-time setup that needs the scene tree, which does not exist when the
    /// autoload is first constructed.</summary>
    public override void _Ready()
    {
        // Buttons created later are caught here. ConnectButtons below covers the ones that already
        // exist.
        GetTree().NodeAdded += ConnectButton; // covers screens instantiated later
        ConnectButtons(GetTree().Root);
        string? wanted = _musicKey;
        _musicKey = null; // SetMusic skips an unchanged key
        if (wanted is not null) SetMusic(wanted);
    }

    /// <summary>What the game feels like at the current heat - the shipyard is the same
    /// regardless of heat, deep safe space is calmer than the route out, and territory
    /// past the gate is run by whoever runs it.</summary>
    internal static string SectorMusicKey(SectorId sector)
    {
        // The tens digit is the system and the units digit the offset. Sector 47 is system 4,
        // offset 7; sector 13 is offset 3, which is still home.
        int system = (int)sector / 10;
        int offset = (int)sector % 10;
        return system switch
        {
            5 => "music/pirate_nebula",
            4 => "music/pvp_battlemap",
            9 => "music/null_space",
            _ => offset <= 3 ? "music/explore_home" : "music/explore_deep",
        };
    }

    /// <summary>The small-scale version of the same decision - calm on the route home,
    /// tighter on the route out, charged at the hostile gate and another owner's
    /// station. A viewer who turned the old beds down must hear this change too.</summary>
    internal static string SectorAmbienceKey(SectorId sector, bool nearStation)
    {
        int system = (int)sector / 10;
        int offset = (int)sector % 10;
        // Being near a station outranks the system.
        if (nearStation) return "ambience/station_loop";
        return system switch
        {
            5 => "ambience/nebula_loop",
            4 when offset == 5 => "ambience/wormhole_loop",
            4 => "ambience/space_tense_loop",
            9 => "ambience/null_space_loop",
            _ => offset <= 3 ? "ambience/space_calm_loop" : "ambience/space_tense_loop",
        };
    }

    /// <summary>Which cue belongs to an ability. Weapons are not in this list - their
    /// projectile already carries its sound, through <see cref="MissileImpactKey"/>.</summary>
    internal static string AbilityKey(string abilityId) => abilityId switch
    {
        "phase_cloak" => "abilities/cloak_on",
        "nanite_mend" or "emergency_reconstruction" or "overcharged_reconstruction" => "abilities/heal_pulse",
        "restoration_beacon" => "abilities/heal_pulse",
        "plasma_thruster" or "cruise_protocol" or "warp_draft" or "core_synergy" => "abilities/sprint",
        "taunt_pulse" => "abilities/taunt",
        "refraction_field" => "abilities/refraction_field",
        "corrosive_swarm" => "abilities/corrosive_cloud",
        "siege_mode" => "abilities/siege_mode",
        "quantum_decay" or "cyber_scramble" => "abilities/decay",
        "fury_passive" or "barrage_overdrive" => "abilities/overdrive",
        "telemetry_lock" => "abilities/telemetry_lock",
        "emp_burst_module" => "modules/emp_burst",
        "stasis_shield_module" => "modules/stasis_shield",
        "kinetic_pulse_module" => "modules/kinetic_pulse",
        _ => "abilities/shield_pulse",
    };

    /// <summary>Keyed to hull weight, not to anything exact - a player cannot compare
    /// engines, only hear that a heavy freighter is no nimbler than a heavy cruiser.
    /// Unknown hulls get the medium cue rather than silence, so a ship added later is
    /// never mute.</summary>
    internal static string EngineKey(ShipType type) => type switch
    {
        ShipType.Prospector or ShipType.Strider or ShipType.Dart or ShipType.Bastion
            or ShipType.Titan or ShipType.Raptor => "ship/engine_light_loop",
        ShipType.Vindicator or ShipType.TitanPrime or ShipType.ColossusPrime
            or ShipType.Nemesis or ShipType.Valkyrie or ShipType.ValkyriePrime => "ship/engine_heavy_loop",
        _ => "ship/engine_medium_loop",
    };

    /// <summary>Keyed by group, because the group is what the shape and clock mean - a
    /// future missile of the same group gets the right cue without an entry. Unknown
    /// groups fall back to the rocket launcher.</summary>
    internal static string MissileLaunchKey(MissileDefinition definition) => definition.Group switch
    {
        MissileGroup.Salvo => "missiles/salvo_launch",
        MissileGroup.Tactical => "missiles/torpedo_launch",
        _ => "missiles/rocket_launch",
    };

    /// <summary>One cue per missile type, plus the group's ordinary one for all of them
    /// - the effect type (0-9) is already per-type, so it keys cleanly.</summary>
    internal static string MissileImpactKey(MissileType type) => type switch
    {
        MissileType.Emp => "missiles/emp_impact",
        MissileType.Cryo => "missiles/cryo_impact",
        MissileType.Swarm => "missiles/swarm_impact",
        MissileType.Buster => "missiles/buster_impact",
        MissileType.Leech => "missiles/leech_impact",
        MissileType.Mamba => "combat/explosion_medium",
        _ => "combat/explosion_small",
    };

    /// <summary>Which explosion to play, by how big the blast is drawn - kept from the
    /// per-missile variety pass; the destruction explosion picks its size the same way,
    /// via the ship's visual radius.</summary>
    internal static string ExplosionKey(float radius, bool apex = false)
    {
        // apex only matters at the largest size. At 4.2 and up, apex picks the boss cue.
        if (radius >= 4.2f) return apex ? "combat/explosion_boss" : "combat/explosion_large";
        if (radius >= 1.9f) return "combat/explosion_medium";
        return "combat/explosion_small";
    }

    private void ConnectButtons(Node node)
    {
        ConnectButton(node);
        foreach (Node child in node.GetChildren()) ConnectButtons(child);
    }

    private void ConnectButton(Node node)
    {
        if (node is BaseButton button) button.Pressed += PlayClick;
    }

    private void PlayClick() => Play("ui/click");

    public override void _ExitTree()
    {
        // Unsubscribed, so a freed instance is not called for nodes added afterwards.
        if (GetTree() is not null) GetTree().NodeAdded -= ConnectButton;
    }

    public override void _Process(double delta)
    {
        // Delayed cues run here rather than with timers, so they share the game's own
        // clock - a cue timed by Create_Timer is still mid-wait when a test frees the
        // scene, and fires _Ready on a node that no tree can ever find again.
        ulong now = Time.GetTicksMsec();
        // Walking backwards keeps RemoveAt from skipping the next entry. Delayed cues still pass
        // through the retrigger window and the voice pools.
        for (int i = _delayed.Count - 1; i >= 0; i--)
            if (_delayed[i].At <= now)
            {
                var (key, volumeDb, _) = _delayed[i];
                _delayed.RemoveAt(i);
                Play(key, volumeDb);
            }

        float dt = (float)delta;
        // Music fades at a fixed rate rather than reaching in a fixed *time* - a 10 dB
        // gap and the old 45 dB gap should hand over in the same fraction of a second.
        float musicStep = (60f / MusicFadeSeconds) * dt;
        for (int i = 0; i < _music.Length; i++)
        {
            var player = _music[i];
            if (!player.Playing) continue;
            // The current player rises to 0 dB and the other falls to SilentDb.
            float target = i == _musicCurrent ? 0f : SilentDb;
            player.VolumeDb = Mathf.MoveToward(player.VolumeDb, target, musicStep);
            if (i != _musicCurrent && player.VolumeDb <= SilentDb) player.Stop();
        }
        foreach (var slot in _slots.Values)
        {
            // Stopped slots are skipped, so they keep their last volume until SetSlot sets it
            // again.
            if (!slot.Player.Playing) continue;
            slot.Player.VolumeDb = Mathf.MoveToward(slot.Player.VolumeDb, slot.TargetDb,
                Math.Min(slot.FadePerSecond * dt, 1000f));
            // The flag is cleared so TuneSlot is accepted again after the stop.
            if (slot.StopWhenSilent && slot.Player.VolumeDb <= SilentDb) { slot.Player.Stop(); slot.StopWhenSilent = false; }
        }
    }

    private sealed class Slot
    {
        public AudioStreamPlayer Player = null!;
        public string? Key;
        public float TargetDb;
        public float FadePerSecond;
        public bool StopWhenSilent;
    }
}
