using System.Collections.Generic;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Scena di anteprima dedicata ai modelli 3D dei drop. Dispone i modelli in
/// scala di gioco, li osserva alla camera lungo tre stadi di zoom e li scrive
/// come PNG in una cartella passata sulla riga di comando.
/// Esecuzione: <c>--script res://Tests/DropModelPreview.cs -- cartella</c>.
/// </summary>
public partial class DropModelPreview : SceneTree
{
    /// <summary>I tre stadi di zoom della camera, uno per cattura.</summary>
    private static readonly float[] Sizes = { 36f, 45f, 9f };

    /// <summary>Nomi dei PNG, uno per stadio di zoom.</summary>
    private static readonly string[] Names = { "drops-zoom36.png", "drops-zoom45.png", "drops-close.png" };

    private Camera3D _camera;
    private DropVisualPool _pool;

    /// <summary>Cartella di uscita passata sulla riga di comando.</summary>
    private string _directory;

    /// <summary>Fotogrammi trascorsi dall'ultima cattura.</summary>
    private int _frames;
    private int _shot;
    private readonly List<MeshInstance3D> _caches = new();
    private readonly List<MeshInstance3D> _drops = new();

    public DropModelPreview()
    {
        // Anteprima offline, come le altre scene di Tests.
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        Callable.From(Create).CallDeferred();
    }

    private void Create()
    {
        // User args dopo il separatore --: una sola cartella abilita le
        // catture, altrimenti la scena resta a schermo.
        var arguments = OS.GetCmdlineUserArgs();
        // Exactly one user argument enables captures. Zero or several leave _directory null.
        _directory = arguments.Length == 1 ? arguments[0] : null;

        var host = new Node3D();
        Root.AddChild(host);

        _camera = new Camera3D { Current = true };
        host.AddChild(_camera);
        PlanarWorldCamera.Configure(_camera);
        _camera.AddChild(new SectorBackdrop());
        _camera.GetChild<SectorBackdrop>(0).SetSector(SectorId.S1_1);

        PlanarWorldCamera.Follow(_camera, new Vector3(1.6f, 0f, 0f));
        host.AddChild(new DirectionalLight3D
        {
            Transform = (Transform3D)GD.StrToVar("Transform3D(0.87758255, 0.3088544, -0.36668488, 0, 0.7648422, 0.64421767, 0.47942555, -0.56535417, 0.6712122, 0, 0, 0)"),
        });

        // La nave di riferimento per la scala: il modello del DART.
        var ship = ModelCatalog.Instantiate("Ships/Dart/Dart.glb");
        if (ship != null)
        {
            ship.Position = new Vector3(-2.2f, 0f, 0f);
            // A quarter turn about Y plus the model's own yaw correction.
            ship.Rotation = new Vector3(0f, -Mathf.Pi / 2f + ModelCatalog.YawCorrection("Ships/Dart/Dart.glb"), 0f);
            ship.Scale = Vector3.One * ShipVisualScale.Player(ShipType.Dart);
            host.AddChild(ship);
        }
        else
        {
            GD.Print("DROP PREVIEW: modello del Dart assente, nave omessa");
        }

        // I drop sospesi, ciascuno con un materiale colorato cosi da
        // distinguerli in cattura.
        _pool = new DropVisualPool(host);
        var gold = Flat(new Color(1.00f, 0.82f, 0.12f));
        var teal = Flat(new Color(0.10f, 0.90f, 0.85f));
        // Drops are spaced 1.6 apart along x, in two rows at z -1.6 and -3.2.
        Place(1101, SectorId.S1_1, 0.6f, -1.6f, gold);
        Place(1102, SectorId.S1_1, 2.2f, -1.6f, gold);
        Place(1103, SectorId.S1_1, 3.8f, -1.6f, gold);
        Place(1001, SectorId.S1_1, 5.4f, -1.6f, gold);
        Place(1002, SectorId.S1_1, 7f, -1.6f, teal);
        Place(1104, SectorId.S1_1, 0.6f, -3.2f, gold);
        Place(1105, SectorId.S1_1, 2.2f, -3.2f, gold);

        // Le cache: una per ciascuna di tre zone, piu la variante cifrata,
        // cosi da leggere come cambia il modello per zona e con la cifratura.
        _caches.Add(Place(9001, SectorId.S1_1, 0.6f, 1.4f, null));
        // All caches share item id 9001, so only the sector and encryption change the model.
        _caches.Add(Place(9001, SectorId.S1_5, 2.2f, 1.4f, null));
        _caches.Add(Place(9001, SectorId.S4_1, 3.8f, 1.4f, null));
        _caches.Add(Place(9001, SectorId.S4_2, 8.8f, -1.6f, null, encrypted: true));

        // I tre nodi di recupero, in scala di gioco.
        (string file, string node)[] nodes =
        {
            ("node_ferrite", "NodeFerrite"), ("node_silicium", "NodeSilicium"), ("node_cobalt", "NodeCobalt"),
        };
        for (var i = 0; i < nodes.Length; i++)
        {
            var mesh = ModelCatalog.LoadMesh(ModelCatalog.Node(nodes[i].file, nodes[i].node));
            if (mesh == null)
            {
                GD.PrintErr($"DROP PREVIEW: nodo {nodes[i].file} assente");
                continue;
            }
            // Crystals sit at x 5.6, 7.2 and 8.8. A missing mesh leaves its slot empty, because i
            // still advances.
            var crystal = new MeshInstance3D { Mesh = mesh, Position = new Vector3(5.6f + i * 1.6f, 0.4f, 1.6f), Scale = Vector3.One * 0.85f };
            host.AddChild(crystal);
        }
    }

    /// <summary>Materiale unshaded bifacciale a tinta unita.</summary>
    private static StandardMaterial3D Flat(Color color) => new StandardMaterial3D
    {
        AlbedoColor = color, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
    };

    /// <summary>
    /// Prende dal pool il drop di id dato e lo posa sollevato in (x, z);
    /// se dato, ring ne sostituisce il materiale.
    /// </summary>
    private MeshInstance3D Place(int itemId, SectorId sector, float x, float z, Material ring, bool encrypted = false)
    {
        _pool.TryRent(itemId, sector, out var mesh, out _, encrypted);
        mesh.Position = new Vector3(x, 1.0f, z);
        if (ring != null)
        {
            mesh.MaterialOverride = ring;
        }
        mesh.Visible = true;
        // Every placed drop, caches included, is animated by the pool in _Process.
        _drops.Add(mesh);
        return mesh;
    }

    public override bool _Process(double delta)
    {
        var ticks = Time.GetTicksMsec();
        foreach (var cache in _caches)
        {
            // One full turn every 4000 ms. For example, ticks 1000 gives 0.25 * Tau, a quarter
            // turn.
            cache.Rotation = new Vector3(0f, (ticks % 4000) / 4000f * Mathf.Tau, 0f);
        }
        // L'animazione passiva del pool, cosi la cattura mostra i drop in movimento.
        foreach (var drop in _drops)
        {
            // Ticks are converted from milliseconds to seconds.
            _pool.Animate(drop, ticks / 1000f);
        }

        // A capture starts every WarmupFrames frames, and the counter resets each time, so each of
        // the three zoom stages gets its own 20-frame wait. Without an output folder, nothing is
        // ever captured.
        if (_directory != null && ++_frames == WarmupFrames)
        {
            _frames = 0;
            Capture();
        }
        return false;
    }

    /// <summary>Fotogrammi da lasciare trascorrere prima di ogni cattura.</summary>
    private const int WarmupFrames = 20;

    private async void Capture()
    {
        // _shot keeps increasing on every call. Any call after the third stage returns without
        // capturing.
        var shot = _shot++;
        if (shot >= Sizes.Length)
        {
            return;
        }
        _camera.Size = Sizes[shot];

        // Wait for two finished draws after changing Size, so the image read back shows the new
        // zoom rather than the previous one.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using var image = ((Viewport)Root).GetTexture().GetImage();
        var path = System.IO.Path.Combine(_directory, Names[shot]);
        var error = image.SavePng(path);
        GD.Print($"DROP MODEL CAPTURE {error} {path}");
        // A failed save exits with code 1 at once, so later stages are never captured.
        if (error != Error.Ok)
        {
            Quit(1);
            return;
        }
        // Quit with 0 only after the last stage is saved.
        if (shot == Sizes.Length - 1)
        {
            Quit(0);
        }
    }
}
