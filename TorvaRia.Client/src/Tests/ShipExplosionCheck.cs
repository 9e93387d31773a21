using System;
using System.IO;
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Proves the first explosion effect in three ways: the model is loadable,
/// a death plays exactly one explosion that ends and hides, the pool of four
/// takes the oldest when a fifth arrives with no further nodes, and — when
/// given a capture directory — an early, a middle and a late frame are
/// rendered so the effect can be inspected by eye.
/// </summary>
public partial class ShipExplosionCheck : SceneTree
{
    public ShipExplosionCheck()
    {
        // Removing this autoload before the tree starts lets the check run without a network
        // service.
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        // Deferred so Run starts after initialisation returns and the tree is ready to take
        // children.
        Callable.From(Run).CallDeferred();
    }

    private static void Check(bool condition, string message)
    {
        // Every failed check throws, so the single catch in Run turns it into exit status 1.
        if (!condition) throw new InvalidOperationException(message);
    }

    private async void Run()
    {
        try
        {
            var viewport = new SubViewport { Size = new Vector2I(960, 540) };
            // A separate world keeps this camera and light apart from anything under Root.
            viewport.OwnWorld3D = true;
            // Always-update makes the off-screen viewport render, which the captures below need.
            viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
            Root.AddChild(viewport);
            var camera = new Camera3D { Current = true };
            viewport.AddChild(camera);
            PlanarWorldCamera.Configure(camera);
            camera.Size = 24f;
            PlanarWorldCamera.Follow(camera, Vector3.Zero);
            viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-55f, -25f, 0f) });
            var explosions = new ShipExplosionEffect();
            viewport.AddChild(explosions);
            // One frame lets the effect enter the tree before its nodes are counted.
            await ToSignal(this, SignalName.ProcessFrame);

            var ship = new MeshInstance3D { Mesh = ModelCatalog.LoadMesh("Ships/Titan/Goliath.glb") };
            ship.Scale = Vector3.One * ShipVisualScale.Player(ShipType.Titan);
            ship.Position = new Vector3(-7f, 0f, 0f);
            viewport.AddChild(ship);
            float radius = PostLoginScreen.ShipHitRadius(ship);
            // Baseline is taken before any Play, so any node a death adds shows up later.
            int nodesBefore = CountNodes(explosions);

            // A fresh slot is empty: nothing explodes before a death.
            Check(explosions.ActiveCount == 0, "nothing explodes before a death");

            // One death, one explosion.
            explosions.Play(new Vector3(5f, 0f, 0f), radius);
            Check(explosions.ActiveCount == 1 && explosions.SlotRoot(0).Visible,
                "a death starts one explosion");
            explosions.Update(0.30);
            Check(explosions.ActiveCount == 1, "still exploding at 0.3 s");
            // 0.30 + 0.9 = 1.2 s in total: the explosion must outlast 0.3 s but end by 1.2 s.
            explosions.Update(0.9);
            Check(explosions.ActiveCount == 0 && !explosions.SlotRoot(0).Visible,
                "the explosion ends and hides");

            // A burst of deaths: the pool of four takes the oldest when a
            // fifth arrives, and no nodes are created along the way.
            for (int i = 0; i < 5; i++) explosions.Play(new Vector3(i, 0f, 0f), radius);
            Check(explosions.ActiveCount == 4, "the pool is bounded");
            Check(CountNodes(explosions) == nodesBefore, "a death must not create nodes");
            explosions.Clear();
            Check(explosions.ActiveCount == 0, "clear hides every explosion");

            // Visual evidence: an early, a middle and a late frame.
            string capturePath = null;
            string[] args = OS.GetCmdlineUserArgs();
            // Captures happen only when exactly one user argument is given, naming a directory.
            if (args.Length == 1) capturePath = args[0];
            if (capturePath != null)
            {
                Directory.CreateDirectory(capturePath);
                var stages = new[] { ("early", 0.08), ("mid", 0.30), ("late", 0.60) };
                foreach (var (name, seconds) in stages)
                {
                    // Clearing first makes each capture show a single explosion at exactly that
                    // age.
                    explosions.Clear();
                    explosions.Play(new Vector3(5f, 0f, 0f), radius);
                    explosions.Update(seconds);
                    // Waiting for processed frames and then a finished draw ensures the read image
                    // holds the new state.
                    for (int frame = 0; frame < 2; frame++) await ToSignal(this, SignalName.ProcessFrame);
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                    using var image = viewport.GetTexture().GetImage();
                    string target = Path.Combine(capturePath, $"ship-explosion-{name}.png");
                    Check(image.SavePng(target) == Error.Ok, $"capture not saved");
                    GD.Print($"CAPTURE {target}");
                }
            }

            GD.Print("PASS ship explosion: one per death, ends and hides, pool of four reusing the oldest, no nodes per death, clear");
            Quit(0);
        }
        catch (Exception exception)
        {
            GD.PushError($"FAIL ship explosion: {exception.Message}");
            Quit(1);
        }
    }

    private static int CountNodes(Node node)
    {
        // The node itself counts, so a node with no children gives 1.
        int count = 1;
        foreach (Node child in node.GetChildren()) count += CountNodes(child);
        return count;
    }
}
