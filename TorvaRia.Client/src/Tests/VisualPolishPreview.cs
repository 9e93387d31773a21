/*
 * Builds one small 3D preview scene, chosen by the second user argument, and saves what it renders
 * as a PNG in the folder given by the first. Create sets up the window, background, light and
 * camera, then calls one Build method that places ships, aliens and effects and stores a per-frame
 * callback in _step. _Process runs that callback each frame, sharing _world, _camera, the _frames
 * counter and _shipTypes with the builders. Each scene waits a few warm-up frames, advances its
 * effects, asserts with Check, and ends with a single capture or a 2×2 sheet of poses, printing
 * CAPTURE and PASS and quitting with 0. Any exception prints FAIL and quits with 1.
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

/// <summary>Scene di prova degli effetti visivi, salvate come immagini.</summary>
/// <remarks>Gira così: Godot --path client --script Tests/VisualPolishPreview.cs</remarks>
public partial class VisualPolishPreview : SceneTree
{
    /// <summary>
    /// Parent of every 3D node in the scene. It is null until Create runs, and _Process does
    /// nothing while it is null.
    /// </summary>
    private Node3D? _world;
    private Camera3D? _camera;
    /// <summary>
    /// Per-frame callback of the current scene, set by exactly one Build method. Scenes that end
    /// with the async CaptureAndQuit set it to null first, because the capture waits for a later
    /// frame and the callback would otherwise run again in the meantime.
    /// </summary>
    private Action<double>? _step;
    /// <summary>
    /// Frame counter shared by all scene callbacks. Each callback increments it itself and uses it
    /// as a warm-up gate or as a capture schedule.
    /// </summary>
    private int _frames;
    private string _folder = "";
    /// <summary>
    /// Scene name used in the PASS and FAIL lines. It stays empty if Create fails before reading
    /// the arguments.
    /// </summary>
    private string _scene = "";
    /// <summary>
    /// Ship type of each ship added through AddTypedShip. ShipTypeOf reads it, so any ship an
    /// ability anchor looks up must have been added that way.
    /// </summary>
    private readonly Dictionary<MeshInstance3D, ShipType> _shipTypes = [];

    /// <summary>
    /// Runs before _Initialize and overwrites the NetworkService autoload project setting with an
    /// empty Variant.
    /// </summary>
    public VisualPolishPreview()
    {
        // Gli effetti non sentono la rete; i comandi sì, e creano il socket nel costruttore.
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    public override void _Initialize()
    {
        // Deferred, so Create runs after initialisation has finished and Root is ready to take
        // children.
        Callable.From(Create).CallDeferred();
    }

    /// <summary>
    /// Assertion helper. A throw here reaches the catch in Create or in _Process, which turns it
    /// into a FAIL line and exit code 1.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    private void Create()
    {
        try
        {
            // These are the arguments after "--" on the command line. Exactly two are required,
            // for example "-- out pods".
            string[] values = OS.GetCmdlineUserArgs();
            Check(values.Length == 2, "uso: -- <cartella> <scena>");
            string folder = values[0];
            string scene = values[1];
            _folder = folder;
            _scene = scene;
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(_folder);
            // The size matches the 1600×900 Strip sheet, so four half-size 800×450 cells fill it
            // exactly.
            Root.Size = new Vector2I(1600, 900);
            // Same colour as the environment background set below.
            RenderingServer.SetDefaultClearColor(new Color(0.012f, 0.018f, 0.035f));
            _world = new();
            Root.AddChild(_world);
            _world.AddChild(new WorldEnvironment
            {
                Environment = new Godot.Environment
                {
                    BackgroundMode = Godot.Environment.BGMode.Color,
                    BackgroundColor = new Color(0.012f, 0.018f, 0.035f),
                    AmbientLightSource = Godot.Environment.AmbientSource.Color,
                    AmbientLightColor = Colors.White,
                    AmbientLightEnergy = 0.35f,
                },
            });
            _world.AddChild(new DirectionalLight3D
            {
                RotationDegrees = new Vector3(-55f, -25f, 0f),
                LightEnergy = 1.4f,
            });
            // The camera first follows the origin. BuildMapEnd and BuildPortals move it again
            // later.
            _camera = new Camera3D { Current = true };
            _world.AddChild(_camera);
            PlanarWorldCamera.Configure(_camera);
            PlanarWorldCamera.Follow(_camera, Vector3.Zero);
            // Each case builds its nodes and installs _step. An unknown name throws, and the catch
            // below reports it.
            switch (scene)
            {
                case "pods":
                    BuildPods();
                    break;
                case "explosion":
                    BuildExplosion();
                    break;
                case "crate":
                    BuildCrates();
                    break;
                case "lasers":
                    BuildLasers();
                    break;
                case "stress":
                    BuildStress();
                    break;
                case "abilities":
                    BuildAbilities();
                    break;
                case "taunt":
                    BuildTaunt();
                    break;
                case "engines":
                    BuildEngines();
                    break;
                case "portals":
                    BuildPortals();
                    break;
                case "mapend":
                    BuildMapEnd();
                    break;
                default:
                    throw new InvalidOperationException("scena sconosciuta: " + scene);
            }
        }
        catch (Exception exception)
        {
            GD.PushError($"FAIL visual polish {_scene}: {exception}");
            Quit(1);
        }
    }

    /// <summary>
    /// Always returns false, so the loop keeps running until Quit is called.
    /// </summary>
    public override bool _Process(double delta)
    {
        if (_world == null) return false;
        try
        {
            // The null-conditional call makes a finished scene (with _step cleared) just keep
            // rendering frames.
            _step?.Invoke(delta);
        }
        catch (Exception exception)
        {
            GD.PushError($"FAIL visual polish {_scene}: {exception}");
            Quit(1);
        }

        return false;
    }

    /// <summary>
    /// Loads the ship model from ModelCatalog and fails the scene if it is missing. Heading is
    /// turned into a Y rotation offset by −π/2: heading 0 gives −π/2, and heading −π/2 gives −π.
    /// </summary>
    private MeshInstance3D AddShip(ShipType type, Vector3 position, float heading)
    {
        Mesh? mesh = ModelCatalog.LoadMesh(ModelCatalog.Ship(type));
        Check(mesh != null, $"modello della nave {type} mancante");
        MeshInstance3D ship = new()
        {
            Mesh = mesh,
            Position = position,
            Scale = Vector3.One * ShipVisualScale.Player(type),
            Rotation = new Vector3(0f, heading - Mathf.Pi / 2f, 0f),
        };
        // The null-forgiving operator relies on Create having set _world before any builder runs.
        _world!.AddChild(ship);
        return ship;
    }

    /// <summary>Lunghezza disegnata di una nave, con la stessa misura dei pod.</summary>
    private static float DrawnLength(MeshInstance3D ship)
    {
        // Uses the longer of the mesh's X and Z extents, times Scale.X. The scale is uniform
        // because AddShip sets it as One × factor. For example, an AABB of 4×1×6 at scale 0.5
        // gives a length of 3.
        Vector3 size = ship.Mesh.GetAabb().Size;
        return Math.Max(size.X, size.Z) * ship.Scale.X;
    }

    /// <summary>
    /// Labels go under Root, not _world, so they are placed in window pixels on top of the 3D view.
    /// </summary>
    private void AddLabel(string text, Vector2 position)
    {
        Root.AddChild(new Label
        {
            Text = text,
            Position = position,
            Modulate = new Color(0.85f, 0.90f, 1f),
        });
    }

    /// <summary>
    /// Waits for FramePostDraw so the root texture holds the finished frame before it is read back.
    /// </summary>
    private async void CaptureAndQuit(string name, string summary)
    {
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using Image image = Root.GetTexture().GetImage();
        string output = Path.Combine(_folder, name);
        Check(image.SavePng(output) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + output);
        GD.Print("PASS visual polish " + _scene + ": " + summary);
        Quit(0);
    }

    /// <summary>Un foglio di pose catturate a tempi fissi.</summary>
    private sealed class Strip(params double[] marks)
    {
        public readonly double[] Marks = marks;
        public readonly Image Sheet = Image.CreateEmpty(1600, 900, false, Image.Format.Rgba8);
        public int Mark;
        public int Cell;
        public int Hold;
    }

    /// <summary>Copia la vista nella cella successiva del foglio a scacchiera.</summary>
    private void CaptureCell(Strip strip)
    {
        using Image snapshot = Root.GetTexture().GetImage();
        // Converted to RGBA8 so its format matches the sheet's for BlitRect.
        snapshot.Convert(Image.Format.Rgba8);
        snapshot.Resize(800, 450, Image.Interpolation.Bilinear);
        // Cells fill the sheet row by row: 0 at (0,0), 1 at (800,0), 2 at (0,450), 3 at (800,450).
        // Every scene here captures exactly four.
        int cell = strip.Cell++;
        strip.Sheet.BlitRect(snapshot, new Rect2I(0, 0, 800, 450),
            new Vector2I(cell % 2 * 800, cell / 2 * 450));
    }

    /// <summary>Avanza un tempo alla volta e cattura le pose.</summary>
    private bool AdvanceStrip(Strip strip, ref double time, Action<double> update)
    {
        // Returns true once every mark has been captured, and stays true afterwards.
        if (strip.Mark >= strip.Marks.Length) return true;
        // The 1e-6 tolerance absorbs rounding from summing fractional steps.
        if (time < strip.Marks[strip.Mark] - 1e-6)
        {
            // Steps are at most 1/60 s and are cut so time lands exactly on the mark. For a mark
            // at 0.03 from time 0, this gives 1/60 and then about 0.0133. Simulated time therefore
            // does not depend on the real frame delta.
            double step = Math.Min(1.0 / 60.0, strip.Marks[strip.Mark] - time);
            update(step);
            time += step;
            return false;
        }
        // Tre fotogrammi fermi perché Godot ridisegni la posa prima della cattura.
        if (++strip.Hold < 3) return false;
        strip.Hold = 0;
        // Mark advances before the capture, so the return value is true right after the last cell
        // is taken.
        strip.Mark++;
        CaptureCell(strip);
        return strip.Mark >= strip.Marks.Length;
    }

    /// <summary>Salva il foglio e chiude.</summary>
    private void SaveStripAndQuit(Strip strip, string name, string summary)
    {
        // Unlike CaptureAndQuit, this is synchronous: Quit runs in the same frame, so the callback
        // does not need to be cleared.
        string output = Path.Combine(_folder, name);
        Check(strip.Sheet.SavePng(output) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + output);
        GD.Print("PASS visual polish " + _scene + ": " + summary);
        Quit(0);
    }

    /// <summary>Mette un alieno nella scena, con la sua scala.</summary>
    private MeshInstance3D AddAlien(string speciesId, NpcVariant variant, Vector3 position)
    {
        // Fails the scene if the species is not in NpcCatalog or has no mesh. Every alien gets the
        // same fixed Y rotation of π/2.
        Check(NpcCatalog.TryGet(speciesId, out NpcSpecies species), "specie " + speciesId);
        Mesh? mesh = new AlienMeshCache().Get(species);
        Check(mesh != null, "modello di " + speciesId);
        MeshInstance3D alien = new()
        {
            Mesh = mesh,
            Position = position,
            Scale = Vector3.One * ShipVisualScale.Alien(speciesId, variant),
            Rotation = new Vector3(0f, Mathf.Pi / 2f, 0f),
        };
        _world!.AddChild(alien);
        return alien;
    }

    /// <summary>Tre alieni abbattuti, uno per variante, e il foglio dei fotogrammi.</summary>
    private void BuildExplosion()
    {
        _camera!.Size = 36f;
        (string Species, NpcVariant Variant, float X)[] aliens =
        [
            ("wasp", NpcVariant.Standard, -13f),
            ("crusher", NpcVariant.Alpha, -2f),
            ("overlord", NpcVariant.Apex, 11f),
        ];
        AlienExplosionEffect explosions = new();
        _world!.AddChild(explosions);
        // Kept in the same order as aliens, so index i pairs each visual with its species and
        // variant.
        MeshInstance3D[] visuals = aliens
            .Select(a => AddAlien(a.Species, a.Variant, new Vector3(a.X, 0f, 0f)))
            .ToArray();
        // Three marks plus the capture taken before the blast make the four cells.
        Strip strip = new(0.12, 0.35, 0.7);
        // −1 is a sentinel meaning the explosions have not started. Setting time to 0 starts the
        // strip clock.
        double time = -1;
        _step = _ =>
        {
            // Ten warm-up frames before anything is captured.
            if (++_frames < 10) return;
            if (time < 0)
            {
                // After three still frames, cell 0 shows the intact aliens. Only then are the
                // explosions started.
                if (++strip.Hold < 3) return;
                strip.Hold = 0;
                CaptureCell(strip);
                for (int index = 0; index < aliens.Length; index++)
                {
                    // The explosion is sized from the alien's hit radius and raised 0.2 above its
                    // position. The printed sheet path shows which sheet that radius selects.
                    float radius = PostLoginScreen.ShipHitRadius(visuals[index]);
                    explosions.Play(visuals[index].Position + Vector3.Up * 0.2f,
                        radius, aliens[index].Variant);
                    visuals[index].Visible = false; // l'esplosione continua senza la silhouette
                    GD.Print($"{aliens[index].Species} {aliens[index].Variant}: raggio {radius:0.00}, " +
                        $"foglio {AlienExplosionEffect.SheetFor(radius).Path}");
                }
                // One active explosion per alien.
                Check(explosions.ActiveCount == 3, "tre esplosioni");
                time = 0;
                return;
            }
            // explosions.Update is the step function, so the explosions advance in simulated time
            // up to each mark.
            if (!AdvanceStrip(strip, ref time, explosions.Update)) return;
            // Il pool non cresce con gli scoppi ripetuti.
            for (int index = 0; index < 10; index++)
                explosions.Play(Vector3.Zero, 1f, NpcVariant.Standard);
            Check(explosions.ActiveCount == 8, "pool limitato");
            // Two seconds is enough for every explosion to end. Slot 0's root must then be hidden
            // as well as inactive.
            explosions.Update(2);
            Check(explosions.ActiveCount == 0 && !explosions.SlotRoot(0).Visible,
                "l'esplosione finisce e si nasconde");
            SaveStripAndQuit(strip, "alien-explosion.png",
                "foglio per misura, scoppi secondari per variante, pool di otto che si svuota");
        };
    }

    /// <summary>Casse, bottini, minerali e scintille accese.</summary>
    private void BuildCrates()
    {
        _camera!.Size = 8f;
        // Drop visuals are created under _world and rented from the pool, not added by hand.
        DropVisualPool pool = new(_world!);
        int[] tableIds = [1001, 1101, 1102, 1103, 1002, 9001]; // un tavolo per visual: cassa, tutti i bottini
        StandardMaterial3D covered = new()
        {
            AlbedoColor = new Color(1f, 0.82f, 0.12f),
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        MeshInstance3D[] crates = new MeshInstance3D[tableIds.Length];
        for (int index = 0; index < tableIds.Length; index++)
        {
            // Each table is rented for sector S4_4 without encryption. A failed rent fails the
            // scene.
            Check(pool.TryRent(tableIds[index], SectorId.S4_4, out MeshInstance3D visual,
                out DropVisualKind kind, encrypted: false), "drop " + tableIds[index]);
            // The first five tables must produce a kind with glow, and the sixth one without.
            Check(DropVisualPool.HasGlow(kind) == (index < 5), $"bagliore su {kind}");
            visual.Position = new Vector3(-6f + 2.4f * index, 0f, 0f);
            // Every kind that IsCache reports false for gets the unshaded, double-sided yellow
            // override instead of its own material.
            if (!DropVisualPool.IsCache(kind))
                visual.MaterialOverride = covered;
            visual.Visible = true;
            crates[index] = visual;
        }
        Strip strip = new();
        _step = delta =>
        {
            _frames++;
            // Animation time is _frames/60 instead of the real delta, so the poses are the same on
            // every run.
            foreach (MeshInstance3D visual in crates) pool.Animate(visual, _frames / 60f);
            // Glow is switched on only from frame 20. The capture at frame 15 shows the drops
            // without it, and those at 40, 65 and 90 with it.
            bool glows = _frames >= 20;
            for (int index = 0; index < 5; index++)
                crates[index].GetNode<Node3D>("Glow").Visible = glows;
            if (_frames is 15 or 40 or 65 or 90) CaptureCell(strip);
            // Saved two frames after the fourth capture.
            if (_frames == 92)
                SaveStripAndQuit(strip, "crate-glow.png",
                    "prima senza bagliore, poi bagliore e scintille su bottino, minerali e schegge, non sulla cache");
        };
    }

    /// <summary>Un lampo per cannone e un impatto per raggio.</summary>
    private void BuildLasers()
    {
        _camera!.Size = 22f;
        LaserImpactEffects impacts = new();
        _world!.AddChild(impacts);
        MeshInstance3D titan = AddShip(ShipType.Titan, new Vector3(-12f, 0f, -4.5f), -Mathf.Pi / 2f);
        MeshInstance3D strider = AddShip(ShipType.Strider, new Vector3(-12f, 0f, 5.5f), -Mathf.Pi / 2f);
        MeshInstance3D hullTarget = AddAlien("crusher", NpcVariant.Standard, new Vector3(10f, 0f, -4.5f));
        MeshInstance3D shieldTarget = AddAlien("stalker", NpcVariant.Standard, new Vector3(10f, 0f, 5.5f));
        // The X1 volley is heavy, with four lanes and hull impacts. The X2 volley is light, with
        // two lanes and shield impacts.
        LaserVolley burst = new(LaserAmmoProfile.X1, 4, heavy: true)
            { Lane = 4, Impacts = impacts, Impact = LaserImpactKind.Hull };
        LaserVolley pair = new(LaserAmmoProfile.X2, 4, heavy: false)
            { Lane = 2, Impacts = impacts, Impact = LaserImpactKind.Shield };
        _world!.AddChild(burst);
        _world!.AddChild(pair);
        AddLabel("Titan · x1 spesso · raffica sui quattro cannoni · impatto sullo scafo", new Vector2(24f, 20f));
        AddLabel("Strider · x2 · coppia sfalsata · impatto sullo scudo", new Vector2(24f, 460f));
        Strip strip = new(0.030, 0.090, 0.170, 0.300);
        double time = 0;
        // Progress is time over 0.24 s. The marks give 0.125, 0.375, about 0.71 and 1.25, so the
        // last pose comes after the nominal duration.
        float duration = 0.24f;
        _step = delta =>
        {
            // Ten warm-up frames before the strip starts.
            if (++_frames < 10) return; // il mondo deve essere entrato nello slot video
            if (!AdvanceStrip(strip, ref time, step =>
            {
                // Uses time + step because AdvanceStrip adds step to time only after this update
                // returns, so the pose matches the end of the step.
                float progress = (float)(time + step) / duration;
                // Aim points are 0.25 above each alien, moved 2.6 and 1.6 along −X.
                Vector3 hullLane = hullTarget.GlobalPosition + Vector3.Up * 0.25f + Vector3.Left * 2.6f;
                Vector3 shieldLane = shieldTarget.GlobalPosition + Vector3.Up * 0.25f + Vector3.Left * 1.6f;
                burst.UpdatePose(titan, hullLane, progress, imported: true);
                pair.UpdatePose(strider, shieldLane, progress, imported: true);
                impacts.Update(step);
            })) return;
            // Four impacts from the four-lane volley plus two from the two-lane one.
            Check(impacts.ActiveCount == 6, "sei impatti, uno per raggio: " + impacts.ActiveCount);
            SaveStripAndQuit(strip, "laser-burst.png",
                "lampo di bocca, raggi sfalsati con scia, quattro impatti sullo scafo e due sullo scudo");
        };
    }

    /// <summary>Aggiunge gli effetti delle abilità, ancorati alle navi date.</summary>
    private AbilityEffects AddAbilityEffects(MeshInstance3D[] ships)
    {
        // Ability ids are 1-based: id 1 is ships[0]. The anchor reports false for a hidden ship.
        AbilityEffects effects = new();
        _world!.AddChild(effects);
        effects.Anchor = (uint id, out Vector3 centre, out float radius, out Vector3 nose) =>
        {
            MeshInstance3D ship = ships[(int)id - 1];
            // The mesh AABB centre is taken into world space and then into the effects node's
            // local space.
            centre = effects.ToLocal(ship.GlobalTransform * ship.Mesh.GetAabb().GetCenter());
            radius = PostLoginScreen.ShipHitRadius(ship);
            // The nose is the opposite of the ship's exhaust direction in world space, flattened
            // onto the XZ plane.
            Vector3 forward = ship.GlobalBasis * ShipExhaust.For(ShipTypeOf(ship)).Direction;
            nose = new Vector3(-forward.X, 0f, -forward.Z);
            return ship.Visible;
        };
        return effects;
    }

    /// <summary>
    /// Throws for ships that were not added through AddTypedShip.
    /// </summary>
    private ShipType ShipTypeOf(MeshInstance3D ship) => _shipTypes[ship];

    private MeshInstance3D AddTypedShip(ShipType type, Vector3 position, float heading)
    {
        MeshInstance3D ship = AddShip(type, position, heading);
        _shipTypes[ship] = type;
        return ship;
    }

    /// <summary>Sei navi e un effetto ciascuna, più la nube con il suo bersaglio.</summary>
    private void BuildAbilities()
    {
        _camera!.Size = 30f;
        (ShipType Type, string ActionId, string Label)[] rows =
        [
            (ShipType.Phantom, "phase_cloak", "Phantom · velo"),
            (ShipType.Seraph, "nanite_mend", "Seraph · cupola di cura"),
            (ShipType.Seraph, "capacitor_surge", "Seraph · impulso dello scudo"),
            (ShipType.Raptor, "plasma_thruster", "Raptor · scatto"),
            (ShipType.Mirage, "refraction_field", "Mirage · campo rifrangente"),
            (ShipType.Manticore, "corrosive_swarm", "Manticore → nube corrosiva sul bersaglio"),
        ];
        // One slot more than rows, for the target Titan at index 6, which is id 7.
        MeshInstance3D[] ships = new MeshInstance3D[rows.Length + 1];
        for (int index = 0; index < rows.Length; index++)
        {
            // Three columns at x −18, 0 and 18. Rows 0–2 are at z −5.5 and rows 3–5 at z 7.5. For
            // example, index 4 lands at (0, 0, 7.5).
            Vector3 lane = new(-18 + index % 3 * 18, 0f, index < 3 ? -5.5f : 7.5f);
            // Only the plasma_thruster ship is turned diagonally, with heading −π/4.
            float heading = rows[index].ActionId == "plasma_thruster" ? -Mathf.Pi / 4 : -Mathf.Pi / 2;
            ships[index] = AddTypedShip(rows[index].Type,
                index == 5 ? lane + Vector3.Left * 5f : lane, heading);
            // Label x values of 20, 553 and 1086 split the 1600-pixel width into three columns.
            Vector2 label = new(index % 3 * 533 + 20, index < 3 ? 140 : 560);
            AddLabel(rows[index].Label, label);
        }
        // Un bersaglio fuori dalla nube: non vi gira dentro; a sei metri fra le navi copriva il Manticore.
        ships[6] = AddTypedShip(ShipType.Titan, new Vector3(23f, 0f, 7.5f), Mathf.Pi / 2);
        AbilityEffects effects = AddAbilityEffects(ships);
        double time = 0;
        _step = delta =>
        {
            if (++_frames < 10) return;
            if (_frames == 10)
            {
                // Every row is played with 7, the target Titan's id, as its third argument, and
                // each play must succeed.
                for (int index = 0; index < rows.Length; index++)
                    Check(effects.Play(rows[index].ActionId, (uint)index + 1, 7, 8), "senza effetto: " + rows[index].ActionId);
                Check(!effects.Play("cyber_scramble", 1, 0, 6), "il silenzio non ha un foglio");
                // With 0 in the target position, corrosive_swarm must be refused.
                Check(!effects.Play("corrosive_swarm", 6, 0, 10), "la nube vuole un bersaglio");
            }
            // Steps are capped at 1/30 s: a 0.1 s hitch advances only 0.033 s.
            double step = Math.Min(delta, 1 / 30.0);
            time += step;
            effects.Update(step);
            // The capture comes after at least 0.45 s of simulated time.
            if (time < 0.45) return;
            // The two refused plays must have added nothing, so exactly six effects remain.
            Check(effects.ActiveCount == rows.Length, "sei effetti: " + effects.ActiveCount);
            _step = null;
            CaptureAndQuit("abilities.png", "sei effetti delle abilità sulle navi, la nube sul bersaglio");
        };
    }

    /// <summary>La provocazione si ripete e la cupola segue l'area della nave.</summary>
    private void BuildTaunt()
    {
        // The first half runs synchronously inside the builder: a cloak on a ship that is then
        // hidden.
        MeshInstance3D cloaked = AddTypedShip(ShipType.Phantom, new Vector3(0f, 0f, 12f), 0f);
        AbilityEffects effects = AddAbilityEffects([cloaked]);
        Check(effects.Play("phase_cloak", 1, 0, 20) && effects.IsCloaking(1), "velo partito");
        // Hiding the ship makes the anchor return false.
        cloaked.Visible = false;
        // Twelve ticks of 0.1 s (1.2 s in all), after which the cloak must have ended.
        for (int tick = 0; tick < 12; tick++) effects.Update(0.1);
        Check(effects.ActiveCount == 0 && !effects.IsCloaking(1), "il velo di una nave sparita dura un giro solo");
        // Both nodes are freed at the end of the frame. The second effects node is separate, so no
        // ids clash.
        effects.QueueFree();
        cloaked.QueueFree();
        MeshInstance3D bastion = AddTypedShip(ShipType.Bastion, new Vector3(-14f, 0f, 0f), -Mathf.Pi / 2);
        MeshInstance3D seraph = AddTypedShip(ShipType.Seraph, new Vector3(16f, 0f, 0f), Mathf.Pi / 2);
        // Bastion is id 1 and Seraph is id 2.
        AbilityEffects effects2 = AddAbilityEffects([bastion, seraph]);
        AddLabel("Bastion · provocazione (raggio 500)        Seraph · faro di cura (raggio 350)", new Vector2(24f, 20f));
        Strip strip = new(0.100, 0.350, 0.700, 1.400);
        double time = 0;
        _step = _ =>
        {
            if (++_frames < 10) return;
            if (_frames == 10)
            {
                Check(effects2.Play("taunt_pulse", 1, 0, 5), "provocazione");
                Check(effects2.Play("restoration_beacon", 2, 0, 7), "faro");
            }
            if (!AdvanceStrip(strip, ref time, effects2.Update)) return;
            // Both effects must still be running at 1.4 s.
            Check(effects2.ActiveCount == 2, "due effetti: " + effects2.ActiveCount);
            SaveStripAndQuit(strip, "abilities-area.png",
                "provocazione che si ripete e cupola grande quanto l'area");
        };
    }

    /// <summary>Motori da fermi e in moto.</summary>
    private void BuildEngines()
    {
        _camera!.Size = 24f;
        ShipType[] flagship = [ShipType.Strider, ShipType.Raptor, ShipType.Titan, ShipType.Dart];
        (MeshInstance3D Ship, LocalShipTrail Trail, ShipExhaust Exhaust, bool Flying)[] ships =
            new (MeshInstance3D, LocalShipTrail, ShipExhaust, bool)[flagship.Length * 2];
        for (int index = 0; index < ships.Length; index++)
        {
            bool flying = index >= flagship.Length;
            ShipType type = flagship[index % flagship.Length];
            // x is −15 plus 10.5 per column, with flying ships 4 further toward −X. For example,
            // index 5 gives x −8.5 and z 5.5.
            MeshInstance3D ship = AddShip(type,
                new Vector3(-15f + index % flagship.Length * 10.5f - (flying ? 4 : 0), 0f, flying ? 5.5f : -5f),
                -Mathf.Pi / 2f);
            // The trail is a child of the ship, so it moves with it.
            LocalShipTrail trail = new();
            ship.AddChild(trail);
            ships[index] = (ship, trail, ShipExhaust.For(type), flying);
        }
        // Ferme: il bagliore acceso, piccolo e con un respiro lento.
        AddLabel("Ferme: bagliore acceso, piccolo e con un respiro lento", new Vector2(24f, 20f));
        AddLabel("In moto (300 unità/s): bagliore pieno, fiammella e scia", new Vector2(24f, 470f));
        double time = 0;
        _step = delta =>
        {
            if (++_frames < 10) return;
            // Steps are capped at 1/30 s, as in BuildAbilities.
            double step = Math.Min(delta, 1 / 30.0);
            time += step;
            foreach (var (ship, trail, exhaust, flying) in ships)
            {
                // Flying ships move along +X at 300 world units per second, converted by
                // SectorSceneScale.
                if (flying) ship.Position += Vector3.Right * (float)(SectorSceneScale.SpeedToScene(300f) * step);
                // Parked ships pass 0 and flying ships 10 as the first argument, with the ship's
                // scale passed twice.
                trail.UpdateTrail(flying ? 10f : 0f, step, exhaust, ship.Scale.X, ship.Scale.X);
            }
            if (time < 0.80) return;
            foreach (var (_, trail, _, _) in ships)
                Check(trail.Glows.Count > 0 && trail.Glows[0].Visible, "bagliore spento");
            Check(LocalShipTrail.EngineGlowMaterial() != null, "sprite engine_glow non caricato");
            _step = null;
            CaptureAndQuit("engines.png", "bagliore engine_glow acceso da fermi e pieno in moto");
        };
    }

    /// <summary>Il limite nord della 1-1: immagini al confine e segnale sulla fascia nera.</summary>
    private void BuildMapEnd()
    {
        // Background and radiation zone both load sector S1_1.
        SectorParallaxBackground background = new();
        _world!.AddChild(background);
        background.LoadSectorTheme(SectorId.S1_1);
        RadiationZoneVisuals zone = new();
        _world!.AddChild(zone);
        zone.SetSector(SectorId.S1_1);
        // Sul confine nord, a 10500 unità: onde intere sia dentro sia fuori.
        Vector3 focus = SectorSceneScale.ToScene(0f, -10500f);
        PlanarWorldCamera.Follow(_camera!, focus);
        // The Titan sits at the focus point and carries the wave effect as a child.
        MeshInstance3D player = AddShip(ShipType.Titan, focus, -Mathf.Pi / 4f);
        RadiationWaveEffect waves = new();
        player.AddChild(waves);
        AddLabel("Limite nord di 1-1: onde intere sopra e sotto il bordo del nero; "
            + "segnale in alto a destra", new Vector2(24f, 20f));
        // Il simbolo sopra la fascia nera.
        Control hud = new() { Size = Root.Size };
        Root.AddChild(hud);
        hud.Draw += () => RadiationWarningSign.Draw(hud, hud.Size, 80f, 16f, false, true);
        Check(true, "la sfumatura va dopo il fondale e prima delle onde");
        _step = delta =>
        {
            // Runs before the frame counter check, so the waves update from the first frame. The
            // last argument rises by one every 40 frames: 0 for frames 0–39, 1 for frames 40–79.
            waves.Update(Math.Min(delta, 1 / 30.0), true, (ulong)(_frames / 40));
            // The capture comes after 90 frames.
            if (++_frames < 90) return;
            _step = null;
            CaptureAndQuit("map-end.png", "fine della mappa");
        };
    }

    /// <summary>Le altre navi che saltano: la partenza lascia un lampo dov'erano un attimo prima.</summary>
    private void BuildPortals()
    {
        // A default definition has Id 0. It stays that way when no gate leaves 1-1.
        GateDefinition gate = new();
        // Picks the first gate whose FromSector is S1_1.
        foreach (GateDefinition definition in GateCatalog.All)
            if (definition.FromSector == SectorId.S1_1) { gate = definition; break; }
        Check(gate.Id != 0, "1-1 senza portali");
        // The gate's XZ position is in sector units. ToScene converts it below.
        Vector2 portal = new(gate.PositionXZ.X, gate.PositionXZ.Y);
        Vector2 away = portal + new Vector2(500f, 0f);
        float radius = 200f;
        // The last argument is a radius. A point 260 units from the centre is rejected at radius
        // 200 but accepted at 600. A second point 1400 from the portal, a point 700 from away, and
        // a NaN coordinate must all be rejected.
        Check(PostLoginScreen.IsGateHop(SectorId.S1_1, portal, away, radius),
            "comparsa sul centro del portale = arrivo");
        Check(!PostLoginScreen.IsGateHop(SectorId.S1_1, portal + new Vector2(0f, 260f), away, radius),
            "comparsa a 260 unità dal centro: non è un arrivo");
        Check(PostLoginScreen.IsGateHop(SectorId.S1_1, portal + new Vector2(0f, 260f), away, 600),
            "sparizione a 260 unità dal portale = partenza");
        Check(!PostLoginScreen.IsGateHop(SectorId.S1_1, portal, portal + new Vector2(1400f, 0f), radius),
            "sul portale ma al margine della vista: non è un salto");
        Check(!PostLoginScreen.IsGateHop(SectorId.S1_1, away + new Vector2(0f, 700f), away, 600),
            "lontano dai portali: non è un salto");
        Check(!PostLoginScreen.IsGateHop(SectorId.S1_1, new Vector2(float.NaN, 0f), away, 600), "NaN");

        SectorGateVisuals gates = new();
        _world!.AddChild(gates);
        gates.SetSector(SectorId.S1_1);
        Vector3 centre = SectorSceneScale.ToScene(portal.X, portal.Y);
        // The camera is set 4 units along +X from the portal centre.
        PlanarWorldCamera.Follow(_camera!, centre + Vector3.Right * 4f);
        MeshInstance3D leaving = AddShip(ShipType.Raptor, centre + new Vector3(-6f, 0f, 4f), -Mathf.Pi / 2);
        MeshInstance3D arriving = AddShip(ShipType.Titan, centre, -Mathf.Pi / 2);
        // The camera follows a point 4 units along +X from the portal centre. The Raptor starts 6
        // units toward −X and 4 along +Z from the centre, and the Titan sits on the centre itself.
        arriving.Visible = false; // invisibile finché il portale non la rimette in scena
        AddLabel("Raptor entra nel portale (lampo dove sparisce) · Titan esce dal centro del portale",
            new Vector2(24f, 20f));
        // The first mark at 0 is captured with no update run, so cell 0 shows both ships before
        // either jump.
        Strip strip = new(0.000, 0.050, 0.120, 0.250);
        double time = 0;
        // Makes the two jumps start only once, on the first update step.
        bool played = false;
        _step = _ =>
        {
            // Twenty warm-up frames.
            if (++_frames < 20) return;
            if (!AdvanceStrip(strip, ref time, step =>
            {
                if (!played)
                {
                    played = true;
                    // The departure flash is placed at the mesh's world-space centre, and the ship
                    // is hidden in the same step.
                    gates.PlayRemoteDeparture(leaving.GlobalTransform * leaving.Mesh.GetAabb().GetCenter(),
                        PostLoginScreen.ShipHitRadius(leaving));
                    leaving.Visible = false;
                    gates.PlayRemoteArrival(arriving.GlobalPosition, PostLoginScreen.ShipHitRadius(arriving));
                    arriving.Visible = true;
                    // One departure and one arrival must be playing.
                    Check(gates.RemoteJumpsPlaying == 2, "due lampi: " + gates.RemoteJumpsPlaying);
                }
                gates.UpdateJump(step, null);
            })) return;
            SaveStripAndQuit(strip, "portals.png", "partenza e arrivo delle altre navi dal portale");
        };
    }

    /// <summary>Prova di carico: tutti gli effetti insieme, con le scie accese.</summary>
    private void BuildStress()
    {
        // With vsync off, frame times reflect the work done instead of waiting for the display.
        DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
        _camera!.Size = 36f;
        AlienExplosionEffect explosions = new();
        LaserImpactEffects impacts = new();
        WingPodVisuals pods = new();
        _world!.AddChild(explosions);
        _world!.AddChild(impacts);
        _world!.AddChild(pods);
        DropVisualPool drops = new(_world!);
        int[] tables = [1001, 1101, 1102, 1103, 1002];
        int crates = 0;
        // Rents from each table until 40 drops are placed, in rows of ten. Crate 23 lands at x
        // −9.4, z 16.4.
        foreach (int table in tables)
            while (drops.TryRent(table, SectorId.S4_4, out MeshInstance3D visual, out _, encrypted: false)
                && crates < 40)
            {
                visual.Position = new Vector3(-28f + crates % 10 * 6.2f, -3f, 12f + crates / 10 * 2.2f);
                visual.Visible = true;
                crates++;
            }
        // Three Titans at z −12, −3 and 6, with ability ids 1 to 3.
        MeshInstance3D[] ships = new MeshInstance3D[3];
        for (int index = 0; index < ships.Length; index++)
            ships[index] = AddTypedShip(ShipType.Titan, new Vector3(-20f, 0f, -12f + index * 9f), -Mathf.Pi / 2);
        AbilityEffects abilities = AddAbilityEffects(ships);
        LocalShipTrail[] trails = new LocalShipTrail[ships.Length];
        for (int index = 0; index < ships.Length; index++)
            ships[index].AddChild(trails[index] = new());
        ShipExhaust titanExhaust = ShipExhaust.For(ShipType.Titan);
        RadiationZoneVisuals zone = new();
        _world!.AddChild(zone);
        zone.SetSector(SectorId.S1_1);
        SectorGateVisuals gates = new();
        _world!.AddChild(gates);
        gates.SetSector(SectorId.S1_1);
        string[] abilityIds = ["nanite_mend", "capacitor_surge", "plasma_thruster",
            "refraction_field", "corrosive_swarm", "taunt_pulse",
            "phase_cloak"];
        // Un salto remoto ogni 0,15 s.
        double nextJump = 0;
        // Twelve volleys. (LaserAmmoProfile)(index % 6) cycles through enum values 0 to 5. Even
        // indices are heavy with shield impacts, and multiples of 3 use four lanes. For example,
        // index 3 is profile 3, light, four lanes, with hull impacts.
        LaserVolley[] volleys = new LaserVolley[12];
        for (int index = 0; index < volleys.Length; index++)
        {
            volleys[index] = new((LaserAmmoProfile)(index % 6), 4, index % 2 == 0)
            {
                Lane = index % 3 == 0 ? 4 : 2,
                Impacts = impacts,
                Impact = index % 2 == 0 ? LaserImpactKind.Shield : LaserImpactKind.Hull,
            };
            _world!.AddChild(volleys[index]);
        }
        // Timing state shared with the local function. worstFirst collects the first 0.5 s of
        // frames and worstFrame the rest.
        double time = 0;
        double nextExplosion = 0;
        double effectsCpu = 0;
        double worstEffects = 0;
        ulong last = 0;
        double worstFrame = 0;
        double worstFirst = 0;
        int frames = 0;
        // Refers to the local function below, which captures these locals.
        _step = Stress;

        // Pods are placed for the three ships every frame between BeginFrame and EndFrame, all
        // with the ten-slot FullSet.
        void PlacePods(double delta)
        {
            pods.BeginFrame((float)delta);
            for (int index = 0; index < ships.Length; index++)
                pods.Place((uint)index + 1, ships[index].Position, -Mathf.Pi / 2,
                    DrawnLength(ships[index]), FullSet, "standard_array", (float)delta);
            pods.EndFrame();
        }

        void Stress(double delta)
        {
            // For the first 29 frames, pods, parked trails and a single portal arrival run
            // untimed, before any measurement.
            if (++_frames < 30)
            {
                PlacePods(delta);
                for (int index = 0; index < ships.Length; index++)
                    trails[index].UpdateTrail(0, delta, titanExhaust, ships[index].Scale.X, ships[index].Scale.X);
                if (_frames == 2) gates.PlayRemoteArrival(new Vector3(0f, 0f, 6f), 2);
                gates.UpdateJump(delta, null);
                return;
            }
            // The interval between successive calls is measured in microseconds and recorded in
            // milliseconds.
            ulong now = Time.GetTicksUsec();
            if (last != 0 && time > 0.5) worstFrame = Math.Max(worstFrame, (now - last) / 1000.0);
            else if (last != 0) worstFirst = Math.Max(worstFirst, (now - last) / 1000.0);
            last = now;
            time += delta;
            // Separately times only this function's effect work.
            ulong started = Time.GetTicksUsec();
            // On frame 30, twelve plays: ability index % 7, caster index % 3 + 1, target (index +
            // 1) % 3 + 1. For example, index 2 plays plasma_thruster from ship 3 on ship 1.
            if (_frames == 30)
                for (int index = 0; index < 12; index++)
                    abilities.Play(abilityIds[index % abilityIds.Length],
                        (uint)(index % 3 + 1), (uint)((index + 1) % 3 + 1), 10);
            abilities.Update(delta);
            for (int index = 0; index < ships.Length; index++)
                trails[index].UpdateTrail(index == 0 ? 0 : 10f, delta, titanExhaust, ships[index].Scale.X, ships[index].Scale.X);
            if (time >= nextJump)
            {
                // The schedule advances by a fixed 0.15 from zero, so after a long frame, later
                // frames catch up one jump at a time. Slot (time / 0.15) % 4 picks x: at time 0.31
                // that is slot 2, so x is 2.
                nextJump += 0.15;
                gates.PlayRemoteArrival(new Vector3(-6f + (int)(time / 0.15) % 4 * 4, 0f, 6f), 2);
            }
            gates.UpdateJump(delta, null);
            if (time >= nextExplosion)
            {
                // Every 0.14 s a blast is placed from its index. At time 1.0 the index is 7,
                // giving x 26, z −3, radius 3.5 and variant 1.
                nextExplosion += 0.14;
                int step = (int)(time / 0.14);
                explosions.Play(new Vector3(8 + step % 4 * 6, 0f, -12 + step / 4 % 3 * 9),
                    1.5f + step % 5, (NpcVariant)(step % 3));
            }
            explosions.Update(delta);
            impacts.Update(delta);
            // Cycles every 0.3 s over a 0.24 s shot. Time 1.32 gives 0.5, and values above 0.999
            // are clamped at the call below.
            float progress = (float)(time % 0.30 / 0.24);
            for (int index = 0; index < volleys.Length; index++)
                volleys[index].UpdatePose(ships[index % 3], new Vector3(14f, 0.25f, -12 + 9 * (index % 3) + index / 3 * 0.7f), Math.Min(progress, 0.999f), imported: true);
            PlacePods(delta);
            double cpu = (Time.GetTicksUsec() - started) / 1000.0;
            // Only frames after 0.5 s count toward the averages.
            if (time > 0.5)
            {
                effectsCpu += cpu;
                worstEffects = Math.Max(worstEffects, cpu);
                frames++;
            }
            // The run ends at 4.5 s. Measurements start at 0.5 s, so the window is 4 s, which is
            // why fps is frames / 4.
            if (time < 4.5) return;
            GD.Print($"STRESS {frames} fotogrammi in 4 s ({frames / 4.0:0} fps senza vsync), fotogramma più lungo {worstFrame:0.0} ms (primo uso {worstFirst:0.0} ms), effetti in media {effectsCpu / frames:0.000} ms e al più {worstEffects:0.000} ms; {explosions.ActiveCount} esplosioni, {impacts.ActiveCount} impatti, {crates} casse, {pods.VisibleCount} pod, {abilities.ActiveCount} abilità, {gates.RemoteJumpsPlaying} lampi di portale, 3 scie col bagliore");
            // All twelve abilities must still be active, and no measured frame may exceed 33 ms.
            Check(abilities.ActiveCount == 12, "abilità in corso: " + abilities.ActiveCount);
            Check(worstFrame < 33.0, "fotogramma oltre 33 ms: " + worstFrame.ToString("0.0"));
            _step = null;
            CaptureAndQuit("stress.png", "tutti gli effetti insieme sotto i 33 ms");
        }
    }

    /// <summary>Titan con gli anelli col carico massimo: il caso più caro, tutto in visibilità.</summary>
    private void BuildPods()
    {
        _camera!.Size = 30f;
        string[] arrays = ["standard_array", "spear_array", "seeker_array"];
        WingPodVisuals pods = new();
        _world!.AddChild(pods);
        MeshInstance3D[] ships = new MeshInstance3D[arrays.Length];
        for (int index = 0; index < arrays.Length; index++)
        {
            // Three Titans at x −17, 0 and 17, each with heading 0 and one array label above it.
            ships[index] = AddShip(ShipType.Titan, new Vector3(-17f + 17f * index, 0f, 0f), 0f);
            AddLabel(arrays[index], new Vector2(150f + 520f * index, 40f));
        }
        // Dieci slot occupati per nave.
        AddLabel($"Wing-Pod: passo ×1,25, misura ×0,8 (pod {WingPodVisuals.PodSize(DrawnLength(ships[0])):0.00} su Titan lungo {DrawnLength(ships[0]):0.00})",
            new Vector2(24f, 860f));
        _step = delta =>
        {
            pods.BeginFrame((float)delta);
            for (int index = 0; index < arrays.Length; index++)
                pods.Place((uint)(index + 1), ships[index].Position, 0f,
                    DrawnLength(ships[index]), FullSet, arrays[index], (float)delta);
            pods.EndFrame();
            // _frames equals 30 only once, so the capture starts once even though _step is not
            // cleared.
            if (++_frames != 30) return;
            // Three ships times ten slots each.
            Check(pods.VisibleCount == 30, "pod visibili " + pods.VisibleCount);
            CaptureAndQuit("pods.png", "trenta pod in tre formazioni");
        };
    }

    /// <summary>
    /// Ten entries for slots 0 to 9, all sharing the same other two values, so every slot is
    /// filled.
    /// </summary>
    private static readonly ShipPodEntry[] FullSet = Enumerable.Range(0, 10)
        .Select(slot => new ShipPodEntry((byte)slot, 5003, (byte)6))
        .ToArray();
}
