/*
 * Shows an offline preview of sector 1-1 with the backdrop, gates, radiation zones, a light and a
 * Dart ship. CreateMap builds the scene once, reading optional command-line arguments: "--at X Z"
 * sets the starting position and "--capture path" saves a screenshot. Each frame, _Process polls
 * the keyboard, moves and clamps a world-space position, then calls UpdateView. UpdateView
 * converts that position into scene space for the ship and camera, and passes it to the minimap
 * and status label.
 */
using System;
using System.Globalization;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

// Anteprima visuale offline della mappa tattica 1-1.
public partial class HomeMapPreview : SceneTree
{
    private Camera3D _camera = null!;
    private Node3D _ship = null!;
    private Label _status = null!;
    private HomeMapMinimap _minimap = null!;
    private string? _capturePath;
    private int _frames;
    /// <summary>
    /// Holds world units on the X/Z plane, not scene units; UpdateView converts it through
    /// SectorSceneScale.ToScene. The R key resets it to this same value.
    /// </summary>
    private Vector3 _position = new(-4642.857f, 0f, -3250f);

    /// <summary>
    /// Sets the NetworkService autoload entry to null before the tree starts, so the preview runs
    /// without it.
    /// </summary>
    public HomeMapPreview() => ProjectSettings.SetSetting("autoload/NetworkService", default);

    /// <summary>
    /// Runs CreateMap as a deferred call after initialization instead of inside _Initialize.
    /// </summary>
    public override void _Initialize() => Callable.From(CreateMap).CallDeferred();

    private void CreateMap()
    {
        var args = OS.GetCmdlineUserArgs();
        for (int i = 0; i < args.Length; i++)
        {
            // A trailing "--capture" with no path after it is ignored.
            if (args[i] == "--capture" && i + 1 < args.Length) _capturePath = args[i + 1];
            // Both numbers are parsed with the invariant culture, so "12.5" works in any locale;
            // if either parse fails, _position keeps its default.
            if (args[i] == "--at" && i + 2 < args.Length
                && float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float atX)
                && float.TryParse(args[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float atZ))
                _position = new Vector3(atX, 0f, atZ);
        }

        var world = new Node3D(); Root.AddChild(world);
        _camera = new Camera3D { Current = true, Fov = 65f };
        PlanarWorldCamera.Configure(_camera);
        world.AddChild(_camera);
        _camera.AddChild(new SectorBackdrop());
        // Index 0 depends on the backdrop being the camera's first child; as a camera child, it
        // moves with the view.
        _camera.GetChild<SectorBackdrop>(0).SetSector(SectorId.S1_1);
        var gates = new SectorGateVisuals();
        world.AddChild(gates); gates.SetSector(SectorId.S1_1);

        var radiation = new RadiationZoneVisuals();
        world.AddChild(radiation); radiation.SetSector(SectorId.S1_1);
        var light = new DirectionalLight3D { LightEnergy = 1.5f, RotationDegrees = new Vector3(-55, -25, 0) };
        world.AddChild(light);
        _ship = ModelCatalog.Instantiate("Ships/Dart/Dart.glb"); _ship.Scale = Vector3.One * ShipVisualScale.Player(ShipType.Dart);
        world.AddChild(_ship);

        var ui = new CanvasLayer(); Root.AddChild(ui);
        _status = new Label { Position = new Vector2(24, 20) };
        _status.AddThemeFontSizeOverride("font_size", 20);
        _status.AddThemeColorOverride("font_shadow_color", Colors.Black);
        _status.AddThemeConstantOverride("shadow_outline_size", 6);
        ui.AddChild(_status);
        _minimap = new HomeMapMinimap { MouseFilter = Control.MouseFilterEnum.Ignore };
        ui.AddChild(_minimap);
        UpdateView();
    }

    public override bool _Process(double delta)
    {
        // _camera stays null until the deferred CreateMap has run, so frames before that do
        // nothing.
        if (_camera == null) return false;
        if (Input.IsPhysicalKeyPressed(Key.Escape)) { Quit(0); return false; }
        // Holding both D and A gives 1 - 1 = 0, so opposite keys cancel.
        int dir = (Input.IsPhysicalKeyPressed(Key.D) || Input.IsPhysicalKeyPressed(Key.Right) ? 1 : 0)
                - (Input.IsPhysicalKeyPressed(Key.A) || Input.IsPhysicalKeyPressed(Key.Left) ? 1 : 0);
        float x = dir;
        float y = 0f;
        int forward = Input.IsPhysicalKeyPressed(Key.S) || Input.IsPhysicalKeyPressed(Key.Down) ? 1 : 0;
        int backward = Input.IsPhysicalKeyPressed(Key.W) || Input.IsPhysicalKeyPressed(Key.Up) ? 1 : 0;
        float z = forward - backward;
        var move = new Vector3(x, y, z);
        if (move != Vector3.Zero)
        {
            // Il piano di volo: lo spostamento resta identico sugli assi X e Z,
            // qualunque sia la larghezza della mappa.
            _position += move.Normalized() * (float)delta * 10f * SectorSceneScale.SceneToWorld;
            _position.X = Mathf.Clamp(_position.X, -14500f, 14500f);
            _position.Z = Mathf.Clamp(_position.Z, -10500f, 10500f);
            // The heading is updated only while moving, so the ship keeps its last yaw. For a move
            // of (1,0,0), Atan2(-1,-0) gives -π/2, and the yaw becomes -π plus the model's
            // correction.
            _ship.Rotation = new Vector3(0, Mathf.Atan2(-move.X, -move.Z) - Mathf.Pi / 2f + ModelCatalog.YawCorrection("Ships/Dart/Dart.glb"), 0);
        }
        if (Input.IsPhysicalKeyPressed(Key.R)) _position = new Vector3(-4642.857f, 0f, -3250f);
        float zoom = (Input.IsPhysicalKeyPressed(Key.Q) ? -1 : 0) + (Input.IsPhysicalKeyPressed(Key.E) ? 1 : 0);
        // Zoom changes the view size by 20 units per second, kept between 24 and 180.
        _camera.Size = Mathf.Clamp(_camera.Size + zoom * (float)delta * 20f, 24f, 180f);
        UpdateView();
        // The counter advances only when a capture path was given; equality means the capture
        // starts exactly once, on frame 20.
        if (_capturePath != null && ++_frames == 20) CaptureAndQuit();
        return false;
    }

    private async void CaptureAndQuit()
    {
        // Waits until the frame has been drawn so the saved image contains it.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using var image = Root.GetTexture().GetImage();
        Error err = image.SavePng(_capturePath!);
        GD.Print($"HOME MAP CAPTURE {err} {_capturePath}");
        Quit(err == Error.Ok ? 0 : 1);
    }

    private void UpdateView()
    {
        _ship.Position = SectorSceneScale.ToScene(_position);
        _minimap.WorldPosition = new Vector2(_position.X, _position.Z);
        // Recomputed every frame, so the minimap stays 246 px above the bottom edge after a
        // resize.
        _minimap.Position = new Vector2(24, Root.GetVisibleRect().Size.Y - 246);
        _minimap.QueueRedraw();
        PlanarWorldCamera.Follow(_camera, SectorSceneScale.ToScene(_position));
        bool radiation = SectorGeometry.IsInRadiation(_position.X, _position.Z);
        float depth = SectorGeometry.RadiationDepth(_position.X, _position.Z);
        _status.Text = $"MAP 1-1 · HOME ONE · ANTEPRIMA VISIVA OFFLINE\n" +
            $"WASD / frecce: volo · Q/E: zoom · R: origine · Esc: esci\n" +
            $"X {_position.X:F0} / Z {_position.Z:F0} · Mondo {21000f:F1}×{13000f:F1} · Vista ortografica {_camera.Size:F0}\n" +
            (radiation
                ? $"ZONA RADIOATTIVA · profondità {depth:P0} · dopo 5 s, 5% di scafo ogni 2 s"
                : "Coordinate minimappa 200×140 · Spawn → portale: 47 s a velocità 10");
        // The colour is set again on every call, so it switches back to white as soon as the ship
        // leaves radiation.
        _status.AddThemeColorOverride("font_color", radiation ? new Color(1.00f, 0.45f, 0.42f, 1f) : Colors.White);
    }
}
