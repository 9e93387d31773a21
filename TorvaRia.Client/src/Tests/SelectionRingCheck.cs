using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.IO;

namespace TorvaRia.Client.Tests
{
    /// <summary>
    /// One ring under whatever has been selected in space, built once and moved. Aliens and
    /// opponents get the hostile art, and group members get the neutral art. The ring sits under
    /// the target on the flight plane, sized to the target, and is never a child of it, so
    /// selecting never scales the target.
    /// </summary>
    public partial class SelectionRingCheck : SceneTree
    {
        /// <summary>
        /// Setting the NetworkService autoload to an empty value before the tree starts removes
        /// that entry.
        /// </summary>
        public SelectionRingCheck()
        {
            ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
        }

        public override void _Initialize()
        {
            // Deferred so Run starts once the main loop is running.
            Callable.From(Run).CallDeferred();
        }

        /// <summary>
        /// Any failed check ends in the catch in Run with exit code 1.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        private async void Run()
        {
            try
            {
                // Its own world holds only these nodes. Always-update makes it render even though
                // it is never shown on screen.
                var viewport = new SubViewport
                {
                    Size = new Vector2I(960, 540),
                    OwnWorld3D = true,
                    RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
                };
                Root.AddChild(viewport);
                var camera = new Camera3D { Current = true };
                viewport.AddChild(camera);
                PlanarWorldCamera.Configure(camera);
                PlanarWorldCamera.Follow(camera, Vector3.Zero);
                viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-55, -25, 0) });

                // Two aliens and a Titan, with the same models and scales used in flight.
                float waspScale = ShipVisualScale.Alien("wasp", NpcVariant.Standard);
                // The two identical wasps give a selected model and an unselected reference for
                // the pixel comparison. The Titan is the larger target. Their yaws are 0, 0.6 and
                // 1.2 rad.
                var targets = new (string Path, float Scale, Vector3 Where)[]
                {
                    (ModelCatalog.Alien("wasp"), waspScale, new Vector3(-8, 0, 0)),
                    (ModelCatalog.Alien("wasp"), waspScale, new Vector3(0, 0, 0)),
                    ("Ships/Titan/Goliath.glb", ShipVisualScale.Player(ShipType.Titan), new Vector3(9, 0, 0)),
                };
                var visuals = new MeshInstance3D[targets.Length];
                for (int i = 0; i < targets.Length; i++)
                {
                    Mesh mesh = ModelCatalog.LoadMesh(targets[i].Path);
                    Check(mesh != null, $"model {targets[i].Path} missing");
                    visuals[i] = new MeshInstance3D
                    {
                        Mesh = mesh,
                        Scale = Vector3.One * targets[i].Scale,
                        Position = targets[i].Where,
                        Rotation = new Vector3(0, 0.6f * i, 0),
                    };
                    viewport.AddChild(visuals[i]);
                }

                var ring = new SelectionRing();
                viewport.AddChild(ring);
                // One frame passes before global positions are read.
                await ToSignal(this, SceneTree.SignalName.ProcessFrame);

                // Selecting grows nothing. The ring stands below the model on the flight plane,
                // centred on it and sized from the model's hit radius.
                Vector3 scaleBefore = visuals[0].Scale;
                ring.ShowUnder(visuals[0], true);
                Check(ring.Visible, "the ring must show under the selected alien");
                // Exact equality, so the ring must leave the target's scale untouched.
                Check(visuals[0].Scale == scaleBefore, "selecting must not scale the model");
                // The world-space box of the mesh. Its Position.Y is the model's lowest point.
                Aabb height = visuals[0].GlobalTransform * visuals[0].Mesh.GetAabb();
                Check(ring.GlobalPosition.Y < height.Position.Y
                    && ring.GlobalPosition.Y <= visuals[0].GlobalPosition.Y,
                    $"the ring at y {ring.GlobalPosition.Y:F2} must sit under the model (bottom {height.Position.Y:F2})");
                // Centring is measured from the mesh's box centre, not the node origin, and only
                // on X and Z.
                Vector3 bodyCenter = visuals[0].GlobalTransform * visuals[0].Mesh.GetAabb().GetCenter();
                Check(new Vector2(ring.GlobalPosition.X - bodyCenter.X, ring.GlobalPosition.Z - bodyCenter.Z).Length() < 0.01f,
                    "the ring must be centred on the model");
                float alienRadius = PostLoginScreen.ShipHitRadius(visuals[0]);
                // With a hit radius of 2, the ring must be between 2 and 3.45.
                Check(ring.Radius > alienRadius && ring.Radius < alienRadius * 1.6f + 0.25f,
                    $"ring radius {ring.Radius:F2} must follow the model ({alienRadius:F2})");

                // It holds still while the target turns under it.
                float steadyRadius = ring.Radius;
                // After the model turns, the radius must be unchanged, so it cannot follow the
                // turned bounding box.
                visuals[0].Rotation = new Vector3(0, 1.3f, 0);
                ring.ShowUnder(visuals[0], true);
                Check(Mathf.IsEqualApprox(ring.Radius, steadyRadius), "the ring must not pulse while the target turns");

                // The same ring moves to the Titan and grows there. It shows hostile or neutral
                // art as asked, and it hides on request.
                int childrenBefore = viewport.GetChildCount();
                ring.ShowUnder(visuals[2], true);
                Check(viewport.GetChildCount() == childrenBefore && ring.Radius > steadyRadius * 1.3f,
                    "one ring reused, larger under the Titan");
                // Reference comparison. It passes only if Load returns the same texture object the
                // ring uses.
                Check(ring.Hostile && ring.CurrentTexture == InterfaceTextureCatalog.Load("selection_ring_hostile.png"),
                    "aliens and opponents get the hostile ring art");
                ring.ShowUnder(visuals[2], false);
                Check(!ring.Hostile && ring.CurrentTexture == InterfaceTextureCatalog.Load("selection_ring.png"),
                    "group members get the neutral ring art");
                ring.HideRing();
                Check(!ring.Visible, "the ring must hide");
                // A player whose ship has not been drawn yet has nothing under the ring either.
                visuals[2].Visible = false;
                // The ring was just hidden, so this proves ShowUnder does not show it under an
                // invisible target.
                ring.ShowUnder(visuals[2], true);
                Check(!ring.Visible, "no ring under a hidden target");
                visuals[2].Visible = true;

                // Capture the render: a red ring under one alien and none under the other.
                string[] user = OS.GetCmdlineUserArgs();
                // Captures only when exactly one user argument, the output folder, is given.
                if (user.Length == 1)
                {
                    Directory.CreateDirectory(user[0]);
                    // Matching yaw gives both wasps the same silhouette, so their body boxes can
                    // be compared.
                    visuals[0].Rotation = visuals[1].Rotation;
                    ring.ShowUnder(visuals[0], true);
                    for (int frame = 0; frame < 3; frame++)
                    {
                        await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                    }
                    // Waits for a drawn frame so the captured image holds this state.
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                    using Image captured = viewport.GetTexture().GetImage();
                    string path = Path.Combine(user[0], "selection-ring.png");
                    Check(captured.SavePng(path) == Error.Ok, "capture not saved");
                    GD.Print("CAPTURE " + path);

                    // Red pixels are the ring.
                    static bool Red(Color c)
                        => c.R > 0.5f && c.R > c.G + 0.12f && c.R > c.B + 0.12f;
                    // Anything other than the grey sky or the red ring belongs to the model.
                    static bool Body(Color c)
                        => (Mathf.Abs(c.R - 0.302f) > 0.03f
                            || Mathf.Abs(c.G - 0.302f) > 0.03f
                            || Mathf.Abs(c.B - 0.302f) > 0.03f)
                            && c.R <= c.G + 0.01f;
                    // The red box shows the ring on screen at its expected width. The model boxes
                    // must match whether or not the model is selected.
                    Rect2I marked = Box(captured, camera, visuals[0], ring.Radius * 1.3f, Red);
                    Rect2I bare = Box(captured, camera, visuals[1], ring.Radius * 1.3f, Red);
                    Check(marked.Size.X > 0, "no red ring under the selected alien");
                    Check(bare.Size.X == 0, "an unselected alien must have no ring");
                    {
                        // The body search covers 1.05 hit radii. Pixels close to the sky grey or
                        // reddish are excluded, so the ring never counts as body.
                        Rect2I bothMarked = Box(captured, camera, visuals[0], alienRadius * 1.05f, Body);
                        Rect2I bothBare = Box(captured, camera, visuals[1], alienRadius * 1.05f, Body);
                        // The ring's on-screen diameter, twice the pixel offset of one radius
                        // along X. For a target of 100 px, a width from 96 to 129 passes.
                        float target = 2.0f * (camera.UnprojectPosition(ring.GlobalPosition + new Vector3(ring.Radius, 0, 0)).X
                            - camera.UnprojectPosition(ring.GlobalPosition).X);
                        Check(marked.Size.X >= target - 4 && marked.Size.X <= target * 1.25f + 4,
                            $"ring {marked.Size.X} px wide, expected {target:F0}..{target * 1.25f:F0}");
                        // Within 2 px either way, selecting must not change the drawn size of the
                        // model.
                        Check(Mathf.Abs(bothMarked.Size.X - bothBare.Size.X) <= 2 && Mathf.Abs(bothMarked.Size.Y - bothBare.Size.Y) <= 2,
                            $"selected model {bothMarked.Size} vs unselected {bothBare.Size}: no scaling allowed");
                        GD.Print($"ring {marked.Size.X}x{marked.Size.Y} px (expected width {target:F0}), " +
                            $"model {bothMarked.Size} selected vs {bothBare.Size} unselected");
                    }
                }

                GD.Print("PASS selection ring: one red ring under the selected alien or remote player, " +
                    "on the flight plane below the model, sized to the model, no scaling of the target");
                Quit(0);
            }
            catch (Exception exception)
            {
                GD.PushError("FAIL selection ring: " + exception.Message);
                Quit(1);
            }
        }

        // The bounding box, on the render, of every matching pixel within the radius around the target.
        private static Rect2I Box(Image image, Camera3D camera, Node3D visual, float radius, Func<Color, bool> match)
        {
            // The search window is a square whose half-width comes from projecting the radius
            // along X only. It is clipped to the image.
            Vector2 center = camera.UnprojectPosition(visual.GlobalPosition);
            int reach = Mathf.CeilToInt(camera.UnprojectPosition(visual.GlobalPosition + new Vector3(radius, 0, 0)).X - center.X);
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            for (int y = Mathf.Max(0, (int)center.Y - reach); y < Mathf.Min(image.GetHeight(), (int)center.Y + reach); y++)
            {
                for (int x = Mathf.Max(0, (int)center.X - reach); x < Mathf.Min(image.GetWidth(), (int)center.X + reach); x++)
                {
                    if (!match(image.GetPixel(x, y)))
                    {
                        continue;
                    }
                    minX = Mathf.Min(minX, x);
                    minY = Mathf.Min(minY, y);
                    maxX = Mathf.Max(maxX, x);
                    maxY = Mathf.Max(maxY, y);
                }
            }
            // A maxX still at -1 means no pixel matched, which gives an empty rectangle with
            // Size.X of 0. Matches in columns 10 to 14 give a width of 5.
            return maxX < 0 ? new Rect2I() : new Rect2I(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }
    }
}
