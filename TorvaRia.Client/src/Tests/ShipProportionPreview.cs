/*
 * Lays out six ship models in a row under a planar camera over a sector backdrop, each with a
 * screen-space title label that follows it, and can save one frame and exit. Create builds the
 * scene once initialization is done, and AddModel fills the parallel model and label arrays by
 * index. Each frame, _Process places every label under its model's projected position. With a
 * capture path set, the twentieth frame starts CaptureAndQuit, which saves the root viewport as a
 * PNG and quits with status 0 or 1.
 */
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

public partial class ShipProportionPreview : SceneTree
{
    /// <summary>
    /// Parallel to _labels by index; _Process reads all six slots, so Create must fill every one.
    /// </summary>
    private readonly Node3D[] _models = new Node3D[6];
    private readonly Label[] _labels = new Label[6];
    private Camera3D _camera;
    private string _capturePath;
    private int _frames;

    public ShipProportionPreview()
    {
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        Callable.From(Create).CallDeferred();
    }

    private void Create()
    {
        var args = OS.GetCmdlineUserArgs();
        // With --capture <png> the preview saves one real framebuffer
        // frame, waits for the frame to be drawn, then exits with status 1 if
        // Godot did not save that frame.
        if (args.Length == 2 && args[0] == "--capture") _capturePath = args[1];
        var world = new Node3D();
        Root.AddChild(world);

        _camera = new Camera3D { Current = true };
        world.AddChild(_camera);
        PlanarWorldCamera.Configure(_camera);
        _camera.AddChild(new SectorBackdrop());
        // Index 0 finds the backdrop because it is the camera's only child at this point.
        _camera.GetChild<SectorBackdrop>(0).SetSector(SectorId.S1_2);
        PlanarWorldCamera.Follow(_camera, Vector3.Zero);
        world.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-55, -25, 0), LightEnergy = 1.5f });

        // The x positions step by 11 from -27.5 to 27.5, centring the row on the origin the camera
        // follows.
        AddModel(world, 0, "Dart", "Ships/Dart/Dart.glb", -27.5f, ShipVisualScale.Player(ShipType.Dart));
        AddModel(world, 1, "Raptor", "Ships/Stealther/Stealther.glb", -16.5f, ShipVisualScale.Player(ShipType.Raptor));
        AddModel(world, 2, "Titan", "Ships/Titan/Goliath.glb", -5.5f, ShipVisualScale.Player(ShipType.Titan));
        AddModel(world, 3, "Titan Prime", "Ships/Titan/Goliath.glb", 5.5f, ShipVisualScale.Player(ShipType.TitanPrime));
        AddModel(world, 4, "Scavenger", ModelCatalog.Alien("scavenger"), 16.5f, ShipVisualScale.Alien("scavenger", NpcVariant.Standard));
        AddModel(world, 5, "Stalker", ModelCatalog.Alien("stalker"), 27.5f, ShipVisualScale.Alien("stalker", NpcVariant.Standard));
    }

    private void AddModel(Node3D world, int index, string title, string path, float x, float scale)
    {
        var model = ModelCatalog.Instantiate(path);
        model.Position = new Vector3(x, 0, 0);
        model.Rotation = new Vector3(0, -Mathf.Pi / 2 + ModelCatalog.YawCorrection(path), 0);
        model.Scale = Vector3.One * scale;
        world.AddChild(model);
        _models[index] = model;

        var label = new Label
        {
            Text = title,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        label.AddThemeFontSizeOverride("font_size", 18);
        label.AddThemeColorOverride("font_shadow_color", Colors.Black);
        label.AddThemeConstantOverride("shadow_outline_size", 5);
        Root.AddChild(label);
        _labels[index] = label;
    }

    public override bool _Process(double delta)
    {
        for (int i = 0; i < _models.Length; i++)
        {
            var screen = _camera.UnprojectPosition(_models[i].GlobalPosition);
            // The 170-pixel label box shifted left by 85 centres the title on the model's screen
            // point, 150 pixels below it.
            _labels[i].Position = screen + new Vector2(-85, 150);
            _labels[i].Size = new Vector2(170, 30);
        }
        // The pre-increment matches 20 only once, so the capture starts a single time; returning
        // false keeps the loop running until Quit.
        if (_capturePath != null && ++_frames == 20) CaptureAndQuit();
        return false;
    }

    private async void CaptureAndQuit()
    {
        // Waiting for FramePostDraw makes the saved image a frame that has actually been drawn.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using var image = Root.GetTexture().GetImage();
        var err = image.SavePng(_capturePath);
        GD.Print($"SHIP PROPORTION CAPTURE {err} {_capturePath}");
        Quit(err == Error.Ok ? 0 : 1);
    }
}
