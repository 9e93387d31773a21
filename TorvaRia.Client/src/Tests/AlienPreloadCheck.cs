using System;
using System.Diagnostics;
using System.Linq;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
///     Proves the artwork-at-load contract: entering a sector loads its species' models once — a later
///     sector pays only for the species it adds — appearance then reuses the prepared meshes without any
///     load, and the pass is measured so the sector change's hitch stays a number instead of a claim.
/// </summary>
public partial class AlienPreloadCheck : SceneTree
{
    public AlienPreloadCheck()
    {
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        Callable.From(Run).CallDeferred();
    }

    static void Require(bool condition, string message)
    {
        // Every failed condition throws, so the single catch reports the first broken rule and
        // exits 1.
        if (!condition) throw new InvalidOperationException(message);
    }

    void Run()
    {
        try
        {
            var populated = Enum.GetValues<SectorId>()
                .Where(sector => NpcCatalog.SpeciesFor(sector).Count > 0).ToArray();
            Require(populated.Length > 0, "no sector has species");

            var cache = new AlienMeshCache();
            var start = SectorId.S1_1;
            var species = NpcCatalog.SpeciesFor(start);
            Require(species.Count > 0, "1-1 without species");

            var clock = Stopwatch.StartNew();
            int loaded = cache.PreloadSector(start);
            double preloadMs = clock.Elapsed.TotalMilliseconds;
            // The returned count, the cache size and each species' loaded flag must all agree, so
            // nothing extra is loaded and nothing is skipped.
            Require(loaded == species.Count && cache.Count == loaded &&
                    species.All(s => cache.IsLoaded(s.NetworkId)),
                $"1-1 preload loaded {loaded} of {species.Count}");
            // A repeated preload of the same sector must load nothing.
            Require(cache.PreloadSector(start) == 0, "same sector preloaded twice");

            double worstAppearanceMs = 0;
            foreach (var entry in species)
            {
                clock.Restart();
                var mesh = cache.Get(entry);
                // Only the slowest single Get is kept and bounded. The preload time itself is only
                // reported.
                worstAppearanceMs = Math.Max(worstAppearanceMs, clock.Elapsed.TotalMilliseconds);
                Require(mesh != null && cache.Contains(mesh), entry.Id + " has no model");
            }
            // Appearance after the preload never loads a mesh, so it stays in the low milliseconds.
            Require(worstAppearanceMs < 2.0, $"appearance after preload took {worstAppearanceMs:F1} ms");

            // The next sector brings only its own new species, so the change pass is bounded by what
            // those cost instead of the whole roster.
            var later = populated.First(sector => NpcCatalog.SpeciesFor(sector).Any(
                s => !cache.IsLoaded(s.NetworkId)));
            // For example, a later sector with 4 species, 1 of them already cached, must load
            // exactly 3 and grow the cache by 3.
            int carriedOver = NpcCatalog.SpeciesFor(later).Count(s => cache.IsLoaded(s.NetworkId));
            int expected = NpcCatalog.SpeciesFor(later).Count - carriedOver;
            int before = cache.Count;
            Require(cache.PreloadSector(later) == expected && cache.Count == before + expected,
                $"{later}: loaded the wrong species");
            // None has no species, so it must load nothing.
            Require(cache.PreloadSector(SectorId.None) == 0, "None preloaded");
            // Return values are ignored here because earlier passes already loaded part of each
            // sector. Only full coverage is checked.
            foreach (var sector in populated)
            {
                cache.PreloadSector(sector);
                Require(NpcCatalog.SpeciesFor(sector).All(s => cache.IsLoaded(s.NetworkId)),
                    sector + " incomplete");
            }

            // A mesh that did not come from the cache must never count as an alien model.
            Require(!cache.Contains(new BoxMesh()), "a borrowed mesh counted as alien model");

            GD.Print($"PASS alien preload: 1-1 loads {loaded} species in {preloadMs:F0} ms at the sector " +
                     $"change, appearance then {worstAppearanceMs:F2} ms, new sector only new species, all " +
                     $"{populated.Length} populated sectors covered");
            Quit();
        }
        catch (Exception error)
        {
            GD.PushError("FAIL alien preload: " + error.Message);
            Quit(1);
        }
    }
}
