/*
 * Builds a test scene of ships, wing pods, aliens and a sector backdrop, then times the average
 * frame cost under several variants. The variants toggle visibility, backdrop filtering and 3D
 * render scale. Run starts deferred from _Initialize, and each Measure call times frames through
 * FrameMilliseconds and appends a named row. At the end it counts actor triangles, prints results
 * from the first and second-to-last rows, and quits with code 0, or with code 1 on any exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class GraphicsCostProbe : SceneTree
{
    public GraphicsCostProbe()
    {
        // Clearing the NetworkService autoload setting in the constructor, before the tree
        // initializes, keeps that autoload out of this probe run.
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        // Deferring Run lets _Initialize return before the async scene setup begins.
        Callable.From(Run).CallDeferred();
    }

    private async Task<double> FrameMilliseconds(double seconds)
    {
        // Twenty untimed frames let the scene settle after each change before timing starts.
        for (var warm = 0; warm < 20; warm++)
        {
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        }
        var frames = 0;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < seconds)
        {
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            ++frames;
        }
        // Returns the average milliseconds per frame, for example 3000 ms over 1500 frames gives
        // 2.0 ms.
        return watch.Elapsed.TotalMilliseconds / frames;
    }

    private SectorParallaxBackground AddBackground(Node3D world, SectorId sector)
    {
        // The backdrop is attached under world before its theme is loaded.
        var background = new SectorParallaxBackground { Name = "SectorParallaxBackground" };
        world.AddChild(background);
        background.LoadSectorTheme(sector);
        return background;
    }

    private async void Run()
    {
        try
        {
            // A fixed 1920x1080 window with vsync off and no FPS cap makes frame time reflect
            // render cost rather than the display refresh rate.
            DisplayServer.WindowSetSize(new Vector2I(1920, 1080));
            DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
            Engine.MaxFps = 0;
            var world = new Node3D { Name = "WorldRoot" };
            Root.AddChild(world);
            var environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.02f, 0.02f, 0.03f, 1.0f)
            };
            WorldLighting.Apply(environment);
            world.AddChild(new WorldEnvironment { Environment = environment });
            var sun = new DirectionalLight3D();
            WorldLighting.Apply(sun);
            world.AddChild(sun);
            var camera = new Camera3D { Current = true };
            world.AddChild(camera);
            PlanarWorldCamera.Configure(camera);
            PlanarWorldCamera.Follow(camera, Vector3.Zero);
            var background = AddBackground(world, SectorId.S1_3);
            var actors = new Node3D { Name = "Actors" };
            world.AddChild(actors);
            var pods = new WingPodVisuals();
            actors.AddChild(pods);
            var shipTypes = Enum.GetValues<ShipType>();
            var podUpdates = new List<ShipPodEntry>();
            for (var i = 0; i < 10; ++i)
            {
                // Ten pod entries indexed 0 to 9, where the first eight share one id and the ninth
                // and tenth each use another, and every ship receives this same list.
                podUpdates.Add(new ShipPodEntry((byte)i, i < 8 ? 5003 : (i == 8 ? 5001 : 5002), 6));
            }
            // BeginFrame and EndFrame bracket all the Place calls for this single pod frame.
            pods.BeginFrame(0.0f);
            for (var i = 0; i < shipTypes.Length; ++i)
            {
                var mesh = ModelCatalog.LoadMesh(ModelCatalog.Ship(shipTypes[i]));
                if (mesh == null)
                {
                    continue;
                }
                // Lays ships on a six-column grid spaced 10 units, for example i=7 gives
                // x=(1-2.5)*10=-15 and z=(1-1)*10=0.
                var origin = new Vector3((i % 6 - 2.5f) * 10.0f, 0.0f, (i / 6 - 1.0f) * 10.0f);
                var scale = ShipVisualScale.Player(shipTypes[i]);
                actors.AddChild(new MeshInstance3D { Mesh = mesh, Position = origin, Scale = Vector3.One * scale });
                // Pod ids start at 1, and pods are scaled to twice the ship scale.
                pods.Place((uint)(i + 1), origin, 0.0f, scale * 2.0f, podUpdates, 0.016f);
            }
            pods.EndFrame();
            var aliens = new[]
            {
                "scavenger", "stalker", "crusher", "goliath_beetle",
                "overlord", "apex_shard", "hive_monolith"
            };
            for (var i = 0; i < aliens.Length; ++i)
            {
                var mesh = ModelCatalog.LoadMesh(ModelCatalog.Alien(aliens[i]));
                if (mesh == null)
                {
                    continue;
                }
                actors.AddChild(new MeshInstance3D
                {
                    Mesh = mesh,
                    Position = new Vector3((i - 3) * 9.0f, 0.0f, 16.0f),
                    Scale = Vector3.One * ShipVisualScale.Alien(aliens[i], NpcVariant.Standard)
                });
            }
            var rows = new List<(string Name, double Ms)>();
            // An untimed 3-second pass absorbs startup cost before the first recorded measurement.
            await FrameMilliseconds(3.0);
            await Measure("tutto acceso");
            pods.Visible = false;
            await Measure("senza Wing-Pod");
            pods.Visible = true;
            // After each change to the static flag, the backdrop is freed and rebuilt, so the new
            // instance is created with that setting.
            SectorParallaxBackground.BicubicBackdropForProbes = false;
            background.QueueFree();
            background = AddBackground(world, SectorId.S1_3);
            await Measure("fondale bilineare");
            SectorParallaxBackground.BicubicBackdropForProbes = true;
            background.QueueFree();
            background = AddBackground(world, SectorId.S1_3);
            // Scaling3DScale lowers the root viewport's 3D render resolution, and it is reset to
            // 1.0 before the next step.
            Root.Scaling3DScale = 0.75f;
            await Measure("3D al 75%");
            Root.Scaling3DScale = 0.5f;
            await Measure("3D al 50%");
            Root.Scaling3DScale = 1.0f;
            background.Visible = false;
            await Measure("senza fondale");
            background.Visible = true;
            actors.Visible = false;
            await Measure("senza navi, pod e alieni");
            // The backdrop stays hidden with the actors for the empty-scene measurement.
            background.Visible = false;
            await Measure("scena vuota");
            actors.Visible = true;
            background.Visible = true;
            await Measure("tutto acceso, di nuovo");
            var actorTriangles = 0;
            foreach (var node in actors.FindChildren("*", "MeshInstance3D", recursive: true, owned: false))
            {
                if (node is not MeshInstance3D { Mesh: { } mesh })
                {
                    continue;
                }
                for (var i = 0; i < mesh.GetSurfaceCount(); ++i)
                {
                    // Triangles are counted as index-array length divided by three for each
                    // surface.
                    actorTriangles += mesh.SurfaceGetArrays(i)[(int)Mesh.ArrayType.Index].AsInt32Array().Length / 3;
                }
            }
            GD.Print($"COSTO triangoli di navi, pod e alieni: {actorTriangles}");
            var all = rows[0].Ms;
            // rows[^2] is the empty-scene row because the repeated full-scene row is appended
            // last.
            var empty = rows[^2].Ms;
            GD.Print($"PASS graphics cost: {all:0.000} ms con tutto, {empty:0.000} ms a scena vuota, " +
                $"{RenderingServer.GetVideoAdapterName()}");
            Quit();
            // Local function that captures rows and prints the cost with its frame rate, for
            // example 4 ms prints 250 fps.
            async Task Measure(string name)
            {
                var ms = await FrameMilliseconds(3.0);
                rows.Add((name, ms));
                GD.Print($"COSTO {name}: {ms:0.000} ms ({1000.0 / ms:0} fps)");
            }
        }
        catch (Exception ex)
        {
            // Any exception during setup or measurement reports the message and exits with code 1.
            GD.PushError("FAIL graphics cost: " + ex.Message);
            Quit(1);
        }
    }
}
