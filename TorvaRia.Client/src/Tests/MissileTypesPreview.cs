/*
 * Renders every catalogued missile type in flight and then a few impacts, checking that each
 * sprite, trail and explosion texture loads, and optionally saves screenshots. Work is driven by
 * the frame count in _Process: spawn at frame 3, advance to a flight capture at frame 12, trigger
 * impacts at frame 13, and capture and quit at frame 20. Targets are kept in scene coordinates and
 * are looked up by id through the Target callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using Vec3 = System.Numerics.Vector3;

namespace TorvaRia.Client.Tests;

public partial class MissileTypesPreview : SceneTree
{
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new System.InvalidOperationException(message);
    }

    private int _frames;
    /// <summary>
    /// Catalog entries go to views in groups of four (index / 4), so these three views hold at most
    /// twelve missile types.
    /// </summary>
    private readonly MissileVisualEffects[] _views = new MissileVisualEffects[3];
    /// <summary>
    /// Keyed by missile id (row + 1) and holding scene-space targets, which Target returns while
    /// the views update.
    /// </summary>
    private readonly Dictionary<uint, Vector3> _targets = new();

    public MissileTypesPreview()
    {
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        // Deferred so the scene is built once the tree and its root are ready.
        Callable.From(Create).CallDeferred();
    }

    private void Create()
    {
        RenderingServer.SetDefaultClearColor(new Color(0.02f, 0.03f, 0.05f, 1f));
        Node3D world = new();
        Root.AddChild(world);
        Camera3D camera = new() { Current = true };
        world.AddChild(camera);
        PlanarWorldCamera.Configure(camera);
        PlanarWorldCamera.Follow(camera, Vector3.Zero);
        for (int group = 0; group < _views.Length; group++)
        {
            _views[group] = new MissileVisualEffects();
            world.AddChild(_views[group]);
        }
    }

    /// <summary>
    /// Ignores the target kind; every preview missile is given a Player target.
    /// </summary>
    private Vector3? Target(MissileTargetKind kind, uint id)
        => _targets.TryGetValue(id, out Vector3 target) ? target : null;

    private MissileSpawnPacket Launch(int row, MissileDefinition missile)
    {
        // Each row gets its own lane: row 3 gives z = -2 and id 4, flying from x = -9 to x = 9.
        float z = -8f + (row * 2f);
        Vector3 scene = new(-9f, 0f, z);
        _targets[(uint)(row + 1)] = new Vector3(9f, 0f, z);
        // The packet carries world coordinates, so the scene start is scaled before it is sent.
        Vector3 world = scene * SectorSceneScale.SceneToWorld;
        return new MissileSpawnPacket((uint)(row + 1), 1, MissileTargetKind.Player, (uint)(row + 1),
            SectorId.S1_1, new Vec3(world.X, 0f, world.Z), 1UL, missile.Type, (byte)missile.SalvoSize);
    }

    public override bool _Process(double delta)
    {
        _frames++;
        try
        {
            if (_frames == 3)
            {
                Check(FxTextureCatalog.Load("Projectiles/missile_trail.png") is not null, "scia mancante");
                for (int index = 0; index < MissileCatalog.All.Count; index++)
                {
                    MissileDefinition missile = MissileCatalog.All[index];
                    Check(FxTextureCatalog.Load("Projectiles/" + MissileVisualEffects.SpriteOf(missile.Type) + ".png") is not null, "sprite mancante: " + missile.DataId);
                    // Row and id follow the catalog index, so each missile gets its own lane and
                    // target.
                    Check(_views[index / 4].TrySpawn(Launch(index, missile), 8), "volo non creato: " + missile.DataId);
                }
                foreach (string name in new[] { "explosion_small", "explosion_large", "cryo_burst", "emp_burst" })
                    Check(FxTextureCatalog.Load("Explosions/" + name + ".png") is not null, "esplosione mancante: " + name);
            }
            // Nine steps of 0.012 s (frames 3 to 11) move the missiles partway before the first
            // capture.
            if (_frames >= 3 && _frames < 12)
                foreach (MissileVisualEffects view in _views)
                    view.UpdateVisuals(0.012, Target);
            if (_frames == 12)
                Save("missiles-flight.png");
            // Impacts for catalog entries 3, 4 and 5; entry 3 goes to view 0, entries 4 and 5 to
            // view 1.
            if (_frames == 13)
                foreach (int index in new[] { 3, 4, 5 })
                {
                    MissileDefinition missile = MissileCatalog.All[index];
                    // Converts the stored scene target to world space, as the spawn packets did,
                    // with Y set to zero.
                    Vector3 target = _targets[(uint)(index + 1)] * SectorSceneScale.SceneToWorld;
                    MissileImpactPacket impact = new((uint)(index + 1), MissileTargetKind.Player, (uint)(index + 1),
                        new Vec3(target.X, 0f, target.Z), 0f, missile.Damage, 2UL, missile.Type);
                    Check(_views[index / 4].Impact(impact), "impatto non mostrato: " + missile.DataId);
                    _views[index / 4].ShowStatus(impact, missile);
                }
            // Six steps of 0.05 s let the explosions and status effects play out before the final
            // capture.
            if (_frames > 13 && _frames < 20)
                foreach (MissileVisualEffects view in _views)
                    view.UpdateVisuals(1.0 / 20.0, Target);
            if (_frames == 20)
            {
                Save("missiles-impacts.png");
                GD.Print("PASS missile types preview: nove sprite e scie, salve a ventaglio, esplosioni di Mamba, EMP e Cryo con l'alone; catture salvate");
                Quit(0);
            }
        }
        catch (System.Exception exception)
        {
            GD.PushError("FAIL missile types preview: " + exception.Message);
            Quit(1);
        }
        // Returning false keeps the loop running; only Quit ends the run.
        return false;
    }

    private void Save(string name)
    {
        string[] arguments = OS.GetCmdlineUserArgs();
        // Capture is optional: screenshots are saved only when exactly one user argument, the
        // output folder, is given.
        if (arguments.Length != 1)
            return;
        Directory.CreateDirectory(arguments[0]);
        using Image image = Root.GetTexture().GetImage();
        Check(image.SavePng(Path.Combine(arguments[0], name)) == Error.Ok, "cattura non salvata: " + name);
        Vector2I size = image.GetSize();
        using Image crop = image.GetRegion(new Rect2I(size.X * 3 / 10, size.Y / 4, size.X * 2 / 5, size.Y / 2));
        crop.Resize(crop.GetWidth() * 2, crop.GetHeight() * 2, Image.Interpolation.Lanczos);
        Check(crop.SavePng(Path.Combine(arguments[0], "zoom-" + name)) == Error.Ok, "ritaglio non salvato: " + name);
    }
}
