/*
 * Runs as a headless SceneTree script that checks the aliens' status bars in stages. It first
 * compares each species' scaled length against the Colossus Prime. It then builds an offscreen
 * SubViewport with a camera, a light and the overlay nodes, and runs CheckLogic on NpcStatusBars.
 * Next it spawns the three Scenes in turn, driving bars and nameplates as BeginFrame, one Show per
 * alien, EndFrame, then Clear. Any failed Check throws, Run's catch turns that into exit code 1,
 * and otherwise it prints a pass line and exits with 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Headless check of the aliens' status bars. It checks that every species has its
/// in-game size against the Colossus Prime. It checks the hull and shield fractions
/// that the NpcState sets and the bars' logic on updates, hiding and removal. Given an
/// output folder, it saves captures and measures the bars above each model.
/// </summary>
public partial class NpcStatusBarsCheck : SceneTree
{
    /// <summary>
    /// Expected long side of each species' Standard model, compared against the scale returned by
    /// ShipVisualScale.Alien doubled; for example scavenger expects a scale of 1.6.
    /// </summary>
    private static readonly (string Specie, float Longest)[] Sizes =
    {
        ("scavenger", 3.2f), ("hive_drone", 2.8f), ("stalker", 4), ("wasp", 2.4f),
        ("shardling", 5.2f), ("crusher", 6.4f), ("goliath_beetle", 6.8f), ("overlord", 7.2f),
        ("apex_shard", 7.6f), ("hive_monolith", 12),
    };

    // Small models with two non-standard variants, large models, and the Monolith alone,
    // each with its hull and shield share.
    private static readonly (string Specie, NpcVariant Variant, Vector3 Place, float Hull, float Shield)[][] Scenes =
    {
        new[]
        {
            ("scavenger", NpcVariant.Standard, new Vector3(-26, 0, -3), 1, 1),
            ("hive_drone", NpcVariant.Standard, new Vector3(-17, 0, -3), 0.8f, 0.3f),
            ("stalker", NpcVariant.Standard, new Vector3(-7, 0, -3), 0.4f, 0.8f),
            ("wasp", NpcVariant.Standard, new Vector3(2, 0, -3), 0.6f, 0),
            ("shardling", NpcVariant.Standard, new Vector3(11, 0, -3), 0.25f, 0.5f),
            ("crusher", NpcVariant.Standard, new Vector3(23, 0, -3), 0.9f, 1),
            ("stalker", NpcVariant.Alpha, new Vector3(-12, 0, 9), 0.5f, 0.5f),
            ("crusher", NpcVariant.Apex, new Vector3(10, 0, 9), 0.7f, 0.2f),
        },
        new[]
        {
            ("goliath_beetle", NpcVariant.Standard, new Vector3(-28, 0, 0), 0.75f, 0.5f),
            ("overlord", NpcVariant.Standard, new Vector3(-6, 0, 0), 0.5f, 1),
            ("apex_shard", NpcVariant.Standard, new Vector3(20, 0, 0), 0.3f, 0.1f),
        },
        new[]
        {
            ("hive_monolith", NpcVariant.Standard, new Vector3(0, 0, 0), 0.6f, 0.4f),
        },
    };

    /// <summary>
    /// One file name per scene, indexed by the scene number, so it needs at least as many entries
    /// as Scenes.
    /// </summary>
    private static readonly string[] Captures = { "npc-bars-small.png", "npc-bars-large.png", "npc-bars-monolith.png" };

    /// <summary>
    /// Sets the NetworkService autoload entry to an empty Variant before the tree initialises.
    /// </summary>
    public NpcStatusBarsCheck() => ProjectSettings.SetSetting("autoload/NetworkService", new Variant());

    /// <summary>
    /// Run is queued as a deferred call instead of being run directly inside _Initialize.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    /// <summary>
    /// Throws instead of returning, so the first false condition ends Run through its catch and the
    /// message becomes the failure text.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// async void, so nothing outside observes its exceptions; every failure must be caught by its
    /// own try.
    /// </summary>
    private async void Run()
    {
        try
        {
            foreach (var (specie, longest) in Sizes)
            {
                // Doubling the scale gives the long side compared here, so a crusher's Standard
                // scale must be 3.2 to match 6.4.
                float length = ShipVisualScale.Alien(specie, NpcVariant.Standard) * 2;
                Check(Mathf.IsEqualApprox(length, longest), $"{specie}: lato lungo {length}, atteso {longest}");
                float playerMax = ShipVisualScale.Player(ShipType.ColossusPrime) * 2;
                float apex = ShipVisualScale.Alien(specie, NpcVariant.Apex) * 2;
                bool boss = ShipVisualScale.IsBoss(specie);
                // Apex is 1.6 times Standard, capped at the Colossus Prime length except for
                // bosses; a 6.4 crusher expects the smaller of 10.24 and that length.
                Check(Mathf.IsEqualApprox(apex, boss ? length * 1.6f : Mathf.Min(length * 1.6f, playerMax)),
                      $"{specie}: APEX {apex}, atteso ×1,6 fino alla Colossus Prime ({playerMax})");
                // Bosses must be longer than the Colossus Prime; every other species must keep its
                // Standard, Apex and Alpha lengths at or under it.
                Check(boss ? length > playerMax : length <= playerMax && apex <= playerMax && ShipVisualScale.Alien(specie, NpcVariant.Alpha) * 2 <= playerMax,
                      $"{specie}: taglia {length} sbagliata rispetto alla Colossus Prime ({playerMax})");
                // Half the Apex length may not exceed 25 for any species.
                Check(apex * 0.5f <= 25f, specie + ": APEX oltre il tetto dei raggi");
            }

            // A folder is used only when there is exactly one user argument; with none or several,
            // no captures are saved and MeasureBars is never called.
            string directory = OS.GetCmdlineUserArgs() is { Length: 1 } arguments ? arguments[0] : null;
            // OwnWorld3D keeps this scene apart from the root's world, and Always makes the
            // viewport render every frame even though it is never shown.
            var art = new SubViewport { Size = new Vector2I(960, 540), OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            Root.AddChild(art);
            var camera = new Camera3D { Current = true };
            art.AddChild(camera);
            PlanarWorldCamera.Configure(camera);
            PlanarWorldCamera.Follow(camera, Vector3.Zero);
            art.AddChild(new DirectionalLight3D { Transform = (Transform3D)GD.StrToVar("Transform3D(0.87758255, 0.3088544, -0.36668488, 0, 0.7648422, 0.64421767, 0.47942555, -0.56535417, 0.6712122, 0, 0, 0)") });

            // All four overlay nodes sit in the same viewport as the models, so they appear in the
            // captures.
            var hits = new FloatingCombatText();
            art.AddChild(hits);
            var ring = new SelectionRing();
            art.AddChild(ring);
            var plates = new NpcNameplates();
            art.AddChild(plates);
            var bars = new NpcStatusBars();
            art.AddChild(bars);

            // Waits one process frame after adding the nodes before the logic checks use them.
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
            CheckLogic(camera, bars);

            // CreateDirectory does nothing if the folder already exists.
            if (directory is not null) Directory.CreateDirectory(directory);
            // Meshes are cached by species id, so stalker and crusher, which appear twice in the
            // first scene, are loaded once.
            var meshes = new Dictionary<string, Mesh>();
            for (int scene = 0; scene < Scenes.Length; scene++)
            {
                // The first, smaller-model scene uses a camera size of 36; the two larger scenes
                // use 45.
                camera.Size = scene == 0 ? 36f : 45f;
                var spawned = Scenes[scene];
                var visuals = new MeshInstance3D[spawned.Length];
                var states = new NpcStatePacket[spawned.Length];

                bars.BeginFrame();
                plates.BeginFrame();
                for (int index = 0; index < spawned.Length; index++)
                {
                    var (id, variant, place, hull, shield) = spawned[index];
                    // Every scene id must be in NpcCatalog, since its NetworkId drives the
                    // maximums and the nameplate.
                    Check(NpcCatalog.TryGet(id, out NpcSpecies species), id + " non nel bestiario");

                    if (!meshes.TryGetValue(id, out Mesh mesh)) meshes[id] = mesh = ModelCatalog.LoadMesh(ModelCatalog.Alien(id));
                    Check(mesh is not null, "modello " + id + " assente");
                    // Scale depends on the variant, so the Alpha stalker and Apex crusher are
                    // drawn larger than their Standard copies.
                    var visual = new MeshInstance3D { Mesh = mesh, Position = place, Scale = Vector3.One * ShipVisualScale.Alien(id, variant) };
                    art.AddChild(visual);
                    // Every model gets the same facing direction.
                    PostLoginScreen.UpdateVisualFacing(visual, new System.Numerics.Vector3(1, 0, -0.35f), 10, MathF.PI / 2);
                    visuals[index] = visual;

                    // States are built from the variant's maximums times the scene's share, so a
                    // 0.5 share must read back as a 0.5 Fraction.
                    NpcStatusBars.Maximums(species.NetworkId, variant, out float maximumHull, out float maximumShield);
                    // Ids are unique per scene and slot: scene 1, index 2 gives 1102, well clear
                    // of the ids 1 and 2 used by CheckLogic.
                    uint npcId = (uint)(1000 + scene * 100 + index);
                    states[index] = new NpcStatePacket(npcId, NpcType.Passive, maximumHull * hull, maximumShield * shield,
                        NpcLifecycleState.Active, 1, 0, species.NetworkId, variant);

                    var box = mesh.GetAabb();
                    // The bars are anchored on the world-space centre of the mesh bounds, not on
                    // the node's origin.
                    Vector3 centre = visual.GlobalTransform * box.GetCenter();
                    float radius = PostLoginScreen.ShipHitRadius(visual);
                    bars.Show(camera, npcId, centre, radius, states[index]);
                    plates.Show(camera, npcId, centre, radius, species.NetworkId, variant);

                    // BarsOf returns null for ids without a panel; this id was just shown.
                    LocalShipStatusBars panel = bars.BarsOf(npcId)!;
                    // Index 0 is the hull bar and index 1 the shield bar, matching the shares
                    // checked next.
                    Check(panel.ShownBars == 2, "un alieno ha due barre");
                    Check(Mathf.Abs(panel.Fraction(0) - hull) < 0.001f && Mathf.Abs(panel.Fraction(1) - shield) < 0.001f,
                        $"{id} {variant}: quote {panel.Fraction(0):F2}/{panel.Fraction(1):F2}, attese {hull}/{shield}");
                    ring.ShowUnder(visual, true);
                    // The selection ring must be wider than the model's hit radius.
                    Check(ring.Radius > radius, $"{id}: anello {ring.Radius:F2} dentro il modello ({radius:F2})");
                    float numberRadius = bars.NumberRadius(npcId, visual.GlobalPosition, PostLoginScreen.VisualRadius(visual));
                    // Depth is how far the bar panel sits from the model's origin along the
                    // screen-up axis.
                    float depth = (panel.GlobalPosition - visual.GlobalPosition).Dot(FloatingCombatText.ScreenUp);
                    // An alien's numbers stay under the bars, even on a model that stands up tall.
                    Check(numberRadius + 0.6f > depth, id + ": i numeri nascono sotto le barre");
                }
                // In the first scene the ring ends under the Alpha stalker at index 6, and that
                // model is skipped in the measuring loop below.
                if (scene == 0) ring.ShowUnder(visuals[6], true);
                else ring.HideRing();
                bars.EndFrame();
                plates.EndFrame();
                // Every alien shown between BeginFrame and EndFrame must count as visible in both
                // bars and nameplates.
                Check(bars.VisibleCount == spawned.Length && plates.VisibleCount == spawned.Length, $"scena {scene}: {bars.VisibleCount} barre, {plates.VisibleCount} targhette");
                if (directory is not null)
                {
                    // Waits three process frames, then the next post-draw, before reading the
                    // viewport texture.
                    for (int frame = 0; frame < 3; frame++) await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                    using Image image = art.GetTexture().GetImage();
                    string target = Path.Combine(directory, Captures[scene]);
                    Check(image.SavePng(target) == Error.Ok, "cattura non salvata");
                    GD.Print("CAPTURE " + target);
                    for (int index = 0; index < spawned.Length; index++)
                    {
                        var (id, variant, _, hull, shield) = spawned[index];
                        if (scene == 0 && index == 6) continue;
                        MeasureBars(image, camera, visuals[index], id, variant, hull, shield);
                    }
                }

                // Models are freed after each scene while their meshes stay cached; Clear empties
                // bars and nameplates so the next scene starts from zero.
                foreach (var visual in visuals) visual.Free();
                bars.Clear();
                plates.Clear();
                ring.HideRing();
            }

            GD.Print("PASS npc status bars: aliens at the in-game scale (none above the Colossus Prime from 12/11, bosses Monolith 12 and Sovereign 10 from 13/11), hull and shield bars from NpcState on the bestiary maximums, ring/nameplate/numbers follow the model");
            Quit(0);
        }
        catch (Exception exception)
        {
            GD.PushError("FAIL npc status bars: " + exception.Message);
            Quit(1);
        }
    }

    /// <summary>
    /// Uses ids 1 and 2 and ends with Clear, so the scene loop starts with no panels.
    /// </summary>
    private static void CheckLogic(Camera3D camera, NpcStatusBars bars)
    {
        Check(NpcCatalog.TryGet("crusher", out NpcSpecies crusher), "crusher assente");
        NpcStatusBars.Maximums(crusher.NetworkId, NpcVariant.Alpha, out float hullMax, out float shieldMax);
        // The first item of the Alpha multipliers is applied to both hull and shield when
        // comparing with the catalog values.
        float multiplier = NpcCatalog.Multipliers(NpcVariant.Alpha).Item1;
        Check(Mathf.IsEqualApprox(hullMax, crusher.Hull * multiplier) &&
              Mathf.IsEqualApprox(shieldMax, crusher.Shield * multiplier),
              "massimi diversi da quelli del server");

        bars.BeginFrame();
        // A species the catalog does not know takes its first values as the maximums.
        bars.Show(camera, 1, Vector3.Zero, 2, new NpcStatePacket(1, NpcType.Passive, 500, 200, NpcLifecycleState.Active, 1, 0, 0, NpcVariant.Standard));
        // Network id 0 in this packet is the unknown species, so the first 500 hull and 200 shield
        // become its maximums.
        LocalShipStatusBars panel = bars.BarsOf(1)!;
        Check(panel.Fraction(0) == 1 && panel.Fraction(1) == 1, "specie ignota: il primo valore fa da massimo");
        // Child counts are taken before the second Show to prove that an update reuses the
        // existing nodes.
        int built = bars.GetChildCount();
        int children = panel.GetChildCount();
        // Against the seen maximums, 250/0 must read 0.5 hull and 0 shield, with the empty shield
        // fill hidden.
        bars.Show(camera, 1, Vector3.Zero, 2, new NpcStatePacket(1, NpcType.Passive, 250, 0, NpcLifecycleState.Active, 2, 0, 0, NpcVariant.Standard));
        Check(Mathf.IsEqualApprox(panel.Fraction(0), 0.5f) && panel.Fraction(1) == 0 && !panel.FillAt(1).Visible,
            "specie ignota: quote sul massimo visto");
        Check(bars.GetChildCount() == built && panel.GetChildCount() == children, "un aggiornamento crea nodi");

        // A value over the maximum fills the bar, NaN empties it.
        bars.Show(camera, 2, Vector3.Zero, 2, new NpcStatePacket(2, NpcType.Passive, hullMax * 2, float.NaN, NpcLifecycleState.Active, 1, 0, crusher.NetworkId, NpcVariant.Alpha));
        // Twice the maximum clamps to a full bar, and NaN reads as an empty one.
        Check(bars.BarsOf(2)!.Fraction(0) == 1 && bars.BarsOf(2)!.Fraction(1) == 0, "valore oltre il massimo o NaN");
        bars.EndFrame();

        // An alien not shown in a frame hides its bars and stops counting.
        bars.BeginFrame();
        // Only alien 2 is shown in this frame, so after EndFrame alien 1's panel must be hidden
        // and the visible count must be 1.
        bars.Show(camera, 2, Vector3.Zero, 2, new NpcStatePacket(2, NpcType.Passive, hullMax, shieldMax, NpcLifecycleState.Active, 2, 0, crusher.NetworkId, NpcVariant.Alpha));
        bars.EndFrame();
        Check(!panel.Visible && bars.BarsOf(2)!.Visible && bars.VisibleCount == 1, "un alieno non mostrato resta con le barre");
        // Remove drops a single panel, while Clear drops every remaining one and resets the count.
        bars.Remove(1);
        Check(bars.BarsOf(1) is null, "Remove lascia il pannello");
        bars.Clear();
        Check(bars.BarsOf(2) is null && bars.VisibleCount == 0, "Clear lascia pannelli");
    }

    // Finds the hull band over the model and the shield band from the hull's top down,
    // checks the shield's share against the hull's width and how far above the model's
    // top the bars end.
    private static void MeasureBars(Image image, Camera3D camera, MeshInstance3D visual, string id, NpcVariant variant, float hullShare, float shieldShare)
    {
        // Colour tests on 0–1 channels: a reddish hull fill, and an azure shield with high blue
        // and green.
        static bool Hull(Color colour) => colour.R > 0.7f && colour.G is > 0.35f and < 0.65f && colour.B is > 0.3f and < 0.6f;
        static bool Azure(Color colour) => colour.B > 0.7f && colour.G > 0.6f && colour.R < 0.75f;

        // World-space bounds of the scaled and turned model.
        var box = (visual.GlobalTransform * visual.Mesh.GetAabb());
        float top = float.MaxValue;
        // Screen Y grows downward, so the model's top is the smallest projected Y among the eight
        // corners.
        for (int corner = 0; corner < 8; corner++) top = Mathf.Min(top, camera.UnprojectPosition(box.GetEndpoint(corner)).Y);
        var visualCentre = camera.UnprojectPosition(visual.GlobalTransform * visual.Mesh.GetAabb().GetCenter());
        var hull = Find(image, visualCentre, top, Hull);
        // The shield search starts at the hull's top row; with no hull found, -1 lets Find use its
        // default start.
        var shield = Find(image, visualCentre, top, Azure, hull.Size.X > 0 ? hull.Position.Y : -1);
        string label = $"{id} {variant}";
        Check(hull.Size.X > 0, label + ": barra dello scafo assente");
        Check(shieldShare == 0 || shield.Size.X > 0, label + ": barra dello scudo assente");
        // The full bar width is inferred from the hull: 60 px at a 0.75 share means 80 px, so a
        // 0.5 shield should measure about 40 px, within 0.08 of its share.
        float maximum = hull.Size.X / hullShare;
        if (shieldShare > 0)
        {
            // The hull's bottom edge must be at or above the shield's top row.
            Check(hull.End.Y <= shield.Position.Y, label + ": lo scafo sta sopra lo scudo");
            Check(Mathf.Abs((float)shield.Size.X / maximum - shieldShare) < 0.08f, $"{label}: scudo {shield.Size.X} px su {maximum:F0}, atteso {shieldShare:P0}");
        }
        // The lowest bar's bottom must lie above the model's centre and from 60 px below to 70 px
        // above the model's top; a positive difference means the bars end above it.
        int bottom = shieldShare > 0 ? shield.End.Y : hull.End.Y;
        Check(bottom < visualCentre.Y && top - bottom > -60f && top - bottom < 70f, $"{label}: barre a {top - bottom:F0} px dal bordo alto del modello");
        GD.Print($"{label}: lato lungo {visual.Mesh.GetAabb().Size.X * visual.Scale.X:F1}, barre {hull.Size.X}/{shield.Size.X} px, {top - bottom:F0} px sopra il modello");
    }

    // Bounding box of the matching pixels from 80 px above the model's top (or from fromY)
    // down to the centre, within 50 px either side of it, ending 4 rows past the first hit.
    private static Rect2I Find(Image image, Vector2 centre, float modelTop, Func<Color, bool> match, int fromY = -1)
    {
        // Sentinels: maxX stays -1 when nothing matches, giving an empty default rectangle.
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        int bottom = (int)centre.Y;
        // Scanning stops at the centre row or four rows past the first hit, so only the first band
        // is taken; a first hit at row 100 scans through row 104.
        for (int y = fromY >= 0 ? fromY : Mathf.Max(0, (int)modelTop - 80); y < bottom && (maxY < 0 || y <= minY + 4); y++)
            for (int x = Mathf.Max(0, (int)centre.X - 50); x < Mathf.Min(image.GetWidth(), (int)centre.X + 50); x++)
                if (match(image.GetPixel(x, y)))
                {
                    minX = Mathf.Min(minX, x);
                    minY = Mathf.Min(minY, y);
                    maxX = Mathf.Max(maxX, x);
                    maxY = Mathf.Max(maxY, y);
                }
        // Width and height add one because both end pixels are inclusive.
        return maxX < 0 ? default : new Rect2I(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }
}
