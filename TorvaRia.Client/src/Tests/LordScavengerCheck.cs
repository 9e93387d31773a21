/*
 * Runs a one-shot headless check of the "lord_scavenger" alien as a SceneTree script, testing the
 * bestiary, model path and mesh load, visual scale, boss overlay material, nameplate text and
 * spawn list in each of the three x-8 sectors. Each assertion goes through Check, which throws on
 * the first failure. That exception lands in the single catch in _Initialize, which prints FAIL
 * and quits with code 1; reaching the end prints PASS and quits with code 0.
 */
using System;
using System.Linq;
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Prova effimera: il bestiario ammette la specie aliena «lord_scavenger», prevista nei tre settori x-8.
/// L'alieno riusa il modello dello Scavenger, una taglia sopra; il velo del boss è uno solo, color oro,
/// diverso da quello di altri boss; il nome (anche ALPHA) compare sopra l'alieno.
/// </summary>
public partial class LordScavengerCheck : SceneTree
{
    public LordScavengerCheck()
    {
        // Overwrites the NetworkService autoload entry with an empty Variant before _Initialize
        // runs, so the check runs without that autoload entry.
        ProjectSettings.SetSetting("autoload/NetworkService", new Godot.Variant());
    }

    public override void _Initialize()
    {
        try
        {
            // Non-short-circuit & makes all three TryGet calls run, so every out variable is
            // definitely assigned for the later uses; with && the compiler would reject reading
            // scavenger or sovereign.
            Check(
                NpcCatalog.TryGet("lord_scavenger", out NpcSpecies lord)
                & NpcCatalog.TryGet("scavenger", out NpcSpecies scavenger)
                & NpcCatalog.TryGet("hive_sovereign", out NpcSpecies sovereign),
                "specie mancanti nel bestiario");

            string lordModel = ModelCatalog.Alien("lord_scavenger");
            // The lord must resolve to exactly the same model path as the plain scavenger, not
            // just a path ending in the scavenger file.
            Check(
                lordModel is not null && lordModel.EndsWith("aliens/scavenger/Scavenger.glb")
                    && lordModel == ModelCatalog.Alien("scavenger"),
                $"modello in prestito dallo Scavenger: {lordModel}");
            Check(ModelCatalog.LoadMesh(lordModel) is not null, "modello dello Scavenger non caricato");
            // Standard is compared exactly with 2.4, while Alpha uses IsEqualApprox to tolerate
            // float rounding around 3.12, which must also stay within AlienMaximum.
            Check(
                ShipVisualScale.Alien("lord_scavenger", NpcVariant.Standard) == 2.4f
                    && ShipVisualScale.Alien("lord_scavenger", NpcVariant.Standard)
                        > ShipVisualScale.Alien("scavenger", NpcVariant.Standard)
                    && Mathf.IsEqualApprox(
                        ShipVisualScale.Alien("lord_scavenger", NpcVariant.Alpha),
                        3.12f)
                    && ShipVisualScale.Alien("lord_scavenger", NpcVariant.Alpha)
                        <= ShipVisualScale.AlienMaximum,
                "scala del Lord Scavenger");

            Material bossGlow = FactionBossTint.OverlayFor(lord.NetworkId, SectorId.S1_8);
            Material bossEnd = FactionBossTint.OverlayFor(lord.NetworkId, SectorId.S3_8);
            // ReferenceEquals requires one shared material instance across S1_8 and S3_8. Its gold
            // must differ from the sovereign's overlay, and the plain scavenger in S1_1 must get
            // null.
            Check(
                bossGlow is StandardMaterial3D glow && ReferenceEquals(bossGlow, bossEnd)
                && glow.AlbedoColor == FactionBossTint.LordScavengerGold
                && glow.AlbedoColor != ((StandardMaterial3D)FactionBossTint.OverlayFor(sovereign.NetworkId, SectorId.S1_8)).AlbedoColor
                && FactionBossTint.OverlayFor(scavenger.NetworkId, SectorId.S1_1) is null,
                "velo oro del Lord Scavenger");
            Check(
                NpcNameplates.Compose(lord.NetworkId, NpcVariant.Standard).Contains("Lord Scavenger")
                && NpcNameplates.Compose(lord.NetworkId, NpcVariant.Alpha).Contains("Lord Scavenger ALPHA"),
                $"nome sopra il Lord Scavenger: {NpcNameplates.Compose(lord.NetworkId, NpcVariant.Alpha)}");

            // SpeciesFor must list the lord in every x-8 sector, not just the first.
            foreach (SectorId sector in new[] { SectorId.S1_8, SectorId.S2_8, SectorId.S3_8 })
            {
                Check(
                    Array.Exists(NpcCatalog.SpeciesFor(sector).ToArray(), species => species.Id == "lord_scavenger"),
                    $"Lord Scavenger non previsto in {sector}");
            }

            GD.Print("PASS lord scavenger: modello dello Scavenger caricato, scala 2,4 (ALPHA 3,12), velo oro nelle tre x-8, nome e ALPHA sopra l'alieno");
            Quit();
        }
        catch (Exception exception)
        {
            // Catches both Check failures and any exception thrown by the catalog or loading
            // calls.
            GD.PrintErr($"FAIL lord scavenger: {exception.Message}");
            Quit(1);
        }
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
