using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

// Verifies the warm entry and the world prefetch. Sector and hull are remembered per account,
// and the faction home is the fallback. Prefetching runs once per entry access. A prepared
// entry (sector artwork, aliens and the remembered hull's model) must cost under 15 % of a cold
// one. Warm-up steps run one per frame and must each stay under 150 ms. The shared-folder ship
// models loaded at the world screen start must take under 20 ms together.
public partial class WorldEntryPrefetchCheck : SceneTree
{
    private const string CheckPath = "user://world_entry_check.cfg";

    public WorldEntryPrefetchCheck()
    {
        // Erasing this setting before autoloads attach keeps NetworkService out of the tree, so
        // the check runs without it.
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    public override void _Initialize()
    {
        // Autoloads attach after _Initialize returns, so the checks wait one frame.
        Callable.From(Run).CallDeferred();
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    private async Task WaitIdle()
    {
        var waited = System.Diagnostics.Stopwatch.StartNew();
        // The 15 s cap stops a stuck prefetch from hanging the run; the Require below reports it.
        while ((!SectorBackgroundCatalog.IsPrefetchIdle || !ModelCatalog.IsPrefetchIdle)
               && waited.Elapsed < System.TimeSpan.FromSeconds(15))
            await ToSignal(this, SignalName.ProcessFrame);
        Require(SectorBackgroundCatalog.IsPrefetchIdle && ModelCatalog.IsPrefetchIdle, "prefetch never finished");
    }

    private static string LoadTimingsName(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// Nothing awaits this async void method, so every failure has to be caught inside it and
    /// turned into exit code 1.
    /// </summary>
    private async void Run()
    {
        try
        {
            // Deletes any memory file left by an earlier run, so the first TryRead sees no
            // account.
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(CheckPath));
            var entry = new WorldEntryPrefetch(CheckPath);
            var aliens = new AlienMeshCache();
            // Empty caches make the cold baseline truly uncached and start the prefetch counts at
            // zero.
            SectorBackgroundCatalog.ClearCache();
            ModelCatalog.ClearCache();

            // Per-account memory (case-insensitive, so "Pilot" and "pilot" share one entry).
            Require(!entry.TryRead("Pilot", out _, out _), "memory before any session");
            Require(entry.Prefetch("Pilot", SectorId.None, aliens) == 0
                    && entry.LastPrefetchedSector == SectorId.None, "prefetch without any sector");
            entry.Prefetch("Pilot", SectorId.HomeOne, aliens);
            Require(entry.LastPrefetchedSector == SectorId.HomeOne, "faction home not used as fallback");
            // A second call in the same access must queue nothing.
            Require(entry.Prefetch("Pilot", SectorId.HomeOne, aliens) == 0, "prefetched twice in one access");
            // Lets the queued loads finish so they do not overlap the timings below.
            await WaitIdle();
            entry.Remember("Pilot", SectorId.S1_3, ShipType.Seraph);
            // Writing the same memory twice must still read back as one entry.
            entry.Remember("Pilot", SectorId.S1_3, ShipType.Seraph);
            Require(entry.TryRead("pilot", out var remembered, out var hull)
                    && remembered == SectorId.S1_3 && hull == (int)ShipType.Seraph,
                $"memory read back {remembered} {hull}");
            Require(!entry.TryRead("Other", out _, out _), "memory shared between accounts");
            // Hulls owned are remembered per account beside the location, without duplicates.
            entry.RememberOwned("Pilot", [ShipType.Titan, ShipType.Raptor, ShipType.Titan]);
            var owned = entry.ReadOwned("pilot");
            Require(owned.Count == 2 && owned.Contains(ShipType.Titan) && owned.Contains(ShipType.Raptor)
                    && entry.ReadOwned("Other").Count == 0, $"owned hulls read back: {string.Join(',', owned)}");

            var root = new Node3D();
            Root.AddChild(root);
            root.AddChild(new Camera3D { Name = "PreviewCamera", Current = true });
            var background = new SectorParallaxBackground { Name = "SectorParallaxBackground" };
            root.AddChild(background);
            // One frame lets the camera and background enter the tree before anything is timed.
            await ToSignal(this, SignalName.ProcessFrame);

            // Cold baseline: sector theme, aliens and a ship model loaded uncached, timed together.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            background.LoadSectorTheme(SectorId.S2_1);
            aliens.PreloadSector(SectorId.S2_1);
            var coldMesh = ModelCatalog.LoadMesh(ModelCatalog.Ship(ShipType.Phantom));
            var cold = watch.Elapsed.TotalMilliseconds;
            Require(coldMesh != null, "Phantom model missing");
            // Starts a new entry access; the prefetches above already used up this access's single
            // prefetch.
            entry.Reset();

            // The click prefetch: primes the account's remembered sector AND its remembered hull.
            var queued = entry.Prefetch("Pilot", SectorId.HomeOne, aliens);
            // The remembered 1-3 and Seraph must win over the home fallback passed
            // in.
            Require(entry.LastPrefetchedSector == SectorId.S1_3 && entry.LastPrefetchedShip == (int)ShipType.Seraph
                    && queued > 0,
                $"hangar prefetch {entry.LastPrefetchedSector} {entry.LastPrefetchedShip} queued {queued}");
            await WaitIdle();

            // The warm-up runs one step per frame until nothing is left; the slowest step is timed.
            var steps = 0;
            var worstStep = 0.0;
            while (true)
            {
                watch.Restart();
                // The call that finds nothing left returns false before its time is recorded, so
                // it is neither timed nor counted.
                if (!entry.WarmStep()) break;
                worstStep = Math.Max(worstStep, watch.Elapsed.TotalMilliseconds);
                steps++;
                await ToSignal(this, SignalName.ProcessFrame);
            }
            // Each queued file needs at least one step, and both prefetch queues must be drained
            // to zero.
            Require(steps >= queued && SectorBackgroundCatalog.PrefetchedCount == 0
                    && ModelCatalog.PrefetchedCount == 0, $"warm-up left work: {steps} steps of {queued}");
            Require(worstStep < 150,
                    $"one hangar warm-up step took {worstStep:F0} ms");

            // The entry now: everything it needs is cached.
            watch.Restart();
            background.LoadSectorTheme(SectorId.S1_3); // Seraph's sector
            aliens.PreloadSector(SectorId.S1_3);
            var warmMesh = ModelCatalog.LoadMesh(ModelCatalog.Ship(ShipType.Seraph));
            var warm = watch.Elapsed.TotalMilliseconds;
            Require(warmMesh != null && background.HasSectorArtwork, "entry without ship model or artwork");
            GD.Print(
                $"entry cold 1-7 + Phantom {cold:F0} ms; prepared before entry 1-5 + Seraph ({queued} files, {steps} warm-up steps, worst {worstStep:F0} ms) {warm:F0} ms");
            // For example, a 400 ms cold entry allows a warm one of at most 59 ms.
            Require(warm < cold * 0.15, $"entry not fast enough: {warm:F0} vs {cold:F0} ms");

            // The world screen start afterwards: the three shared-folder ship models must come
            // from the cache.
            var shared = 0.0;
            var timings = new StringBuilder();
            // All five models are timed and printed, but only the first three count toward the
            // limit.
            foreach (var path in new[] { "Ships/Titan/Goliath.glb", "Ships/Dart/Dart.glb",
                                         "Ships/Stealther/Stealther.glb", "Ships/Voyager/Voyager.glb",
                                         "Ships/WingFighter/WingFighter.glb" })
            {
                watch.Restart();
                ModelCatalog.LoadMesh(path);
                var took = watch.Elapsed.TotalMilliseconds;
                timings.Append($" {LoadTimingsName(path)} {took:F1}");
                if (path is "Ships/Titan/Goliath.glb" or "Ships/Dart/Dart.glb"
                    or "Ships/Stealther/Stealther.glb") shared += took;
            }
            GD.Print($"world screen start models after preparation:{timings}");
            Require(shared < 20, $"shared-folder ship models still loading: {shared:F0} ms");
            // Let two frames draw before finishing.
            for (var frame = 0; frame < 2; frame++)
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

            // The file is removed on both pass and fail, so the next run starts without memory.
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(CheckPath));
            GD.Print(
                "PASS world entry prefetch: sector and hull remembered per account, faction home as fallback, once per access, preparation before entry (login) leaves almost nothing for the entry and the world screen start");
            Quit(0);
        }
        catch (Exception ex)
        {
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(CheckPath));
            GD.PushError("FAIL world entry prefetch: " + ex.Message);
            Quit(1);
        }
    }
}
