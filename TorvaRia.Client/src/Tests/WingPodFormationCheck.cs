/*
 * Runs as a Godot SceneTree script that checks the shapes of wing pod formations and then draws
 * them all on one sheet. In _Initialize, each array in ArrayCatalog.Ordered is checked at ship
 * lengths 1.6 and 4: its ten pods must keep apart, stay outside the hull ellipse, and differ from
 * the standard shape. A WingPodVisuals probe is then driven frame by frame to check that a change
 * of array slides the pod instead of moving it at once. Any failed Check throws, and the catch
 * logs FAIL and quits with code 1. If all checks pass, _Process waits a few frames for the
 * FormationSheet, can save a screenshot, and quits with 0.
 */
using System;
using System.Linq;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

// Controllo d'insieme: nove forme d'ala diverse prese da assetti diversi
// attorno allo stesso scafo, con pod fuori dalla sagoma e distanti anche tra
// navi molto corte o molto lunghe; il cambio d'assetto scivola gradualmente.
public partial class WingPodFormationCheck : SceneTree
{
    /// <summary>
    /// Assigned only after every check in _Initialize has passed, so _Process does nothing after a
    /// failure.
    /// </summary>
    private Control _canvas;
    /// <summary>
    /// Counts processed frames so the capture is taken on the fourth frame, after the sheet has
    /// been drawn.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Ten entries for slots 0 to 9, all with the same values 5003 and 2, so every formation slot
    /// holds a pod.
    /// </summary>
    private static readonly ShipPodEntry[] FullSet = Enumerable.Range(0, 10)
        .Select(slot => new ShipPodEntry((byte)slot, 5003, 2)).ToArray();

    public WingPodFormationCheck() => ProjectSettings.SetSetting("autoload/NetworkService", default);

    public override void _Initialize()
    {
        try
        {
            // Every id in ArrayCatalog.All must be in WingPodVisuals.ShapedArrays, so any
            // catalogued array without its own shape fails here.
            Check(ArrayCatalog.All.All(id => WingPodVisuals.ShapedArrays.Contains(id)), "un assetto del catalogo senza forma");
            foreach (var arrayId in ArrayCatalog.Ordered)
                foreach (var shipLength in new[] { 1.6f, 4f })
                {
                    // The lengths 1.6 and 4 test a very short hull and a very long one with the
                    // same formation code.
                    var points = Enumerable.Range(0, 10).Select(slot => WingPodVisuals.FormationOffset(arrayId, slot, shipLength)).ToArray();
                    float pod = WingPodVisuals.PodLength(shipLength);
                    // The two loops below measure all 45 pairs among the ten pods and keep the
                    // smallest distance.
                    float nearest = float.MaxValue;
                    for (int i = 0; i < 10; i++)
                    {
                        for (int j = i + 1; j < 10; j++)
                        {
                            nearest = Math.Min(nearest, points[i].DistanceTo(points[j]));
                        }
                    }
                    Check(nearest >= 0.7f * pod, $"{arrayId} a {shipLength}: pod troppo vicini ({nearest:0.00})");
                    foreach (var point in points)
                    {
                        // The pod must lie outside an ellipse with half-axes 0.5 L along X and
                        // 0.25 L along Y. For L = 4, the point (1.5, 0.5) gives 2.25/4 + 0.25/1 =
                        // 0.8125, which is inside the hull and fails.
                        Check(point.X * point.X / (0.25f * shipLength * shipLength) +
                              point.Y * point.Y / (0.0625f * shipLength * shipLength) > 1f,
                            $"{arrayId} a {shipLength}: un pod dentro lo scafo {point}");
                    }
                    // The standard array is the reference and is skipped. Any other array must
                    // move at least one slot more than half a pod length from the two-argument
                    // FormationOffset.
                    if (arrayId != "standard_array")
                        Check(Enumerable.Range(0, 10).Any(slot =>
                            points[slot].DistanceTo(WingPodVisuals.FormationOffset(slot, shipLength)) > 0.5f * pod),
                            $"{arrayId} ha la stessa forma dello standard");
                }

            // Each frame is BeginFrame, then Place for ship 7 at the origin with heading 0 and
            // length 3, then EndFrame.
            var probe = new WingPodVisuals();
            Root.AddChild(probe);
            probe.BeginFrame(0f);
            probe.Place(7, Vector3.Zero, 0f, 3f, FullSet, "standard_array", 0.016f);
            probe.EndFrame();
            var standard = probe.CurrentOffset(7, 0);
            // On its first frame the pod must appear at its standard offset without sliding in.
            Check(standard.DistanceTo(WingPodVisuals.FormationOffset(0, 3f)) < 1e-3f, "il pod non compare al suo posto");
            var halo = WingPodVisuals.FormationOffset("halo_array", 0, 3f);
            probe.BeginFrame(0.016f);
            probe.Place(7, Vector3.Zero, 0f, 3f, FullSet, "halo_array", 0.016f);
            probe.EndFrame();
            var change = probe.CurrentOffset(7, 0);
            // After one 0.016 s frame, the pod must have moved more than 0.01 from the standard
            // offset and still be less than halfway to the halo offset.
            Check(change.DistanceTo(standard) > 0.01f && change.DistanceTo(halo) > 0.5f * standard.DistanceTo(halo),
                "al cambio d'assetto il pod salta invece di scivolare");
            // With the first step this makes 26 frames of 0.016 s, about 0.42 s. By then the pod
            // must be within 5% of the start-to-target distance.
            for (int i = 0; i < 25; i++)
            {
                probe.BeginFrame(0.016f);
                probe.Place(7, Vector3.Zero, 0f, 3f, FullSet, "halo_array", 0.016f);
                probe.EndFrame();
            }
            Check(probe.CurrentOffset(7, 0).DistanceTo(halo) < 0.05f * standard.DistanceTo(halo),
                "dopo 0,4 s il pod non è nella forma nuova");
            probe.Clear();

            // Matches the sheet's 900 by 900 background rectangle.
            Root.Size = new Vector2I(900, 900);
            _canvas = new FormationSheet();
            Root.AddChild(_canvas);
        }
        catch (Exception error)
        {
            GD.PushError($"FAIL wing pod formations: {error}");
            Quit(1);
        }
    }

    public override bool _Process(double delta)
    {
        if (_canvas == null || ++_frames < 4) return false;
        try
        {
            var arguments = OS.GetCmdlineUserArgs();
            // A capture is saved only when exactly one user argument is given. That argument is
            // used as the output folder.
            if (arguments.Length == 1)
            {
                using var image = GetRoot().GetTexture().GetImage();
                System.IO.Directory.CreateDirectory(arguments[0]);
                string capture = System.IO.Path.Combine(arguments[0], "wing-pod-formations.png");
                Check(image.SavePng(capture) == Error.Ok, "cattura non salvata");
                GD.Print("CAPTURE " + capture);
            }
            GD.Print("PASS wing pod formations: nove forme diverse dallo standard, pod fuori dallo scafo e distanti per navi piccole e grandi, passaggio graduale al cambio d'assetto");
            Quit(0);
        }
        catch (Exception error) { GD.PushError($"FAIL wing pod formations: {error}"); Quit(1); }
        return false;
    }

    /// <summary>
    /// Throwing stops the run at the first failure, and the message reaches the FAIL line through
    /// the catch.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    // Nove formazioni affiancate; l'asse orizzontale dello schema è il davanti.
    private sealed partial class FormationSheet : Control
    {
        public override void _Draw()
        {
            DrawRect(new Rect2(0, 0, 900, 900), new Color(0.03f, 0.04f, 0.07f));
            for (int index = 0; index < ArrayCatalog.Ordered.Count; index++)
            {
                string arrayId = ArrayCatalog.Ordered[index];
                // Three cells of 300 px per row. For example, index 4 gives the centre (450, 465).
                var center = new Vector2(150 + 300 * (index % 3), 165 + 300 * (index / 3));
                DrawString(ThemeDB.FallbackFont, center + new Vector2(-140, -135), arrayId);
                float scale = 22f;
                // Scales the unit circle to 16.5 by 33 px. This is the hull ellipse for length 3
                // at 22 px per unit, with the X axis of the ship drawn upward.
                DrawSetTransform(center, 0f, new Vector2(0.25f, 0.50f) * 3f * scale);
                DrawCircle(Vector2.Zero, 1f, new Color(0.55f, 0.58f, 0.62f));
                DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
                // The white line points upward, the direction that offset X is drawn in below.
                DrawLine(center, center + new Vector2(0, -43f), Colors.White, 2f);
                for (int slot = 0; slot < 10; slot++)
                {
                    var offset = WingPodVisuals.FormationOffset(arrayId, slot, 3f);
                    // Offset X maps to screen up and offset Y maps to screen right, at 22 px per
                    // unit.
                    var point = center + new Vector2(offset.Y, -offset.X) * scale;
                    // Slots 8 and 9 are drawn blue and the others yellow.
                    DrawCircle(point, WingPodVisuals.PodSize(3f) * scale * 0.4f,
                        slot >= 8 ? new Color(0.4f, 0.7f, 1f) : new Color(1f, 0.85f, 0.25f));
                }
            }
        }
    }
}
