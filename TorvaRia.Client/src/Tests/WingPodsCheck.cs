using System;
using System.Threading.Tasks;
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Le ogive-satellite: ogni kind ha il suo modello per livello (1..6), con
/// livelli e kind adiacenti mai uguali. Si controllano la scelta degli slot
/// di formazione, la disposizione attorno alla nave, il moto rigido con lo
/// scafo e il ritardo solo in virata. Tutto su <see cref="WingPodVisuals"/>.
/// <code>godot --path TorvaRia.Client -s Tests/WingPodsCheck.cs [-- &lt;cartella_cattura&gt;]</code>
/// </summary>
public partial class WingPodsCheck : SceneTree
{
    /// <summary>
    /// Niente autoload di rete: il controllo gira senza server.
    /// </summary>
    public WingPodsCheck()
    {
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    // Id del kind, cartella e file del modello.
    private static readonly (int Id, string Folder, string File)[] Kinds =
    {
        (5003, "reaper", "Reaper"),
        (5004, "dagger", "Dagger"),
        (5001, "valkyrie", "Valkyrie"),
        (5002, "oracle", "Oracle"),
    };

    // Una per slot, già in ordine di formazione.
    private static readonly ShipPodEntry[] FullSet =
    {
        new(0, 5003, 1),
        new(1, 5003, 3),
        new(2, 5004, 2),
        new(3, 5004, 4),
        new(4, 5003, 6),
        new(5, 5004, 6),
        new(6, 5003, 5),
        new(7, 5004, 5),
        new(8, 5001, 4),
        new(9, 5002, 4),
    };

    public override void _Initialize()
    {
        Callable.From(Run).CallDeferred();
    }

    /// <summary>
    /// async void: every failure has to be caught here, so that Quit(1) still runs and the process
    /// does not hang.
    /// </summary>
    private async void Run()
    {
        try
        {
            string[] args = OS.GetCmdlineUserArgs();
            var parent = new Node3D();
            Root.AddChild(parent);
            var pods = new WingPodVisuals();
            parent.AddChild(pods);

            // La posizione del pod della nave 7 in uno slot.
            Vector3 PodPosition(int slot) => ((Node3D)pods.PodOf(7, slot)).Position;

            // 1. il percorso del modello per kind e livello: il livello resta
            //    fra 1 e 6.
            foreach ((int id, string folder, string file) in Kinds)
            {
                for (int level = 1; level <= 6; level++)
                {
                    Require(ModelCatalog.WingPod(id, level).EndsWith($"pods/{folder}_lv{level}/{file}.glb"),
                        $"{folder} lv{level}: path {ModelCatalog.WingPod(id, level)}");
                }
                // Levels outside 1..6 are clamped: 0 gives lv1 and 9 gives lv6.
                Require(ModelCatalog.WingPod(id, 0).EndsWith(folder + "_lv1/" + file + ".glb")
                        && ModelCatalog.WingPod(id, 9).EndsWith(folder + "_lv6/" + file + ".glb"),
                    $"{folder}: level out of range");
            }
            // Id 1 is not a pod kind, so there is no model path.
            Require(ModelCatalog.WingPod(1, 2) == null, "not a pod, no model");

            // 2. i 24 modelli: ognuno col suo, a livelli adiacenti diversi.
            string[,] shape = new string[Kinds.Length, 6];
            for (int k = 0; k < Kinds.Length; k++)
            {
                for (int level = 1; level <= 6; level++)
                {
                    string label = $"{Kinds[k].Folder} lv{level}";
                    Mesh mesh = ModelCatalog.LoadMesh(ModelCatalog.WingPod(Kinds[k].Id, level));
                    Require(mesh != null, label + " model missing");
                    Vector3 size = mesh.GetAabb().Size;
                    // Models are normalised so that the longer horizontal side is 1 ± 0.08. Height
                    // is not checked, and the size on screen comes from PodSize.
                    Require(Mathf.Abs(Math.Max(size.X, size.Z) - 1f) < 0.08f,
                        $"{label}: long side {size} is not 1.0");
                    shape[k, level - 1] = Signature(mesh);
                    if (level > 1)
                    {
                        Require(shape[k, level - 1] != shape[k, level - 2], $"{label} is the same mesh as lv{level - 1}");
                    }
                }
            }
            // At each level every pair of kinds is compared: 4 kinds give 6 pairs.
            for (int level = 0; level < 6; level++)
            {
                for (int a = 0; a < Kinds.Length; a++)
                {
                    for (int b = a + 1; b < Kinds.Length; b++)
                    {
                        Require(shape[a, level] != shape[b, level], $"lv{level + 1}: {Kinds[a].Folder} and {Kinds[b].Folder} are the same mesh");
                    }
                }
            }

            // 3. gli slot di formazione: gli specialisti su 8-9, gli altri
            //    sugli slot blu.
            var fleet = new ShipPodEntry[]
            {
                new(0, 5002, 1), new(1, 5003, 1),
                new(3, 5001, 1), new(8, 5004, 1), new(9, 5003, 1),
            };
            int[] slots = new int[fleet.Length];
            WingPodVisuals.FormationSlots(fleet, slots);
            // Worked example: the specialists (5002 in slot 0, 5001 in slot 3) take 8 and 9 in
            // entry order. The 5003 in slot 1 keeps slot 1. The 5004 in slot 8 and the 5003 in
            // slot 9 take the lowest free blue slots, 0 and 2.
            Require(slots != null && slots.Length == 5 && slots[0] == 8 && slots[1] == 1 && slots[2] == 9 && slots[3] == 0 && slots[4] == 2, "specials on 8-9, others on blue slots: " + string.Join(",", slots));

            int[] ordered = new int[FullSet.Length];
            WingPodVisuals.FormationSlots(FullSet, ordered);
            Require(ordered != null && ordered.Length == 10 && ordered[0] == 0 && ordered[1] == 1 && ordered[2] == 2 && ordered[3] == 3 && ordered[4] == 4 && ordered[5] == 5 && ordered[6] == 6 && ordered[7] == 7 && ordered[8] == 8 && ordered[9] == 9, "a bay already in order keeps its slots: " + string.Join(",", ordered));

            // due specialisti prendono 8-9: il terzo scende su uno slot blu.
            var specialists = new ShipPodEntry[]
            {
                new(8, 5002, 1), new(9, 5002, 1), new(2, 5001, 1),
            };
            int[] specialistSlots = new int[3];
            WingPodVisuals.FormationSlots(specialists, specialistSlots);
            // Both 5002 entries already hold 8 and 9. The 5001 cannot keep its own slot 2 and
            // drops to the lowest blue slot, 0.
            Require(specialistSlots != null && specialistSlots.Length == 3 && specialistSlots[0] == 8 && specialistSlots[1] == 9 && specialistSlots[2] == 0, "a third special falls on a blue slot: " + string.Join(",", specialistSlots));

            // 4. la disposizione attorno alla nave ferma con muso a 0:
            //    0-1 a destra, 2-3 a sinistra, 4-7 a rombo dietro, 8-9 davanti.
            pods.BeginFrame(0f);
            pods.Place(7, Vector3.Zero, 0f, 4f, FullSet, 0.016f);
            pods.EndFrame();
            Require(pods.VisibleCount == 10, $"ten pods visible, got {pods.VisibleCount}");
            Require(PodPosition(0).X > 2f && PodPosition(1).X > PodPosition(0).X + 0.5f && Mathf.IsEqualApprox(PodPosition(0).Z, PodPosition(1).Z), $"slots 0-1 side by side on the right: {PodPosition(0)} {PodPosition(1)}");
            Require(PodPosition(2).X < -2f && PodPosition(3).X < PodPosition(2).X - 0.5f && Mathf.IsEqualApprox(PodPosition(2).Z, PodPosition(3).Z), $"slots 2-3 side by side on the left: {PodPosition(2)} {PodPosition(3)}");
            Require(Mathf.Abs(PodPosition(4).X) < 0.01f && Mathf.Abs(PodPosition(7).X) < 0.01f && PodPosition(4).Z > 2f && PodPosition(7).Z > PodPosition(5).Z && PodPosition(5).X > 0f && PodPosition(6).X < 0f && Mathf.IsEqualApprox(PodPosition(5).Z, PodPosition(6).Z) && PodPosition(5).Z > PodPosition(4).Z, $"slots 4-7 rhombus behind: {PodPosition(4)} {PodPosition(5)} {PodPosition(6)} {PodPosition(7)}");
            Require(PodPosition(8).Z < -2f && PodPosition(9).Z < -2f && PodPosition(8).X > 0f && PodPosition(9).X < 0f, $"slots 8-9 in front: {PodPosition(8)} {PodPosition(9)}");
            // Slot 4 holds a lv6 5003 and slot 0 a lv1 5003, so only the level differs.
            Require(pods.PodOf(7, 4).Mesh != null && pods.PodOf(7, 4).Mesh != pods.PodOf(7, 0).Mesh, "lv6 and lv1 pods use different models");
            // nessuna tinta: ogni kind si riconosce dal suo modello.
            Require(((GeometryInstance3D)pods.PodOf(7, 8)).MaterialOverlay is null && ((GeometryInstance3D)pods.PodOf(7, 9)).MaterialOverlay is null && pods.PodOf(7, 8).Mesh != pods.PodOf(7, 9).Mesh, "Valkyrie and Oracle own models, no tint");
            Require(Mathf.IsEqualApprox(((Node3D)pods.PodOf(7, 0)).Scale.X, WingPodVisuals.PodSize(4f)), "pod scale from the ship length");

            // 5. una seconda nave girata di un quarto: la formazione segue
            //    il muso e i pod guardano come la nave.
            pods.BeginFrame(0f);
            // Ship 8 gets only slots 0-3 and is placed only in this frame. The next frame drops it
            // so EndFrame can free it.
            pods.Place(8, new Vector3(10f, 0f, 0f), Mathf.Pi / 2f, 4f, FullSet[..4], 0.016f);
            pods.Place(7, Vector3.Zero, 0f, 4f, FullSet, 0.016f);
            pods.EndFrame();
            Vector3 rightOffset = ((Node3D)pods.PodOf(8, 0)).Position - new Vector3(10f, 0f, 0f);
            // At heading π/2 the right axis is -Z, so slot 0 sits at negative Z with almost no X
            // offset.
            Require(rightOffset.Z < -2f && Mathf.Abs(rightOffset.X) < 1f, $"right side follows the heading: {rightOffset}");
            Require(Mathf.IsEqualApprox(((Node3D)pods.PodOf(8, 0)).Rotation.Y, 0f), "pod faces like the ship");

            // svuotato lo slot 0 il pod si spegne; la nave 8 sparita dal
            // frame libera i suoi pod.
            pods.BeginFrame(0f);
            pods.Place(7, Vector3.Zero, 0f, 4f, FullSet[1..], 0.016f);
            pods.EndFrame();
            // A freed ship no longer has pods, so PodOf returns null for it. An emptied slot only
            // hides its pod.
            Require(!((Node3D)pods.PodOf(7, 0)).Visible && ((Node3D)pods.PodOf(7, 1)).Visible && pods.PodOf(8, 0) is null && pods.VisibleCount == 9, $"emptied slot hidden, vanished ship freed: {pods.VisibleCount}");

            // 6. in traslazione la formazione è rigida: il pod si sposta
            //    esattamente quanto la nave.
            Vector3 p1 = ((Node3D)pods.PodOf(7, 1)).Position;
            // Same heading as the previous frame, so only translation is tested. The pod must move
            // exactly the ship's 5 units, with no lag.
            pods.BeginFrame(0.05f);
            pods.Place(7, new Vector3(0f, 0f, -5f), 0f, 4f, FullSet[1..], 0.05f);
            pods.EndFrame();
            Require((((Node3D)pods.PodOf(7, 1)).Position - p1).IsEqualApprox(new Vector3(0f, 0f, -5f)), $"pod moved with the ship, not on its own: {p1} -> {((Node3D)pods.PodOf(7, 1)).Position}");

            // 7. in virata la formazione gira in ritardo, poi si assesta
            //    sul nuovo muso.
            pods.BeginFrame(0.05f);
            pods.Place(7, new Vector3(0f, 0f, -5f), 1f, 4f, FullSet[1..], 0.05f);
            pods.EndFrame();
            // Pod yaw is heading minus π/2, the same rule as the hull roots in Capture. After one
            // frame a lagging turn sits strictly between the old heading 0 and the new heading 1.
            float turn = ((Node3D)pods.PodOf(7, 1)).Rotation.Y + Mathf.Pi / 2f;
            Require(turn > 0.1f && turn < 0.9f, $"formation turns with a lag: {turn}");
            // 60 frames of 0.05 s give the lag 3 s to settle within 0.01.
            for (int f = 0; f < 60; f++)
            {
                pods.BeginFrame(0.05f);
                pods.Place(7, new Vector3(0f, 0f, -5f), 1f, 4f, FullSet[1..], 0.05f);
                pods.EndFrame();
            }
            Vector2 offset = WingPodVisuals.FormationOffset(1, 4f);
            // The forward axis is (-sin h, 0, -cos h) and the right axis is (cos h, 0, -sin h). At
            // h = 1 they are about (-0.841, 0, -0.540) and (0.540, 0, -0.841). At h = 0 the nose
            // points to -Z and the right side to +X.
            Vector3 expected = new Vector3(0f, 0f, -5f) + new Vector3(-Mathf.Sin(1f), 0f, -Mathf.Cos(1f)) * offset.X + new Vector3(Mathf.Cos(1f), 0f, -Mathf.Sin(1f)) * offset.Y;
            Vector3 settled = ((Node3D)pods.PodOf(7, 1)).Position;
            Require(new Vector2(settled.X - expected.X, settled.Z - expected.Z).Length() < 0.01f, $"formation settles on the new heading: {settled} vs {expected}");

            pods.Clear();
            Require(pods.VisibleCount == 0, "clear frees every pod");
            GD.Print("PASS wing pods: formation by slot and heading, 24 models by kind and level (adjacent levels and kinds differ), no tints, hidden slots, freed ships, rigid when moving, lag only on turns");

            // Capture runs only with exactly one user argument after "--".
            if (args.Length == 1)
            {
                await Capture(args[0]);
            }

            Quit(0);
        }
        catch (Exception e)
        {
            GD.PushError("FAIL wing pods: " + e.Message);
            Quit(1);
        }
    }

    private async Task Capture(string folder)
    {
        // With its own world, the capture scene is kept apart from anything under Root. The Always
        // update mode makes it render even though it is never shown.
        var viewport = new SubViewport { Size = new Vector2I(1600, 900), OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        Root.AddChild(viewport);
        var environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.05f, 0.06f, 0.09f, 1),
        };
        WorldLighting.Apply(environment);
        viewport.AddChild(new WorldEnvironment { Environment = environment });
        var light = new DirectionalLight3D();
        WorldLighting.Apply(light);
        viewport.AddChild(light);
        var camera = new Camera3D { Current = true };
        viewport.AddChild(camera);
        PlanarWorldCamera.Configure(camera);
        camera.Size = 22f;
        PlanarWorldCamera.Follow(camera, Vector3.Zero);

        // due scafi in posa di partita: il primo con la baia piena, il
        // secondo con i primi quattro slot.
        var pods = new WingPodVisuals();
        viewport.AddChild(pods);
        var ships = new (ShipType Type, Vector3 At, float Heading, ShipPodEntry[] Pods)[]
        {
            (ShipType.Titan, new Vector3(-8f, 0, 0), 0f, FullSet),
            (ShipType.Dart, new Vector3(9f, 0, 1), -0.6f, FullSet[..4]),
        };
        // la lunghezza di ogni scafo viene dal suo modello in scala: è la
        // stessa che i pod usano per la formazione.
        var lengths = new float[ships.Length];
        for (int k = 0; k < ships.Length; k++)
        {
            string model = ModelCatalog.Ship(ships[k].Type);
            var mesh = new MeshInstance3D { Mesh = ModelCatalog.LoadMesh(model), Scale = Vector3.One * ShipVisualScale.Player(ships[k].Type) };
            // The hull yaw uses the same heading - π/2 rule as the pods, plus the model's own
            // correction.
            var root = new Node3D { Position = ships[k].At, Rotation = new Vector3(0f, ships[k].Heading - Mathf.Pi / 2f + ModelCatalog.YawCorrection(model), 0f) };
            root.AddChild(mesh);
            viewport.AddChild(root);
            var size = mesh.Mesh.GetAabb().Size;
            // Scale is uniform, so the X factor scales the whole mesh. The length is the longer
            // horizontal side after scaling.
            lengths[k] = Math.Max(size.X, size.Z) * mesh.Scale.X;
        }
        for (int frame = 0; frame < 30; frame++)
        {
            pods.BeginFrame(0.016f);
            for (int k = 0; k < ships.Length; k++)
            {
                // The ships are ids 1 and 2, so they do not clash with ships 7 and 8 from the
                // checks.
                pods.Place((uint)(k + 1), ships[k].At, ships[k].Heading, lengths[k], ships[k].Pods, 0.016f);
            }
            pods.EndFrame();
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        }
        await Save(viewport, folder, "wing-pods.png");

        // la griglia dei 24 modelli: un kind per fila, livelli da 1 a 6.
        pods.Clear();
        // WorldEnvironment is not a Node3D, so it survives this pass and the grid keeps the same
        // lighting. Only the hull roots are freed.
        foreach (Node child in viewport.GetChildren())
        {
            if (child is Node3D scene && scene != light && scene != camera && scene != pods)
            {
                scene.QueueFree();
            }
        }
        // passo della griglia: la taglia dei pod del primo scafo
        float cell = WingPodVisuals.PodSize(lengths[0]);
        for (int k = 0; k < Kinds.Length; k++)
        {
            for (int level = 1; level <= 6; level++)
            {
                var instance = new MeshInstance3D { Mesh = ModelCatalog.LoadMesh(ModelCatalog.WingPod(Kinds[k].Id, level)) };
                instance.Scale = Vector3.One * cell;
                // level - 3.5 and k - 1.5 centre the 6 columns and 4 rows on the origin. The
                // spacing is 2.2 pod sizes.
                instance.Position = new Vector3((level - 3.5f) * cell * 2.2f, 0f, (k - 1.5f) * cell * 2.2f);
                instance.Rotation = new Vector3(0f, -Mathf.Pi / 2f, 0f);
                viewport.AddChild(instance);
            }
        }
        for (int frame = 0; frame < 5; frame++)
        {
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        }
        await Save(viewport, folder, "wing-pods-livelli.png");
    }

    private async Task Save(SubViewport viewport, string folder, string name)
    {
        // Wait for a finished draw so that the texture holds this frame.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image image = viewport.GetTexture().GetImage();
        // Without a real renderer, as with --headless, the image comes back empty.
        if (image == null || image.IsEmpty())
        {
            throw new InvalidOperationException("serve un renderer vero (non --headless)");
        }
        System.IO.Directory.CreateDirectory(folder);
        string path = System.IO.Path.Combine(folder, name);
        if (image.SavePng(path) != Error.Ok)
        {
            throw new InvalidOperationException("cattura non salvata");
        }
        GD.Print("CAPTURE " + path);
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>Numbers of the mesh: surfaces, vertices, bounds and a hash of the materials.</summary>
    private static string Signature(Mesh mesh)
    {
        int vertices = 0;
        // 64-bit FNV-1a: this offset basis, then XOR each value in and multiply by the FNV prime.
        // Two meshes count as the same only when the whole signature string matches.
        ulong hash = 14695981039346656037UL;
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            Godot.Collections.Array arrays = mesh.SurfaceGetArrays(s);
            vertices += arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array().Length;
            // colore e texture del materiale contano: due livelli con la
            // stessa geometria restano distinti. La texture è campionata.
            if (mesh.SurfaceGetMaterial(s) is BaseMaterial3D material)
            {
                hash = (hash ^ material.AlbedoColor.ToRgba32()) * 1099511628211UL;
                byte[] pixels = material.AlbedoTexture?.GetImage()?.GetData();
                // Only every 61st byte of the albedo image is hashed. A missing texture or image
                // gives null here, and the loop is skipped.
                for (int b = 0; pixels != null && b < pixels.Length; b += 61)
                {
                    hash = (hash ^ pixels[b]) * 1099511628211UL;
                }
            }
        }
        // Surface count, vertex total and bounds separate meshes with different geometry. The
        // material hash separates levels that share geometry but differ in colour or texture.
        return $"{mesh.GetSurfaceCount()}:{vertices}:{mesh.GetAabb()}:{hash:x}";
    }
}
