/*
 * Runs as a headless Godot main loop that checks per-map colour grades. First it checks that the
 * real backdrop data keeps no grade and full brightness. Then it swaps in a graded copy of
 * backgrounds.json and flat PNG art in a temporary shared root. It renders three sectors offscreen
 * and compares their centre pixels, then checks that the graded minimap is built and cached. The
 * catalog's static overrides and cache are shared state, so they are reset at the start, switched
 * mid-run, and reset again in finally. Any failed Check ends the run with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Headless check for the per-map colour grade: no map keeps one, every backdrop stays at full
/// brightness, and a map that does keep one renders its backdrop through the same
/// <see cref="GradeSpec.Apply"/> used for the minimap — measured on the rendered frame itself,
/// not recomputed.
/// </summary>
public partial class SectorGradeCheck : SceneTree
{
    public SectorGradeCheck()
    {
        // Setting this to a nil Variant clears the NetworkService autoload entry for this run.
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        // Deferred so Run starts once the main loop is running, when Root can take children and
        // frames can be awaited.
        Callable.From(Run).CallDeferred();
    }

    /// <summary>
    /// The exception is caught in Run, so the first failed condition becomes the FAIL message and
    /// exit code 1.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Gives the largest single-channel difference and ignores alpha, e.g. (0.30, 0.12, 0.06)
    /// against (0.32, 0.10, 0.06) gives 0.02.
    /// </summary>
    private static float Distance(Color a, Color b) => MathF.Max(
        MathF.Abs(a.R - b.R),
        MathF.Max(MathF.Abs(a.G - b.G), MathF.Abs(a.B - b.B)));

    private async void Run()
    {
        // Uses a fresh folder name per run so the generated art never mixes with earlier runs;
        // finally deletes it.
        string sharedRoot = Path.Combine(Path.GetTempPath(), "dgw-grade-" + Guid.NewGuid().ToString("N"));

        try
        {
            // Starts from the real data and shared root with no cached backgrounds, so the loop
            // below checks the actual maps.
            SectorBackgroundCatalog.ClearCache();
            SectorBackgroundCatalog.DataOverrideForLocalProbes = null;
            SectorBackgroundCatalog.SharedRootOverrideForLocalProbes = null;

            foreach (SectorId sector in SectorTopology.All)
            {
                BackdropSpec backdrop = SectorBackgroundCatalog.Background(sector).Backdrop;
                Check(backdrop.Grade == null, SectorTopology.Label(sector) + " still has a colour grade");
                Check(Mathf.Abs(backdrop.Brightness - 1f) < 0.001f,
                    $"{SectorTopology.Label(sector)} backdrop is dimmed to {backdrop.Brightness}");
            }

            // A copy of backgrounds.json where one map keeps a grade, so the check covers the
            // behaviour of a graded map without depending on which real map has one.
            string masterRoot = ProjectSettings.GlobalizePath("res://") + "../TorvaRia.Shared/shared-data/";
            // The master data sits one directory above the project root; a missing file or a
            // non-object root throws and fails the run.
            JsonObject document = JsonNode.Parse(File.ReadAllText(masterRoot + "backgrounds.json"))!.AsObject();
            // Replaces the whole "1-2" backdrop object with only a grade. SectorId.S1_2 below must be
            // the map stored under this key.
            document["sectors"]!["1-2"]!["backdrop"] = new JsonObject
            {
                ["grade"] = new JsonObject { ["shadow"] = "#1E4A8C", ["highlight"] = "#E0904A", ["amount"] = 0.85 },
            };

            // The edited document must still pass the same parser as the real data; any parse
            // errors are joined into the failure message.
            Check(
                SectorBackgroundData.TryParse(document.ToJsonString(), out SectorBackgroundData gradedData, out IReadOnlyList<string> gradeErrors),
                "graded copy of backgrounds.json is not valid: " + string.Join(" ", gradeErrors));
            // Only the data is overridden here; layer art still comes from the real root until the
            // shared-root override is set below.
            SectorBackgroundCatalog.DataOverrideForLocalProbes = gradedData;

            GradeSpec grade = SectorBackgroundCatalog.Background(SectorId.S1_2).Backdrop.Grade;
            Check(grade != null, "the graded copy lost its grade");
            (float expectedR, float expectedG, float expectedB) = grade!.Apply(0.30f, 0.12f, 0.06f);

            // Flat layer art in a temporary shared root: a red backdrop for the graded map and for a
            // plain one, and the same red already graded by GradeSpec.Apply for a reference map.
            foreach ((string maps, Color source) in new[]
            {
                ("1-2", new Color(0.30f, 0.12f, 0.06f)),
                ("2-2", new Color(0.30f, 0.12f, 0.06f)),
                ("2-1", new Color(expectedR, expectedG, expectedB)),
            })
            {
                // Target folders: "1-2" is the graded map, "2-2" is plain, and "2-1" is ungraded
                // but its art is already passed through GradeSpec.Apply. Capture below reads them
                // as SectorId.S1_2, S2_2 and S2_1.
                string layerDir = Path.Combine(sharedRoot, "Maps", maps, "Layer 1");
                // Each folder holds one 64x40 flat image, so the centre pixel shows the fill
                // colour however the layer is scaled.
                Directory.CreateDirectory(layerDir);
                using Image image = Image.CreateEmpty(64, 40, false, Image.Format.Rgb8);
                image.Fill(source);
                Check(image.SavePng(Path.Combine(layerDir, "Layer 1.png")) == Error.Ok, "image not saved");
            }

            // The cache is cleared before the root changes, so backgrounds loaded from the real
            // root are not reused with the new art.
            SectorBackgroundCatalog.ClearCache();
            SectorBackgroundCatalog.SharedRootOverrideForLocalProbes = sharedRoot;

            // The viewport has its own world and redraws every frame, so its texture holds the
            // latest render of only this scene.
            SubViewport viewport = new SubViewport { Size = new Vector2I(320, 180) };
            viewport.OwnWorld3D = true;
            viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
            Root.AddChild(viewport);
            Camera3D camera = new Camera3D { Current = true };
            viewport.AddChild(camera);
            PlanarWorldCamera.Configure(camera);
            PlanarWorldCamera.Follow(camera, Vector3.Zero);

            SectorParallaxBackground background = new SectorParallaxBackground();
            viewport.AddChild(background);

            // Reads the centre of the next rendered frame.
            async System.Threading.Tasks.Task<Color> Capture(SectorId sector)
            {
                // Switches to theme 0 before the target sector, so each capture starts from a
                // theme change. It then waits three process frames and a post-draw signal before
                // reading the texture.
                background.LoadSectorTheme(0);
                background.LoadSectorTheme(sector);
                for (int attempt = 0; attempt < 3; attempt++) await ToSignal(this, SignalName.ProcessFrame);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                using Image frame = viewport.GetTexture().GetImage();
                return frame.GetPixel(frame.GetWidth() / 2, frame.GetHeight() / 2);
            }

            // If the grade barely changed the red, the match and difference checks below could not
            // tell a graded render from a plain one.
            Check(
                Distance(new Color(expectedR, expectedG, expectedB), new Color(0.30f, 0.12f, 0.06f)) > 0.10f,
                "the 1-2 grade must visibly change a red backdrop");

            // The plain sector S2_2 and the pre-graded S2_1 bracket the graded S1_2: S1_2 must
            // match S2_1 and differ from S2_2.
            Color plainRendered = await Capture(SectorId.S2_2);
            Color gradedRendered = await Capture(SectorId.S1_2);
            Color unsharedLayerRendered = await Capture(SectorId.S2_1);

            // The graded map rendered through the shader must match the image graded beforehand.
            Check(
                Distance(gradedRendered, unsharedLayerRendered) < 0.02f,
                $"shader grade reads {gradedRendered}, the image graded by GradeSpec.Apply reads {unsharedLayerRendered}");
            // The difference must exceed 0.03, above the 0.02 tolerance allowed for the match, so
            // both checks cannot pass by noise alone.
            Check(
                Distance(gradedRendered, plainRendered) > 0.03f,
                $"the grade did not change the backdrop ({gradedRendered} vs {plainRendered})");

            // The minimap is graded with the same grade as the backdrop.
            Check(
                !SectorBackgroundCatalog.TryLoadGradedMinimap(SectorBackgroundCatalog.Background(SectorId.S2_1), out _),
                "a map without a grade must keep the plain minimap");

            // For S1_2 the call must succeed and return a texture; the next call must return that
            // same texture object.
            Check(SectorBackgroundCatalog.TryLoadGradedMinimap(
                SectorBackgroundCatalog.Background(SectorId.S1_2), out Texture2D gradedMinimap), "graded minimap not built");
            Check(
                SectorBackgroundCatalog.TryLoadGradedMinimap(
                    SectorBackgroundCatalog.Background(SectorId.S1_2), out Texture2D cached) && cached == gradedMinimap,
                "graded minimap must be cached");

            using (Image gradedImage = gradedMinimap.GetImage())
            {
                // The centre is held to 0.01, tighter than the 0.02 allowed for the rendered
                // frame.
                Check(gradedImage.GetWidth() == 420, "graded minimap width");
                Color centre = gradedImage.GetPixel(gradedImage.GetWidth() / 2, gradedImage.GetHeight() / 2);
                Check(Distance(centre, new Color(expectedR, expectedG, expectedB)) < 0.01f,
                    $"graded minimap reads {centre}, expected {new Color(expectedR, expectedG, expectedB)}");
            }

            // Matches only when exactly one user argument is given, which is taken as the output
            // folder for captures of every real sector.
            if (OS.GetCmdlineUserArgs() is [{ } savePath])
            {
                // Drops both overrides so these captures use the real data and art, not the graded
                // copy.
                SectorBackgroundCatalog.DataOverrideForLocalProbes = null;
                SectorBackgroundCatalog.SharedRootOverrideForLocalProbes = null;
                SectorBackgroundCatalog.ClearCache();
                viewport.Size = new Vector2I(960, 540);
                Directory.CreateDirectory(savePath);
                List<string> noArt = new List<string>();
                foreach (SectorId sector in SectorTopology.All)
                {
                    background.LoadSectorTheme(0);
                    background.LoadSectorTheme(sector);
                    // Sectors without layer art are collected for the summary line instead of
                    // failing the run.
                    if (!background.HasSectorArtwork)
                    {
                        noArt.Add(SectorTopology.Label(sector));
                        continue;
                    }

                    // Every sector that has art must load a 2x2 backdrop grid.
                    Check(background.BackdropGrid == new Vector2I(2, 2),
                        $"{SectorTopology.Label(sector)} loads a {background.BackdropGrid} grid, not 2x2");
                    for (int attempt = 0; attempt < 3; attempt++) await ToSignal(this, SignalName.ProcessFrame);
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                    using Image frame = viewport.GetTexture().GetImage();
                    string path = Path.Combine(savePath, "grade-" + SectorTopology.Label(sector) + ".png");
                    Check(frame.SavePng(path) == Error.Ok, "capture not saved");
                    GD.Print("CAPTURE " + path);
                    // A minimap is saved only when a graded one is built; the checks above show an
                    // ungraded map returns false.
                    if (SectorBackgroundCatalog.TryLoadGradedMinimap(SectorBackgroundCatalog.Background(sector), out Texture2D minimap))
                    {
                        using Image image = minimap.GetImage();
                        image.SavePng(Path.Combine(savePath, "grade-" + SectorTopology.Label(sector) + "-minimap.png"));
                    }
                }
                GD.Print("WITHOUT ART " + string.Join(" ", noArt));
            }

            GD.Print("PASS sector grade: every map keeps its original colours (no grade, full brightness); "
                + "on a graded copy the backdrop shader matches GradeSpec.Apply and the minimap uses the same grade");
            // Exits with code 0; reaching this line means every Check passed.
            Quit();
        }
        catch (Exception exception)
        {
            GD.PushError("FAIL sector grade: " + exception.Message);
            Quit(1);
        }
        finally
        {
            // Runs on pass and on failure, so the static overrides and cached backgrounds never
            // outlive this check.
            SectorBackgroundCatalog.DataOverrideForLocalProbes = null;
            SectorBackgroundCatalog.SharedRootOverrideForLocalProbes = null;
            SectorBackgroundCatalog.ClearCache();
            if (Directory.Exists(sharedRoot))
            {
                // Deletes the temporary art tree recursively, including all three map folders.
                Directory.Delete(sharedRoot, true);
            }
        }
    }
}
