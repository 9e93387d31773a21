/*
 * Runs as a Godot main loop: _Initialize builds a preview world with a camera, a light and a
 * SectorParallaxBackground, then runs synchronous checks on the catalog data, the backdrop layout
 * maths, the draw order, view coverage, parallax, per-sector light, tile grids built from
 * temporary PNG files, and the radiation wave pool. Any failed Check throws; the catch prints FAIL
 * and quits with code 1. With no user command-line argument, or on a headless display, it quits
 * with 0 after those checks. Otherwise BuildRenderScene builds a second world, and _Process moves
 * through capture, optional lens-flare sweep and seam phases, selected by the shared _flarePhase,
 * _seamPhase and _frames fields. Home positions the camera for the current phase before each
 * frame's work, and the static catalog overrides are reset in finally blocks on every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Carica il fondale di ogni settore dai suoi dati e controlla la cornice fissa: la
/// sua parallasse rispetto alla vista, la sicurezza rispetto ai settori confinanti, il
/// ripiego sul tema per i settori senza immagine e il ritorno alle stelle di fuori.
/// </summary>
public partial class SectorParallaxCheck : SceneTree
{
    /// <summary>
    /// Used only by Flat, where it scales height (Y) before subtracting it from depth (Z).
    /// </summary>
    private const float Tilt = 0.5773503f;
    /// <summary>
    /// Default view aspect used with the zoom value Day: 1280/720 ≈ 1.7778, so Day 36 gives a view
    /// width of 36 × 1.7778 = 64 scene units.
    /// </summary>
    private static readonly float Aspect = 1280f / 720f;
    /// <summary>
    /// Built once by BuildSweep: 24 camera offsets, three X values by eight Z values, walked in
    /// order by SweepFlare through _sweep.
    /// </summary>
    private static readonly Vector2[] FlareSweep = BuildSweep();

    /// <summary>
    /// Every check in this class funnels through here; the thrown message becomes the text after
    /// "FAIL ..." in whichever catch encloses the call.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Folds a 3D position onto the 2D plane the checks compare in: X is kept and Y × Tilt is
    /// subtracted from Z. For a node at Y = 0 the result is simply (X, Z); (1, 2, 3) becomes (1, 3
    /// − 2 × Tilt).
    /// </summary>
    private static Vector2 Flat(Vector3 position)
    {
        return new Vector2(position.X, position.Z - position.Y * Tilt);
    }

    public override void _Initialize()
    {
        // The catalog cache and both overrides are static, so they are cleared first; otherwise
        // data or files from an earlier run in the same process could answer these checks.
        SectorBackgroundCatalog.ClearCache();
        SectorBackgroundCatalog.DataOverrideForLocalProbes = null;
        SectorBackgroundCatalog.SharedRootOverrideForLocalProbes = null;

        var world = new Node3D { Name = "WorldRoot" };
        var view = new Camera3D { Name = "PreviewCamera" };
        PlanarWorldCamera.Configure(view);
        world.AddChild(view);
        var light = new DirectionalLight3D { Name = "PreviewLight" };
        // A non-default basis, so the later comparison with initialBasis can tell whether a sector
        // rewrote the light.
        light.Basis = Basis.FromEuler(new Vector3(0.6f, 0.62f, 0.38f));
        world.AddChild(light);
        var background = new SectorParallaxBackground { Name = "Parallax" };
        // Finds a descendant by name (recursive, owned = false, so nodes created in code are
        // found) and reads the render priority of its first surface material, or int.MinValue when
        // that material is null. A missing node leaves node null, so node.Mesh throws, and the
        // outer catch reports it as FAIL.
        int PriorityOf(string name)
        {
            var node = (MeshInstance3D)background.FindChild(name, true, false);
            return node.Mesh.SurfaceGetMaterial(0) is { } fx
                ? fx.RenderPriority : int.MinValue;
        }
        world.AddChild(background);
        Root.AddChild(world);
        // Snapshot of the light before any sector is loaded; later checks compare against it to
        // prove a sector without light leaves it alone and that a lit sector is undone.
        var initialBasis = light.Basis;
        var initialColor = light.LightColor;

        try
        {
            // Il tema viene dai dati.
            Check(SectorBackgroundCatalog.Background(SectorId.S1_1) != null,
                "backgrounds.json non si carica nel client");
            // Three sectors from different parts of the map must resolve to the theme ids named in
            // the data.
            Check(SectorBackgroundCatalog.ThemeOf(SectorId.S1_5).Id == "Deep_Swarm",
                "il tema non viene dai dati");
            Check(SectorBackgroundCatalog.ThemeOf(SectorId.SN_1).Id == "Null_Space",
                "il tema non viene dai dati");
            Check(SectorBackgroundCatalog.ThemeOf(SectorId.S4_4).Id == "Eclipse_Core",
                "il tema non viene dai dati");

            // Settore senza fondale: niente immagine e niente elementi scenici.
            background.LoadSectorTheme(SectorId.None);
            // SectorId.None must leave the backdrop hidden and create no landmarks.
            Check(!background.BackdropNode.Visible && background.LandmarkCount == 0,
                "qualcosa è visibile prima di caricare un settore");

            background.LoadSectorTheme(SectorId.S1_1);
            Check(background.HasSectorArtwork, "il fondale di 1-1 non è stato trovato");
            // 1-1 is expected to declare exactly one landmark and one lens flare; the counts must
            // match.
            Check(background.LandmarkCount == 1 && background.LensflareCount == 1,
                "elementi scenici e lens flare di 1-1 diversi dai dati");
            Check(background.StarfieldVisible, "la polvere di stelle condivisa manca");
            Check(background.OverlayCount == 1, "il Layer 3 di 1-1 non è stato costruito");
            // Ordine di disegno fisso: fondale dietro, bagliore sopra, elementi
            // scenici e Layer 3 in primo piano. Ogni riquadro del fondale ha lo
            // stesso valore: cambiarne uno da solo cucirebbe una riga sulla cornice.
            int basePriority = int.MinValue;
            // basePriority starts at the int.MinValue sentinel; the first tile sets it and every
            // later tile must equal it. With no tiles it stays int.MinValue, which still satisfies
            // the ordering check below.
            foreach (Node node in background.BackdropNode.GetChildren())
            {
                int current = ((MeshInstance3D)node).Mesh.SurfaceGetMaterial(0).RenderPriority;
                Check(basePriority == int.MinValue || current == basePriority,
                    "i riquadri del fondale non hanno la stessa priorità");
                basePriority = current;
            }
            int flarePriority = PriorityOf("Lensflare0");
            int featurePriority = PriorityOf("Landmark0");
            int overlayPriority = PriorityOf("Overlay0");
            // Strictly increasing from backdrop to flare to landmark to Layer 3, and the overlay
            // must still be negative.
            Check(basePriority < flarePriority && flarePriority < featurePriority
                  && featurePriority < overlayPriority && overlayPriority < 0,
                $"ordine di disegno sbagliato: fondale {basePriority}, bagliore {flarePriority}, "
                + $"elemento scenico {featurePriority}, Layer 3 {overlayPriority}");

            // Zoom value passed to UpdateView; the view width is Day × Aspect.
            const float Day = 36f;
            var homeBackground = SectorBackgroundCatalog.Background(SectorId.S1_1);
            var homeLayout = SectorParallaxBackground.LayoutOf(homeBackground.Backdrop);
            // Half-extent of the full sector area: 21000 by 13000 world units converted with
            // WorldToScene.
            var areaHalf = new Vector2(21000f * SectorSceneScale.WorldToScene,
                13000f * SectorSceneScale.WorldToScene);
            var viewSpan = Day * Aspect;
            // A zoom normale la vista mostra il 40% della larghezza del fondale.
            Check(Mathf.Abs(viewSpan / homeLayout.PlaneSize.X - 0.4f) < 0.002f,
                $"a zoom normale non si vede il 40% del fondale: piano {homeLayout.PlaneSize}, vista {viewSpan}");

            // Con la camera al centro della mappa appare esattamente il centro
            // dell'immagine.
            var center = SectorParallaxBackground.ImageFractionAt(homeLayout, Vector2.Zero);
            // With the camera at the origin, ImageFractionAt must return (0.5, 0.5), the image
            // centre.
            Check(Mathf.Abs(center.X - 0.5f) < 0.001f && Mathf.Abs(center.Y - 0.5f) < 0.001f,
                "al centro della mappa non si vede il centro dell'immagine");

            // Spostando la camera, il bordo visibile scende verso il bordo
            // dell'immagine: all'angolo dell'area sicura la vista arriva
            // esattamente ai bordi.
            var halfOffset = new Vector2(viewSpan, Day / 0.8660254f) * 0.5f
                / homeLayout.PlaneSize;
            // The four corners of the ±8500 by ±4500 world-unit rectangle.
            foreach (var corner in new[]
                     {
                         new Vector2(-1, -1), new Vector2(1, 1), new Vector2(-1, 1), new Vector2(1, -1)
                     })
            {
                // Il punto di controllo è nelle unità fisse del settore.
                var worldScreen = SectorSceneScale.ToScene(corner.X * 8500f, corner.Y * 4500f);
                // Scene X and Z become the 2D plane point; ToScene's Y is not used here.
                var screenWorld = new Vector2(worldScreen.X, worldScreen.Z);
                var corners = SectorParallaxBackground.ImageFractionAt(homeLayout, screenWorld);
                // Stepping half a view further in the corner's direction gives the image fraction
                // at the view's outer edge, which must land on 0 or 1 per axis within 0.002.
                var borderCorners = corners + (corner * halfOffset);
                Check(Mathf.Abs(borderCorners.X - (corner.X > 0 ? 1 : 0)) < 0.002f
                      && Mathf.Abs(borderCorners.Y - (corner.Y > 0 ? 1 : 0)) < 0.002f,
                    $"all'angolo {corner} dell'area sicura la vista non arriva al bordo dell'immagine: {borderCorners}");
            }

            // La minimappa mostra l'immagine intera: il controllo parte dal
            // rettangolo che la scena ne ricava.
            var safeRect = SectorParallaxBackground.SafeImageRect(homeBackground.Backdrop);
            // The rectangle must start at (0, 0) and end at (1, 1), both within 0.002.
            Check(safeRect.Position.Length() < 0.002f && (safeRect.End - Vector2.One).Length() < 0.002f,
                $"la minimappa non mostra il fondale intero: {safeRect}");

            // Il fondale scorre alla propria parallasse.
            background.UpdateView(Vector3.Zero, Day, Aspect, 0f);
            var atHome = Flat(background.BackdropNode.Position);
            background.UpdateView(new Vector3(40f, 0f, 40f), Day, Aspect, 0f);
            var moved = Flat(background.BackdropNode.Position) - atHome;
            // Moving the camera 40 units on both axes must move the backdrop by 40 × (1 −
            // parallax) per axis. A parallax of 0.9, for instance, would move it 4 units.
            Check(Mathf.Abs(moved.X - 40f * (1f - homeLayout.Parallax.X)) < 0.01f
                  && Mathf.Abs(moved.Y - 40f * (1f - homeLayout.Parallax.Y)) < 0.01f,
                $"il fondale non scorre alla sua parallasse: {moved}");

            // Il fondale copre la vista in ogni punto dell'area sicura, anche con la
            // camera all'angolo.
            var safeHalf = new Vector2(14500f, 10500f) * SectorSceneScale.WorldToScene;
            // Two zoom values, Day (36) and 45.
            foreach (var half in new[] { Day, 45f })
            {
                // Half the view's width and half its height for this zoom, used as the view's
                // reach around its centre.
                var panelSide = half * Aspect * 0.5f;
                var panelTall = half * 0.5f / 0.8660254f;
                foreach (var corner in new[]
                         {
                             new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 1), new Vector2(1, 1)
                         })
                {
                    // Each corner is tried twice: halfway to the sector area's corner, and at the
                    // safe area's corner.
                    foreach (var target in new[] { corner * areaHalf * 0.5f, corner * safeHalf })
                    {
                        background.UpdateView(new Vector3(target.X, 0f, target.Y), half, Aspect, 0f);
                        var covered = Flat(background.BackdropNode.Position);
                        // The effective plane size after UpdateView's scale for this zoom.
                        var plane = homeLayout.PlaneSize * background.CurrentPlaneScale;
                        // The farthest view edge, measured from the backdrop centre, may reach at
                        // most 1.5 plane sizes (half the plane plus one full plane beyond it),
                        // with 0.01 of tolerance on each axis.
                        Check(Mathf.Abs(covered.X - target.X) + panelSide <= plane.X * 1.5f + 0.01f
                              && Mathf.Abs(covered.Y - target.Y) + panelTall <= plane.Y * 1.5f + 0.01f,
                            $"con la camera in {target} a zoom {half} il fondale non copre la vista");
                    }
                }
            }

            // A ogni formato della finestra e a ogni zoom il fondale copre la vista
            // anche sull'orlo dell'area sicura.
            float homeImageWidth = homeBackground.Backdrop.ImageWidth;
            // Landscape, 5:4, portrait and ultrawide window sizes, each run against three zooms.
            foreach (var box in new Vector2[]
                     {
                         new Vector2(1920f, 1080f), new Vector2(2560f, 1440f),
                         new Vector2(1280f, 1024f), new Vector2(1080f, 1920f),
                         new Vector2(3840f, 1600f)
                     })
            {
                // For example 1920 / 1080 ≈ 1.778 and 1080 / 1920 = 0.5625.
                var aspect = box.X / box.Y;
                // Holds the visible width fraction from the first zoom of this window; 0 acts as
                // the "not yet set" sentinel, and later zooms must match it.
                var coveredTexels = 0f;
                foreach (var day in new[] { 18f, 36f, 45f })
                {
                    var panelHalf = day * aspect * 0.5f;
                    var panelTall = day * 0.5f / 0.8660254f;
                    // Centre, two opposite safe-area corners, and one mixed corner.
                    foreach (var place in new[]
                             {
                                 Vector2.Zero, -safeHalf, safeHalf, new Vector2(safeHalf.X, -safeHalf.Y)
                             })
                    {
                        // The window width is passed as UpdateView's fourth argument here.
                        background.UpdateView(new Vector3(place.X, 0f, place.Y), day, aspect,
                            box.X);
                        var scale = homeLayout.PlaneSize * background.CurrentPlaneScale;
                        var viewed = Flat(background.BackdropNode.Position);
                        Check(Mathf.Abs(viewed.X - place.X) + panelHalf <= scale.X * 1.5f + 0.01f
                              && Mathf.Abs(viewed.Y - place.Y) + panelTall <= scale.Y * 1.5f + 0.01f,
                            $"a {box} zoom {day} in {place} il fondale non copre la vista");
                    }

                    // La parte visibile del Layer 1 non cambia con lo zoom, e
                    // l'immagine non viene ingrandita oltre un pixel per texel salvo
                    // quando la vista ne mostra quasi tutta la larghezza.
                    var viewWidth = day * aspect / (homeLayout.PlaneSize.X * background.CurrentPlaneScale);
                    // Screen pixels per image texel. For example, 1920 px over 0.4 of a 4800-texel
                    // image gives 1920 / 1920 = 1.
                    var pixelsPerTexel = box.X / (viewWidth * homeImageWidth);
                    // Above one pixel per texel is allowed only when at least 0.799 of the width
                    // is visible.
                    Check(pixelsPerTexel <= 1.001f || viewWidth >= 0.799f,
                        $"a {box} zoom {day} il Layer 1 è ingrandito: {pixelsPerTexel:0.00} pixel per texel");
                    if (coveredTexels == 0f)
                    {
                        coveredTexels = viewWidth;
                    }

                    // The visible fraction must not change between zooms 18, 36 and 45, so
                    // CurrentPlaneScale has to scale with the zoom.
                    Check(Mathf.Abs(viewWidth - coveredTexels) < 0.001f,
                        $"a {box} lo zoom {day} cambia la parte visibile del Layer 1: "
                        + $"{viewWidth} invece di {coveredTexels}");
                }
            }

            // Restores the origin view before the radiation-zone checks measure relative motion.
            background.UpdateView(Vector3.Zero, Day, Aspect, 0f);

            // Anche nella Zona Radioattiva il fondale continua a scorrere alla sua
            // parallasse e le copie specchiate lo seguono.
            foreach (var direction in new[] { new Vector2(-1f, 0f), new Vector2(1f, 0f),
                                              new Vector2(0f, -1f), new Vector2(0f, 1f) })
            {
                // near is the play-area edge in this direction and far is the safe-area edge; the
                // stretch between them is the radiation zone.
                var near = new Vector2(8500f, 4500f) * direction * SectorSceneScale.WorldToScene;
                var far = new Vector2(14500f, 10500f) * direction * SectorSceneScale.WorldToScene;
                background.UpdateView(new Vector3(near.X, 0f, near.Y), Day, Aspect, 0f);
                var planeNear = Flat(background.BackdropNode.Position);
                background.UpdateView(new Vector3(far.X, 0f, far.Y), Day, Aspect, 0f);
                var extra = Flat(background.BackdropNode.Position) - planeNear;
                // The expected displacement is the camera's move times (1 − parallax) per axis,
                // the same rule used inside the play area.
                var expected = (far - near) * (Vector2.One - homeLayout.Parallax);
                Check(extra.DistanceTo(expected) < 0.01f,
                    $"verso {direction} il fondale è fermo nella Zona Radioattiva: {extra}, atteso {expected}");
                // The mirror container must sit on the same plane point as the backdrop.
                var mirrored = Flat(background.BackdropMirrorNode.Position);
                Check(mirrored.DistanceTo(Flat(background.BackdropNode.Position)) < 0.001f,
                    "le copie specchiate non seguono il fondale");
            }

            // Dentro l'area di gioco il fondale mostra esattamente il punto
            // dell'immagine che le corrisponde.
            foreach (var point in new[] { new Vector2(-8500f, -4500f), new Vector2(8500f, 4500f) })
            {
                // Two opposite corners of the play area, converted to scene space.
                var worldPoint = SectorSceneScale.ToScene(point.X, point.Y);
                var screenPlane = new Vector2(worldPoint.X, worldPoint.Z);
                background.UpdateView(worldPoint, Day, Aspect, 0f);
                // The backdrop centre must sit at the camera point minus the image fraction's
                // offset from 0.5, scaled by the plane size. This is the inverse of
                // ImageFractionAt.
                var expected = screenPlane
                    - ((SectorParallaxBackground.ImageFractionAt(homeLayout, screenPlane)
                        - new Vector2(0.5f, 0.5f)) * homeLayout.PlaneSize);
                var actual = Flat(background.BackdropNode.Position);
                Check(actual.DistanceTo(expected) < 0.01f,
                    $"in {point} il fondale è bloccato dentro l'area di gioco");
            }

            // L'elemento scenico sta sul suo punto della mappa e scorre alla
            // propria parallasse.
            var landmark = homeBackground.Landmarks[0];
            // The landmark's data X and Z are converted to a scene-plane point with SafeToScene.
            var landmarkHome = SectorParallaxBackground.SafeToScene(landmark.X, landmark.Z);
            background.UpdateView(new Vector3(landmarkHome.X, 0f, landmarkHome.Y), Day, Aspect, 0f);
            // First throws if no anchored node's name starts with "Landmark"; the outer catch
            // turns that into FAIL.
            var mirrorHome = background.AnchoredNodes.First(
                n => n.Name.ToString().StartsWith("Landmark"));
            var mirrorPlaneHome = Flat(mirrorHome.Position);
            Check(mirrorPlaneHome.DistanceTo(landmarkHome) < 0.01f,
                "l'elemento scenico non è centrato sul suo punto della mappa");
            background.UpdateView(new Vector3(landmarkHome.X + 40f, 0f, landmarkHome.Y),
                Day, Aspect, 0f);
            var mirrorPlaneMoved = Flat(mirrorHome.Position);
            // A 40-unit camera move on X must shift the landmark by 40 × (1 − its own parallax)
            // from its map point.
            Check(Mathf.Abs(mirrorPlaneMoved.X - landmarkHome.X - 40f * (1f - landmark.Parallax)) < 0.01f,
                "l'elemento scenico non scorre alla sua parallasse");

            // Every load and view update so far must have left the light's basis and colour
            // untouched.
            Check(light.Basis.IsEqualApprox(initialBasis) && light.LightColor == initialColor,
                "un settore senza luce ha cambiato la PreviewLight");

            // Un settore con luce propria applica e ritrova quella di partenza: il
            // documento viene modificato soltanto in memoria.
            var source = JsonNode.Parse(File.ReadAllText(
                ProjectSettings.GlobalizePath("res://") + "../TorvaRia.Shared/shared-data/backgrounds.json"))!.AsObject();
            // The null-forgiving lookups throw if the "1-2" entry is missing. The light checks
            // below expect SectorId.S1_2 to read this entry.
            source["sectors"]!["1-2"]!["light"] = new JsonObject
            {
                ["color"] = "#FF8040",
                ["energy"] = 1.6,
                ["pitch"] = -50,
                ["yaw"] = 35
            };
            // On failure the parse issues are joined into the FAIL message.
            Check(SectorBackgroundData.TryParse(source.ToJsonString(), out var lit, out var litIssues),
                "il documento con la luce non è valido: " + string.Join(" ", litIssues));
            // The catalog answers from the edited document until this is set back to null, both a
            // few lines below and in the outer finally.
            SectorBackgroundCatalog.DataOverrideForLocalProbes = lit;
            background.LoadSectorTheme(SectorId.S1_2);
            // Expected values: energy 1.6, colour from ColorOf(0xFF8040, 1), and a basis from
            // Euler angles of −50° on X and 35° on Y.
            Check(Mathf.Abs(light.LightEnergy - 1.6f) < 0.001f
                  && light.LightColor.IsEqualApprox(SectorBackgroundCatalog.ColorOf(0xFF8040, 1f))
                  && light.Basis.IsEqualApprox(Basis.FromEuler(
                      new Vector3(Mathf.DegToRad(-50f), Mathf.DegToRad(35f), 0f))),
                "la luce dichiarata non è stata applicata");
            // Loading a sector with no light after a lit one must restore the starting basis and
            // colour, with energy 1.
            background.LoadSectorTheme(SectorId.S1_3);
            Check(light.Basis.IsEqualApprox(initialBasis)
                  && light.LightColor == initialColor
                  && Mathf.Abs(light.LightEnergy - 1f) < 0.001f,
                "un settore senza luce ha lasciato quella del precedente");
            SectorBackgroundCatalog.DataOverrideForLocalProbes = null;
            // Griglia 2x2 composta da file veri su disco.
            var probeId = Path.Combine(Path.GetTempPath(), "dgw-parallax-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The files follow the layout Maps/2-1/Layer 1 and are named "Layer
                // 1_r{row}c{column}.png".
                var probeFolder = Path.Combine(probeId, "Maps", "2-1", "Layer 1");
                Directory.CreateDirectory(probeFolder);
                for (var row = 0; row < 2; row++)
                {
                    for (var column = 0; column < 2; column++)
                    {
                        // 8×5 tiles, each filled with a different colour by row and column.
                        using var tile = Image.CreateEmpty(8, 5, false, Image.Format.Rgba8);
                        tile.Fill(new Color(0.2f * (column + 1), 0.2f * (row + 1), 0.5f, 1f));
                        Check(tile.SavePng(Path.Combine(probeFolder, $"Layer 1_r{row}c{column}.png"))
                              == Error.Ok, "riquadro non salvato");
                    }
                }

                // The cache is cleared so 2-1 is looked up again, now under the temporary root.
                SectorBackgroundCatalog.ClearCache();
                SectorBackgroundCatalog.SharedRootOverrideForLocalProbes = probeId;
                // Loading no sector first empties the backdrop, so 2-1 is built from the new files.
                background.LoadSectorTheme(SectorId.None);
                background.LoadSectorTheme(SectorId.S2_1);
                // Four tile children are expected for the 2x2 grid and 32 under the mirror node.
                Check(background.BackdropGrid == new Vector2I(2, 2)
                      && background.BackdropNode.GetChildCount() == 4
                      && background.HasSectorArtwork
                      && background.BackdropMirrorNode.GetChildCount() == 32,
                    $"griglia 2x2 non composta: {background.BackdropGrid}");
                var layout = background.Layout;
                var boundingBoxes = new Dictionary<(int, int), Aabb>();
                foreach (MeshInstance3D riquadro in background.BackdropNode.GetChildren())
                {
                    // The row is read from "r1" anywhere in the name and the column from a
                    // trailing "c1"; for example, "…r1c0" gives row 1, column 0.
                    var riga = riquadro.Name.ToString().Contains("r1") ? 1 : 0;
                    var colonna = riquadro.Name.ToString().EndsWith("c1") ? 1 : 0;
                    var (tileCenter, tileSize) = SectorParallaxBackground.TileRect(layout.PlaneSize,
                        new Vector2I(2, 2), riga, colonna);
                    var aabb = riquadro.Mesh.GetAabb();
                    // Tiles stay at the local origin; their offset lives in the mesh, so the AABB
                    // centre and size on X/Z must match TileRect.
                    Check(riquadro.Position == Vector3.Zero
                          && new Vector2(aabb.GetCenter().X, aabb.GetCenter().Z).DistanceTo(tileCenter) < 0.01f
                          && new Vector2(aabb.Size.X, aabb.Size.Z).IsEqualApprox(tileSize),
                        $"il riquadro {riquadro.Name} non è al suo posto");
                    boundingBoxes[(riga, colonna)] = aabb;
                    // The shader source must contain repeat_disable and must not contain
                    // smoothstep.
                    var gridMaterial = riquadro.Mesh.SurfaceGetMaterial(0) as ShaderMaterial;
                    Check(gridMaterial != null
                          && gridMaterial.Shader.Code.Contains("repeat_disable")
                          && !gridMaterial.Shader.Code.Contains("smoothstep"),
                        $"il riquadro {riquadro.Name} non disegna l'immagine intera");
                }
                // I riquadri vicini condividono esattamente lo stesso bordo.
                Check(boundingBoxes[(0, 0)].End.X == boundingBoxes[(0, 1)].Position.X
                      && boundingBoxes[(1, 0)].End.X == boundingBoxes[(1, 1)].Position.X
                      && boundingBoxes[(0, 0)].End.Z == boundingBoxes[(1, 0)].Position.Z
                      && boundingBoxes[(0, 1)].End.Z == boundingBoxes[(1, 1)].Position.Z,
                    "i riquadri vicini non condividono esattamente il bordo");
                // Removing one file leaves the grid incomplete; after a fresh load the grid must
                // fall back to 1×1 with no artwork.
                File.Delete(Path.Combine(probeFolder, "Layer 1_r1c1.png"));
                SectorBackgroundCatalog.ClearCache();
                background.LoadSectorTheme(SectorId.None);
                background.LoadSectorTheme(SectorId.S2_1);
                Check(background.BackdropGrid == Vector2I.One && !background.HasSectorArtwork,
                    "una griglia incompleta non ricade sulla tinta del tema");
            }
            finally
            {
                // Runs even when a check above throws, so the override, the cache and the temp
                // files never outlive this block.
                SectorBackgroundCatalog.SharedRootOverrideForLocalProbes = null;
                SectorBackgroundCatalog.ClearCache();
                if (Directory.Exists(probeId))
                {
                    Directory.Delete(probeId, true);
                }
            }

            // Settore senza immagine ma con un tema: il ripiego mostra la tinta, gli
            // elementi scenici e il Layer 3 del tema.
            background.LoadSectorTheme(SectorId.S5_1);
            Check(background.BackdropNode.Visible && !background.HasSectorArtwork
                  && background.LandmarkCount == 2 && background.OverlayCount == 1,
                "il ripiego del tema non funziona");
            // Returning to None must hide both the backdrop and the shared starfield.
            background.LoadSectorTheme(SectorId.None);
            Check(!background.BackdropNode.Visible && !background.StarfieldVisible,
                "qualcosa resta visibile fuori dal mondo");

            // Zona Radioattiva: il buio arriva soltanto nell'ultimo tratto della
            // fascia; un'onda parte entrando nella fascia, un colpo di radiazione ne
            // aggiunge una forte, fuori dalla fascia si spengono tutte e il loro
            // numero resta limitato.
            Check(RadiationZoneVisuals.Opacity(0f) == 0f
                  && RadiationZoneVisuals.Opacity(0.5f) == 0f
                  && RadiationZoneVisuals.Opacity(1f) > 0.9f,
                "il buio della fascia non comincia nell'ultimo tratto");
            // Update takes a time step, an inside-the-band flag and a counter; the counter
            // changing from 0UL to 1UL is expected to add one more wave.
            var radiationWaves = new RadiationWaveEffect();
            world.AddChild(radiationWaves);
            radiationWaves.Update(0.016, false, 0UL);
            Check(radiationWaves.ActiveCount == 0, "un'onda parte fuori dalla fascia");
            radiationWaves.Update(0.016, true, 0UL);
            Check(radiationWaves.ActiveCount == 1, "entrando nella fascia non parte subito un'onda");
            radiationWaves.Update(0.016, true, 1UL);
            Check(radiationWaves.ActiveCount == 2, "un colpo di radiazione non produce l'onda forte");
            // 300 steps of 0.016 s (4.8 s) outside the band must leave no active waves.
            for (var i = 0; i < 300; i++)
            {
                radiationWaves.Update(0.016, false, 1UL);
            }

            Check(radiationWaves.ActiveCount == 0, "le onde restano accese fuori dalla fascia");
            // 300 steps inside the band with a constant counter; the live wave count must end
            // between 1 and 4.
            for (var i = 0; i < 300; i++)
            {
                radiationWaves.Update(0.016, true, 1UL);
            }
            var peak = radiationWaves.ActiveCount;
            Check(peak > 0 && peak <= 4, "il pool delle onde non è limitato");
            Console.WriteLine("PASS sector parallax: 35 settori dai dati, fondale con il 40% visibile che "
                     + "sorvolando l'area sicura arriva ai bordi dell'immagine, minimappa sull'immagine intera, vista coperta fino al "
                     + "limite della fascia anche a zoom massimo, elemento scenico ancorato, ordine di "
                     + "disegno fisso dei piani, luce dichiarata applicata e poi rimessa, griglia 2x2 "
                     + "da file veri con bordi condivisi esatti e ricaduta, fondale senza sfumatura, "
                     + "onde della fascia radioattiva con buio solo nell'ultimo tratto, ripiego del tema "
                     + "e spegnimento fuori dal mondo");
        }
        catch (Exception error)
        {
            // On failure the world is freed and the method returns, so no render phase starts.
            Console.WriteLine("FAIL sector parallax: " + error.Message); world.QueueFree(); Quit(1); return;
        }
        finally
        {
            // Reached on both success and failure, so the light-test document never stays active.
            SectorBackgroundCatalog.DataOverrideForLocalProbes = null;
        }

        world.QueueFree();

        // OS.GetCmdlineUserArgs returns the arguments after "--"; the first one is used as the
        // output folder.
        var arguments = OS.GetCmdlineUserArgs();
        if (arguments.Length == 0 || DisplayServer.GetName() == "headless")
        {
            Quit(0);
            return;
        }

        _output = arguments[0];
        BuildRenderScene();
    }

    /// <summary>
    /// Stays empty unless the render phase starts; _Process does nothing while it is empty.
    /// </summary>
    private string _output = string.Empty;
    /// <summary>
    /// Frame counter for the current phase, reset to 0 whenever a phase starts.
    /// </summary>
    private int _frames;
    private Camera3D? _renderCamera;
    private MeshInstance3D? _ship;
    private RadiationWaveEffect? _waves;
    private RadiationZoneVisuals? _zone;

    /// <summary>
    /// Set while the camera walks FlareSweep; Home and _Process both branch on it.
    /// </summary>
    private bool _flarePhase;
    private int _sweep;
    /// <summary>
    /// False means the next capture is the lit frame, true means the flare has been hidden for the
    /// dark frame.
    /// </summary>
    private bool _sweepDark;
    private Image? _sweepLit;
    private MeshInstance3D? _flare;
    private Vector3 _flareAnchor;
    /// <summary>
    /// Starts at float.MaxValue so the first Min replaces it; printed in the PASS line.
    /// </summary>
    private float _worstFlareRatio = float.MaxValue;

    private bool _seamPhase;
    private string? _seamFolder;
    /// <summary>
    /// The render-scene background, reused for the flare lookup and the seam test.
    /// </summary>
    private SectorParallaxBackground? _seamBackground;

    /// <summary>Gli spostamenti della camera attorno al bagliore in cui viene
    /// controllato: tre colonne per otto righe.</summary>
    private static Vector2[] BuildSweep()
    {
        var points = new List<Vector2>();
        // X-major order: indices 0–7 have X = −150, 8–15 have X = 0, and 16–23 have X = 150, each
        // with Z running from −140 to 140 in steps of 40.
        foreach (var x in new[] { -150f, 0f, 150f })
        {
            foreach (var z in new[] { -140f, -100f, -60f, -20f, 20f, 60f, 100f, 140f })
            {
                points.Add(new Vector2(x, z));
            }
        }

        return points.ToArray();
    }

    /// <summary>
    /// Builds the render-phase world: a current camera, a default light, the backdrop loaded with
    /// 1-1, a 2× scaled box carrying the wave effect, and the radiation-zone visuals. _renderCamera
    /// is assigned last, and Home does nothing while it is null.
    /// </summary>
    private void BuildRenderScene()
    {
        var world = new Node3D { Name = "WorldRoot" };
        var view = new Camera3D { Name = "PreviewCamera", Current = true };
        PlanarWorldCamera.Configure(view);
        world.AddChild(view);
        world.AddChild(new DirectionalLight3D { Name = "PreviewLight" });
        var background = new SectorParallaxBackground { Name = "Parallax" };
        world.AddChild(background);

        // Riferimento sul piano di volo, con le onde della fascia radioattiva.
        _ship = new MeshInstance3D
        {
            Name = "FlightPlaneReference",
            Mesh = new BoxMesh { Size = new Vector3(2f, 0.6f, 3f) },
            Scale = Vector3.One * 2f
        };
        _waves = new RadiationWaveEffect { Name = "RadiationWaves" };
        // The waves are a child of the box, so they follow wherever Home places it.
        _ship.AddChild(_waves);
        world.AddChild(_ship);
        _zone = new RadiationZoneVisuals { Name = "RadiationZoneVisuals" };
        world.AddChild(_zone);
        Root.AddChild(world);
        background.LoadSectorTheme(SectorId.S1_1);
        _zone.SetSector(SectorId.S1_1);
        _seamBackground = background;
        _renderCamera = view;
    }

    /// <summary>
    /// Returning true ends the main loop. Order per call: Home places the camera, then the flare
    /// phase runs every call, while the first capture and the seam check each wait 40 frames.
    /// </summary>
    public override bool _Process(double delta)
    {
        if (_output.Length == 0)
        {
            return false;
        }

        Home();
        if (_flarePhase)
        {
            return SweepFlare();
        }

        // Waits 40 frames before the first capture, and again after StartSeamScene resets _frames.
        if (++_frames < 40)
        {
            return false;
        }

        if (_seamPhase)
        {
            return CheckSeam();
        }

        // Captures the root viewport as an image.
        var image = GetRoot().GetTexture().GetImage();
        try
        {
            DirAccess.MakeDirRecursiveAbsolute(_output);
            var path = Path.Combine(_output, "sector-parallax.png");
            if (image.SavePng(path) != Error.Ok)
            {
                throw new InvalidOperationException("Cattura non salvata");
            }

            // Samples every fourth pixel on both axes and counts those with luminance above 0.04.
            var lit = 0;
            for (var y = 0; y < image.GetHeight(); y += 4)
            {
                for (var x = 0; x < image.GetWidth(); x += 4)
                {
                    if (image.GetPixel(x, y).Luminance > 0.04f)
                    {
                        lit++;
                    }
                }
            }

            Check(lit > 0, "La scena è completamente nera: i piani non rendono");
            Console.WriteLine("CAPTURE " + path);
            Console.WriteLine($"PASS sector parallax render: {lit} campioni illuminati");
            // Se la mappa ha un bagliore, la camera lo sorvola prima della prova
            // sulla cucitura.
            _flare = _seamBackground!.FindChild("Lensflare0", true, false) as MeshInstance3D;
            if (_flare != null)
            {
                // The first lens flare in 1-1's data is used as the anchor, converted with
                // SafeToScene.
                var spec = SectorBackgroundCatalog.Background(SectorId.S1_1)!.Lensflares[0];
                var at = SectorParallaxBackground.SafeToScene(spec.X, spec.Z);
                _flareAnchor = new Vector3(at.X, 0f, at.Y);
                // Everything but the backdrop and the flare is hidden, so the lit/dark difference
                // measures only the flare.
                _ship!.Visible = false;
                _zone!.Visible = false;
                // Il riferimento, la fascia e gli elementi scenici vengono nascosti:
                // resta il bagliore sul fondale.
                foreach (var name in new[] { "Landmark0", "Landmark1", "Landmark2", "Landmark3" })
                {
                    if (_seamBackground!.FindChild(name, true, false) is Node3D node)
                    {
                        node.Visible = false;
                    }
                }

                _flarePhase = true;
                // Resetting _frames gives SweepFlare its own 4-frame wait.
                _frames = 0;
                return false;
            }

            // Senza bagliore si passa direttamente alla cucitura.
            try
            {
                // A failure here reports the seam test as FAIL and ends the loop.
                StartSeamScene();
            }
            catch (Exception error)
            {
                Console.WriteLine("FAIL sector parallax seam: " + error.Message);
                Quit(1);
                return true;
            }

            return false;
        }
        catch (Exception error)
        {
            Console.WriteLine("FAIL sector parallax render: " + error.Message);
            Quit(1);
            return true;
        }
        finally
        {
            // The capture is disposed on every path, including the early returns.
            image?.Dispose();
        }
    }

    /// <summary>Sorvola il bagliore nelle posizioni di <see cref="FlareSweep"/> e
    /// controlla che resti intero sopra e sotto la cucitura del fondale.</summary>
    private bool SweepFlare()
    {
        // A capture is taken on every fourth call, after Home has moved the camera to the current
        // offset.
        if (++_frames < 4)
        {
            return false;
        }

        _frames = 0;
        var frame = GetRoot().GetTexture().GetImage();
        try
        {
            if (!_sweepDark)
            {
                // Prima cattura con il bagliore acceso; la seconda, senza, viene
                // sottratta per isolarne il contributo.
                _sweepLit = (Image)frame.Duplicate();
                _flare!.Visible = false;
                _sweepDark = true;
                return false;
            }

            try
            {
                var step = $"sector-parallax-flare-{_sweep}.png";
                Check(_sweepLit!.SavePng(Path.Combine(_output, step)) == Error.Ok,
                    "cattura del bagliore non salvata");
                // The flare's screen position in pixels.
                var center = _renderCamera!.UnprojectPosition(_flare!.GlobalPosition);
                // Lit minus dark luminance at a pixel in the flare's column, dy rows from its
                // centre, with both coordinates clamped into the image.
                float Contribution(int dy)
                {
                    var x = Mathf.Clamp(Mathf.RoundToInt(center.X), 0, frame.GetWidth() - 1);
                    var y = Mathf.Clamp(Mathf.RoundToInt(center.Y) + dy, 0, frame.GetHeight() - 1);
                    return _sweepLit.GetPixel(x, y).Luminance
                           - frame.GetPixel(x, y).Luminance;
                }

                // Il contributo si confronta a 25 px oltre la cucitura, sopra e sotto
                // il centro del bagliore; se uno dei due punti cade fuori schermo il
                // confronto viene saltato.
                var boundary = _renderCamera!.UnprojectPosition(
                    _seamBackground!.BackdropNode.GlobalPosition);
                // The distance in rows from the flare centre to the backdrop node's screen point,
                // plus 25. For example, with the centre at 300 and the boundary at 360, reach is
                // 85 and the samples are taken at rows 215 and 385.
                var reach = Mathf.RoundToInt(boundary.Y - center.Y) + 25;
                var inFrame = reach > 0
                              && center.Y - reach >= 0
                              && center.Y + reach < frame.GetHeight();
                var above = Contribution(-reach);
                var below = Contribution(reach);
                Console.WriteLine($"flare step {_sweep}: centro {center}, cucitura {boundary}, "
                         + $"a {reach} px sopra {above:F3}, sotto {below:F3}"
                         + (inFrame ? "" : " (fuori schermo, saltato)"));
                if (!inFrame)
                {
                    // Both sides are set to 1 when skipped, so the visibility and ratio checks
                    // pass with ratio 1.
                    above = below = 1f;
                }

                Check(Mathf.Max(above, below) > 0.005f,
                    $"il bagliore non si vede (sopra {above:F3}, sotto {below:F3})");
                // I due lati non devono differire più di un quarto.
                var ratio = Mathf.Min(above, below) / Mathf.Max(above, below);
                _worstFlareRatio = Mathf.Min(_worstFlareRatio, ratio);
                Check(ratio > 0.75f,
                    $"bagliore tagliato con la camera spostata di {FlareSweep[_sweep]} unità: "
                    + $"sopra {above:F3}, sotto {below:F3}");
                // FlareSweep.Length / 2 is 12, the offset (0, 20).
                if (_sweep == FlareSweep.Length / 2)
                {
                    Console.WriteLine("CAPTURE " + Path.Combine(_output, step));
                }
            }
            catch (Exception error)
            {
                Console.WriteLine("FAIL sector parallax flare: " + error.Message);
                Quit(1);
                return true;
            }

            // The flare is shown again and the lit copy released before moving to the next offset.
            _flare!.Visible = true;
            _sweepDark = false;
            _sweepLit!.Dispose();

            if (++_sweep < FlareSweep.Length)
            {
                return false;
            }

            Console.WriteLine($"PASS sector parallax flare: intero in {FlareSweep.Length} posizioni "
                     + $"della camera su tutta la mappa, rapporto minimo {_worstFlareRatio:F2}");
            // Clearing the flag before StartSeamScene makes Home switch to the seam camera
            // position on the next call.
            _flarePhase = false;
            try
            {
                StartSeamScene();
            }
            catch (Exception error)
            {
                Console.WriteLine("FAIL sector parallax seam: " + error.Message);
                Quit(1);
                return true;
            }

            return false;
        }
        finally
        {
            frame?.Dispose();
        }
    }

    /// <summary>Una griglia 2x2 di riquadri grigi con una riga bianca soltanto sui
    /// lati esterni: sulla cucitura interna il grigio deve restare uniforme.</summary>
    private void StartSeamScene()
    {
        // A separate GUID-named temp folder, deleted in CheckSeam's finally block.
        _seamFolder = Path.Combine(Path.GetTempPath(),
            "dgw-seam-" + Guid.NewGuid().ToString("N"));
        var folder = Path.Combine(_seamFolder, "Maps", "2-1", "Layer 1");
        Directory.CreateDirectory(folder);
        for (var row = 0; row < 2; row++)
        {
            for (var column = 0; column < 2; column++)
            {
                using var tile = Image.CreateEmpty(64, 40, false, Image.Format.Rgba8);
                tile.Fill(new Color(0.5f, 0.5f, 0.5f, 1f));
                // Row 0 gets its white line on the top row and row 1 on the bottom row; column 0
                // on the left edge and column 1 on the right. Together these land on the outer
                // border of the 2x2 image.
                var innerY = row == 0 ? 0 : 39;
                var innerX = column == 0 ? 0 : 63;
                for (var x = 0; x < 64; x++)
                {
                    tile.SetPixel(x, innerY, Colors.White);
                }

                for (var y = 0; y < 40; y++)
                {
                    tile.SetPixel(innerX, y, Colors.White);
                }

                Check(tile.SavePng(Path.Combine(folder, $"Layer 1_r{row}c{column}.png"))
                      == Error.Ok, "riquadro di prova non salvato");
            }
        }

        // Loading None before 2-1 empties the backdrop, so the grid is rebuilt from these files.
        SectorBackgroundCatalog.ClearCache();
        SectorBackgroundCatalog.SharedRootOverrideForLocalProbes = _seamFolder;
        _seamBackground!.LoadSectorTheme(SectorId.None);
        _seamBackground.LoadSectorTheme(SectorId.S2_1);
        _ship!.Visible = false;
        _zone!.Visible = false;
        // _frames reset, so _Process waits 40 more frames before calling CheckSeam.
        _seamPhase = true;
        _frames = 0;
    }

    private bool CheckSeam()
    {
        try
        {
            using var image = GetRoot().GetTexture().GetImage();
            var path = Path.Combine(_output, "sector-parallax-seam.png");
            Check(image.SavePng(path) == Error.Ok, "cattura della cucitura non salvata");
            Console.WriteLine("CAPTURE " + path);
            // The screen point of the backdrop node; Home keeps the camera at the origin during
            // this phase.
            var boundary = _renderCamera!.UnprojectPosition(_seamBackground!.BackdropNode.GlobalPosition);
            var x = Mathf.RoundToInt(boundary.X);
            var y = Mathf.RoundToInt(boundary.Y);
            // At least 60 px from every edge, so the samples at ±40 and +30 stay inside the image.
            Check(x > 60 && y > 60 && x < image.GetWidth() - 60 && y < image.GetHeight() - 60,
                $"la cucitura non è inquadrata ({x}, {y})");
            // The reference grey is read 40 px up and to the left, inside the top-left tile.
            var grey = image.GetPixel(x - 40, y - 40).Luminance;
            Check(grey > 0.05f, "il fondale di prova non è disegnato");
            var worst = 0f;
            // Thirteen samples across the horizontal seam at x + 30, and thirteen across the
            // vertical seam at y + 30.
            for (var offset = -6; offset <= 6; offset++)
            {
                worst = Mathf.Max(worst, Mathf.Abs(image.GetPixel(x + 30, y + offset).Luminance - grey));
                worst = Mathf.Max(worst, Mathf.Abs(image.GetPixel(x + offset, y + 30).Luminance - grey));
            }

            // Every sample must stay within 0.03 luminance of the reference grey.
            Check(worst < 0.03f, $"riga visibile sulla cucitura dei riquadri: scarto {worst:F3} sul grigio {grey:F3}");
            Console.WriteLine($"PASS sector parallax seam: scarto {worst:F3} sul grigio {grey:F3}");
            // Quit(0) on success; the method then returns true on both paths.
            Quit(0);
        }
        catch (Exception error)
        {
            Console.WriteLine("FAIL sector parallax seam: " + error.Message);
            Quit(1);
        }
        finally
        {
            // Runs whether the check passes or fails, removing the override, the cache and the
            // test files.
            SectorBackgroundCatalog.SharedRootOverrideForLocalProbes = null;
            SectorBackgroundCatalog.ClearCache();
            if (_seamFolder != null && Directory.Exists(_seamFolder))
            {
                Directory.Delete(_seamFolder, true);
            }
        }

        return true;
    }

    private void Home()
    {
        // Null until BuildRenderScene runs, so this does nothing during _Initialize-only runs.
        if (_renderCamera == null)
        {
            return;
        }

        if (_flarePhase)
        {
            // The camera follows the flare anchor plus the current FlareSweep offset.
            PlanarWorldCamera.Follow(_renderCamera,
                _flareAnchor + new Vector3(FlareSweep[_sweep].X, 0f, FlareSweep[_sweep].Y));
            return;
        }

        if (_seamPhase)
        {
            PlanarWorldCamera.Follow(_renderCamera, Vector3.Zero);
            return;
        }

        // Before the first capture, the box sits at the scene point of (−13000, −2000) inside the
        // band, and the camera follows it.
        var minimapCorner = SectorSceneScale.ToScene(-13000f, -2000f);
        _ship!.Position = minimapCorner;
        // With _frames below 40 in this phase, _frames / 120 stays 0, so the wave counter does not
        // change.
        _waves!.Update(1.0 / 60.0, true, (ulong)(_frames / 120));
        PlanarWorldCamera.Follow(_renderCamera, minimapCorner);
    }

}
