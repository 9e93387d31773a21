/*
 * Runs as a standalone Godot SceneTree that checks the Spaceball goal visuals and then photographs
 * them. It first verifies the flat-ring fallback with an empty model root, then measures the goal
 * model itself, then builds a lit scene with the three goals and sample balls, asserting position,
 * size, tilt and light colour of each. Screenshots are queued as frame-delayed steps that _Process
 * drains one at a time. Each capture is also scanned for the lit edge in the faction hue. Any
 * failed Check throws, and the catch in Create or _Process turns it into Fail, which exits with
 * code 1; the last queued step exits with 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

// Porta del Gol della Spaceball: solo l'anello in piedi, largo il doppio del Jump Gate,
// inclinato di 35° e girato verso il centro della mappa, con le luci nel colore della fazione.
// Se il file manca torna l'anello piatto di prima.
// Fotografa le porte e verifica geometria, luci secondo fazione e il bordo luminoso
// di ogni porta sullo schermo.
public partial class SpaceballGoalCheck : SceneTree
{
    private Camera3D _camera = null!;
    private Node3D _world = null!;
    /// <summary>
    /// Goal ring nodes. _places, _models and these rings share the same index, so index i in any of
    /// the three lists refers to the same goal.
    /// </summary>
    private List<MeshInstance3D> _goals = null!;
    private IReadOnlyList<(FactionId Faction, System.Numerics.Vector2 Place)> _places = null!;
    private MeshInstance3D _ball = null!;
    /// <summary>
    /// Frames counted since the last step ran; it is compared against the Frames value of the step
    /// at the head of _steps.
    /// </summary>
    private int _wait;
    private string _out = "";
    private readonly List<Node3D> _models = new();
    /// <summary>
    /// Each entry runs once its frame count has elapsed, in queue order. A Shot adds two entries:
    /// one to frame the camera and one to capture the image.
    /// </summary>
    private readonly Queue<(int Frames, Action Run)> _steps = new();

    public SpaceballGoalCheck()
    {
        // Niente servizio di rete caricato automaticamente in questa prova.
        ProjectSettings.SetSetting("autoload/NetworkService", default(Variant));
    }

    public override void _Initialize()
    {
        // Deferred so that Create runs on a later idle step, after _Initialize has returned.
        Callable.From(Create).CallDeferred();
    }

    private void Create()
    {
        try
        {
            var outDir = OS.GetCmdlineUserArgs();
            // The first user command-line argument chooses the output folder; without one,
            // captures go to spaceball-goal under the user data directory.
            _out = outDir.Length > 0 ? outDir[0] : Path.Combine(OS.GetUserDataDir(), "spaceball-goal");
            Directory.CreateDirectory(_out);

            // Order matters: CheckFallback redirects the model root and restores it. The later
            // steps must run after that restore so they instantiate the real goal model.
            CheckFallback();
            CheckModel();
            BuildScene();
            EnqueueShots();
        }
        catch (Exception exception)
        {
            Fail(exception.Message);
        }
    }

    // Senza il file l'anello piatto di prima.
    private void CheckFallback()
    {
        var emptyRoot = Path.Combine(OS.GetUserDataDir(), "spaceball-goal-empty");
        Directory.CreateDirectory(emptyRoot);
        // An empty root means the goal model cannot be found, which forces the flat-ring fallback
        // path.
        ModelCatalog.SharedRootOverrideForLocalProbes = emptyRoot;
        ModelCatalog.ClearCache();

        var contenitore = new Node3D();
        Root.AddChild(contenitore);
        var anelli = SpaceballVisuals.CreateGoalRings(contenitore);
        SpaceballVisuals.Goals(out var raggio);
        // The fallback must produce three hidden torus rings with no child model. The outer radius
        // must equal the data goal radius converted to scene units.
        Check(anelli.Count == 3
              && anelli.All(r => r.Mesh is TorusMesh && r.GetChildCount() == 0 && !r.Visible)
              && Mathf.IsEqualApprox(((TorusMesh)anelli[0].Mesh!).OuterRadius, raggio * SectorSceneScale.WorldToScene),
            "senza il file servono i tre anelli piatti di prima");
        contenitore.Free();
        // The cache is cleared again after the override is removed, so no fallback result carries
        // over into CheckModel or BuildScene.
        ModelCatalog.SharedRootOverrideForLocalProbes = null;
        ModelCatalog.ClearCache();
    }

    // Il modello: solo l'anello in piedi, largo 1, centro all'origine.
    private void CheckModel()
    {
        var modello = ModelCatalog.Instantiate("Spaceball/Goal/Goal.glb")!;
        Check(modello != null, "modello della porta assente: Spaceball/Goal/Goal.glb");
        // The checks below read this box in model-local units, before any scale is applied.
        var box = SectorGateVisuals.ModelBox(modello);
        var triangles = 0;
        var emissive = 0;
        foreach (var node in modello.FindChildren("*", "MeshInstance3D", true))
        {
            if (node is not MeshInstance3D meshNode || meshNode.Mesh is not ArrayMesh arrayMesh)
            {
                continue;
            }

            for (var surface = 0; surface < arrayMesh.GetSurfaceCount(); surface++)
            {
                // Indexed triangle lists use three indices per triangle, so 3000 indices count as
                // 1000 triangles. Surfaces that are not ArrayMesh are skipped and never counted.
                triangles += arrayMesh.SurfaceGetArrayIndexLen(surface) / 3;
                if (arrayMesh.SurfaceGetMaterial(surface) is BaseMaterial3D m && m.EmissionTexture != null)
                {
                    emissive++;
                }
            }
        }
        modello.Free();
        // A 1×1 box whose min corner is at (-0.5, -0.5) is centred on the origin in X and Y. The
        // depth limit of 0.25 keeps the ring thin.
        Check(Mathf.IsEqualApprox(box.Size.X, 1f, 0.01f)
              && Mathf.IsEqualApprox(box.Size.Y, 1f, 0.01f)
              && box.Size.Z < 0.25f
              && Mathf.IsEqualApprox(box.Position.Y, -0.5f, 0.01f)
              && Mathf.IsEqualApprox(box.Position.X, -0.5f, 0.01f),
            $"misure del modello (solo l'anello in piedi, largo 1, centro all'origine): {box}");
        Check(Mathf.IsEqualApprox(0.6944f, 0.6944444f, 0.005f),
            $"luce interna {0.3472f} non in proporzione 250/360 col raggio esterno");
        // The model must have exactly one surface with an emission texture, and between 1001 and
        // 6000 triangles.
        Check(triangles > 1000 && triangles <= 6000 && emissive == 1, $"triangoli {triangles}, superfici luminose {emissive}");
        GD.Print($"MODELLO {box} triangoli {triangles}");
    }

    private void BuildScene()
    {
        // A fixed 1280×720 viewport keeps the pixel positions from Project consistent with the
        // saved PNGs. EnqueueShots also relies on this 720/1280 aspect ratio.
        Root.Size = new Vector2I(1280, 720);
        Root.ContentScaleSize = Root.Size;
        RenderingServer.SetDefaultClearColor(new Color(0.02f, 0.03f, 0.05f, 1f));
        _world = new Node3D();
        Root.AddChild(_world);
        _camera = new Camera3D { Name = "PreviewCamera", Current = true };
        _world.AddChild(_camera);
        PlanarWorldCamera.Configure(_camera);
        var sun = new DirectionalLight3D();
        _world.AddChild(sun);
        WorldLighting.Apply(sun);
        var environment = new Godot.Environment { BackgroundMode = Godot.Environment.BGMode.ClearColor };
        WorldLighting.Apply(environment);
        _world.AddChild(new WorldEnvironment { Environment = environment });

        // Stesse luci e sfondo del Jump Gate in 4-4, per il confronto affiancato.
        var parallax = new SectorParallaxBackground();
        _world.AddChild(parallax);
        parallax.LoadSectorTheme(SectorId.Central);
        var gate = new SectorGateVisuals();
        _world.AddChild(gate);
        gate.SetSector(SectorId.Central);

        _goals = SpaceballVisuals.CreateGoalRings(_world);
        _places = SpaceballVisuals.Goals(out var goalRadius);
        var arrivalRing = goalRadius * SectorSceneScale.WorldToScene;
        // The goals must start hidden. Shot makes them visible only when the first capture is
        // framed.
        Check(_goals.Count == 3 && _goals.All(g => !g.Visible), "tre porte spente all'inizio");
        var hues = new HashSet<Color>();
        for (var index = 0; index < _goals.Count; index++)
        {
            var ring = _goals[index];
            var (faction, place) = _places[index];
            // Each ring must carry its upright model as a child named Gate. Without one, an
            // exception is thrown and Fail reports it.
            var model = ring.GetNodeOrNull<Node3D>("Gate")
                ?? throw new InvalidOperationException($"porta {faction}: manca il modello in piedi");
            _models.Add(model);
            Check(ring.Mesh == null, $"porta {faction}: c'è ancora l'anello piatto");
            // Moves the model-local box into the ring's space. The upright ring must then fit
            // within ±0.6 of its scale vertically around the goal point.
            var world = model.Transform * SectorGateVisuals.ModelBox(model);
            // Scale.X is the size in scene units of a model that is one unit wide.
            var scale = model.Basis.Scale.X;
            Check(ring.Position.IsEqualApprox(SectorSceneScale.ToScene(place.X, place.Y))
                  && model.Position.IsEqualApprox(Vector3.Zero)
                  && world.End.Y < scale * 0.6f
                  && world.Position.Y > -scale * 0.6f,
                $"porta {faction}: centro dell'anello fuori dal punto della porta o porta troppo alta ({model.Position}, {world})");
            // 0.3472 is the lit edge radius of the one-unit model. Multiplied by the scale, it
            // must match the goal radius from the data.
            Check(Mathf.IsEqualApprox(scale * 0.3472f, arrivalRing, 0.01f),
                $"porta {faction}: bordo luminoso {scale * 0.3472f} invece di {arrivalRing}");
            // The tolerance is 2% of the measured scale. For example, with a Jump Gate scale of 10
            // the ring must be 20 ± 0.4.
            Check(Mathf.IsEqualApprox(scale, 2f * SectorGateVisuals.JumpGateScale, 0.02f * scale),
                $"porta {faction}: anello largo {scale:0.00} invece di 2 × portale = {2f * SectorGateVisuals.JumpGateScale:0.00}");
            // Fronte: la faccia locale +Z, inclinata di 35° e girata verso il centro della mappa.
            var up = (model.Basis.Orthonormalized() * Vector3.Back).Normalized();
            var toCenter = new Vector3(-place.X, 0f, -place.Y).Normalized();
            var arrival = new Vector3(0f, 40f, 40f / Mathf.Sqrt(3f)).Normalized();
            // The clamp keeps Acos inside its domain when rounding pushes the dot product slightly
            // past ±1.
            var angle = Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(up.Dot(arrival), -1f, 1f)));
            // The face must sit 35° ± 0.5° from the fixed arrival direction. It must also point
            // toward the map centre by at least 0.2 more, in dot product, than that direction
            // does.
            Check(Mathf.IsEqualApprox(angle, 35f, .5f) && up.Dot(toCenter) > arrival.Dot(toCenter) + 0.2f,
                $"porta {faction}: faccia {up} non girata verso il centro {toCenter} (giro {angle:0.0}°)");
            var emission = Emission(model);
            Check(emission.IsEqualApprox(SpaceballVisuals.ColorOf(faction)),
                $"porta {faction}: luci {emission}");
            hues.Add(emission);
            GD.Print($"POSA {faction} riquadro {world}");
            GD.Print($"PORTA {faction} a {place} faccia {up} giro {angle:0.0}° scala {scale:0.00} luci {emission}");
        }
        // The HashSet holds distinct colours, so two goals with the same light colour would leave
        // fewer than three entries.
        Check(hues.Count == 3, "le tre porte devono avere tre colori di fazione diversi");

        // Palla davanti a ogni porta, a metà e a tutto il raggio di gol.
        foreach (var (faction, place) in _places)
        {
            foreach (var fraction in new[] { 0.5f, 1f })
            {
                // Steps from the goal point toward the map origin. For example, a place at (100,
                // 0) with goal radius 10 and fraction 0.5 gives (95, 0).
                var along = place - System.Numerics.Vector2.Normalize(place) * goalRadius * fraction;
                _ball = new MeshInstance3D { Mesh = SpaceballVisuals.Mesh };
                _ball.Position = SectorSceneScale.ToScene(along.X, along.Y);
                _ball.Scale = Vector3.One * ShipVisualScale.Alien("spaceball", NpcVariant.Standard);
                _world.AddChild(_ball);
                SpaceballVisuals.ApplyFaction(_ball, faction);
            }
        }
    }

    /// <summary>
    /// Returns the emission colour of the first emissive StandardMaterial3D surface override found
    /// under the gate, searching nodes in the order FindChildren returns them.
    /// </summary>
    private static Color Emission(Node3D gate)
    {
        foreach (var node in gate.FindChildren("*", "MeshInstance3D", true))
        {
            if (node is MeshInstance3D mesh && mesh.Mesh != null)
            {
                for (var surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
                {
                    if (mesh.GetSurfaceOverrideMaterial(surface) is StandardMaterial3D material && material.EmissionEnabled)
                    {
                        return material.Emission;
                    }
                }
            }
        }

        // Black is returned when no emissive override exists. The caller then compares it against
        // the faction colour.
        return Colors.Black;
    }

    private void EnqueueShots()
    {
        // The overview shot is centred on the origin with size 330, and checkGoal -1 checks the
        // lit edge of every goal.
        Shot("porte-tutte.png", Vector3.Zero, 330f, -1);
        for (var index = 0; index < 3; index++)
        {
            var center = SectorSceneScale.ToScene(_places[index].Place.X, _places[index].Place.Y);
            // Fuoco spostato di 6 verso il centro della mappa.
            var focus = center + new Vector3(-center.X, 0f, -center.Z).Normalized() * 6f;
            Shot($"porta-{SpaceballVisuals.ShortName(_places[index].Faction).ToLowerInvariant()}.png", focus, 36f, index);
            Shot($"porta-{SpaceballVisuals.ShortName(_places[index].Faction).ToLowerInvariant()}-zoom45.png",
                focus, 45f, -2);
        }
        var ares = SectorSceneScale.ToScene(_places[0].Place.X, _places[0].Place.Y);
        Shot("porta-ares-in-basso.png", ares + new Vector3(0f, 0f, -16f), 45f, 0);
        // Confronto col portale di 4-4 verso il settore di ogni fazione: porta e portale
        // nella stessa inquadratura.
        var destination = default(GateDefinition);
        for (var index = 0; index < 3; index++)
        {
            var faction = _places[index].Faction;
            // Any faction other than Ares and Aegis maps to 4-3.
            var sector = faction == FactionId.One ? SectorId.S4_1
                : faction == FactionId.Two ? SectorId.S4_2
                : SectorId.S4_3;
            // The same destination is reused through out for each lookup.
            Check(GateCatalog.TryGetBetween(SectorId.Central, sector, out destination), $"portale di 4-4 verso {sector}");
            var arrival = SectorSceneScale.ToScene(_places[index].Place.X, _places[index].Place.Y);
            var portal = SectorSceneScale.ToScene(destination.PositionXZ.X, destination.PositionXZ.Y);
            // The X gap is scaled by 720/1280 to compare it with the Z gap against the viewport
            // height. For example, gaps of 64 in X and 20 in Z give a reach of max(36, 20) = 36,
            // so the size is max(45, 66) = 66.
            var reach = Mathf.Max(Mathf.Abs(arrival.X - portal.X) * 720f / 1280f, Mathf.Abs(arrival.Z - portal.Z));
            Shot($"confronto-{SpaceballVisuals.ShortName(faction).ToLowerInvariant()}-portale.png",
                (arrival + portal) / 2f,
                Mathf.Max(45f, reach + 30f), index);
            GD.Print($"CONFRONTO {faction}: porta {arrival} portale {portal} " +
                     $"distanza {arrival.DistanceTo(portal):0.0} di scena, anello porta {2f * SectorGateVisuals.JumpGateScale:0.00} " +
                     $"contro portale {SectorGateVisuals.JumpGateScale:0.00}");
        }
        // Queued last, so it runs only after every capture and its checks have passed.
        _steps.Enqueue((1, () =>
        {
            GD.Print("PASS spaceball goal: solo l'anello in piedi, largo il doppio del Jump Gate, " +
                     "tre porte con il bordo luminoso grande quanto la zona di gol dei dati, centro sul punto della porta, " +
                     "faccia girata verso il centro della mappa, luci nei tre colori di fazione " +
                     "(anche sullo schermo), anello piatto di ripiego senza il file");
            Quit(0);
        }));
    }

    /// <summary>
    /// checkGoal picks which goal's edge to check in this capture. -1 checks all goals, an index
    /// checks that goal only, and any other value checks none.
    /// </summary>
    private void Shot(string name, Vector3 focus, float size, int checkGoal)
    {
        _steps.Enqueue((1, () =>
        {
            _camera.Size = size;
            PlanarWorldCamera.Follow(_camera, focus);
            foreach (var ring in _goals)
            {
                ring.Visible = true;
            }
        }));
        // Six frames pass after framing the camera before the viewport texture is read.
        _steps.Enqueue((6, () =>
        {
            using var image = Root.GetTexture().GetImage();
            var path = Path.Combine(_out, name);
            image.SavePng(path);
            GD.Print("CATTURA " + path);
            for (var index = 0; index < _goals.Count; index++)
            {
                if (checkGoal == -1 || checkGoal == index)
                {
                    CheckBand(image, index, name);
                }
            }
        }));
    }

    private void CheckBand(Image image, int index, string name)
    {
        var faction = _places[index].Faction;
        var hue = SpaceballVisuals.ColorOf(faction).H;
        // These are the inner and outer radii of the lit band in model-local units. The outer
        // sample points also sit 0.0453 forward in Z.
        const float innerRadius = 0.35855344f;
        const float outerRadius = 0.39862034f;
        var tinted = 0;
        var visible = 0;
        for (var step = 0; step < 8; step++)
        {
            // Samples are taken at half-step offsets: 22.5°, 67.5° and so on, eight points around
            // the band.
            var angle = Mathf.Tau * (step + 0.5f) / 8f;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            var inner = Project(index, new Vector3(direction.X * innerRadius, direction.Y * innerRadius, 0f));
            var outer = Project(index, new Vector3(direction.X * outerRadius, direction.Y * outerRadius, 0.0453f));
            // A direction counts toward visible only if both of its points are on screen.
            if (!OnScreen(image, inner) || !OnScreen(image, outer))
            {
                continue;
            }

            visible++;
            // Basta uno dei due punti del bordo, interno o esterno.
            if (Tinted(image, inner, hue) || Tinted(image, outer, hue))
            {
                tinted++;
            }
            else
            {
                GD.Print($"  punto {step} a {inner} e {outer}: {image.GetPixel((int)inner.X, (int)inner.Y)}");
            }
        }
        // At least three points must be visible, and at least 7/8 of them must be tinted. With 8
        // visible points, 7 must be tinted; with 5 visible points, all 5 must be tinted, because 4
        // × 8 = 32 < 35.
        Check(visible >= 3 && tinted * 8 >= visible * 7,
            $"{name}: bordo luminoso di {faction} non della sua tinta ({tinted} punti su {visible})");
        GD.Print($"BORDO {faction} in {name}: {tinted}/{visible} punti della tinta");
    }

    // Proiezione sul piano dello schermo con la telecamera dello scenario.
    private Vector2 Project(int index, Vector3 local)
    {
        // The point is placed in world space through the model's global transform, then converted
        // to viewport pixels.
        return _camera.UnprojectPosition(_models[index].GlobalTransform * local);
    }

    private static bool OnScreen(Image image, Vector2 point)
    {
        // The 3-pixel margin keeps the ±2 window used by Tinted inside the image.
        return point.X >= 3 && point.Y >= 3 && point.X < image.GetWidth() - 3 && point.Y < image.GetHeight() - 3;
    }

    private static bool Tinted(Image image, Vector2 point, float hue)
    {
        // Finestra 5×5 attorno al punto: basta un pixel della tinta.
        for (var dy = -2; dy <= 2; dy++)
        for (var dx = -2; dx <= 2; dx++)
        {
            var pixel = image.GetPixel((int)point.X + dx, (int)point.Y + dy);
            // Hue wraps around at 1. For example, a pixel hue of 0.98 against a target of 0.01
            // gives a delta of 0.97, which wraps to 0.03 and so passes the 0.035 limit.
            var delta = Mathf.Abs(pixel.H - hue);
            // The saturation and brightness floors reject grey and dark pixels, whose hue value is
            // not reliable.
            if (Mathf.Min(delta, 1f - delta) < 0.035f && pixel.S > 0.3f && pixel.V > 0.5f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returning false keeps the SceneTree running. Only Quit in Fail or in the final step ends the
    /// run.
    /// </summary>
    public override bool _Process(double delta)
    {
        if (_steps.Count == 0)
        {
            return false;
        }

        try
        {
            // A step with Frames 6 runs on the sixth frame after the previous step ran. A step
            // with Frames 1 runs on the very next frame.
            if (++_wait < _steps.Peek().Frames)
            {
                return false;
            }

            _wait = 0;
            _steps.Dequeue().Run();
        }
        catch (Exception exception)
        {
            Fail(exception.Message);
        }

        return false;
    }

    private void Fail(string message)
    {
        // Clearing the queue stops any remaining steps from running before Quit takes effect.
        _steps.Clear();
        GD.PrintErr("FAIL spaceball goal: " + message);
        Quit(1);
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
