/*
 * Headless Godot check of group markers: it first runs ClientGroupMarkers through ping and target
 * rules using explicit millisecond timestamps, then builds a ship carrying a selection ring and a
 * group-target ring, plus a minimap canvas that draws a ping, a target and a member. _Initialize
 * does the rule checks and the scene setup. _Process waits a few frames so the canvas has been
 * rendered, then compares ring sizes and reads pixel colours at the projected marker positions. A
 * failed Check throws, is logged with the FAIL prefix and exits with code 1; success prints PASS
 * and quits.
 */
using System;
using System.IO;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;
using Godot.Collections;

namespace TorvaRia.Client.Tests;

public partial class GroupMarkerUiCheck : SceneTree
{
    /// <summary>La mappa da piccola.</summary>
    private sealed partial class MinimapCanvas : Control
    {
        /// <summary>
        /// The rectangle ends at 310 by 196, inside the 320 by 220 root size set in _Initialize, so
        /// every projected marker lands on the captured image.
        /// </summary>
        public static readonly Rect2 Map = new(10, 10, 300, 186);
        /// <summary>
        /// These world positions are drawn here and projected again in _Process, so changing one
        /// also moves the pixel the test samples.
        /// </summary>
        public static readonly Vector2 Ping = new(-4000, 1500);
        public static readonly Vector2 Target = new(3000, -1500);
        public static readonly Vector2 Member = new(-1000, -2500);

        public override void _Draw()
        {
            DrawRect(Map, new Color(0.04f, 0.06f, 0.1f), filled: true);
            SectorMinimapView.DrawGroupPing(this, Map, Ping, 1_000UL, string.Empty);
            SectorMinimapView.DrawGroupTarget(this, Map, Target);
            SectorMinimapView.DrawGroupMember(this, Map, Member);
        }
    }

    private Control _canvas = null!;
    private MeshInstance3D _ship = null!;
    private SelectionRing _selection = null!;
    private SelectionRing _group = null!;
    /// <summary>
    /// Frames seen by _Process; sampling starts only once the canvas has had time to draw.
    /// </summary>
    private int _frames;

    public GroupMarkerUiCheck()
    {
        // Runs in the constructor, before _Initialize, and replaces the NetworkService autoload
        // entry with an empty Variant for this run.
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    public override void _Initialize()
    {
        try
        {
            var markers = new ClientGroupMarkers();

            // Un ping per compagno: il nuovo non ne propaga un altro.
            markers.ApplyPing(new GroupPingPacket(7, SectorId.S1_1, 100, 200), 1_000);
            markers.ApplyPing(new GroupPingPacket(7, SectorId.S1_1, 300, 400), 2_000);
            markers.ApplyPing(new GroupPingPacket(8, SectorId.S1_2, 0, 0), 2_000);
            var pings = markers.ActivePings(SectorId.S1_1, 3_000).ToArray();
            // The second ping from sender 7 moves the point to 300 but keeps the first SentAt of
            // 1_000. Sender 8's ping is in 1-2, so it is not counted here.
            Check(pings.Length == 1 && pings[0].Packet.X == 300 && 3_000 - pings[0].AgeMilliseconds == 1_000,
                "un ping per compagno, solo nel settore");
            // At 8_000 the ping first sent at 1_000 is 7_000 ms old and must be gone.
            Check(!markers.ActivePings(SectorId.S1_1, 8_000).Any(),
                "il ping non scade dopo 6 s");

            // Bersaglio di gruppo: chi l'ha condiviso lo cambia, nessun altro lo toglie.
            markers.ApplyTarget(new GroupTargetPacket(7, SectorId.S1_1, GroupTargetKind.Npc, 40), 1_000);
            // Sender 8 never shared this target, so its None packet must leave sender 7's target
            // in place.
            markers.ApplyTarget(new GroupTargetPacket(8, SectorId.S1_1, GroupTargetKind.None, 0), 1_100);
            Check(markers.TryGetTarget(SectorId.S1_1, 1_200, out var target) && target.EntityId == 40,
                "un compagno ha tolto il bersaglio di un altro");
            Check(!markers.TryGetTarget(SectorId.S1_2, 1_200, out _), "bersaglio di un altro settore");
            // At 61_000 the target shared at 1_000 is 60_000 ms old and must have expired.
            Check(!markers.TryGetTarget(SectorId.S1_1, 61_000,
                out _), "il bersaglio non scade dopo 60 s");

            // Uscire dal gruppo spegne solo i propri: gli altri compagni restano.
            markers.ApplyTarget(new GroupTargetPacket(8, SectorId.S1_1, GroupTargetKind.Player, 9), 5_000);
            markers.ApplyPing(new GroupPingPacket(8, SectorId.S1_1, 1, 1), 5_000);
            // Sender 8's target had replaced sender 7's, so dropping 8 leaves no target.
            // Sender 7's ping from 1_000 is still alive at 5_100.
            markers.KeepOnly([7]);
            Check(!markers.TryGetTarget(SectorId.S1_1, 5_100, out _)
                  && markers.ActivePings(SectorId.S1_1, 5_100).All(p => p.Packet.SenderPlayerEntityId == 7),
                "ping e bersaglio di chi ha lasciato il gruppo restano");

            // E chi l'ha condiviso lo toglie davvero.
            markers.ApplyTarget(new GroupTargetPacket(7, SectorId.S1_1, GroupTargetKind.Npc, 40), 6_000);
            markers.ApplyTarget(new GroupTargetPacket(7, SectorId.S1_1, GroupTargetKind.None, 0), 6_100);
            Check(!markers.TryGetTarget(SectorId.S1_1, 6_200, out _),
                "chi l'ha condiviso non lo toglie");

            // Anello del gruppo: stessa astronave, un po' più grande dell'anello di selezione.
            var ship = new Node3D();
            // The ship is added to the root so the rings are in the tree; _ship keeps the mesh
            // body, which is what ShowUnder receives.
            GetRoot().AddChild(ship);
            var body = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(2, 1, 2) } };
            ship.AddChild(body);
            var selection = new SelectionRing();
            var group = new SelectionRing { GroupTarget = true };
            ship.AddChild(selection);
            ship.AddChild(group);
            _ship = body;
            _selection = selection;
            _group = group;

            // Simbolo sulla mappa: minuscola, ma riconoscibile dal colore.
            Root.Size = new Vector2I(320, 220);
            _canvas = new MinimapCanvas();
            GetRoot().AddChild(_canvas);
        }
        catch (Exception error)
        {
            GD.PushError($"FAIL group marker ui: {error}");
            Quit(1);
        }
    }

    public override bool _Process(double delta)
    {
        // Also returns early when _Initialize failed before creating the canvas; Quit(1) has
        // already been requested in that case.
        if (_canvas is null || ++_frames < 6)
        {
            return false;
        }

        try
        {
            _selection.ShowUnder(_ship, true);
            _group.ShowUnder(_ship, true);
            // The group ring must be visible, have a texture and be strictly wider than the plain
            // selection ring on the same body.
            Check(_group.Visible && _group.Radius > _selection.Radius && _group.CurrentTexture is not null,
                "anello del gruppo non più largo di quello di selezione");

            // The image is a snapshot of the root viewport; using disposes it when _Process
            // returns.
            using var image = Root.GetTexture().GetImage();
            // The canvas is added at the root's origin, so the projected map point can be used
            // directly as an image pixel coordinate.
            Color Pixel(Vector2 world, float margin)
            {
                var map = MinimapCanvas.Map;
                var point = SectorMinimapProjection.WorldToMap(world, map, margin);
                return image.GetPixel((int)point.X, (int)point.Y);
            }

            // Simboli minuscoli: si misura il colore pieno, non l'icona interna.
            var ping = Pixel(MinimapCanvas.Ping, 10f);
            Check(ping.R > 0.8f && ping.G > 0.7f && ping.B < 0.4f, $"punto giallo del ping assente: {ping}");
            var member = Pixel(MinimapCanvas.Member, 4.5f);
            Check(member.G > 0.8f && member.R < 0.5f, $"compagno verde assente: {member}");
            // Un sesto a sinistra del centro, dove il rombo è pieno e non c'è
            // l'asterisco al centro.
            var targetPoint = SectorMinimapProjection.WorldToMap(MinimapCanvas.Target, MinimapCanvas.Map, 8f);
            // Samples seven pixels along x from the projected target centre rather than the centre
            // itself.
            var target = image.GetPixel((int)targetPoint.X + 7, (int)targetPoint.Y);
            Check(target.R > 0.8f && target.G is > 0.35f and < 0.75f && target.B < 0.3f,
                $"rombo arancio del bersaglio assente: {target}");

            var capture = OS.GetCmdlineUserArgs();
            // With exactly one user argument, that argument is taken as a directory and the frame
            // is saved there as a PNG.
            if (capture.Length == 1)
            {
                Directory.CreateDirectory(capture[0]);
                var path = Path.Combine(capture[0], "group-markers-minimap.png");
                Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
                GD.Print($"CAPTURE {path}");
            }

            GD.Print("PASS group marker ui: ping per compagno di 6 s, bersaglio di 60 s tolto solo da " +
                     "chi l'ha condiviso, settore e uscita dal gruppo, ping giallo, rombo arancio, " +
                     "compagno verde, anello largo");
            Quit();
        }
        catch (Exception error)
        {
            GD.PushError($"FAIL group marker ui: {error}");
            Quit(1);
        }

        // Returning false keeps the main loop running; ending the run is left to the Quit calls.
        return false;
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            // Throwing lets the catch blocks in _Initialize and _Process report the message and
            // quit with code 1.
            throw new InvalidOperationException(message);
        }
    }
}
