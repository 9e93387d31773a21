/*
 * Builds two pages of alien models under one isometric camera, scales each mesh, measures the
 * longest side of its scaled bounding box against an expected length, logs OK or FUORI MISURA, and
 * tags it with a screen label. Create runs once, deferred, and builds the world, both pages and
 * all labels. _Process re-projects every label each frame and then either quits at once, when no
 * capture directory was given, or calls Capture every 20 frames. Capture shows one page per shot,
 * saves a PNG and quits after the last shot. A missing mesh, a missing scale or a wrong size sets
 * _failed, which turns the exit code into 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
///     Visual proof that the species are crafted models standing up: two screens under the same isometric
///     camera — the census of species next to the player's Dart, and the Stalker and Crusher in their three
///     variants — each measured and labelled so a model that keeps its source orientation, wrong scale or
///     missing mesh is visible in the capture instead of passing unnoticed. Headless quits; windowed
///     captures three frames and quits.
/// </summary>
public partial class AlienModelPreview : SceneTree
{
    /// <summary>
    /// Each entry is a species id and its expected longest scaled side; order matters, because the
    /// census row reads indices 0 to 5 and the boss row reads 6 to 9.
    /// </summary>
    static readonly (string, float)[] Species =
    {
        ("scavenger", 3.2f), ("hive_drone", 2.8f), ("stalker", 4.0f), ("wasp", 2.4f),
        ("shardling", 5.2f), ("crusher", 6.4f), ("goliath_beetle", 6.8f),
        ("overlord", 7.2f), ("apex_shard", 7.6f), ("hive_monolith", 12.0f)
    };

    /// <summary>
    /// Indexed by shot number; with two pages, shot 2 shows page 0 again (2 % 2) with a closer
    /// camera.
    /// </summary>
    static readonly string[] Names = { "aliens-zoom36.png", "aliens-variants.png", "aliens-close.png" };

    /// <summary>
    /// Labels live under Root rather than under their page, so each is paired with its model for
    /// _Process to place and hide.
    /// </summary>
    readonly List<(Node3D Model, Label Tag)> _labelled = new();
    readonly List<Node3D> _pages = new();
    Camera3D _camera;
    string _directory;
    /// <summary>
    /// In capture mode this counts the frames between shots; without a directory it only marks that
    /// Quit was already requested.
    /// </summary>
    int _frames;
    int _shot;
    bool _failed;

    public AlienModelPreview()
    {
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        Callable.From(Create).CallDeferred();
    }

    void Create()
    {
        var arguments = OS.GetCmdlineUserArgs();
        // Exactly one user argument enables capture mode; zero or several arguments leave it null
        // and the run quits on its first processed frame.
        _directory = arguments.Length == 1 ? arguments[0] : null;
        var world = new Node3D();
        Root.AddChild(world);
        _camera = new Camera3D { Current = true };
        world.AddChild(_camera);
        PlanarWorldCamera.Configure(_camera);
        _camera.AddChild(new SectorBackdrop());
        // Child index 0 is the backdrop added on the line above.
        _camera.GetChild<SectorBackdrop>(0).SetSector(SectorId.S1_6);
        PlanarWorldCamera.Follow(_camera, Vector3.Zero);
        world.AddChild(new DirectionalLight3D
        {
            Transform = (Transform3D)GD.StrToVar("Transform3D(0.87758255, 0.3088544, -0.36668488, 0, 0.7648422, " +
                                                 "0.64421767, 0.47942555, -0.56535417, 0.6712122, 0, 0, 0)")
        });

        var census = Page(world);
        // The player's own hull for scale comparison.
        var dart = ModelCatalog.Instantiate("Ships/Dart/Dart.glb");
        if (dart != null)
        {
            dart.Position = new Vector3(-27f, 0f, -12f);
            dart.Rotation = new Vector3(0f, -Mathf.Pi * 0.5f + ModelCatalog.YawCorrection("Ships/Dart/Dart.glb"), 0f);
            dart.Scale = Vector3.One * ShipVisualScale.Player(ShipType.Dart);
            census.AddChild(dart);
            AddLabel(dart, "Dart 2,1");
        }
        // Six x positions for Species[0..5]; the loop runs over this array, so adding an area also
        // reads the next species.
        var censusAreas = new[] { -21f, -15f, -9f, -3f, 3.5f, 11f };
        for (int i = 0; i < censusAreas.Length; i++)
            AddAlien(census, Species[i].Item1, NpcVariant.Standard,
                new Vector3(censusAreas[i], 0f, -12f), Species[i].Item2);

        var bossAreas = new[] { -25f, -15f, -3.5f, 16f };
        // Species[6 + i] for i = 0..3 covers the last four entries, from goliath_beetle to
        // hive_monolith.
        for (int i = 0; i < bossAreas.Length; i++)
            AddAlien(census, Species[6 + i].Item1, NpcVariant.Standard,
                new Vector3(bossAreas[i], 0f, 5f), Species[6 + i].Item2);

        var variants = Page(world);
        var npcVariants = new[] { NpcVariant.Standard, NpcVariant.Alpha, NpcVariant.Apex };
        for (int i = 0; i < npcVariants.Length; i++)
        {
            // Stalkers sit at x = -24, -16 and -8, expected at 4 times the variant factor;
            // crushers sit at x = 3, 14 and 25.
            AddAlien(variants, "stalker", npcVariants[i], new Vector3(-24f + i * 8f, 0f, -4f),
                4f * ShipVisualScale.Variant(npcVariants[i]));
            // The Crusher's expected size is capped at twice the alien maximum.
            AddAlien(variants, "crusher", npcVariants[i], new Vector3(3f + i * 11f, 0f, -4f),
                Mathf.Min(6.4f * ShipVisualScale.Variant(npcVariants[i]),
                    ShipVisualScale.AlienMaximum * 2f));
        }
        // Only the census page is visible until Capture switches pages.
        variants.Visible = false;
    }

    Node3D Page(Node3D world)
    {
        var node = new Node3D();
        world.AddChild(node);
        _pages.Add(node);
        return node;
    }

    void AddAlien(Node3D page, string id, NpcVariant variant, Vector3 position, float expectedLongSide)
    {
        var path = ModelCatalog.Alien(id);
        var mesh = path == null ? null : ModelCatalog.LoadMesh(path);
        float scale = ShipVisualScale.Alien(id, variant);
        // A failed alien gets no model and no label, so it leaves a gap in the capture as well as
        // setting the failure flag.
        if (mesh == null || scale <= 0f)
        {
            GD.PrintErr("ALIEN PREVIEW: " + id + " senza modello o scala");
            _failed = true;
            return;
        }

        // Example: an AABB of size (2, 1, 0.5) at scale 2 gives (4, 2, 1), a longest side of 4,
        // and that matches an expected 4.0 within the 0.05 tolerance.
        var box = mesh.GetAabb().Size * scale;
        float longest = Mathf.Max(box.X, Mathf.Max(box.Y, box.Z));
        bool measured = Mathf.Abs(longest - expectedLongSide) < 0.05f;
        _failed |= !measured;
        GD.Print($"ALIEN PREVIEW {id} {variant}: scala {scale:0.###}, lato lungo {longest:0.##} " +
                 $"(atteso {expectedLongSide:0.##}) {(measured ? "OK" : "FUORI MISURA")}");

        var model = new MeshInstance3D
        {
            Mesh = mesh,
            // Upright and facing the camera: the alien is an authored model standing up.
            Position = position,
            Rotation = new Vector3(0f, Mathf.Pi * 0.5f, 0f),
            Scale = Vector3.One * scale
        };
        page.AddChild(model);
        // Standard shows the bare id; other variants append the upper-cased variant name, such as
        // "stalker ALPHA".
        var label = variant == NpcVariant.Standard ? id : $"{id} {variant.ToString().ToUpperInvariant()}";
        AddLabel(model, $"{label} {longest:0.0}");
    }

    void AddLabel(Node3D model, string text)
    {
        var label = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        label.AddThemeFontSizeOverride("font_size", 14);
        label.AddThemeColorOverride("font_shadow_color", Colors.Black);
        label.AddThemeConstantOverride("shadow_outline_size", 5);
        Root.AddChild(label);
        _labelled.Add((model, label));
    }

    public override bool _Process(double delta)
    {
        foreach (var (model, label) in _labelled)
        {
            // Page visibility does not reach the labels under Root, so each label follows its
            // model's visibility here.
            label.Visible = model.IsVisibleInTree();
            Vector2 anchor = _camera.UnprojectPosition(model.GlobalPosition);
            // The -80 offset centres the 160-pixel-wide label on the projected point, 4 pixels
            // below it.
            label.Position = anchor + new Vector2(-80f, 4f);
            label.Size = new Vector2(160f, 24f);
        }

        // ++_frames runs only in capture mode because of the short-circuit; on every 20th frame
        // the counter resets and a shot is taken.
        if (_directory != null && ++_frames == 20)
        {
            _frames = 0;
            Capture();
        }
        else if (_directory == null && _frames == 0)
        {
            _frames = 1;
            Quit(_failed ? 1 : 0);
        }

        return false;
    }

    async void Capture()
    {
        // The index is taken and advanced before any await, so each call works on its own shot.
        int shot = _shot++;
        if (shot >= Names.Length)
            return;
        for (int i = 0; i < _pages.Count; i++)
            _pages[i].Visible = i == shot % _pages.Count;
        // The camera change persists, which is harmless because shot 2 is the last one.
        if (shot == 2)
        {
            // Recentre on the census row and pull in for a close view of the models.
            _camera.Size = 14f;
            PlanarWorldCamera.Follow(_camera, new Vector3(-12f, 0f, -12f));
        }
        // Waiting two drawn frames lets the new page visibility and camera position reach the
        // viewport texture before it is read.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        using var image = Root.GetTexture().GetImage();
        var path = Path.Combine(_directory, Names[shot]);
        var error = image.SavePng(path);
        GD.Print("ALIEN MODEL CAPTURE " + error + " " + path);
        // A save error quits with 1 at once; otherwise only the last shot quits, with the
        // measurement result as the exit code.
        if (error != Error.Ok)
            Quit(1);
        else if (shot == Names.Length - 1)
            Quit(_failed ? 1 : 0);
    }
}
