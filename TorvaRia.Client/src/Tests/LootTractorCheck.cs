/*
 * Drives the loot tractor effect through a scripted offline scene and stops at the first failed
 * expectation. Run builds a SubViewport with its own world, light, camera, a cache visual and a
 * player ship. It starts a pickup and advances Update by hand at a fixed step, checking positions,
 * visibility, node counts and allocated bytes on every frame. It then replays shorter scenarios
 * through Step and StepMeasured, all on the same effects node and the same slot-0 nodes. Capture
 * and SaveStrip write PNGs only when a capture directory is given, and the process exits with 0 on
 * success or 1 on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;
using Environment = Godot.Environment;

namespace TorvaRia.Client.Tests;

/// The loot tractor, offline: a pickup pulls the cube along the beam into the belly of the ship,
/// sparks there, then shows a "+N" popup where the loot was.
///
/// Renders the animation into a SubViewport (real renderer, optionally captured as PNG) and
/// measures that the animation allocates nothing once it has run through once.
public partial class LootTractorCheck : SceneTree
{
    /// <summary>
    /// Fixed time step of about 0.0167 s, shared by the main loop, Step and StepMeasured.
    /// </summary>
    private const float Frame = 1f / 60f;

    /// <summary>
    /// Every failed expectation throws, and Run's catch turns the message into the FAIL line and
    /// exit code 1.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    // Autoload disabled: the check runs without the network service.
    public LootTractorCheck() => ProjectSettings.SetSetting("autoload/NetworkService", default);

    /// <summary>
    /// Deferred so Run starts only after the tree has finished initializing; Run catches its own
    /// exceptions because it is async void.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    private async void Run()
    {
        try
        {
            // The list pattern matches exactly one non-null user argument; zero or several
            // arguments leave captureDir null and turn every capture off.
            var captureDir = OS.GetCmdlineUserArgs() is [{ } dir] ? dir : null;
            // Offscreen, self-contained: its own world and its own camera.
            var viewport = new SubViewport { Size = new Vector2I(960, 540) };
            // A separate world keeps the scene's light, environment and camera out of the root
            // viewport.
            viewport.OwnWorld3D = true;
            // The target renders every frame even though nothing displays it, which Capture needs
            // to read back a drawn image.
            viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
            Root.AddChild(viewport);
            viewport.AddChild(new WorldEnvironment
            {
                Environment = new Environment
                {
                    BackgroundMode = Environment.BGMode.Color,
                    BackgroundColor = new Color(0.020f, 0.020f, 0.050f),
                    AmbientLightSource = Environment.AmbientSource.Color,
                    AmbientLightColor = Colors.White,
                    AmbientLightEnergy = 0.5f,
                },
            });
            // The light's orientation is parsed from Godot's text form of a Transform3D.
            viewport.AddChild(new DirectionalLight3D { Transform = (Transform3D)GD.StrToVar("Transform3D(0.87758255, 0.3088544, -0.36668488, 0, 0.7648422, 0.64421767, 0.47942555, -0.56535417, 0.6712122, 0, 0, 0)") });
            var camera = new Camera3D { Current = true };
            viewport.AddChild(camera);
            PlanarWorldCamera.Configure(camera);
            // Set after Configure so this size replaces whatever Configure chose.
            camera.Size = 18f;
            PlanarWorldCamera.Follow(camera, new Vector3(0f, 0f, -0.4f));

            var stage = new Node3D();
            viewport.AddChild(stage);

            // A cache floating under the ship.
            var cacheVisuals = new DropVisualPool(stage);
            // The cache visual comes from the drop pool and is rented for id 9001; the test fails
            // if the pool cannot supply one.
            Check(cacheVisuals.TryRent(9001, SectorId.S1_3, out var loot, out var lootKind, false), "no cache visual");
            loot.Position = new Vector3(0f, -3f, 0f);
            loot.Visible = true;
            cacheVisuals.Animate(loot, 0.7f);

            // Player ship, yawed like the live one.
            var collector = ModelCatalog.Instantiate("Ships/Dart/Dart.glb") ?? new MeshInstance3D { Mesh = new PrismMesh { Size = new Vector3(1.6f, 0.4f, 2f) } };
            collector.Position = new Vector3(0.05f, 0f, 0f);
            collector.Rotation = new Vector3(0f, ModelCatalog.YawCorrection("Ships/Dart/Dart.glb"), 0f);
            collector.Scale = Vector3.One * ShipVisualScale.Player(ShipType.Dart);
            stage.AddChild(collector);

            var effects = new LootTractorEffects();
            // The lambda captures this local, so reassigning collectorAt later changes what the
            // effects see without rebuilding anything; only entity 42 resolves to a position.
            Vector3? collectorAt = collector.GlobalPosition;
            effects.CollectorPosition = id => id == 42 ? collectorAt : null;
            viewport.AddChild(effects);

            // --- Structure: the pool is built in _Ready -------------------------------------
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
            // After one process frame _Ready has run, so the pool must already hold 38 children;
            // every later node-count check compares against this number.
            var built = effects.GetChildCount();
            Check(built == 38, $"pool not built in _Ready: {built} children");
            Check(effects.UsesFlashSheet, "FX/World/pickup_flash.png not loaded");

            // --- Hook: the cube starts on the loot, under the ship ---------------------------
            Check(effects.Begin(LootKind.Drop, 7, loot, collectorEntityId: 42), "begin refused");
            // Mirrors what the live game does: the loot node is hidden while the effect claims it.
            loot.Visible = !effects.Hides(LootKind.Drop, 7);
            Check(effects.ActiveCount == 1 && effects.Hides(LootKind.Drop, 7), "pickup did not start");
            // The key includes the kind, so a Resource with id 7 must not be hidden by a Drop with
            // id 7.
            Check(!effects.Hides(LootKind.Resource, 7), "a resource with the same id is hidden");
            Check(effects.GetChildCount() == built, "begin created nodes");
            // Slot 0 belongs to the first pickup; later sections keep reading these same nodes, so
            // they expect each new pickup to reuse slot 0 once the previous one has been released.
            var (caustic, beam, shell, spark) = effects.SlotNodes(0);
            var lootStart = caustic.GlobalPosition;
            Check(lootStart.DistanceTo(loot.GlobalPosition) < 1f, "the cube does not start on the loot");
            // The belly sits 0.25 below the ship's origin; both the imploding cube and the spark
            // must end there.
            var belly = collector.GlobalPosition + Vector3.Down * 0.25f;
            Check(lootStart.Y < belly.Y - 1f, "the loot is not under the ship");
            // Beam and shell keep depth testing, so the hull covers them. The spark ignores depth,
            // so it shows through the hull.
            Check(!((BaseMaterial3D)((GeometryInstance3D)beam).MaterialOverride).NoDepthTest
                  && !((BaseMaterial3D)((GeometryInstance3D)shell).MaterialOverride).NoDepthTest, "beam and shell are drawn over the hull instead of under it");
            Check(((BaseMaterial3D)((GeometryInstance3D)spark).MaterialOverride).NoDepthTest, "the spark is hidden by the hull");

            // --- The animation, frame by frame -----------------------------------------------
            var shots = new List<Image>();
            var elapsed = 0f;
            // Item id 2003 with an amount of 200 is expected to read "+200 PC-1"; the same text is
            // reused for the popup checks.
            var rewardText = LootTractorEffects.RewardText(2003, 200);
            Check(rewardText == "+200 PC-1", $"ammo reward text: {rewardText}");
            var beamSeconds = LootTractorEffects.BeamSeconds; // when the hook reaches the belly
            // A value of -1 means "not seen yet" for both settle and popupAt.
            var settle = -1f;       // when the last popup is released
            var popupAt = -1f;      // when the first popup appears
            var popupAnchor = Vector3.Zero;
            // Capture times in seconds; each mark is taken on the first frame whose elapsed time
            // reaches it.
            var captureMarks = new[] { 0.07f, 0.4f, 0.62f, 0.74f, 1f, 1.5f };
            var next = 0;
            long allocated = 0;
            var worst = new List<string>();
            var popup = effects.PopupAt(0);
            var hid = false;
            // At 1/60 s per frame this runs about 150 frames, which leaves room past the 2 s limit
            // to detect an animation that runs too long.
            while (elapsed < 2.5f)
            {
                // True on exactly one frame, the one whose step crosses BeamSeconds, so Complete
                // arrives just as the hook reaches the belly and before that frame's Update.
                if (elapsed < beamSeconds && elapsed + Frame >= beamSeconds)
                {
                    Check(caustic.Visible && caustic.Scale.X > 0.999f && !spark.Visible, "implosion before delivery");
                    Check(beam.Visible && shell.Visible, "beam or shell missing while hooked");
                    effects.Complete(LootKind.Drop, 7, reward: rewardText);
                    hid = true;
                }
                // Only Update is measured; the string built for worst is allocated after growth
                // has already been read.
                var before = GC.GetAllocatedBytesForCurrentThread();
                effects.Update(Frame);
                var growth = GC.GetAllocatedBytesForCurrentThread() - before;
                if (growth > 0) worst.Add($"{growth} B at {elapsed + Frame:0.000} s");
                allocated += growth;
                elapsed += Frame;

                Check(effects.GetChildCount() == built, "the animation created nodes");
                // The anchor is recorded on the first frame a popup is active, before the popup
                // has had time to drift.
                if (popupAt < 0f && effects.ActivePopupCount > 0)
                {
                    popupAt = elapsed;
                    popupAnchor = popup.GlobalPosition;
                }
                // settle is the first frame on which no tractor and no popup is active.
                if (settle < 0f && effects.ActiveCount == 0 && effects.ActivePopupCount == 0) settle = elapsed;

                // The cube spins while hooked.
                if (elapsed < 0.3f && elapsed > 0.2f)
                    Check(Mathf.Abs(caustic.Rotation.Y) > 0.01f, "the cube does not spin while hooked");
                // It rises along the beam only.
                if (elapsed > 0.05f && elapsed < beamSeconds)
                {
                    // Projects the cube onto the loot-to-belly segment. along is the fraction of
                    // the way covered: with an axis of (0, 2.75, 0) and the cube 0.3 above its
                    // start, along = 0.825 / 7.5625 ≈ 0.11. The cube must stay on that line within
                    // 0.001 and may rise at most about 15% before delivery.
                    var axis = belly - lootStart;
                    var position = caustic.GlobalPosition - lootStart;
                    var along = position.Dot(axis) / axis.LengthSquared();
                    // Switched back to the absolute position so the distance compares two global
                    // points.
                    position = caustic.GlobalPosition;
                    Check(position.DistanceTo(lootStart + axis * along) < 0.001f && along >= 0f && along <= 0.151f,
                        $"the cube leaves the beam while hooked ({along:0.00})");
                }
                // After delivery the cube goes into the belly, where the spark appears.
                var hooked = elapsed - beamSeconds;
                // In this window, just before 0.2 s after delivery, the cube must have covered at
                // least 70% of its starting distance to the belly.
                if (hooked > 0.17f && hooked < 0.199f)
                {
                    var position = caustic.GlobalPosition;
                    Check(position.DistanceTo(belly) < lootStart.DistanceTo(belly) * 0.3f, "the cube does not go into the belly");
                }
                // Whenever the spark is visible, it must sit exactly at the belly.
                if (spark.Visible)
                {
                    var position = spark.GlobalPosition;
                    Check(position.DistanceTo(belly) < 0.001f, "the spark is not in the belly");
                }

                if (captureDir is not null && next < captureMarks.Length && elapsed >= captureMarks[next])
                {
                    // hid stays true after Complete, so the loot stays hidden in every later
                    // capture even after the effect releases it.
                    loot.Visible = !hid && !effects.Hides(LootKind.Drop, 7);
                    shots.Add(await Capture(viewport, captureDir, next + 1));
                    next++;
                }
            }
            // All over by 2 s, and the popup right after the implosion, at the loot point.
            Check(settle > 0f && settle <= 2f, $"animation lasts {settle:0.00} s, more than 2 s");
            // The measured end must also match NominalSeconds to within 0.05 s, about three
            // frames.
            Check(Mathf.Abs(settle - LootTractorEffects.NominalSeconds) < 0.05f, $"animation lasts {settle:0.00} s instead of {LootTractorEffects.NominalSeconds:0.00}");
            var popupExpected = beamSeconds + 0.2f;
            // The popup must appear between 0.2 and 0.24 s after BeamSeconds, that is, within
            // about two frames of the implosion ending.
            Check(popupAt >= popupExpected - 0.001f && popupAt < popupExpected + 0.04f, $"popup at {popupAt:0.00} s, not right after the implosion ({popupExpected:0.00})");
            Check(popupAnchor.DistanceTo(lootStart) < 0.05f, "the popup does not start where the loot was");
            Check(popup.Text == rewardText, $"popup text: {popup.Text}");
            Check(LootTractorEffects.PopupColor is { G: > 0.9f, R: < 0.6f, B: < 0.6f }, "the popup is not green");
            Check(!effects.Hides(LootKind.Drop, 7) && !caustic.Visible && !beam.Visible && !shell.Visible && !spark.Visible && !popup.Visible, "nodes still visible after the animation");
            // The first run may allocate up to 256 bytes; the comment on this line puts that down
            // to one-time JIT work.
            Check(allocated <= 256, $"the first animation allocated {allocated} bytes: {string.Join(", ", worst)}"); // the one-time JIT
            // A second one: the animation must not allocate.
            Check(effects.Begin(LootKind.Drop, 12, loot, collectorEntityId: 42), "begin refused (second)");

            // Uses the same order as the first run: it steps to one frame before BeamSeconds,
            // completes, then steps through the nominal length. The sum must be exactly zero.
            long secondMeasured = StepMeasured(effects, LootTractorEffects.BeamSeconds - Frame);
            effects.Complete(LootKind.Drop, 12, reward: rewardText);
            secondMeasured += StepMeasured(effects, LootTractorEffects.NominalSeconds);
            Check(effects.ActiveCount == 0 && effects.ActivePopupCount == 0, "second animation not over");
            Check(secondMeasured == 0, $"the second animation allocated {secondMeasured} bytes");

            // --- The hook holds while the server is still collecting, then releases -----------
            Check(effects.Begin(LootKind.Drop, 8, loot, collectorEntityId: 42), "begin refused (hold)");
            // No Complete has arrived, so after 0.9 s the hook must still hold the cube at full
            // scale with the beam up.
            Step(effects, 0.9f); // well past BeamSeconds
            Check(effects.Hides(LootKind.Drop, 8) && caustic.Visible && caustic.Scale.X > 0.999f && beam.Visible, "the hook did not hold while the server was still collecting");
            // Completed without a reward, so no popup may follow; the check further down treats
            // this as another ship's pickup.
            effects.Complete(LootKind.Drop, 8);
            Step(effects, 0.05f);
            Check(caustic.Scale.X < 0.999f, "a late delivery did not start the implosion");
            Step(effects, 0.2f);
            Check(spark.Visible && !caustic.Visible, "no spark after the implosion");
            Check(effects.ActivePopupCount == 0, "a popup for another ship's pickup");
            Step(effects, 0.4f);
            Check(effects.ActiveCount == 0, "late delivery not released");

            // --- A delivery that beats the clasp: the hook is never skipped -------------------
            Check(effects.Begin(LootKind.Resource, 9, loot, collectorEntityId: 42), "begin refused (early)");
            // Delivery arrives 0.1 s in, before BeamSeconds, yet the cube must stay at full scale
            // 0.05 s later.
            Step(effects, 0.1f);
            effects.Complete(LootKind.Resource, 9, reward: LootTractorEffects.RewardText(ResourceType.Ferrite, 5));
            Step(effects, 0.05f);
            Check(caustic.Scale.X > 0.999f, "an early delivery skipped the hook");
            Step(effects, 0.3f);
            // The resource overload of RewardText gives "+5 Ferrite" for Ferrite with an amount of
            // 5.
            Check(effects.ActivePopupCount == 1 && popup.Text == "+5 Ferrite", $"resource popup: {popup.Text}");
            Step(effects, 1.2f);
            Check(effects.ActiveCount == 0 && effects.ActivePopupCount == 0, "early delivery not released");

            // --- Cancel: no popup, everything back to idle ---------------------------------
            Check(effects.Begin(LootKind.Drop, 10, loot, collectorEntityId: 42), "begin refused (cancel)");
            Step(effects, 0.3f);
            // Cancelled mid-hook; after 0.5 s nothing may remain active, hidden or visible.
            effects.Cancel(LootKind.Drop, 10);
            Step(effects, 0.5f);
            Check(effects.ActiveCount == 0 && !effects.Hides(LootKind.Drop, 10) && !caustic.Visible && !beam.Visible && effects.ActivePopupCount == 0, "cancel did not restore the loot");

            // --- The ship can go out of view mid-hook: the beam stays up ----------------------
            Check(effects.Begin(LootKind.Drop, 11, loot, collectorEntityId: 42), "begin refused (lost ship)");
            Step(effects, 0.2f);
            // The lookup now returns null for entity 42, as for a ship out of view.
            collectorAt = null;
            Step(effects, 0.1f);
            Check(beam.Visible, "the beam vanished with the ship out of view");
            // Restores the ship position and cancels so the capacity section starts without this
            // pickup.
            collectorAt = collector.GlobalPosition;
            effects.Cancel(LootKind.Drop, 11);

            // --- Past the capacity a pickup goes without a tractor ----------------------------
            for (uint index = 100; index < 108; index++)
                Check(effects.Begin(LootKind.Drop, index, loot, collectorEntityId: 42), "pool smaller than its capacity");
            // Eight tractors fill the pool, so a ninth Begin is refused and its loot is not
            // hidden.
            Check(!effects.Begin(LootKind.Drop, 999, loot, collectorEntityId: 42) && !effects.Hides(LootKind.Drop, 999), "a pickup beyond the pool");
            // ShowPopup must succeed for the first six calls and fail for the seventh and eighth,
            // which gives six popup slots.
            for (var index = 0; index < 8; index++)
                Check(effects.ShowPopup(Vector3.Zero, "+1 Ferrite") == index < 6, "popup pool capacity");
            Check(effects.GetChildCount() == built, "a full pool created nodes");
            // Clear must stop both running tractors and popups at once.
            effects.Clear();
            Check(effects.ActiveCount == 0 && effects.ActivePopupCount == 0, "clear left effects running");

            // --- Reward texts ---------------------------------------------------------------
            Check(LootTractorEffects.RewardText(9001, 1500) == "+1.500 Solaris", LootTractorEffects.RewardText(9001, 1500));
            // As in the line above, which expects "+1.500" for 1500, item ids map to display names
            // and the amount is formatted into the text.
            Check(LootTractorEffects.RewardText(9002, 25) == "+25 Aetherium", "aetherium");
            Check(LootTractorEffects.RewardText(1103, 3) == "+3 Cobalt", "ore crate");
            Check(LootTractorEffects.RewardText(2008, 40) == "+40 SYP-2", "SYP-2");
            Check(LootTractorEffects.RewardText(1002, 2) == "+2 Schegge del Vuoto", "shards");
            // A zero amount gives null for both the item-id and the resource overloads, so no
            // popup is shown for nothing.
            Check(LootTractorEffects.RewardText(2003, 0) is null && LootTractorEffects.RewardText(ResourceType.Cobalt, 0) is null, "a popup for nothing");
            // CargoAmount must return 1 for Ferrite, 3 for Cobalt and 7 for Darkmatter from these
            // constructor values.
            var state = new ShipCargoStatePacket(1, 100, 1, 2, 3, 4, 5, 6, 7);
            Check(LootTractorEffects.CargoAmount(state, ResourceType.Ferrite) == 1 && LootTractorEffects.CargoAmount(state, ResourceType.Cobalt) == 3 && LootTractorEffects.CargoAmount(state, ResourceType.Darkmatter) == 7, "cargo amounts");

            // --- The strip (captures on disk) ---------------------------------------------
            if (captureDir is not null) SaveStrip(shots, captureDir);
            // One summary line on success, quoting the measured popup time, settle time, pool size
            // and allocations.
            GD.Print("PASS loot tractor: loot under the ship, beam and shell hidden by the hull, hook until delivery (cube spinning and rising only along the beam), "
                     + $"into the belly in {0.2f:0.00} s with the pickup_flash spark there, "
                     + $"green popup '{rewardText}' from the loot point at {popupAt:0.00} s, all over at {settle:0.00} s "
                     + $"(<= 2 s), {built} pooled nodes and none created, {allocated} bytes at the first animation (JIT) and {secondMeasured} at the second; "
                     + "late and early delivery, cancel, lost ship, full pools, reward texts; offline");
            Quit(0);
        }
        catch (Exception ex)
        {
            // Any failure, including a failed Check, prints one error and exits with 1.
            GD.PushError($"FAIL loot tractor: {ex.Message}");
            Quit(1);
        }
    }

    /// <summary>
    /// Advances in Frame-sized steps and clips the last step to the remainder. The 0.0001 tolerance
    /// stops float drift from adding a tiny extra step, so 0.05 s gives exactly three updates.
    /// </summary>
    private static void Step(LootTractorEffects effects, float seconds)
    {
        for (var elapsed = 0f; elapsed < seconds - 0.0001f; elapsed += Frame)
            effects.Update(Mathf.Min(Frame, seconds - elapsed));
    }

    /// Like Step, but sums the bytes allocated by each Update.
    private static long StepMeasured(LootTractorEffects effects, float seconds)
    {
        // Same stepping as Step, so the measured sections advance the same way as the unmeasured
        // ones.
        long allocated = 0;
        for (var elapsed = 0f; elapsed < seconds - 0.0001f; elapsed += Frame)
        {
            var before = GC.GetAllocatedBytesForCurrentThread();
            effects.Update(Mathf.Min(Frame, seconds - elapsed));
            allocated += GC.GetAllocatedBytesForCurrentThread() - before;
        }
        return allocated;
    }

    /// <summary>
    /// Waits three process frames, then the next post-draw signal, so the texture holds a drawn
    /// frame. Under --headless the image comes back empty and the Check fails.
    /// </summary>
    private async Task<Image> Capture(SubViewport viewport, string directory, int index)
    {
        // Let the renderer draw a few frames first.
        for (var frame = 0; frame < 3; frame++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var image = viewport.GetTexture().GetImage();
        Check(image is not null && !image.IsEmpty(), "capture needs a real renderer (not --headless)");
        System.IO.Directory.CreateDirectory(directory);
        var png = Path.Combine(directory, $"loot-tractor-{index}.png");
        Check(image.SavePng(png) == Error.Ok, "capture not saved");
        // Zoomed on the ship: the full frame is too far away to tell the hull around the cube.
        var zoomed = image.GetRegion(new Rect2I(image.GetWidth() / 2 - 120, image.GetHeight() / 2 - 110, 240, 180));
        zoomed.Resize(720, 540, Image.Interpolation.Bilinear);
        Check(zoomed.SavePng(png.Replace(".png", "-zoom.png")) == Error.Ok, "zoom not saved");
        GD.Print($"CAPTURE {png}");
        return zoomed;
    }

    /// <summary>
    /// Does nothing for an empty list. Otherwise it tiles the shots three per row at half the first
    /// shot's size, with rows rounded up: six 720x540 shots give a 1080x540 strip.
    /// </summary>
    private static void SaveStrip(List<Image> shots, string directory)
    {
        if (shots.Count == 0) return;
        var cellW = shots[0].GetWidth() / 2;
        var cellH = shots[0].GetHeight() / 2;
        var strip = Image.CreateEmpty(cellW * 3, cellH * ((shots.Count + 2) / 3), false, shots[0].GetFormat());
        for (var index = 0; index < shots.Count; index++)
        {
            // Each shot is duplicated before resizing, so the images in the list keep their size.
            var cell = (Image)shots[index].Duplicate(false);
            cell.Resize(cellW, cellH, Image.Interpolation.Bilinear);
            strip.BlitRect(cell, new Rect2I(0, 0, cellW, cellH), new Vector2I(index % 3 * cellW, index / 3 * cellH));
        }
        var png = Path.Combine(directory, "loot-tractor-strip.png");
        Check(strip.SavePng(png) == Error.Ok, "strip not saved");
        GD.Print($"CAPTURE {png}");
    }
}
