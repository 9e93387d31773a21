using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.Diagnostics;

namespace TorvaRia.Client.Tests
{
    /// <summary>
    /// Prefetch during the next-sector gate charge. While the gate charges, the background
    /// decodes its images and the aliens decode their models on a worker. Arriving then uploads
    /// what is already decoded instead of reading files on the main thread. A prefetch that has
    /// not finished falls back to the normal load, and the frame after arrival must still draw.
    /// </summary>
    public partial class SectorPrefetchCheck : SceneTree
    {
        /// <summary>
        /// Setting the NetworkService autoload to an empty value before the tree starts removes
        /// that entry, so the check runs without it.
        /// </summary>
        public SectorPrefetchCheck()
        {
            ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
        }

        public override void _Initialize()
        {
            // Deferred so Run starts once the main loop is running, where awaiting frame signals
            // can resume.
            Callable.From(Run).CallDeferred();
        }

        /// <summary>
        /// Throws rather than returns. The catch in Run turns any failed condition into exit code
        /// 1.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Async void, so nothing awaits it. Every failure has to end in the catch below, or the
        /// process would never quit.
        /// </summary>
        private async void Run()
        {
            try
            {
                var world = new Node3D();
                Root.AddChild(world);
                world.AddChild(new Camera3D { Name = "PreviewCamera", Current = true });
                var background = new SectorParallaxBackground { Name = "SectorParallaxBackground" };
                world.AddChild(background);
                // Both caches are emptied so the cold timings below measure real file reads, not
                // leftovers from earlier loads.
                SectorBackgroundCatalog.ClearCache();
                ModelCatalog.ClearCache();
                var aliens = new AlienMeshCache();

                // The cold cost of loading 1-4, which the gate charge is meant to hide.
                await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                var watch = Stopwatch.StartNew();
                background.LoadSectorTheme(SectorId.S1_4);
                double coldBackground = watch.Elapsed.TotalMilliseconds;
                watch.Restart();
                aliens.PreloadSector(SectorId.S1_4);
                double coldAliens = watch.Elapsed.TotalMilliseconds;

                // Start prefetching 1-5, as the gate does.
                int images = SectorBackgroundCatalog.PrefetchSector(SectorId.S1_5);
                // A sector with no alien models is allowed, since the alien timing check is
                // skipped when models is 0. Backgrounds must exist, or the speed comparison means
                // nothing.
                int models = aliens.PrefetchSector(SectorId.S1_5);
                Require(images > 0, "1-5 has no background images to prefetch");

                // Wait as the gate charge would, for up to 15 seconds.
                var waited = Stopwatch.StartNew();
                // Waits frame by frame until both catalogs are idle. The 15 second cap turns a
                // stuck worker into a failure instead of a hang.
                while ((!SectorBackgroundCatalog.IsPrefetchIdle || !ModelCatalog.IsPrefetchIdle)
                    && waited.Elapsed < TimeSpan.FromSeconds(15))
                {
                    await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                }
                Require(SectorBackgroundCatalog.IsPrefetchIdle && ModelCatalog.IsPrefetchIdle,
                    "prefetch never finished");
                double gateSeconds = waited.Elapsed.TotalSeconds;
                // Every prefetch that was started must be ready, with nothing dropped.
                Require(SectorBackgroundCatalog.PrefetchedCount == images,
                    $"{SectorBackgroundCatalog.PrefetchedCount} of {images} images ready");
                Require(ModelCatalog.PrefetchedCount == models,
                    $"{ModelCatalog.PrefetchedCount} of {models} models ready");

                // Arrival: the switch uploads the prefetched data instead of decoding it,
                // and uses all of it.
                watch.Restart();
                background.LoadSectorTheme(SectorId.S1_5);
                double prefetchedBackground = watch.Elapsed.TotalMilliseconds;
                watch.Restart();
                aliens.PreloadSector(SectorId.S1_5);
                double prefetchedAliens = watch.Elapsed.TotalMilliseconds;
                Require(background.HasSectorArtwork, "1-5 artwork missing after prefetch");
                // Zero left over means arrival consumed every prefetched item.
                Require(SectorBackgroundCatalog.PrefetchedCount == 0
                    && ModelCatalog.PrefetchedCount == 0, "prefetched items left unused");

                GD.Print($"cold 1-4: background {coldBackground:F0} ms, aliens {coldAliens:F0} ms; "
                    + $"prefetched 1-5 ({images} images, {models} models, {gateSeconds:F1} s in background): "
                    + $"background {prefetchedBackground:F0} ms, aliens {prefetchedAliens:F0} ms");
                // Relative limit. If the cold load of 1-4 took 80 ms, the prefetched 1-5
                // background must take under 40 ms.
                Require(prefetchedBackground < coldBackground * 0.5,
                    $"background not faster: {prefetchedBackground:F0} vs {coldBackground:F0} ms");
                // Absolute limit of 40 ms, applied only when 1-5 has alien models.
                Require(models == 0 || prefetchedAliens < 40, $"aliens after prefetch {prefetchedAliens:F0} ms");

                // A prefetch that has not finished must not keep the normal load from working.
                SectorBackgroundCatalog.PrefetchSector(SectorId.S1_7);
                // Loading straight after starting the prefetch, without waiting, makes the normal
                // load run while the 1-7 prefetch is still busy.
                aliens.PrefetchSector(SectorId.S1_7);
                background.LoadSectorTheme(SectorId.S1_7);
                aliens.PreloadSector(SectorId.S1_7);
                Require(background.HasSectorArtwork, "1-7 artwork missing when the prefetch was not done");

                // Let the outstanding prefetch finish, then put the 1-5 alien models in the scene.
                var finish = Stopwatch.StartNew();
                // Same capped wait for the 1-7 prefetch. Unlike the first wait, running past the
                // cap here is not checked.
                while ((!SectorBackgroundCatalog.IsPrefetchIdle || !ModelCatalog.IsPrefetchIdle)
                    && finish.Elapsed < TimeSpan.FromSeconds(15))
                {
                    await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                }
                foreach (NpcSpecies species in NpcCatalog.SpeciesFor(SectorId.S1_5))
                {
                    world.AddChild(new MeshInstance3D { Mesh = aliens.Get(species) });
                }

                // Draw a few frames with them.
                for (int frame = 0; frame < 3; frame++)
                {
                    // FramePostDraw rather than ProcessFrame, so the frames counted were actually
                    // drawn with the new meshes.
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                }
                GD.Print("PASS sector prefetch: background and alien models read on a worker during the gate charge, "
                    + "arrival only uploads them, unfinished prefetch falls back to the normal load, frame drawn");
                // Reached only when every check above passed.
                Quit(0);
            }
            catch (Exception exception)
            {
                GD.PushError("FAIL sector prefetch: " + exception.Message);
                Quit(1);
            }
        }
    }
}
