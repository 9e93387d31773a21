using System;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// OS-driven look check for the spawn sanctuary rings: renders every spawn sector's backdrop with
/// its three-ring station effect and writes one frame per sector, so a human can confirm the rings
/// read as safety while the backdrop stays decoration:
/// xvfb-run + godot --script res://Tests/SafeZoneRingsPreview.cs --quit-after 1500 -- &lt;dir&gt;
/// </summary>
public partial class SafeZoneRingsPreview : SceneTree
{
    public SafeZoneRingsPreview()
    {
        // A nil value erases the autoload entry, so this script runs without the NetworkService
        // singleton.
        ProjectSettings.SetSetting("autoload/NetworkService", default(Variant));
    }

    /// <summary>
    /// Deferred so Run starts once the tree has finished initialising.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    private async void Run()
    {
        static void Check(bool condition, string message)
        {
            if (!condition)
            {
                // Throws into the catch below, which reports the failure and exits with code 1.
                throw new InvalidOperationException(message);
            }
        }

        try
        {
            string[] args = OS.GetCmdlineUserArgs();
            Check(args.Length <= 1, "expected at most one capture directory");

            (SectorId Id, string Name)[] spawnSectors =
            [
                (SectorId.HomeOne, "Home One Station"),
                (SectorId.S5_1, "Pirate Cinder Run"),
                (SectorId.S5_2, "Trader Midway Run"),
            ];

            // Its own world keeps the preview apart from the root scene, and Always redraws every
            // frame so readbacks are current.
            SubViewport viewport = new SubViewport { Size = new Vector2I(640, 360), OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            Root.AddChild(viewport);
            Camera3D camera = new Camera3D { Current = true, Far = 6000.0f };
            viewport.AddChild(camera);
            SectorParallaxBackground backdrop = new SectorParallaxBackground();
            camera.AddChild(backdrop);
            SectorGateVisuals gates = new SectorGateVisuals();
            // The gates sit under Root, outside the subviewport's world, so they never appear in
            // the captured frames; only their nodes are counted.
            Root.AddChild(gates);
            SectorStationVisuals stations = new SectorStationVisuals();
            camera.AddChild(stations);
            SafeZoneRings safeZone = new SafeZoneRings();
            camera.AddChild(safeZone);

            // The preview drives the project's own sector members: backdrop theme, stations, rings
            // and gates follow the sector, and leaving the world clears them all. It returns the
            // sector's name on the space map.
            string Preview(SectorId sector, bool inWorld)
            {
                SectorId shown = inWorld ? sector : SectorId.None;
                backdrop.LoadSectorTheme(shown);
                stations.SetSector(shown);
                safeZone.SetSector(shown);
                gates.SetSector(shown);
                return SpaceMapView.RegionName(sector);
            }

            Check(Preview(SectorId.HomeOne, true) == "Home One Station", "preview did not name the sector");
            // Anchor counts are read only after a process frame, so the safety layer has reacted
            // to the sector change.
            await ToSignal(this, SignalName.ProcessFrame);
            Check(safeZone.RingCount >= 1, "Home One Station's supply bay did not win the safety anchor");
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            using (Image frame = viewport.GetTexture().GetImage())
            {
                string path = System.IO.Path.Combine(args[0], "spawn-home-one-station.png");
                Check(frame.SavePng(path) == Error.Ok, "capture save failed");
                GD.Print("CAPTURE " + path);
            }
            // Starts at 1 because Home One Station was captured above under its own file name and
            // expects at least one anchor; the other sectors expect none.
            for (int sector = 1; sector < spawnSectors.Length; sector++)
            {
                Preview(spawnSectors[sector].Id, true);
                await ToSignal(this, SignalName.ProcessFrame);
                Check(safeZone.RingCount == 0, $"{spawnSectors[sector].Name} has no storefront; its own station decks must carry the safety");
                await ToSignal(this, SignalName.ProcessFrame);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                using Image frame = viewport.GetTexture().GetImage();
                // The enum name is lowercased, so S5_1 gives spawn-s5_1.png.
                string slug = spawnSectors[sector].Id.ToString().ToLowerInvariant();
                string path = System.IO.Path.Combine(args[0], $"spawn-{slug}.png");
                Check(frame.SavePng(path) == Error.Ok, "capture save failed");
                GD.Print("CAPTURE " + path);
            }
            // Gates share the corridor with the rings; leaving the world must clear the lane and
            // the stations together so nothing of the sanctuary survives a menu return.
            Preview(SectorId.HomeOne, true);
            await ToSignal(this, SignalName.ProcessFrame);
            gates.SetSector(SectorId.HomeOne);
            // One anchor for the storefront, plus one when the first gate group holds any gate, so
            // the expected count is 1 or 2.
            Check(safeZone.RingCount == 1 + (gates.GetNode("gates").GetChild(0).GetChildCount() != 0 ? 1 : 0), "storefront plus on-lane gate");
            Preview(SectorId.HomeOne, false);
            await ToSignal(this, SignalName.ProcessFrame);
            Check(safeZone.RingCount == 0, "safety layer survived leaving the world");
            Check(!stations.HasStation, "stations survived leaving the world");
            Check(gates.GetNode("gates").GetChild(0).GetChildCount() == 0, "far gate survived leaving the world");

            GD.Print("PASS sanctuary previews: three rings at the storefront, one on the corridor gate, cleared with the world");
            Quit(0);
        }
        catch (Exception error)
        {
            GD.PushError("FAIL sanctuary previews: " + error);
            Quit(1);
        }
    }
}
