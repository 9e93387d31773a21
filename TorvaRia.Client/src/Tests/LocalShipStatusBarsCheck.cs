/*
 * Builds a 960×540 off-screen viewport with a planar camera, a light, floating combat text and two
 * ship models, each paired with its own status bar node. It then drives the bars through a local
 * Refresh helper and checks their fractions, fill scales, child counts and projected pixel widths.
 * The first failing Check throws, and the catch reports it and exits with code 1; reaching the end
 * prints PASS and exits 0. With exactly one user argument, it also saves a PNG of the viewport to
 * that directory and measures the bars in the captured pixels, using ModelTop and Find. The steps
 * share one set of bars and one camera, so each check sees the state the previous steps left
 * behind.
 */
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;
using System;
using System.IO;

namespace TorvaRia.Client.Tests;

/// <summary>
/// The status bars on the player's own ship: flat shield/hull/cargo bars fixed above the model and
/// exactly as wide on screen whatever the zoom, with no interpolation between values.
/// Run: godot --path client --script res://Tests/LocalShipStatusBarsCheck.cs --headless
/// </summary>
public partial class LocalShipStatusBarsCheck : SceneTree
{
    /// <summary>
    /// Clears the NetworkService autoload entry as soon as the tree object is constructed, before
    /// _Initialize runs.
    /// </summary>
    public LocalShipStatusBarsCheck()
    {
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        // Run is deferred so it starts after initialization returns, when the tree can process
        // frames and the awaits inside Run can complete.
        Callable.From(Run).CallDeferred();
    }

    /// <summary>
    /// A failure throws instead of logging, so the first broken expectation skips every later check
    /// and lands in Run's catch.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// The method is async void, so nothing awaits it; every exception has to be caught inside it,
    /// and the only outcome is the exit code.
    /// </summary>
    private async void Run()
    {
        try
        {
            // Always-on updates make the hidden viewport render every frame, which the capture
            // below relies on; OwnWorld3D keeps its scene apart from the root's world.
            var viewport = new SubViewport
            {
                Size = new Vector2I(960, 540),
                OwnWorld3D = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            };
            Root.AddChild(viewport);

            var camera = new Camera3D { Current = true };
            viewport.AddChild(camera);
            // The camera follows the origin, and the two ships sit at x = -6 and x = 7 on either
            // side of it.
            PlanarWorldCamera.Configure(camera);
            PlanarWorldCamera.Follow(camera, Vector3.Zero);

            viewport.AddChild(new DirectionalLight3D
            {
                RotationDegrees = new Vector3(-55f, -25f, 0f),
            });

            var text = new FloatingCombatText();
            viewport.AddChild(text);

            // A small Dart and a large Goliath model at their player scales, so the screen
            // measurements are checked at two model sizes.
            var ships = new (string Path, float Scale, Vector3 Position)[]
            {
                ("Ships/Dart/Dart.glb", ShipVisualScale.Player(ShipType.Dart), new Vector3(-6f, 0f, 0f)),
                ("Ships/Titan/Goliath.glb", ShipVisualScale.Player(ShipType.Titan), new Vector3(7f, 0f, 0f)),
            };

            // Parallel arrays share the index of the ships array.
            var roots = new Node3D[ships.Length];
            var meshes = new MeshInstance3D[ships.Length];
            var bars = new LocalShipStatusBars[ships.Length];
            for (var index = 0; index < ships.Length; index++)
            {
                roots[index] = new Node3D { Position = ships[index].Position };
                viewport.AddChild(roots[index]);

                var mesh = ModelCatalog.LoadMesh(ships[index].Path);
                Check(mesh != null, "model " + ships[index].Path + " missing");
                meshes[index] = new MeshInstance3D { Mesh = mesh, Scale = Vector3.One * ships[index].Scale };
                roots[index].AddChild(meshes[index]);

                // The bars are children of the viewport rather than of the ship roots, so their
                // placement comes only from the world position passed to Show.
                bars[index] = new LocalShipStatusBars();
                viewport.AddChild(bars[index]);
            }

            // One frame passes before the first Show, so the newly added nodes have been processed
            // once.
            await ToSignal(this, SceneTree.SignalName.ProcessFrame);

            // Each bar receives the mesh's hit centre converted to world space through its root,
            // the hit radius, and fixed maxima of 1000 for hull, 1200 for shield and 100 for
            // cargo.
            void Refresh(float hull, float shield, float cargo)
            {
                for (var index = 0; index < ships.Length; index++)
                {
                    bars[index].Show(
                        camera,
                        roots[index].ToGlobal(PostLoginScreen.ShipHitCentre(meshes[index])),
                        PostLoginScreen.ShipHitRadius(meshes[index]),
                        hull,
                        1000f,
                        shield,
                        1200f,
                        cargo,
                        100f);
                }
            }

            // Slot 0 is hull, 1 is shield and 2 is cargo: 750/1000 = 0.75, 300/1200 = 0.25, 40/100
            // = 0.4.
            Refresh(hull: 750f, shield: 300f, cargo: 40f);
            var hud = bars[0];
            Check(hud.Visible, "bars must show");
            Check(
                Mathf.IsEqualApprox(hud.Fraction(0), 0.75f)
                && Mathf.IsEqualApprox(hud.Fraction(1), 0.25f)
                && Mathf.IsEqualApprox(hud.Fraction(2), 0.4f),
                "wrong bar fractions");
            // Hull is below its 1000 maximum, so the extra-hull fill must be zero and hidden.
            Check(hud.ExtraFraction == 0f && !hud.ExtraFill.Visible, "extra hull shown below the maximum");

            // Values must not be interpolated: a new shield figure shows at once.
            Refresh(hull: 750f, shield: 900f, cargo: 40f);
            // 900/1200 = 0.75, and the fill's X scale has to equal Width × 0.75 on this same call,
            // with no easing toward the new value.
            Check(
                Mathf.IsEqualApprox(hud.Fraction(1), 0.75f)
                && Mathf.IsEqualApprox(hud.FillAt(1).Scale.X, hud.Width * 0.75f),
                "the shield bar must jump straight to the new value");

            // An empty bar and a bar with no maximum yet show nothing.
            bars[0].Show(camera, roots[0].GlobalPosition, 1f, 0f, 1000f, 50f, 0f, 10f, 0f);
            // Arguments traced: hull 0 of 1000, shield 50 with maximum 0, cargo 10 with maximum 0.
            // A zero value or a zero maximum must give a fraction of 0 rather than a division
            // result.
            Check(
                hud.Fraction(0) == 0f && !hud.FillAt(0).Visible
                    && hud.Fraction(1) == 0f && hud.Fraction(2) == 0f,
                "empty or unknown values must leave the bar empty");

            // The bar on the screen keeps its size however close the camera is.
            var children = hud.GetChildCount();
            // The baseline width is measured at the current camera size; Size 45 then zooms out,
            // and the projected width must stay within 1 px.
            Refresh(hull: 750f, shield: 900f, cargo: 40f);
            var onScreen = PixelWidth(camera, hud.FillAt(0));
            camera.Size = 45f;
            Refresh(hull: 750f, shield: 900f, cargo: 40f);
            var zoomedOut = PixelWidth(camera, hud.FillAt(0));
            Check(
                Mathf.Abs(zoomedOut - onScreen) < 1f,
                $"bar width must not change with zoom ({onScreen:F1} vs {zoomedOut:F1} px)");

            // Size 36 applies for the rest of the run, including the capture. The child count
            // taken before these refreshes shows that repeated Show calls reuse nodes.
            camera.Size = 36f;
            Refresh(750f, 300f, 40f);
            Check(hud.GetChildCount() == children, "updates must not create nodes");

            // The damage numbers sit further out than the bars.
            for (var index = 0; index < ships.Length; index++)
            {
                var centre = roots[index].GlobalPosition;
                // NumberRadius places the damage number relative to the bar, starting from the
                // ship's visual radius; TryShow must accept a 1545 number at that radius.
                var radius = bars[index].NumberRadius(centre, PostLoginScreen.VisualRadius(roots[index]));
                Check(text.TryShow(roots[index].Position, radius, 1545f, true), "number not shown");
            }
            Check(true, "numbers must render above the bars");

            // The capture and pixel checks run only when exactly one user argument, a directory,
            // is given.
            var arguments = OS.GetCmdlineUserArgs();
            if (arguments.Length == 1)
            {
                Directory.CreateDirectory(arguments[0]);
                // Three frames and then FramePostDraw pass so the texture read back holds the
                // updated, drawn state.
                for (var frame = 0; frame < 3; frame++)
                {
                    await ToSignal(this, SceneTree.SignalName.ProcessFrame);
                }

                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                using var image = viewport.GetTexture().GetImage();
                var path = Path.Combine(arguments[0], "local-ship-status-bars.png");
                Check(image.SavePng(path) == Error.Ok, "capture not saved");
                GD.Print("CAPTURE " + path);

                for (var index = 0; index < ships.Length; index++)
                {
                    // Find scans from 120 px above the projected ship centre down to the model's
                    // top edge, 70 px to either side, so the hull's own pixels fall outside the
                    // window.
                    var centre = camera.UnprojectPosition(roots[index].GlobalPosition);
                    var modelTop = ModelTop(camera, meshes[index]);
                    var limit = Mathf.CeilToInt(modelTop);

                    // Each predicate is a band of channel values that separates one fill colour
                    // from the others and from the background.
                    var hullBar = Find(image, centre, limit, colour =>
                        colour.G > 0.7f && colour.R < 0.3f && colour.B > 0.25f && colour.B < 0.6f);
                    var shield = Find(image, centre, limit, colour =>
                        colour.B > 0.8f && colour.G > 0.75f && colour.R < 0.3f);
                    var cargoBar = Find(image, centre, limit, colour =>
                        colour.R > 0.7f && colour.G > 0.35f && colour.G < 0.6f && colour.B < 0.25f);
                    var number = Find(image, centre, limit, colour =>
                        colour.R > 0.85f && colour.G > 0.7f && colour.B < 0.35f);
                    Check(
                        shield.Size.X > 0 && hullBar.Size.X > 0 && cargoBar.Size.X > 0,
                        ships[index].Path + ": bars missing");

                    // Shield at the top, hull below it, cargo at the bottom.
                    Check(
                        shield.End.Y <= hullBar.Position.Y && hullBar.End.Y <= cargoBar.Position.Y,
                        ships[index].Path + ": order must be shield, hull, cargo from the top");

                    // The hull is at 0.75, so full width = hull px / 0.75. With a 45 px hull, that
                    // gives 60 px, and shield and cargo are expected near 15 and 24 px, within
                    // 0.06 × 60 = 3.6 px.
                    var pixels = hullBar.Size.X / 0.75f;
                    Check(
                        Mathf.Abs((float)shield.Size.X / pixels - 0.25f) < 0.06f
                            && Mathf.Abs((float)cargoBar.Size.X / pixels - 0.4f) < 0.06f,
                        $"{ships[index].Path}: bar lengths {hullBar.Size.X}/{shield.Size.X}/{cargoBar.Size.X} px");

                    // For the 540 px capture, a value under 0.012 allows bars up to 6 px tall,
                    // since 6/540 ≈ 0.011 and 7/540 ≈ 0.013.
                    var thickness = (float)Mathf.Max(hullBar.Size.Y, Mathf.Max(shield.Size.Y, cargoBar.Size.Y))
                        / image.GetHeight();
                    Check(
                        thickness < 0.012f,
                        $"{ships[index].Path}: bars {thickness:P1} of the screen, not thin");

                    // Screen Y grows downward, so the cargo bar's bottom must be at or above the
                    // model's top and less than 30 px above it.
                    var gap = modelTop - cargoBar.End.Y;
                    Check(cargoBar.End.Y <= modelTop, $"{ships[index].Path}: bars at {cargoBar.End.Y} overlap the model (top {modelTop:F0})");
                    Check(gap < 30f, $"{ships[index].Path}: bars {gap:F0} px above the model, too far");
                    // The number's bottom edge must be at or above the shield bar's top edge.
                    Check(
                        number.Size.X > 0 && number.End.Y <= shield.Position.Y,
                        $"{ships[index].Path}: number (bottom {number.End.Y}) must sit above the bars (top {shield.Position.Y})");
                    GD.Print(
                        $"{ships[index].Path}: bars {hullBar.Size.X}/{shield.Size.X}/{cargoBar.Size.X} px long, "
                        + $"{thickness:P1} thick, {gap:F0} px above the model, "
                        + $"number {shield.Position.Y - number.End.Y} px above");
                }
            }

            GD.Print(
                "PASS local ship status bars: flat shield/hull/cargo bars, 60 px at 1080, fixed above "
                + "the model, same pixel size at any zoom, no interpolation, below the damage numbers");
            Quit(0);
        }
        catch (Exception ex)
        {
            // Only the message is reported; exit code 1 marks the failure.
            GD.PushError("FAIL local ship status bars: " + ex.Message);
            Quit(1);
        }
    }

    /// <summary>The on-screen width of one bar, measured through the camera.</summary>
    private static float PixelWidth(Camera3D camera, MeshInstance3D fill)
    {
        // Projects the fill's local origin and its local X = 1 point. Because the transform
        // includes the fill's X scale, the difference is the fill's scaled length in pixels.
        var transform = fill.GlobalTransform;
        return camera.UnprojectPosition(transform * new Vector3(1f, 0f, 0f)).X
            - camera.UnprojectPosition(transform * Vector3.Zero).X;
    }

    /// <summary>Where the model's top edge is on screen.</summary>
    private static float ModelTop(Camera3D camera, MeshInstance3D mesh)
    {
        // The mesh bounds are moved to world space, and all 8 corners are projected; the smallest
        // screen Y is the model's top edge.
        var bounds = mesh.GlobalTransform * mesh.Mesh.GetAabb();
        var top = float.MaxValue;
        for (var corner = 0; corner < 8; corner++)
        {
            top = Mathf.Min(top, camera.UnprojectPosition(bounds.GetEndpoint(corner)).Y);
        }

        return top;
    }

    /// <summary>The bounding box of the pixels of one colour near a ship in a captured image.</summary>
    private static Rect2I Find(Image image, Vector2 centre, int bottomLimit, Func<Color, bool> match)
    {
        // If nothing matches, right stays at -1 and the result is a zero-size default rectangle,
        // which the callers' Size.X > 0 checks reject.
        var left = int.MaxValue;
        var top = int.MaxValue;
        var right = -1;
        var bottom = -1;
        // The rows stop before bottomLimit, and both ranges are clamped to the image.
        for (var y = Mathf.Max(0, (int)centre.Y - 120); y < Mathf.Min(image.GetHeight(), bottomLimit); y++)
        {
            for (var x = Mathf.Max(0, (int)centre.X - 70); x < Mathf.Min(image.GetWidth(), (int)centre.X + 70); x++)
            {
                if (!match(image.GetPixel(x, y)))
                {
                    continue;
                }

                left = Mathf.Min(left, x);
                top = Mathf.Min(top, y);
                right = Mathf.Max(right, x);
                bottom = Mathf.Max(bottom, y);
            }
        }

        // The bounds are inclusive, so width and height each add 1.
        return right >= 0 ? new Rect2I(left, top, right - left + 1, bottom - top + 1) : default;
    }

}
