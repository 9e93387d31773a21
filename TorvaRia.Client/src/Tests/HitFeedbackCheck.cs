/*
 * Runs offline checks of hit flashes and alien laser beams as a Godot SceneTree main loop, with
 * optional screenshots. The constructor clears the NetworkService autoload entry, and _Initialize
 * defers Run, which builds a shared scene under _world and runs four check groups whose Check
 * calls throw on the first failed condition. The check groups print PASS and exit with 0, or print
 * FAIL and exit with 1. Given exactly one user argument as a directory, Run instead poses a
 * hit-flash scene and leaves the rest to _Process. _Process waits 20 frames per pose, then Capture
 * saves hit-flash.png, switches to the miss-beam pose, saves miss-beam.png and quits.
 */
using System;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>Controllo offline del feedback dei colpi e dei raggi del mondo.
/// Il lampo è una schiarita breve e parziale che non tocca materiale e velo
/// del modello, anche sui giocatori remoti; il mancato è disegnato come il
/// colpo a segno, con lo stesso tipo di lampo e lo stesso impatto, e il
/// raggio alieno del mancato arriva sul bersaglio.</summary>
public partial class HitFeedbackCheck : SceneTree
{
    /// <summary>
    /// Parent of every node the checks create; VisibleBeam and PoseMissCapture scan its direct
    /// children.
    /// </summary>
    private Node3D _world = null!;
    private Camera3D _camera = null!;
    /// <summary>
    /// Screenshot directory, non-null only when exactly one user argument is given; null means
    /// checks only.
    /// </summary>
    private string? _directory;
    /// <summary>
    /// Frames counted since the current pose began; Capture resets it before the second pose.
    /// </summary>
    private int _frames;
    /// <summary>
    /// 0 means no capture is pending, 1 means the hit-flash pose is waiting, 2 means the miss-beam
    /// pose is waiting.
    /// </summary>
    private int _stage;
    /// <summary>
    /// Run by _Process every frame before counting: null for the static flash pose, a beam refresh
    /// for the miss pose.
    /// </summary>
    private Action? _pose;

    /// <summary>
    /// Clears the NetworkService autoload entry with an empty Variant in the constructor, before
    /// the tree initializes.
    /// </summary>
    public HitFeedbackCheck() => ProjectSettings.SetSetting("autoload/NetworkService", default);

    /// <summary>
    /// Defers Run to the first idle point after initialization instead of running it inside
    /// _Initialize.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    /// <summary>
    /// Assertion helper: a false condition throws, and Run's catch turns the message into a FAIL
    /// line and exit code 1.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    private void Run()
    {
        try
        {
            string[] args = OS.GetCmdlineUserArgs();
            // For example, the arguments ["shots"] give "shots"; no arguments or two arguments
            // give null and no captures.
            _directory = args.Length == 1 ? args[0] : null;

            // Must come first: Alien, VisibleBeam and the capture poses all add to or read _world.
            BuildScene();
            CheckFlash();
            CheckHitVisual();
            CheckMissBeams();
            CheckRemotePlayerFlash();
            // The 0.28 and 100 in this message are literals that repeat CheckFlash's constants;
            // they are not read from them.
            GD.Print(
                "PASS HitFeedbackCheck: partial short hit flash (" +
                $"{0.28f:0.00} mix, {100UL} ms) keeps material and boss veil, " +
                "no build-up, also on remote players over style/veil; miss drawn like a hit: " +
                "same flash kind and impact, alien miss beam reaches the target with a hull impact");
            if (_directory is null)
            {
                Quit(0);
                return;
            }

            // Run returns here with _stage set to 1; _Process drives the captures and the final
            // Quit.
            PoseFlashCapture();
        }
        catch (Exception exception)
        {
            GD.PrintErr($"FAIL HitFeedbackCheck: {exception.Message}");
            Quit(1);
        }
    }

    private void BuildScene()
    {
        _world = new Node3D();
        Root.AddChild(_world);
        _camera = new Camera3D { Current = true };
        _world.AddChild(_camera);
        PlanarWorldCamera.Configure(_camera);
        _camera.Size = 22f;
        PlanarWorldCamera.Follow(_camera, Vector3.Zero);
        _world.AddChild(new DirectionalLight3D
        {
            Transform = (Transform3D)GD.StrToVar(
                "Transform3D(0.87758255, 0.3088544, -0.36668488, 0, 0.7648422, 0.64421767, " +
                "0.47942555, -0.56535417, 0.6712122, 0, 0, 0)"),
        });
    }

    private MeshInstance3D Alien(string id, Vector3 position)
    {
        Mesh? mesh = ModelCatalog.LoadMesh(ModelCatalog.Alien(id));
        Check(mesh is not null, "modello " + id + " assente");
        MeshInstance3D instance = new() { Mesh = mesh, Position = position };
        instance.Scale = Vector3.One * ShipVisualScale.Alien(id, NpcVariant.Standard);
        _world.AddChild(instance);
        return instance;
    }

    /// <summary>
    /// Checks the flash curve and that repeated, oversized flashes add one partial, transparent
    /// overlay node while the model's own override and overlay stay untouched.
    /// </summary>
    private void CheckFlash()
    {
        const ulong durationMs = 100UL;
        const float mix = 0.28f;
        Check(durationMs > 50UL && durationMs < 500UL, "lampo troppo lungo o troppo corto");
        Check(mix <= 0.3f, "lampo oltre il 30% di mescolanza");
        // Requires MixAt to give 0.28 at input 100, exactly 0 at input 0, and no more than 0.28 at
        // 10000.
        Check(
            Mathf.IsEqualApprox(NpcHitFlash.MixAt(100U), mix)
            && NpcHitFlash.MixAt(0U) == 0f
            && NpcHitFlash.MixAt(10_000U) <= mix,
            "il lampo deve partire dal picco e spegnersi a zero");
        MeshInstance3D instance = Alien("stalker", Vector3.Zero);
        StandardMaterial3D veil = new() { AlbedoColor = new Color(1f, 0f, 0f, 0.35f) };
        instance.MaterialOverlay = veil;
        // Twenty calls at three times the peak (0.84): the checks below require a single child
        // node and an alpha of at most 0.2801, so neither the node nor the strength may
        // accumulate.
        for (int step = 0; step < 20; step++)
            NpcHitFlash.Apply(instance, NpcHitFlash.MixAt(100U) * 3f, false);
        MeshInstance3D flash = NpcHitFlash.FlashOf(instance)!;
        Check(flash is not null && flash.Visible && flash.Mesh == instance.Mesh, "lampo assente");
        Check(instance.GetChildCount() == 1, "un solo nodo di lampo per alieno");
        StandardMaterial3D flashMaterial = (StandardMaterial3D)flash.MaterialOverride!;
        Check(
            flashMaterial.AlbedoColor.A <= 0.2801f
            && flashMaterial.Transparency == BaseMaterial3D.TransparencyEnum.Alpha,
            "il lampo deve essere una schiarita parziale, non una tinta piena");
        Check(
            instance.MaterialOverride is null && instance.MaterialOverlay == veil,
            "il lampo non deve toccare materiale e velo del modello");
        // With the shield flag set, even a 0.1 flash must have a red channel below 0.7.
        NpcHitFlash.Apply(instance, 0.1f, true);
        Check(
            ((StandardMaterial3D)flash.MaterialOverride!).AlbedoColor.R < 0.7f,
            "lampo dello scudo azzurro");
        NpcHitFlash.Apply(instance, 0f, false);
        Check(!flash.Visible, "lampo spento a zero");
        instance.QueueFree();
    }

    /// <summary>
    /// Pins ShieldOnly by its arguments: non-zero third value means false either way, zero third
    /// with 40 second means true, and both zero returns the first flag unchanged.
    /// </summary>
    private static void CheckHitVisual()
    {
        Check(
            !CombatHitVisual.ShieldOnly(false, 40f, 25f)
                && !CombatHitVisual.ShieldOnly(true, 40f, 25f),
            "il danno allo scafo dà il lampo dello scafo");
        Check(
            CombatHitVisual.ShieldOnly(false, 40f, 0f)
                && CombatHitVisual.ShieldOnly(true, 40f, 0f),
            "il danno al solo scudo dà il lampo dello scudo");
        // Il mancato non porta danno: tiene il tipo di lampo già noto.
        foreach (bool shielded in new[] { false, true })
        {
            bool missed = CombatHitVisual.ShieldOnly(shielded, 0f, 0f);
            Check(missed == shielded, "il mancato deve tenere il tipo di lampo già noto");
            Check(
                CombatHitVisual.Impact(missed) == CombatHitVisual.Impact(shielded)
                && CombatHitVisual.Impact(missed) != LaserImpactKind.None,
                "il mancato deve avere lo stesso impatto del colpo a segno");
        }
        Check(
            CombatHitVisual.Impact(false) == LaserImpactKind.Hull
                && CombatHitVisual.Impact(true) == LaserImpactKind.Shield,
            "impatto di scafo e scudo");
        // Un mancato dopo un colpo solo-scudo tiene lo scudo e le sue scintille.
        bool shieldHit = CombatHitVisual.ShieldOnly(false, 30f, 0f);
        Check(
            CombatHitVisual.Impact(CombatHitVisual.ShieldOnly(shieldHit, 0f, 0f))
                == LaserImpactKind.Shield,
            "mancato dopo un colpo solo-scudo: scintille dello scudo");
    }

    /// <summary>
    /// A wasp at x = -8 fires at a crusher at x = 6; the beam must draw with a hull impact, leave
    /// no impact at 120 after its start, then exactly one near the target at 235.
    /// </summary>
    private void CheckMissBeams()
    {
        MeshInstance3D shooter = Alien("wasp", new Vector3(-8f, 0f, 0f));
        MeshInstance3D target = Alien("crusher", new Vector3(6f, 0f, 0f));
        LaserImpactEffects impacts = new();
        _world.AddChild(impacts);
        AlienLaserBeams beams = new(_world, impacts);
        // The muzzle point is derived from the shooter mesh's bounding box.
        Vector3 mount = LaserVolley.NoseMount(shooter.Mesh!.GetAabb(), true);
        Check(beams.Start(1U, 7U, mount, 1000UL), "il raggio del mancato deve partire");
        beams.Refresh(1U, shooter, target, 1120UL);
        LaserVolley beam = VisibleBeam();
        Check(beam is not null, "raggio del mancato non disegnato");
        Check(
            beam.Impact == LaserImpactKind.Hull,
            "il mancato colpisce lo scafo come il colpo a segno");
        Check(
            impacts.ActiveCount == 0,
            "impatto prima che il raggio arrivi");
        beams.Refresh(1U, shooter, target, 1235UL);
        Check(
            impacts.ActiveCount == 1,
            "il mancato deve lasciare l'impatto sul bersaglio");
        // The first spawned impact node is named LaserImpact0; its position must lie within 0.35
        // of a point 0.25 above the target's origin.
        Vector3 endpoint = impacts.GetNode<Node3D>("LaserImpact0").GlobalPosition;
        Vector3 hull = target.GlobalPosition + Vector3.Up * 0.25f;
        Check(
            endpoint.DistanceTo(hull) <= 0.35f,
            $"il mancato deve arrivare sul bersaglio ({endpoint.DistanceTo(hull):0.00} dal centro)");
        // Reads the volley found earlier, so this expects the same LaserVolley node to be reused
        // for the shot started at 1300.
        Check(
            beams.Start(1U, 7U, mount, 1300UL) && beam.Impact == LaserImpactKind.Hull,
            "il colpo a segno dopo il mancato resta sullo scafo");
        beams.Clear();
        impacts.QueueFree();
        shooter.QueueFree();
        target.QueueFree();
    }

    /// <summary>
    /// Repeats the flash checks on a player Dart that already has a style override, an overlay, a
    /// child node and the optical veil.
    /// </summary>
    private void CheckRemotePlayerFlash()
    {
        StandardMaterial3D style = new()
        {
            AlbedoColor = new Color(0.3f, 0.5f, 0.9f, 1f),
        };
        StandardMaterial3D overlay = new()
        {
            AlbedoColor = new Color(0f, 1f, 0f, 0.2f),
        };
        MeshInstance3D standard = new()
        {
            Mesh = ModelCatalog.LoadMesh("Ships/Dart/Dart.glb"),
            Scale = Vector3.One * ShipVisualScale.Player(ShipType.Dart),
            MaterialOverride = style,
            MaterialOverlay = overlay,
        };
        Check(standard.Mesh is not null, "modello Dart assente");
        _world.AddChild(standard);
        // Un figlio già presente sulla nave: il lampo aggiunge un solo nodo accanto.
        MeshInstance3D marker = new();
        marker.Name = "FacingMarker";
        standard.AddChild(marker);
        // The per-surface materials read after the veil form the baseline that the flash must
        // leave unchanged.
        ShipVeil.Apply(standard, true);
        // The veil swaps the instance-wide style for its translucent copy too.
        Material? veiledStyle = standard.MaterialOverride;

        // Sized by the mesh's surface count; an empty mesh fails the check below.
        Material?[] baseMaterials = new Material[standard.Mesh!.GetSurfaceCount()];
        for (int surface = 0; surface < baseMaterials.Length; surface++)
            baseMaterials[surface] = standard.GetSurfaceOverrideMaterial(surface);
        Check(
            baseMaterials.Length > 0 && baseMaterials[0] is not null,
            "velo ottico non applicato");

        for (int step = 0; step < 10; step++)
            NpcHitFlash.Apply(standard, NpcHitFlash.MixAt(100U), false);
        MeshInstance3D flash = NpcHitFlash.FlashOf(standard)!;
        Check(
            flash is not null && flash.Visible && flash.Mesh == standard.Mesh
                && ((StandardMaterial3D)flash.MaterialOverride!).AlbedoColor.A
                    <= 0.2801f,
            "lampo del giocatore remoto assente o pieno");
        Check(
            standard.MaterialOverride == veiledStyle && standard.MaterialOverlay == overlay,
            "il lampo non deve toccare stile e velo della nave");
        for (int surface = 0; surface < baseMaterials.Length; surface++)
            Check(
                standard.GetSurfaceOverrideMaterial(surface) == baseMaterials[surface],
                "il lampo ha toccato il velo ottico");
        Check(standard.GetChildCount() == 2, "un solo nodo di lampo per nave");
        // A shield flash at 0.28 must equal ShieldColor with its alpha replaced by 0.28.
        NpcHitFlash.Apply(standard, 0.28f, true);
        Color flashTint = ((StandardMaterial3D)flash.MaterialOverride!).AlbedoColor;
        Color expected = NpcHitFlash.ShieldColor;
        expected.A = 0.28f;
        Check(flashTint.IsEqualApprox(expected), "lampo dello scudo azzurro sul giocatore");
        // MixAt(0) is 0, so the flash node must end up hidden.
        NpcHitFlash.Apply(standard, NpcHitFlash.MixAt(0U), false);
        Check(!flash.Visible, "lampo del giocatore spento a fine durata");
        standard.QueueFree();
    }

    /// <summary>
    /// Returns the first visible LaserVolley among _world's direct children, or null when none is
    /// visible; callers check for null.
    /// </summary>
    private LaserVolley VisibleBeam()
    {
        foreach (Node child in _world.GetChildren())
            if (child is LaserVolley volley && volley.Visible)
                return volley;
        return null!;
    }

    /// <summary>
    /// Stalkers at x = -7, 0 and 7: the first is untouched, the second has a full unshaded tint,
    /// the third has a 0.28 flash, so the screenshot compares them. _pose stays null because
    /// nothing moves.
    /// </summary>
    private void PoseFlashCapture()
    {
        // Tre navi in fila: la seconda con la tinta piena, la terza con il lampo.
        string[] aliens = { "stalker", "stalker", "stalker" };
        StandardMaterial3D tint = new()
        {
            AlbedoColor = new Color(1.0f, 0.95f, 0.45f, 1.0f),
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        for (int index = 0; index < aliens.Length; index++)
        {
            MeshInstance3D instance = Alien(
                aliens[index],
                new Vector3(-7f + index * 7f, 0f, 0f));
            if (index == 1)
                instance.MaterialOverride = tint;
            if (index == 2)
                NpcHitFlash.Apply(instance, 0.28f, false);
        }
        _stage = 1;
        _pose = null;
    }

    private void PoseMissCapture()
    {
        // Queues the previous pose's meshes for removal; the camera and the light are not
        // MeshInstance3D, so they remain.
        foreach (Node child in _world.GetChildren())
            if (child is MeshInstance3D)
                child.QueueFree();
        MeshInstance3D shooter = Alien("wasp", new Vector3(-8f, 0f, 3f));
        MeshInstance3D target = Alien("crusher", new Vector3(5f, 0f, -1f));
        // The vector (13, 0, -4) is the target minus the shooter, (5 - -8, 0, -1 - 3), so the wasp
        // turns toward the crusher.
        PostLoginScreen.UpdateVisualFacing(
            shooter,
            new System.Numerics.Vector3(13f, 0f, -4f),
            10.0,
            (float)(Math.PI / 2.0));
        // A null impact parent, so this pose shows the beam alone.
        AlienLaserBeams beams = new(_world, null);
        Vector3 mount = LaserVolley.NoseMount(
            shooter.Mesh!.GetAabb(), true);
        beams.Start(1U, 7U, mount, 1000UL);
        // Refreshes at a fixed 1168, 168 after the start, between the no-impact (120) and impact
        // (235) times of CheckMissBeams, so every frame shows the same beam state.
        _pose = () => beams.Refresh(1U, shooter, target, 1168UL);
        _stage = 2;
    }

    public override bool _Process(double delta)
    {
        if (_directory is null || _stage == 0)
            return false;
        _pose?.Invoke();
        // Each pose gets 20 rendered frames before its capture.
        if (++_frames == 20)
        {
            int captured = _stage;
            // Cleared before Capture so that frames during Capture's await do not start a second
            // capture.
            _stage = 0;
            Capture(captured == 1 ? "hit-flash.png" : "miss-beam.png", captured);
        }
        return false;
    }

    private async void Capture(string name, int stage)
    {
        // Waits for the frame to finish drawing so the viewport texture holds the posed scene.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using Image image = Root.GetTexture().GetImage();
        string path = System.IO.Path.Combine(_directory!, name);
        Error result = image.SavePng(path);
        GD.Print($"HIT FEEDBACK CAPTURE {result} {path}");
        // A save error or the second capture ends the run; a successful first capture moves on to
        // the miss pose.
        if (result != Error.Ok || stage == 2)
        {
            Quit(result == Error.Ok ? 0 : 1);
            return;
        }

        _frames = 0;
        PoseMissCapture();
    }
}
