/*
 * Runs a headless scene check of the alien laser beams and exits with code 0 on success or 1 on
 * the first failed condition. Run builds a world with a camera, a light, a Dart ship at the origin
 * and four aliens facing it. It then drives AlienLaserBeams through start, refresh, restart, pool
 * limit, missing target, expiry and Clear, checking the state after each step. With exactly one
 * user argument, which names a directory, the beams are restarted and _Process refreshes them
 * every frame. On the twentieth frame a PNG of the viewport is saved and the program quits.
 */
using System;
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>Giro CLI 3D: raggi alieno, pool limitato, scadenza e pulizia.</summary>
public partial class AlienLaserBeamCheck : SceneTree
{
    /// <summary>
    /// Each shooter sits a few units from the origin on the XZ plane, so every offset toward the
    /// Dart at the origin is non-zero and can be normalized.
    /// </summary>
    private static readonly (string Model, Vector3 Position)[] Shooters =
    [
        ("stalker", new Vector3(-7, 0, -4)),
        ("wasp", new Vector3(7, 0, -5)),
        ("crusher", new Vector3(-8, 0, 6)),
        ("goliath_beetle", new Vector3(9, 0, 6))
    ];

    private Node3D _world = null!;
    private Camera3D _camera = null!;
    private AlienLaserBeams _beams = null!;
    private MeshInstance3D[] _aliens = [];
    private Node3D _dart = null!;
    /// <summary>
    /// Null unless exactly one user argument was given; null means quit right after the checks,
    /// without a capture.
    /// </summary>
    private string? _directory;
    /// <summary>
    /// Stays zero until capture mode begins, which keeps _Process idle.
    /// </summary>
    private ulong _start;
    private int _frames;

    public AlienLaserBeamCheck()
    {
        // Replaces the NetworkService autoload setting with an empty Variant before the tree
        // initializes.
        ProjectSettings.SetSetting("autoload/NetworkService", default(Variant));
    }

    /// <summary>
    /// Deferred so Run executes once the tree and Root are ready to take children.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    private static void Check(bool condition, string message)
    {
        // Any failure throws, and the catch in Run turns it into a FAIL line and exit code 1.
        if (!condition) throw new InvalidOperationException(message);
    }

    private void Run()
    {
        try
        {
            var args = OS.GetCmdlineUserArgs();
            _directory = args.Length == 1 ? args[0] : null;
            _world = new Node3D();
            Root.AddChild(_world);
            _camera = new Camera3D { Current = true };
            _world.AddChild(_camera);
            PlanarWorldCamera.Configure(_camera);
            _camera.Size = 24f;
            PlanarWorldCamera.Follow(_camera, Vector3.Zero);
            _world.AddChild(new DirectionalLight3D { Transform = (Transform3D)GD.StrToVar(
                "Transform3D(0.87758255, 0.3088544, -0.36668488, 0, 0.7648422, 0.64421767, 0.47942555, -0.56535417, 0.6712122, 0, 0, 0)") });
            _dart = new MeshInstance3D
            {
                Mesh = ModelCatalog.LoadMesh("Ships/Dart/Dart.glb")!,
                Scale = Vector3.One * ShipVisualScale.Player(ShipType.Dart),
                Rotation = new Vector3(0f, -Mathf.Pi * 0.5f
                    + ModelCatalog.YawCorrection("Ships/Dart/Dart.glb"), 0f)
            };
            _world.AddChild(_dart);
            _beams = new AlienLaserBeams(_world, null);
            _aliens = new MeshInstance3D[Shooters.Length];
            for (var index = 0; index < Shooters.Length; index++)
            {
                var (model, position) = Shooters[index];
                var mesh = ModelCatalog.LoadMesh(ModelCatalog.Alien(model));
                Check(mesh is not null, "modello " + model + " assente");
                var alien = new MeshInstance3D
                {
                    Mesh = mesh!,
                    Position = position,
                    Scale = Vector3.One * ShipVisualScale.Alien(model, NpcVariant.Standard)
                };
                _world.AddChild(alien);
                // The Dart sits at the origin, so the offset is the direction from the alien to
                // its target.
                var offset = _dart.Position - position;
                PostLoginScreen.UpdateVisualFacing(alien,
                    new System.Numerics.Vector3(offset.X, 0f, offset.Z),
                    10d,
                    Single.Pi * 0.5f);
                _aliens[index] = alien;
                var muzzle = LaserVolley.NoseMount(mesh!.GetAabb(), noseAtPositiveX: true);
                var tip = alien.ToGlobal(muzzle);
                var center = alien.ToGlobal(mesh.GetAabb().GetCenter());
                var radius = mesh.GetAabb().Size.X * alien.Scale.X * 0.5f;
                var start = new Vector3(tip.X, 0f, tip.Z);
                var muzzleCenter = new Vector3(center.X, 0f, center.Z);
                var toward = (start - muzzleCenter).Normalized();
                // The tip, flattened to Y = 0, must point at the Dart within a dot product of
                // 0.99. It must also lie half the scaled AABB width from the mesh centre, within
                // 0.05.
                Check(toward.Dot(offset.Normalized()) > 0.99f
                        && Mathf.Abs(start.DistanceTo(muzzleCenter) - radius) < 0.05f,
                    model + ": la punta non è verso il bersaglio");
                // Beam ids are index + 1 (1 to 4), so each later Refresh and TryGetTarget call can
                // address one alien by its id.
                Check(_beams.Start((uint)(index + 1), 7, muzzle, 1000),
                    model + ": raggio non partito");
            }
            Check(_beams.ActiveCount == Shooters.Length, "un raggio per alieno");
            for (var index = 0; index < _aliens.Length; index++)
                _beams.Refresh((uint)(index + 1), _aliens[index], _dart, 1050);
            foreach (var child in _world.GetChildren())
                if (child is LaserVolley beam && beam.Visible)
                {
                    // Each visible beam must start within 0.01 of some alien's nose mount.
                    var origin = beam.GetNode<MeshInstance3D>("Muzzle0").GlobalPosition;
                    var matches = false;
                    foreach (var alien in _aliens)
                        matches |= origin.DistanceTo(alien.ToGlobal(
                            LaserVolley.NoseMount(alien.Mesh.GetAabb(), noseAtPositiveX: true))) < 0.01f;
                    Check(matches, "raggio non partito dalla punta");
                    Check(beam.GetChildCount() == 4, "un solo cannone per il raggio dell'alieno");
                }
            // Restarting id 1 must reuse its beam, so the active count stays at four.
            Check(_beams.Start(1, 7, Vector3.Zero, 1100) && _beams.ActiveCount == Shooters.Length,
                "il secondo colpo deve riusare il raggio");
            var accepted = Shooters.Length;
            for (uint id = 100; id < 120; id++)
                if (_beams.Start(id, 7, Vector3.Zero, 1100)) accepted++;
            // Twenty new ids are tried with four beams already active. Only four more may be
            // accepted, which caps the pool at eight.
            Check(accepted == 8, "pool non limitato: " + accepted);
            for (uint id = 100; id < 120; id++) _beams.Stop(id);
            // A refresh with a null target must leave beam 2 without a target.
            _beams.Refresh(2, _aliens[1], null, 1150);
            Check(!_beams.TryGetTarget(2, out _), "raggio acceso senza bersaglio");
            // Beam 3 started at 1000. By 1240, 240 ms later, it must have expired, so no target is
            // reported.
            _beams.Refresh(3, _aliens[2], _dart, 1240);
            Check(!_beams.TryGetTarget(3, out _), "raggio non scaduto");
            _beams.Clear();
            Check(_beams.ActiveCount == 0, "Clear lascia raggi accesi");
            var shown = 0;
            foreach (var child in _world.GetChildren())
                if (child is LaserVolley beam && beam.Visible) shown++;
            Check(shown == 0, "raggi resi ancora visibili");
            // Not reached if any Check above threw.
            GD.Print("PASS AlienLaserBeamCheck: red beam from the Tripo tip " +
                "toward the target, one per alien, bounded own pool, restart, " +
                "expiry, no target and clear");
            if (_directory is null)
            {
                Quit(0);
                return;
            }
            _start = Time.GetTicksMsec();
            // Capture mode restarts every beam at the current tick, so the frames drawn afterwards
            // show all four.
            for (var index = 0; index < _aliens.Length; index++)
                _beams.Start((uint)(index + 1), 7,
                    LaserVolley.NoseMount(_aliens[index].Mesh.GetAabb(),
                        noseAtPositiveX: true), _start);
        }
        catch (Exception exception)
        {
            GD.PrintErr("FAIL AlienLaserBeamCheck: " + exception.Message);
            Quit(1);
        }
    }

    public override bool _Process(double delta)
    {
        if (_directory is null || _start == 0) return false;
        // Every frame refreshes at the same time, 120 ms after the start, so the beams never age
        // however long real frames take.
        var now = _start + 120ul;
        for (var index = 0; index < _aliens.Length; index++)
            _beams.Refresh((uint)(index + 1), _aliens[index], _dart, now);
        // _frames keeps counting after 20, so Capture runs only once. Returning false keeps the
        // main loop running until Capture calls Quit.
        if (++_frames == 20) Capture();
        return false;
    }

    private async void Capture()
    {
        // Waits until the frame has been drawn, so the viewport texture holds rendered beams.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using var image = Root.GetTexture().GetImage();
        var path = System.IO.Path.Combine(_directory!, "alien-lasers.png");
        var error = image.SavePng(path);
        GD.Print("ALIEN LASER CAPTURE " + error + " " + path);
        // The exit code reflects only whether saving the PNG succeeded.
        Quit(error == Error.Ok ? 0 : 1);
    }
}
