using System;
using System.IO;
using System.Threading.Tasks;
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Lineup of all hulls as the game draws them: each asset turned the way the game turns it,
/// scaled the way the game scales it and with its engine trail running, so what is seen here
/// is what a player sees. Two more shots for the flames, one to each side of the formation.
/// <code>
/// godot --path TorvaRia.Client -s res://Tests/FleetLineupPreview.cs -- C:\tmp\fleetlineup
/// </code>
/// </summary>
public partial class FleetLineupPreview : SceneTree
{
    /// <summary>
    /// Clears the NetworkService autoload entry before the tree starts, so the preview runs without
    /// the network service.
    /// </summary>
    public FleetLineupPreview()
    {
        ProjectSettings.SetSetting("autoload/NetworkService", new Godot.Variant());
    }

    /// <summary>
    /// Run awaits frames, so it is started deferred from the running main loop rather than inside
    /// _Initialize.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    private async void Run()
    {
        try
        {
            string[] args = OS.GetCmdlineUserArgs();
            // Exactly one user argument, the capture folder, given after "--".
            if (args.Length != 1)
                throw new InvalidOperationException("serve la cartella della cattura");

            // Always keeps this offscreen viewport rendering every frame, so its texture holds the
            // current frame. OwnWorld3D keeps the lineup apart from the root's world.
            var viewport = new SubViewport { Size = new Vector2I(1600, 900), OwnWorld3D = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            GetRoot().AddChild(viewport);
            var environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.05f, 0.06f, 0.09f) };
            WorldLighting.Apply(environment);
            viewport.AddChild(new WorldEnvironment { Environment = environment });
            var light = new DirectionalLight3D();
            WorldLighting.Apply(light);
            viewport.AddChild(light);
            Camera3D camera = new() { Current = true };
            viewport.AddChild(camera);
            // Configure first, then follow: reorienting the camera after Follow would pull
            // every ship to the middle of the frame.
            PlanarWorldCamera.Configure(camera);
            camera.Size = 44f;
            PlanarWorldCamera.Follow(camera, Vector3.Zero);

            // One engine trail per hull, driven as the game drives it.
            ShipType[] types = Enum.GetValues<ShipType>();
            var trails = new (LocalShipTrail Trail, ShipExhaust Exhaust, float Scale)[types.Length];
            var fleet = new Node3D();
            viewport.AddChild(fleet);
            const int columns = 6;
            for (int i = 0; i < types.Length; i++)
            {
                string file = ModelCatalog.Ship(types[i]);
                var mesh = ModelCatalog.LoadMesh(file)
                    ?? throw new InvalidOperationException($"{types[i]}: modello {file} mancante");
                int row = i / columns, col = i % columns;
                // Six columns centred on X: column 0 sits at (0 - 2.5) * 12.5 = -31.25 and column
                // 5 at 31.25. Row 1 sits at Z = 0.
                var holder = new Node3D
                {
                    Position = new Vector3((col - (columns - 1) / 2f) * 12.5f, 0f, (row - 1) * 11f),
                    // Raw assets head down +X; the yaw is what PlayerShip.cs gives every hull, so the
                    // lineup and the pixels each player sees turn the same way.
                    Rotation = new Vector3(0f, -Mathf.Pi / 2f + ModelCatalog.YawCorrection(file), 0f),
                };
                var ship = new MeshInstance3D { Mesh = mesh, Scale = Vector3.One * ShipVisualScale.Player(types[i]) };
                holder.AddChild(ship);
                // Attached to the holder, not to the scaled mesh; the scale is passed to the trail instead.
                var trail = new LocalShipTrail();
                holder.AddChild(trail);
                // The player scale goes to the trail so the flame matches the scaled hull it sits
                // behind.
                trails[i] = (trail, ShipExhaust.For(types[i]), ShipVisualScale.Player(types[i]));
                fleet.AddChild(holder);

                // The label stays on the grid; the hull is allowed to extend past its cell.
                var label = new Label3D { Text = types[i].ToString(), FontSize = 64, PixelSize = 0.02f,
                    Billboard = BaseMaterial3D.BillboardModeEnum.Enabled };
                label.Position = holder.Position + new Vector3(0f, 1f, 4.5f);
                fleet.AddChild(label);
            }

            Directory.CreateDirectory(args[0]);
            // The flames need frames to run in: the formation drives ahead while every trail
            // updates, once per frame.
            async Task Hold(double seconds, Vector3 cameraOffset)
            {
                // The loop is do-while, so even a zero hold drives at least one frame.
                ulong end = Time.GetTicksMsec() + (ulong)(seconds * 1000);
                ulong tick = Time.GetTicksMsec();
                do
                {
                    ulong now = Time.GetTicksMsec();
                    // At least 1 ms, so a frame with no elapsed ticks still moves the fleet and
                    // advances the trails.
                    double delta = Math.Max(1, now - tick) / 1000.0;
                    tick = now;
                    // 10 units per second, the same speed the trails are told the ships are
                    // flying.
                    fleet.Position += Vector3.Forward * 10f * (float)delta;
                    foreach (var (trail, exhaust, scale) in trails)
                        trail.UpdateTrail(10f, delta, exhaust, scale, 1f);
                    // The camera tracks the moving fleet, so the formation stays framed however
                    // long the hold runs.
                    PlanarWorldCamera.Follow(camera, fleet.Position + cameraOffset);
                    await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                }
                while (Time.GetTicksMsec() < end);
            }
            await Hold(0.6, Vector3.Zero);
            await Capture(viewport, Path.Combine(args[0], "fleet-lineup.png"));

            // Closer shots of the flames, one to each side of the formation.
            camera.Size = 20f;
            // ±18.75 is 1.5 columns of 12.5, the middle of the three left or three right columns.
            // Z -11 is row 0.
            foreach (float x in new[] { -18.75f, 18.75f })
            {
                await Hold(0.4, new Vector3(x, 0f, -11f));
                string side = x < 0 ? "left" : "right";
                await Capture(viewport, Path.Combine(args[0], $"fleet-flames-{side}.png"));
            }

            GD.Print($"PASS fleet lineup: {types.Length} hulls with the game's yaw, scale and engine flames");
            Quit(0);
        }
        catch (Exception exception)
        {
            GD.PushError("FAIL fleet lineup: " + exception.Message);
            Quit(1);
        }
    }

    private async Task Capture(SubViewport viewport, string file)
    {
        // One process frame and then a finished draw, so the image holds a frame rendered after
        // the last moves.
        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image image = viewport.GetTexture().GetImage();
        // An empty image means nothing was rendered, as under --headless.
        if (image == null || image.IsEmpty())
            throw new InvalidOperationException("serve un renderer vero (non --headless)");
        if (image.SavePng(file) != Error.Ok)
            throw new InvalidOperationException("cattura non salvata");
        GD.Print("CAPTURE " + file);
    }
}
