/*
 * Runs as a Godot main loop driven by the command-line user arguments. It first prints texture and
 * texel-density figures taken from the sector background catalog. It then loads the post-login
 * screen and checks that its world viewport renders at the full window resolution and covers the
 * whole screen. After freeing that screen, it builds a bare scene holding only a camera and the
 * parallax background, and captures the window. It scores sharpness as the mean luminance gradient
 * and can write full and cropped PNGs. `_stage` and `_frames` sequence these phases, and failed
 * checks only decide the exit code.
 */
using Godot;
using System;
using System.IO;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Renders the sector backdrop at a chosen zoom and window size. It reports how many texels of
/// the Layer 1 artwork fall on each screen pixel and how sharp the result is. It also saves the
/// capture when an output folder is given.
/// </summary>
public partial class BackdropSharpnessCheck : SceneTree
{
    /// <summary>
    /// Point the camera follows on every stage-1 frame, converted from sector coordinates into
    /// scene units.
    /// </summary>
    private static readonly Vector3 HomeTarget = SectorSceneScale.ToScene(-4642.857f, -3250f);

    /// <summary>
    /// Replaced only when both args[1] and args[2] parse as invariant-culture integers.
    /// </summary>
    private Vector2I _window = new(2560, 1440);
    /// <summary>
    /// When null or empty, Capture prints its figures but writes no PNG.
    /// </summary>
    private string? _output;

    private PostLoginScreen _screen = null!;
    private SubViewport _viewport = null!;
    private SubViewportContainer _container = null!;
    private Control _holder = null!;
    /// <summary>
    /// When set, the container fills the window through anchors and WorldViewportPixels.Fit is
    /// never called. Otherwise it is anchored top-left and sized on every frame.
    /// </summary>
    private bool _stretched;
    private Camera3D _camera = null!;
    private SectorParallaxBackground _background = null!;
    /// <summary>
    /// Counts Step calls within the current stage and is reset to zero on entering stage 1.
    /// </summary>
    private int _frames;
    private int _stage;
    /// <summary>
    /// Only ever set to true, by Check. It decides between exit codes 1 and 0.
    /// </summary>
    private bool _failed;

    private SectorId _sector = SectorId.S1_1;
    private float _zoom = 36f;
    private string _tag = string.Empty;
    private bool _onlyBackdrop;

    /// <summary>
    /// Records a failure without throwing, so the remaining measurements still run and print.
    /// </summary>
    private void Check(bool condition, string message)
    {
        if (condition)
        {
            return;
        }

        _failed = true;
        Console.WriteLine($"FAIL backdrop sharpness: {message}");
    }

    public override void _Initialize()
    {
        // args[0] is the output folder and args[1], args[2] the window size, by position. The
        // flags are found anywhere in the list.
        string[] args = OS.GetCmdlineUserArgs();
        if (args.Length >= 1)
        {
            _output = args[0];
        }

        if (args.Length >= 3
            && int.TryParse(args[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int width)
            && int.TryParse(args[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int height))
        {
            _window = new Vector2I(width, height);
        }

        _stretched = Array.IndexOf(args, "--stretched") >= 0;
        // This static switch is set before any background is built, so it affects the capture and
        // also the "-bilinear" file-name suffix.
        SectorParallaxBackground.BicubicBackdropForProbes = Array.IndexOf(args, "--bilinear") < 0;

        _onlyBackdrop = Array.IndexOf(args, "--only-backdrop") >= 0;

        // Stops one short of the end so that args[i + 1] always exists, which means a flag given
        // as the last argument is ignored. An unknown sector label keeps S1_1, and an unparseable
        // zoom keeps 36.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--sector")
            {
                foreach (var id in SectorTopology.All)
                {
                    if (SectorTopology.Label(id) == args[i + 1])
                    {
                        _sector = id;
                    }
                }
            }

            if (args[i] == "--zoom"
                && float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float zoom))
            {
                _zoom = zoom;
            }

            if (args[i] == "--tag")
            {
                // Prefixed with a dash because it is appended to the file name, so "--tag a"
                // yields "-a".
                _tag = $"-{args[i + 1]}";
            }
        }

        // Drops cached entries and probe overrides before the reports, so they and the later
        // LoadSectorTheme read the catalog afresh.
        SectorBackgroundCatalog.ClearCache();
        SectorBackgroundCatalog.DataOverrideForLocalProbes = null;
        SectorBackgroundCatalog.SharedRootOverrideForLocalProbes = null;

        ReportTexture();
        ReportTexelDensity();

        PackedScene scene = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn");
        _screen = scene.Instantiate<PostLoginScreen>();
        // A file of its own, so this check never reads or overwrites what the game has saved.
        _screen.SettingsFilePath = "user://backdrop_sharpness_check.cfg";
        Root.AddChild(_screen);
    }

    private void ReportTexture()
    {
        SectorBackground? background = SectorBackgroundCatalog.Background(_sector);
        if (background is null || !SectorBackgroundCatalog.TryLoadBackdrop(background.Backdrop, out var levels, out var arrangement))
        {
            Console.WriteLine($"TEXTURE {SectorTopology.Label(_sector)}: nessun Layer 1, tinta di riserva");
            return;
        }

        // Width and height of the first level, multiplied by the grid arrangement, give the full
        // picture size. For example, a 2x2 grid of 4096-pixel tiles is 8192x8192.
        var texture = levels[0];
        var image = texture.GetImage();
        Console.WriteLine(
            $"TEXTURE {SectorTopology.Label(_sector)}: griglia {arrangement.X}x{arrangement.Y}, " +
            $"riquadro {texture.GetWidth()}x{texture.GetHeight()}, " +
            $"immagine {texture.GetWidth() * arrangement.X}x{texture.GetHeight() * arrangement.Y}, " +
            $"classe {texture.GetClass()}, formato {image?.GetFormat()}, compressa {image?.IsCompressed()}, " +
            $"mipmap {image?.HasMipmaps()} ({image?.GetMipmapCount()} livelli), " +
            $"da res:// {texture.ResourcePath.StartsWith("res://", StringComparison.Ordinal)}");
    }

    private void ReportTexelDensity()
    {
        SectorBackground? background = SectorBackgroundCatalog.Background(_sector);
        if (background is null)
        {
            return;
        }

        var layout = SectorParallaxBackground.LayoutOf(background.Backdrop);
        float anchorWidth = background.Backdrop.ImageWidth;
        Console.WriteLine(
            $"LAYOUT: piano {layout.PlaneSize.X:0.0}x{layout.PlaneSize.Y:0.0} unità, " +
            $"parallasse {layout.Parallax.X:0.#####}, immagine dichiarata {background.Backdrop.ImageWidth}x{background.Backdrop.ImageHeight}");

        // What the picture does on a 16:9 screen at three zoom levels.
        foreach (float zoom in new[] { 18f, 36f, 45f })
        {
            // World extent across a 16:9 view, for example 36 × 16/9 = 64 units. Dividing it by
            // the scaled plane width gives the visible share of the artwork. Multiplying that
            // share by anchorWidth gives the texels on screen, x. With an illustrative plane of
            // 128 units and 8192 texels, x is 4096, and at 2560 pixels that is 0.62 pixels per
            // texel.
            float viewportHeight = zoom * 16f / 9f;
            string line = $"DENSITÀ zoom {zoom}:";
            foreach (float width in new[] { 1920f, 2560f, 3840f })
            {
                float scale = SectorParallaxBackground.PlaneScale(layout, zoom, 16f / 9f, width, anchorWidth);
                float planeWidth = layout.PlaneSize.X * scale;
                float x = viewportHeight / planeWidth * anchorWidth;
                line += $" a {width:0} vista {viewportHeight / planeWidth * 100f:0.0}%, {width / x:0.00} pixel per texel;";
            }

            Console.WriteLine(line);
        }
    }

    /// <summary>
    /// Any exception in Step prints a FAIL line and quits with code 1. Returning true ends the main
    /// loop.
    /// </summary>
    public override bool _Process(double delta)
    {
        try
        {
            return Step();
        }
        catch (Exception error)
        {
            Console.WriteLine($"FAIL backdrop sharpness: {error.Message}");
            Quit(1);
            return true;
        }
    }

    /// <summary>
    /// Returns false to keep running. Stage 0 resizes the window on frame 2 and measures the
    /// post-login screen on frame 6, four frames after the resize.
    /// </summary>
    private bool Step()
    {
        _frames++;

        switch (_stage)
        {
            case 0:
                if (_frames == 2)
                {
                    Root.Size = _window;
                    return false;
                }

                if (_frames == 6)
                {
                    // This check covers the high desktop resolution. Measuring the tile at
                    // one thousand pixels wide says nothing about what the player sees.
                    var world = _screen.GetNode<SubViewport>("WorldPreview/WorldViewport");
                    var container = _screen.GetNode<SubViewportContainer>("WorldPreview");
                    Console.WriteLine(
                        $"VIEWPORT: finestra {Root.Size.X}x{Root.Size.Y}, " +
                        $"base {Root.ContentScaleSize.X}x{Root.ContentScaleSize.Y} ({Root.ContentScaleMode}), " +
                        $"contenitore {container.Size.X:0}x{container.Size.Y:0}, " +
                        $"SubViewport del mondo {world.Size.X}x{world.Size.Y}, " +
                        $"ingrandito {Root.Size.X / (float)world.Size.X:0.00}x");
                    // One pixel of slack per axis, so a 2559x1439 world still passes in a
                    // 2560x1440 window.
                    Check(world.Size.X >= Root.Size.X - 1 && world.Size.Y >= Root.Size.Y - 1,
                        $"il mondo si disegna a {world.Size.X}x{world.Size.Y} e viene stirato " +
                        $"su {Root.Size.X}x{Root.Size.Y}");

                    // The world is meant to cover the whole screen.
                    var rect = container.GetGlobalRect();
                    Console.WriteLine($"RETTANGOLO del mondo: {rect.Position} {rect.Size}, schermata {_screen.Size}");
                    // The container must start at the origin and match the screen size to within
                    // half a pixel of distance.
                    Check(rect.Position.IsEqualApprox(Vector2.Zero) && rect.Size.DistanceTo(_screen.Size) < 0.5f,
                        $"il mondo copre {rect} invece di {_screen.Size}");

                    // The screen is freed before the capture scene is built, so the window capture
                    // holds only the bare backdrop.
                    _screen.QueueFree();
                    _screen = null!;

                    BuildCaptureScene();
                    _stage = 1;
                    // Restarts the count so that the capture happens 30 frames after
                    // BuildCaptureScene.
                    _frames = 0;
                    return false;
                }
                break;
            case 1:
                if (_frames == 30)
                {
                    Capture();
                    // The exit code reflects every Check made in either stage, including the ones
                    // made inside Capture.
                    Quit(_failed ? 1 : 0);
                    return true;
                }

                break;
        }

        // Before the capture, each stage-1 frame re-aims the camera. In the non-stretched mode, it
        // also re-fits the container to the holder at the root's pixel scale.
        if (_stage == 1 && _camera is not null)
        {
            PlanarWorldCamera.Follow(_camera, HomeTarget);
            if (!_stretched)
            {
                WorldViewportPixels.Fit(_container, _holder.Size, WorldViewportPixels.PixelScale(Root));
            }
        }

        return false;
    }

    private void BuildCaptureScene()
    {
        // With Stretch on, the SubViewport takes its size from the container. In the top-left
        // mode, that size comes from WorldViewportPixels.Fit.
        _container = new SubViewportContainer
        {
            Stretch = true,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _container.SetAnchorsPreset(_stretched ? Control.LayoutPreset.FullRect : Control.LayoutPreset.TopLeft);

        _holder = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        Root.AddChild(_holder);
        _holder.AddChild(_container);

        // A separate 3D world keeps this scene apart from the root's world. Always-update renders
        // it on every frame, ready for the capture.
        _viewport = new SubViewport { OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        _container.AddChild(_viewport);

        var worldRoot = new Node3D { Name = "WorldRoot" };
        _viewport.AddChild(worldRoot);

        _camera = new Camera3D { Name = "PreviewCamera", Current = true };
        PlanarWorldCamera.Configure(_camera);
        worldRoot.AddChild(_camera);

        _background = new SectorParallaxBackground { Name = "SectorParallaxBackground" };
        worldRoot.AddChild(_background);
        _background.LoadSectorTheme(_sector);
        // The zoom is applied as the camera size after the theme has loaded.
        _camera.Size = _zoom;

        if (_onlyBackdrop)
        {
            // The meshes drawn over the backdrop are hidden, so whatever is left is the
            // Layer 1 artwork and nothing else.
            foreach (Node child in _background.GetChildren())
            {
                if (child is MeshInstance3D specimen)
                {
                    specimen.Visible = false;
                }
            }
        }
    }

    private void Capture()
    {
        // Reads the window's composited texture, so any stretching between the SubViewport and the
        // screen is part of what gets scored.
        Image image = Root.GetTexture().GetImage();
        Console.WriteLine($"CATTURA: {image.GetWidth()}x{image.GetHeight()}, SubViewport {_viewport.Size.X}x{_viewport.Size.Y}");

        double detailAll = Detail(image);
        Console.WriteLine($"DETTAGLIO {SectorTopology.Label(_sector)} zoom {_zoom}: {detailAll:0.0000} " +
                          $"(gradiente medio di luminanza, più alto = più nitido)");

        if (_background.HasSectorArtwork)
        {
            // How many texels of the Layer 1 artwork fall on each pixel, from the camera and
            // the viewport.
            SectorBackgroundCatalog.TryLoadBackdrop(
                SectorBackgroundCatalog.Background(_sector)!.Backdrop, out var layers, out var arrangement);
            float artworkWidth = layers[0].GetWidth() * arrangement.X;
            float planeWidth = _background.Layout.PlaneSize.X * _background.BackdropNode.Scale.X;
            // Camera size times aspect ratio gives the world width in view. For example, 36 at
            // 2560x1440 is 64 units. On an illustrative 128-unit plane with 8192 texels of
            // artwork, that is 4096 texels over 2560 pixels, or 1.6 texels per pixel.
            float viewportWorldWidth = _camera.Size * _viewport.Size.X / _viewport.Size.Y;
            float texelPerPixel = viewportWorldWidth / planeWidth * artworkWidth / _viewport.Size.X;
            Console.WriteLine(
                $"SCALA {SectorTopology.Label(_sector)} zoom {_zoom}: vista {viewportWorldWidth / planeWidth * 100f:0.0}% " +
                $"del Layer 1, {texelPerPixel:0.000} texel per pixel ({1f / texelPerPixel:0.00} pixel per texel)");
        }

        // A score of zero means there is no luminance change anywhere, as in a flat fill, so it
        // counts as an empty capture.
        Check(detailAll > 0.0, "cattura vuota");

        if (string.IsNullOrEmpty(_output))
        {
            return;
        }

        DirAccess.MakeDirRecursiveAbsolute(_output);
        string path = Path.Combine(_output, $"{Name}.png");
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        Console.WriteLine($"CAPTURE {path}");

        // Native pixels around the middle, for magnifying without resampling anything.
        int side = Math.Min(640, Math.Min(image.GetWidth(), image.GetHeight()));
        Image crop = image.GetRegion(new Rect2I(
            (image.GetWidth() - side) / 2, (image.GetHeight() - side) / 2, side, side));
        string cropPath = Path.Combine(_output, $"{Name}-crop.png");
        Check(crop.SavePng(cropPath) == Error.Ok, "ritaglio non salvato");
        Console.WriteLine($"CAPTURE {cropPath}");

        // Printed only on this path, so a run without an output folder never prints PASS, even
        // when it exits with code 0.
        if (!_failed)
        {
            Console.WriteLine("PASS backdrop sharpness");
        }
    }

    /// <summary>
    /// Encodes sector, zoom without decimals, window width, layer-1 mode, stretch, filter and tag.
    /// An example is "backdrop-&lt;label&gt;-z36-2560-layer1-stretched-bilinear-a".
    /// </summary>
    private string Name =>
        $"backdrop-{SectorTopology.Label(_sector)}-z{_zoom:0}-{_window.X}" +
        (_onlyBackdrop ? "-layer1" : string.Empty) +
        Suffix + _tag;

    private string Suffix =>
        (_stretched ? "-stretched" : string.Empty) +
        (SectorParallaxBackground.BicubicBackdropForProbes ? string.Empty : "-bilinear");

    /// <summary>
    /// Mean gradient of luminance. Smearing and resampling flatten it, so a loss of sharpness
    /// is a drop in this number even when no pixel is obviously blurred.
    /// </summary>
    private static double Detail(Image image)
    {
        int width = image.GetWidth();
        int height = image.GetHeight();
        // Luminance is read once into a flat row-major array, so the gradient pass indexes floats
        // instead of calling GetPixel five times per pixel.
        var luminance = new float[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                luminance[(y * width) + x] = image.GetPixel(x, y).Luminance;
            }
        }

        double sum = 0;
        long count = 0;
        // Central differences skip the border pixels, so an image narrower or shorter than three
        // pixels gives a count of zero and a score of 0.
        for (int y = 1; y < height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                float dx = luminance[(y * width) + x + 1] - luminance[(y * width) + x - 1];
                float dy = luminance[((y + 1) * width) + x] - luminance[((y - 1) * width) + x];
                // Halved because each central difference spans two pixels. A horizontal step from
                // 0.2 to 0.6 with flat vertical neighbours gives dx = 0.4 and contributes 0.2.
                sum += Math.Sqrt((dx * dx) + (dy * dy)) * 0.5;
                count++;
            }
        }

        return count > 0 ? sum / count : 0;
    }
}
