/*
 * A headless Godot scene-tree script that builds a small lit scene with two Spaceball balls, one
 * idle and one pushed by FactionId.Two, then drives their spin and hit sparks frame by frame and
 * asserts on effect state and rendered pixels. _Process counts frames and uses its switch as a
 * timeline, and some cases rewind _frames while _sparkClock sums delta so that a step waits real
 * time. Any failed Check throws, which the catch turns into a FAIL line and exit code 1. Reaching
 * the last step prints PASS and quits with code 0.
 */
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using System;

namespace TorvaRia.Client.Tests;

/// <summary>Game-size check for the Spaceball ball: spin, faction colour and hit sparks.</summary>
public partial class SpaceballBallCheck : SceneTree
{
    private Camera3D _camera = null!;
    private MeshInstance3D _idle = null!;
    private MeshInstance3D _pushed = null!;
    private SpaceballBallFx _idleFx = null!;
    private SpaceballBallFx _pushedFx = null!;
    private int _frames;
    private float _startAngle;
    private double _sparkClock;

    private static readonly Vector3 IdleAt = new(-6f, 0f, 0f);
    private static readonly Vector3 PushedAt = new(6f, 0f, 0f);
    private static readonly Vector3 Shooter = new(-20f, 0f, 4f);

    /// <summary>
    /// Replaces the NetworkService autoload setting with an empty Variant before the tree starts.
    /// </summary>
    public SpaceballBallCheck() => ProjectSettings.SetSetting("autoload/NetworkService", new Variant());

    /// <summary>
    /// Create is queued to run later instead of running inside _Initialize. Until it runs, the null
    /// guard in _Process skips every frame.
    /// </summary>
    public override void _Initialize() => Callable.From(Create).CallDeferred();

    private void Create()
    {
        // A fixed 960x540 viewport, with a matching content scale, gives a known resolution to the
        // pixel offsets and patch sizes used by CheckColours and CheckSparkSide.
        Root.Size = new Vector2I(960, 540);
        Root.ContentScaleSize = Root.Size;
        // This clear colour must match the floor colour in CheckColours, which tests that each
        // ball stands out from the background.
        RenderingServer.SetDefaultClearColor(new Color(0.02f, 0.03f, 0.05f, 1f));
        Node3D world = new();
        Root.AddChild(world);
        _camera = new Camera3D { Current = true };
        world.AddChild(_camera);
        PlanarWorldCamera.Configure(_camera);
        PlanarWorldCamera.Follow(_camera, Vector3.Zero);

        var light = new DirectionalLight3D();
        world.AddChild(light);
        WorldLighting.Apply(light);
        var environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.ClearColor };
        WorldLighting.Apply(environment);
        world.AddChild(new WorldEnvironment { Environment = environment });

        // Both balls use the scale ShipVisualScale gives the standard spaceball, so the check runs
        // at game size.
        float scale = ShipVisualScale.Alien("spaceball", NpcVariant.Standard);
        _idle = Ball(world, IdleAt, scale, FactionId.None);
        // The ball with FactionId.None is the idle one. The FactionId.Two ball is the pushed one,
        // and CheckColours expects it to be bluer.
        _pushed = Ball(world, PushedAt, scale, FactionId.Two);

        _idleFx = new SpaceballBallFx();
        _pushedFx = new SpaceballBallFx();
        world.AddChild(_idleFx);
        world.AddChild(_pushedFx);
    }

    private static MeshInstance3D Ball(Node3D world, Vector3 at, float scale, FactionId pushing)
    {
        MeshInstance3D ball = new() { Mesh = SpaceballVisuals.Mesh, Position = at, Scale = Vector3.One * scale };
        world.AddChild(ball);
        SpaceballVisuals.ApplyFaction(ball, pushing);
        return ball;
    }

    public override bool _Process(double delta)
    {
        // Returning false keeps the tree running. Before Create has run, the fields are still
        // null.
        if (_idleFx == null) return false;
        try
        {
            _frames++;
            // Spin returns the rotation for this frame. The flag tells the effect whether its ball
            // is pushed.
            _idle.Rotation = _idleFx.Spin(delta, false);
            _pushed.Rotation = _pushedFx.Spin(delta, true);
            switch (_frames)
            {
                case 4:
                    // Records the pushed ball's angle so that frame 40 can prove it has turned
                    // since.
                    _startAngle = _pushed.Rotation.Y;
                    _sparkClock = 0;
                    break;
                case 39:
                    _sparkClock += delta;
                    // Rewinding to 38 makes the next increment land on 39 again. Case 39 therefore
                    // repeats until a full second of delta has passed, which is about 60 frames at
                    // 60 fps, and only then is case 40 reached.
                    if (_sparkClock < 1.0) _frames = 38;
                    break;
                case 40:
                    Check(!Mathf.IsEqualApprox(_pushed.Rotation.Y, _startAngle), "la palla spinta non gira");
                    // The idle ball must turn at about 0.45 per second, and the pushed ball at
                    // more than 0.5 above that.
                    Check(_pushedFx.TurnsPerSecond > _idleFx.TurnsPerSecond + 0.5f
                        && Mathf.IsEqualApprox(_idleFx.TurnsPerSecond, 0.45f),
                        $"giri al secondo: ferma {_idleFx.TurnsPerSecond}, spinta {_pushedFx.TurnsPerSecond}");
                    CheckColours();
                    Capture("ball-game-size.png");
                    // A burst far outside the view must report false. The two bursts at the ball
                    // must report true; the second has its shooter moved 10 units along negative
                    // Z.
                    Check(!_pushedFx.Burst(new Vector3(500, 0, 500), Shooter, 2.9f), "scintille fuori dalla camera");
                    Check(_pushedFx.Burst(_pushed.Position, Shooter, PostLoginScreen.ShipHitRadius(_pushed))
                        && _pushedFx.Burst(_pushed.Position, Shooter + new Vector3(0, 0, -10), PostLoginScreen.ShipHitRadius(_pushed)),
                        "scintille non partite");
                    // The idle ball gets a burst too, but its result is not checked. Frame 46
                    // still expects its effect node to have stopped processing.
                    _idleFx.Burst(_idle.Position, _idle.Position + new Vector3(0, 0, 10), PostLoginScreen.ShipHitRadius(_idle));
                    _sparkClock = 0;
                    break;
                case 43:
                    _sparkClock += delta;
                    // This is the same rewind loop as case 39, holding for 0.08 seconds.
                    if (_sparkClock < 0.08) _frames = 42;
                    break;
                case 44:
                    // After that short wait, both pushed bursts must still be alive and the node
                    // must still be processing.
                    Check(_pushedFx.ActiveBursts == 2 && _pushedFx.IsProcessing(), "scintille spente troppo presto");
                    CheckSparkSide();
                    Capture("ball-sparks-game-size.png");
                    _sparkClock = 0;
                    break;
                case 45:
                    _sparkClock += delta;
                    // This step waits another 0.8 seconds, after which every burst must be gone
                    // and both effect nodes idle.
                    if (_sparkClock < 0.8) _frames = 44;
                    break;
                case 46:
                    Check(_pushedFx.ActiveBursts == 0 && !_pushedFx.IsProcessing() && !_idleFx.IsProcessing(),
                        "le scintille restano accese o il nodo lavora a vuoto");
                    // Jumping to 80 puts the idle zoom capture at frame 86, six frames after the
                    // camera change. The pushed zoom capture then comes six frames after the
                    // camera moves to PushedAt.
                    _frames = 80;
                    _camera.Size = 9f;
                    PlanarWorldCamera.Follow(_camera, IdleAt);
                    break;
                case 86:
                    Capture("ball-zoom-idle.png");
                    PlanarWorldCamera.Follow(_camera, PushedAt);
                    break;
                case 92:
                    Capture("ball-zoom-aegis.png");
                    _pushedFx.Burst(_pushed.Position, Shooter, PostLoginScreen.ShipHitRadius(_pushed));
                    _sparkClock = 0;
                    break;
                case 94:
                    _sparkClock += delta;
                    // This holds for 0.1 seconds so the last capture shows sparks from the burst
                    // fired at frame 92.
                    if (_sparkClock < 0.1) _frames = 93;
                    break;
                case 95:
                    Capture("ball-zoom-sparks.png");
                    GD.Print("PASS spaceball ball: palla meccanica con artigli alla luce del gioco, "
                        + "ferma bianca e spinta del colore della fazione, gira piano da ferma e "
                        + "veloce spinta, scintille sul lato di chi spara che si spengono da sole, "
                        + "niente scintille fuori dalla camera");
                    Quit();
                    break;
            }
        }
        catch (Exception error)
        {
            // Exit code 1 marks the run as failed.
            GD.PrintErr($"FAIL spaceball ball: {error.Message}");
            Quit(1);
        }
        return false;
    }

    /// <summary>The pushed one leans Aegis-blue against the still one white.</summary>
    private void CheckColours()
    {
        using Image image = GetRoot().GetTexture().GetImage();
        var floor = new Color(0.02f, 0.03f, 0.05f, 1f);
        // UnprojectPosition gives the screen pixel under each ball's centre. Half 14 averages a
        // 29x29 patch around it.
        Color idle = Average(image, _camera.UnprojectPosition(_idle.GlobalPosition), 14);
        Color spun = Average(image, _camera.UnprojectPosition(_pushed.GlobalPosition), 14);
        // Distance sums the absolute differences of three channels. A patch matching the floor
        // would score near 0, and each ball must exceed 0.15.
        Check(Distance(idle, floor) > 0.15f && Distance(spun, floor) > 0.15f, $"palla invisibile: {idle}, {spun}");
        // Blue minus red tells them apart: small for white, well above for an Aegis ball.
        Check(spun.B - spun.R > idle.B - idle.R + 0.02f, $"la palla spinta da Aegis non tende all'azzurro: {spun} contro {idle}");
    }

    /// <summary>Sparks come off the shooter's side, so the bright read over a small patch just
    /// left of the ball and the same patch just right of it has to favour the left.</summary>
    private void CheckSparkSide()
    {
        using Image image = GetRoot().GetTexture().GetImage();
        Vector2 centre = _camera.UnprojectPosition(_pushed.GlobalPosition);
        // Each patch is 37x37 pixels and sits 55 pixels beside the ball's screen centre.
        float left = Brightness(image, centre + new Vector2(-55, 0), 18);
        float right = Brightness(image, centre + new Vector2(55, 0), 18);
        Check(left > right + 0.02f, $"scintille non dal lato del colpo: sinistra {left}, destra {right}");
    }

    private static Color Average(Image image, Vector2 centre, int half)
    {
        float r = 0, g = 0, b = 0;
        int n = 0;
        for (int y = -half; y <= half; y++)
            for (int x = -half; x <= half; x++)
            {
                int px = (int)centre.X + x, py = (int)centre.Y + y;
                // Pixels outside the image are skipped. If none are left, the result is black.
                if (px < 0 || py < 0 || px >= image.GetWidth() || py >= image.GetHeight()) continue;
                Color c = image.GetPixel(px, py);
                r += c.R; g += c.G; b += c.B; n++;
            }
        return n == 0 ? Colors.Black : new Color(r / n, g / n, b / n);
    }

    private static float Brightness(Image image, Vector2 centre, int half)
    {
        Color c = Average(image, centre, half);
        // Brightness is the plain mean of the three averaged channels.
        return (c.R + c.G + c.B) / 3f;
    }

    private static float Distance(Color a, Color b) =>
        Mathf.Abs(a.R - b.R) + Mathf.Abs(a.G - b.G) + Mathf.Abs(a.B - b.B);

    private void Capture(string name)
    {
        string[] args = OS.GetCmdlineUserArgs();
        // Screenshots are saved only when exactly one user argument is given; it names the output
        // folder.
        if (args.Length != 1) return;
        System.IO.Directory.CreateDirectory(args[0]);
        using Image image = GetRoot().GetTexture().GetImage();
        string path = System.IO.Path.Combine(args[0], name);
        // A failed save throws like any other Check, so it fails the whole run.
        Check(image.SavePng(path) == Godot.Error.Ok, "cattura non salvata");
        GD.Print($"CAPTURE {path}");
    }

    private static void Check(bool condition, string message)
    {
        // The thrown message reaches the catch in _Process and is printed after FAIL.
        if (!condition) throw new InvalidOperationException(message);
    }
}
