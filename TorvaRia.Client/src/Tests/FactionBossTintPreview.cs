/*
 * Renders four copies of the same alien mesh in a row, the first without an overlay and the other
 * three with a faction overlay for one sector each. After a few frames it reads back the rendered
 * viewport and averages a pixel patch around each model's projected centre. It then requires every
 * tinted copy to differ from the plain one and from each other. It prints PASS and quits with 0,
 * or prints FAIL and quits with 1, optionally saving the frame as a PNG.
 */
using TorvaRia.Client.UI;
using Godot;
using System;

namespace TorvaRia.Client.Tests;

public partial class FactionBossTintPreview : SceneTree
{
    /// <summary>
    /// Indexed by i - 1 for models 1 to 3, so its length must be one less than _models.
    /// </summary>
    private static readonly Shared.Packets.SectorId[] Sectors =
    {
        Shared.Packets.SectorId.HomeTwo,
        Shared.Packets.SectorId.HomeOne,
        Shared.Packets.SectorId.HomeThree,
    };
    private Camera3D _camera;
    private int _frames;
    private readonly MeshInstance3D[] _models = new MeshInstance3D[4];

    /// <summary>
    /// Runs before _Initialize, so the autoload/NetworkService setting is already an empty Variant
    /// when the tree starts.
    /// </summary>
    public FactionBossTintPreview() =>
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());

    /// <summary>
    /// Deferring Create means the scene is built on the first idle step rather than during
    /// initialization.
    /// </summary>
    public override void _Initialize() =>
        Callable.From(Create).CallDeferred();

    private void Create()
    {
        RenderingServer.SetDefaultClearColor(new Color(0.02f, 0.03f, 0.05f));
        var world = new Node3D();
        Root.AddChild(world);
        _camera = new Camera3D { Current = true };
        world.AddChild(_camera);
        PlanarWorldCamera.Configure(_camera);
        PlanarWorldCamera.Follow(_camera, Vector3.Zero);
        world.AddChild(new DirectionalLight3D { Transform = (Transform3D)GD.StrToVar("Transform3D(0.87758255, 0.3088544, -0.36668488, 0, 0.7648422, 0.64421767, 0.47942555, -0.56535417, 0.6712122, 0, 0, 0)") });
        var hive = ModelCatalog.LoadMesh(ModelCatalog.Alien("hive_sovereign"));
        float scale = ShipVisualScale.Alien("hive_sovereign", Shared.Data.NpcVariant.Standard);
        for (int i = 0; i < _models.Length; i++)
        {
            // x = -21 + i * 14 gives -21, -7, 7 and 21, a row centred on the origin that the
            // camera follows.
            _models[i] = new MeshInstance3D { Mesh = hive, Position = new Vector3(-21 + i * 14, 0, 0), Scale = Vector3.One * scale,
                MaterialOverlay = i == 0 ? null : FactionBossTint.OverlayFor(17, Sectors[i - 1]) };
            world.AddChild(_models[i]);
        }
    }

    public override bool _Process(double delta)
    {
        // The first seven calls only count frames so rendering has settled before the texture is
        // read; returning false keeps the loop running.
        if (++_frames < 8) return false;
        try
        {
            Check(_models[0].Mesh != null, "modello dell'Hive Sovereign non caricato");
            using var image = Root.GetTexture().GetImage();
            var colours = new Color[_models.Length];
            for (int i = 0; i < _models.Length; i++) colours[i] = Average(image, _camera.UnprojectPosition(_models[i].GlobalPosition));
            // 0.04 applies to the summed channel difference: a shift of 0.02 in red and 0.01 in
            // green totals 0.03 and fails.
            for (int i = 1; i < _models.Length; i++) Check(Distance(colours[i], colours[0]) > 0.04f, $"velo {i} invisibile: {colours[i]} contro {colours[0]}");
            Check(Distance(colours[1], colours[2]) > 0.04f && Distance(colours[2], colours[3]) > 0.04f
                && Distance(colours[1], colours[3]) > 0.04f, "veli di fazione troppo simili");
            var arguments = OS.GetCmdlineUserArgs();
            // A capture is written only when exactly one user argument is passed, taken as the
            // output directory.
            if (arguments.Length == 1)
            {
                System.IO.Directory.CreateDirectory(arguments[0]);
                string capture = System.IO.Path.Combine(arguments[0], "faction-boss-tint.png");
                Check(image.SavePng(capture) == Error.Ok, "cattura non salvata");
                GD.Print("CAPTURE " + capture);
            }
            GD.Print("PASS faction boss tint: modello proprio (17/11), tre veli di fazione visibili e diversi nel renderer vero");
            Quit(0);
        }
        catch (Exception exception) { GD.PrintErr("FAIL faction boss tint: " + exception.Message); Quit(1); }
        return false;
    }

    /// <summary>
    /// Samples a 21×21 window of 441 pixels around the centre, skipping pixels outside the image;
    /// it returns black if none fall inside.
    /// </summary>
    private static Color Average(Image image, Vector2 centre)
    {
        float red = 0, green = 0, blue = 0;
        int count = 0;
        for (int y = -10; y <= 10; y++) for (int x = -10; x <= 10; x++)
        {
            int pixelX = (int)centre.X + x, pixelY = (int)centre.Y + y;
            if (pixelX < 0 || pixelY < 0 || pixelX >= image.GetWidth() || pixelY >= image.GetHeight()) continue;
            var pixel = image.GetPixel(pixelX, pixelY);
            red += pixel.R; green += pixel.G; blue += pixel.B; count++;
        }
        return count > 0 ? new Color(red / count, green / count, blue / count) : Colors.Black;
    }

    /// <summary>
    /// Sum of absolute RGB differences, ignoring alpha, so the result ranges from 0 to 3 for
    /// components in 0 to 1.
    /// </summary>
    private static float Distance(Color a, Color b) => Mathf.Abs(a.R - b.R) + Mathf.Abs(a.G - b.G) + Mathf.Abs(a.B - b.B);
    private static void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
}
