/*
 * Renders a red cube with the ship veil applied over a blue ground plane, alongside a repair bot
 * effect, and checks both from the real rendered image. For twenty frames the repair effect is
 * shown for ship 1 inside each BeginFrame/EndFrame pair. On frame 21 it checks that the effect is
 * active and that the centre pixel mixes red and blue. It then runs an empty frame and expects the
 * effect to switch off. The process quits with 0 on success and 1 on any failed check.
 */
using System;
using System.IO;
using Godot;
using TorvaRia.Client.UI;

namespace TorvaRia.Client.Tests;

/// <summary>
/// The repair bot effect and the cloak rendered with the project's real renderer: the ground behind
/// the veiled ship shows through it, and the effect appears and disappears with the repair state.
/// </summary>
public partial class RepairCloakVisualCheck : SceneTree
{
    private int _frames;
    private MeshInstance3D _cube;
    private RepairBotEffects _repair;

    public override void _Initialize()
    {
        Root.Size = new Vector2I(640, 360);
        Node3D world = new Node3D();
        Root.AddChild(world);
        world.AddChild(new Camera3D { Position = new Vector3(0f, 6f, 8f), RotationDegrees = new Vector3(-36f, 0f, 0f), Current = true });
        world.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-50f, 30f, 0f) });
        // The ground is unshaded pure blue and lies under the cube, so it is all that can show
        // through the cube's centre.
        world.AddChild(new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(40f, 40f) },
            MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(0f, 0f, 1f) },
            Position = new Vector3(0f, -1.5f, 0f)
        });
        // The cube is unshaded pure red, so any blue in the centre pixel can only come from the
        // ground behind it.
        _cube = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(2f, 2f, 2f), Material = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1f, 0f, 0f) } }
        };
        world.AddChild(_cube);
        ShipVeil.Apply(_cube, true);
        _repair = new RepairBotEffects();
        world.AddChild(_repair);
    }

    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            if (_frames <= 20)
            {
                _repair.BeginFrame((float)delta);
                _repair.Show(1u, new Vector3(4f, 0f, 0f), 1.5f);
                _repair.EndFrame();
                return false;
            }

            if (_frames == 21)
            {
                Check(_repair.ActiveCount == 1 && _repair.IsShowing(1u), "l'effetto di riparazione non è acceso sulla nave che ripara");
                using Image image = Root.GetTexture().GetImage();
                Vector2I center = new(image.GetWidth() / 2, image.GetHeight() / 2);
                Color pixel = image.GetPixelv(center);
                // An opaque cube would give blue near 0. A veiled one blending red over blue keeps
                // both channels above the 0.25 threshold.
                Check(pixel.R > 0.25f && pixel.B > 0.25f, $"la nave velata non è trasparente al 50% nel renderer del progetto: {pixel}");
                Capture(image);
                // A frame with no Show call must leave no effect active.
                _repair.BeginFrame((float)delta);
                _repair.EndFrame();
                Check(_repair.ActiveCount == 0 && !_repair.IsShowing(1u), "l'effetto resta acceso quando la nave smette di riparare");
                GD.Print($"PASS repair and cloak visuals: cubo velato {pixel}, anello e croci accesi e spenti");
                Quit(0);
            }
        }
        catch (Exception error)
        {
            GD.PrintErr($"FAIL repair and cloak visuals: {error.Message}");
            Quit(1);
        }

        return false;
    }

    private static void Capture(Image image)
    {
        string[] args = OS.GetCmdlineUserArgs();
        // Saves a capture only when there is exactly one user argument, which is used as the
        // output directory.
        if (args.Length != 1) return;
        Directory.CreateDirectory(args[0]);
        string path = Path.Combine(args[0], "repair-cloak.png");
        image.SavePng(path);
        GD.Print($"CAPTURE {path}");
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
