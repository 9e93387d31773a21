using System;
using System.Collections.Generic;
using System.Linq;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Esercita il servizio audio di gioco in una scena di prova: verifica che ogni chiave usata
/// dal codice abbia un file caricabile nel progetto, che bus, poolati e slot nascano, che il
/// cursore del volume spenga il bus e si salvi e che una chiave senza file taccia senza rompere.
/// Usa un file di volume a parte per non toccare le preferenze reali.
/// </summary>
public partial class GameAudioCheck : SceneTree
{
    /// <summary>
    /// Ogni chiave passata a GameAudio.Play nel codice del client. Se si aggiunge un suono nuovo
    /// va aggiunta a mano la chiave e caricato il file; questa lista resta a guardia del suono
    /// muto, che senza file tace e non si nota se non a orecchio.
    /// </summary>
    internal static readonly string[] UsedKeys =
    {
        "combat/laser_fire", "combat/laser_fire_heavy", "combat/hit_hull", "combat/hit_shield",
        "combat/shield_down", "combat/hull_critical_loop", "ship/engine_light_loop",
        "ship/engine_medium_loop", "ship/engine_heavy_loop", "ship/gate_charge", "ship/gate_jump",
        "ship/gate_arrive", "ship/respawn", "world/radiation_alert", "world/radiation_zone_loop",
        "world/safe_zone_enter", "loot/crate_pickup", "loot/cache_open", "loot/ore_pickup",
        "music/main_theme", "music/hangar", "music/combat", "music/stinger_death",
        "music/stinger_victory", "ship/wingpod_formation", "ship/return_navigator",
        "ship/repair_bot_loop", "ui/click", "ui/panel_open", "ui/panel_close", "ui/error",
        "ui/chat_message", "ui/group_invite", "ui/group_ping", "ui/level_up", "ui/honor_rank_up",
        "ui/mission_complete", "ui/booster_on", "ui/contract_done", "loot/credits",
        "loot/aetherium", "economy/purchase", "economy/refine_start", "economy/refine_done",
        "economy/craft_success", "economy/craft_fail", "economy/upgrade", "world/event_announce",
        "world/invasion_wave", "world/spaceball_goal", "world/boss_arrive", "abilities/cloak_on",
        "abilities/cloak_off", "combat/no_ammo", "combat/miss", "combat/critical_hit",
        "combat/target_lock", "voice/systems_ready",
    };

    /// <summary>
    /// The first failed check throws, so later checks are skipped and the exception reaches Fail.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        if (!ok)
        {
            throw new InvalidOperationException(message);
        }
    }

    private int _frames;
    private string _summary = "";

    public GameAudioCheck()
    {
        // Prova offline: nessun servizio di rete in autoload.
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    public override void _Initialize()
    {
        try
        {
            int files = 0;
            using (var dir = DirAccess.Open("res://Assets/Audio"))
            {
                Check(dir != null, "cartella Assets/Audio");
                // Only files one folder below Assets/Audio are loaded. Names not ending in .wav or
                // .ogg are skipped.
                foreach (string folder in dir.GetDirectories())
                {
                    foreach (string name in DirAccess.GetFilesAt("res://Assets/Audio/" + folder))
                    {
                        if (!name.EndsWith(".wav") && !name.EndsWith(".ogg"))
                        {
                            continue;
                        }

                        // A file that exists but was never imported loads as null.
                        Check(GD.Load<AudioStream>("res://Assets/Audio/" + folder + "/" + name) !=
                              null, $"{folder}/{name} non si carica (manca l'import?)");
                        files++;
                    }
                }
            }

            var audio = GameAudio.Instance;

            // Ogni missile chiede una chiave di lancio e una d'impatto.
            var expected = new List<string>(UsedKeys);
            foreach (MissileDefinition missile in MissileCatalog.All)
            {
                expected.Add(GameAudio.MissileLaunchKey(missile));
                expected.Add(GameAudio.MissileImpactKey(missile.Type));
            }

            foreach (float yield in new[] { 1f, 3f, 6f })
            {
                expected.Add(GameAudio.ExplosionKey(yield, true));
            }

            // Anche l'esplosione grande nella variante alternativa deve avere un file.
            expected.Add(GameAudio.ExplosionKey(6f, false));

            // Ogni settore chiede il proprio brano e il proprio ambiente; l'hub solo l'ambiente
            // della variante alternativa.
            var musicKeys = new HashSet<string>();
            foreach (SectorId sectorId in Enum.GetValues<SectorId>())
            {
                if (sectorId != SectorId.Central)
                {
                    musicKeys.Add(GameAudio.SectorMusicKey(sectorId));
                    musicKeys.Add(GameAudio.SectorAmbienceKey(sectorId, false));
                }
            }

            musicKeys.Add(GameAudio.SectorAmbienceKey(SectorId.Central, true));
            // The set drops duplicates, so two sectors sharing a key lower the count and fail this
            // check.
            Check(musicKeys.Count == 11, $"5 brani e 6 ambienti di settore, non {musicKeys.Count}");
            expected.AddRange(musicKeys);

            // Una chiave per abilità: ogni abilità deve avere un file suo.
            foreach (string key in new[]
                     {
                         "phase_cloak", "nanite_mend", "restoration_beacon", "capacitor_surge",
                         "warp_draft", "taunt_pulse", "refraction_field", "corrosive_swarm",
                         "siege_mode", "quantum_decay", "barrage_overdrive", "telemetry_lock",
                         "emp_burst_module", "stasis_shield_module", "kinetic_pulse_module",
                         "nuova_abilita",
                     })
            {
                expected.Add(GameAudio.AbilityKey(key));
            }

            foreach (string key in expected)
            {
                Check(audio.Variants(key).Length > 0, $"chiave {key} senza file");
            }

            // The variant counts are exact, so adding or removing a laser file changes what this
            // expects.
            Check(audio.Variants("combat/laser_fire").Length == 2, "due varianti del laser");
            Check(audio.Variants("combat/laser_fire_heavy").Length == 3, "tre varianti del laser pesante");
            Check(audio.Variants("non/esiste").Length == 0, "una chiave mancante tace");

            foreach (string bus in new[] { "Music", "Ambience", "Effects", "Interface" })
            {
                // Index 0 is always the Master bus and a missing bus gives -1, so each named bus
                // must sit above Master.
                Check(AudioServer.GetBusIndex(bus) > 0, $"bus {bus}");
            }

            Check(audio.EffectPlayers.Count == 12, "voci degli effetti");
            audio.Play("combat/hit_hull", 0f, 1f);
            // This runs before the service is in the tree. Play must not throw, and no effect
            // player may start.
            Check(audio.EffectPlayers.All(p => !p.Playing), "prima di entrare nella scena tace senza errori");

            _summary = $"{files} file caricati, {expected.Count} chiavi usate con file";
        }
        catch (Exception exception)
        {
            Fail(exception);
        }
    }

    public override bool _Process(double delta)
    {
        if (_summary.Length == 0 || ++_frames < 3)
        {
            return false;
        }

        try
        {
            var audio = GameAudio.Instance;
            Check(audio.IsInsideTree(), "il servizio entra nella scena");

            // Lo slot del motore: deve suonare in loop e fermarsi.
            audio.SetSlot("engine", "ship/engine_light_loop", -18f, true, "Effects", 0.3f);
            Check(audio.IsSlotPlaying("engine"), "lo slot del motore suona");
            // Only the first variant is checked. If it is not Ogg Vorbis the cast gives null and
            // the check fails.
            var engine = audio.Variants("ship/engine_light_loop")[0] as AudioStreamOggVorbis;
            Check(engine is { Loop: true }, "il loop del motore si ripete");
            // The second argument is 0 here, and the check on the next line expects the slot to
            // have stopped at once.
            audio.StopSlot("engine", 0f);
            Check(!audio.IsSlotPlaying("engine"), "lo slot del motore si ferma");

            // Cursore del volume: poi una prova di salvataggio su un file a parte, così le
            // preferenze reali non vengono toccate dalla scena di prova.
            int music = AudioServer.GetBusIndex("Music");
            float original = AudioServer.GetBusVolumeDb(music);
            audio.SetVolumePercent("Music", 50f);
            // The percent scales amplitude against the bus's starting level: 50% is 20·log10(0.5)
            // ≈ -6.02 dB below the original volume.
            Check(Mathf.Abs(AudioServer.GetBusVolumeDb(music) - (original - 6.02f)) < 0.05f, "50% vale -6 dB");
            audio.SetVolumePercent("Effects", 0f);
            Check(AudioServer.IsBusMute(AudioServer.GetBusIndex("Effects")), "0% zittisce");

            string path = "user://game_audio_check.cfg";
            audio.SaveVolume(path, "Music");
            audio.SaveVolume(path, "Effects");
            // Going back to 100% must unmute Effects and restore Music to its original dB. This
            // also makes the reload below show a real change.
            audio.SetVolumePercent("Music", 100f);
            audio.SetVolumePercent("Effects", 100f);
            Check(!AudioServer.IsBusMute(AudioServer.GetBusIndex("Effects")) &&
                  Mathf.Abs(AudioServer.GetBusVolumeDb(music) - original) < 0.05f, "100% torna al mix");

            audio.LoadVolumes(path);
            // Both buses were set to 100 after saving, so these values can only come from the
            // file.
            Check(audio.VolumePercent("Music") == 50f && audio.VolumePercent("Effects") == 0f,
                "volumi riletti dal file");
            // The file is deleted so the next run starts without it.
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));

            GD.Print("PASS game audio: " + _summary +
                ", varianti, bus, slot, volumi salvati e chiavi mancanti; offline");
            Quit();
        }
        catch (Exception exception)
        {
            Fail(exception);
        }

        // Returning true ends the main loop whether the checks passed or failed. Quit has already
        // set the exit code.
        return true;
    }

    private void Fail(Exception exception)
    {
        GD.PrintErr("FAIL game audio: " + exception.Message);
        // Exit code 1 lets a script tell a failure from the pass path, which calls Quit() without
        // a code.
        Quit(1);
    }
}
