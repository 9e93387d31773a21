using System;
using System.IO;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Headless check for the cinematic sector backdrop: faction colours per sector, stars of its own
/// that wait for artwork, clear colour outside the world. With a capture directory it also keeps a
/// look preview of the procedural sky:
/// xvfb-run + godot --script res://Tests/SectorBackdropCheck.cs --quit-after 1500 -- &lt;dir&gt;
/// </summary>
public partial class SectorBackdropCheck : SceneTree
{
    public SectorBackdropCheck()
    {
        // Erasing the autoload entry keeps the NetworkService singleton out of this headless run.
        ProjectSettings.SetSetting("autoload/NetworkService", default(Variant));
    }

    /// <summary>
    /// Deferred so Run starts once the tree has finished initialising.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    private async void Run()
    {
        try
        {
            string[] args = OS.GetCmdlineUserArgs();
            Check(args.Length <= 1, "expected at most one capture directory");

            SubViewport viewport = new SubViewport { Size = new Vector2I(640, 360), OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            Root.AddChild(viewport);
            Camera3D camera = new Camera3D { Current = true, Far = 3000f };
            viewport.AddChild(camera);
            SectorBackdrop backdrop = new SectorBackdrop();
            camera.AddChild(backdrop);

            // Retired decoration must stay retired: no panorama, dust field, planet or base.
            foreach (NodePath path in (NodePath[])[
                "SectorImageBackdrop", "DistantStars", "NearbyDust", "HomeOnePlanet", "HomeOneSpawnBase"])
            {
                // GetNodeOrNull with a plain name looks at direct children only.
                Check(backdrop.GetNodeOrNull(path) is null, $"{path} must be retired");
            }
            // Later checks dereference Environment with the null-forgiving operator and rely on
            // this check having passed.
            Check(backdrop.Environment is not null && backdrop.Environment.BackgroundMode == Godot.Environment.BGMode.Color,
                "world environment must exist with a colour background");
            Check(backdrop.StarsVisible is false, "stars must start hidden before sector entry");

            // Every world has its own faction-coloured sky and stellar population: always the
            // faction background, procedural stars only while the sector has no artwork of its own.
            foreach (SectorId sectorId in (SectorId[])[SectorId.HomeOne, SectorId.HomeTwo, SectorId.HomeThree, SectorId.Central])
            {
                // The second argument says whether the sector has artwork: false must show stars,
                // true must hide them, and the background stays the same either way.
                backdrop.SetSector(sectorId, false);
                Check(backdrop.Environment!.BackgroundColor.IsEqualApprox(SectorBackdrop.BackgroundOf(sectorId)),
                    $"{sectorId}: faction background");
                Check(backdrop.StarsVisible, $"{sectorId}: procedural stars without artwork");
                backdrop.SetSector(sectorId, true);
                Check(backdrop.StarsVisible is false, $"{sectorId}: stars hidden when the sector has artwork");
                Check(backdrop.Environment!.BackgroundColor.IsEqualApprox(SectorBackdrop.BackgroundOf(sectorId)),
                    $"{sectorId}: background kept with artwork");
            }
            Color homeOne = SectorBackdrop.BackgroundOf(SectorId.HomeOne);
            Color homeTwo = SectorBackdrop.BackgroundOf(SectorId.HomeTwo);
            Color homeThree = SectorBackdrop.BackgroundOf(SectorId.HomeThree);
            Check(!homeOne.IsEqualApprox(homeTwo) && !homeTwo.IsEqualApprox(homeThree),
                "the three factions must have distinct backgrounds");

            // One seed per sector: the population differs between factions (whatever the random view
            // direction) and is stable when the player comes back to a sector.
            MeshInstance3D sky = backdrop.GetNode<MeshInstance3D>("ProceduralStars");
            backdrop.SetSector(SectorId.HomeTwo, false);
            // The star mesh's bounding box stands in for its population: different sectors must
            // give different boxes, and returning to HomeTwo must give the same box again.
            Aabb homeTwoBounds = sky.Mesh!.GetAabb();
            backdrop.SetSector(SectorId.HomeThree, false);
            Check(sky.Mesh!.GetAabb().IsEqualApprox(homeTwoBounds) is false, "each sector has its own sky");
            backdrop.SetSector(SectorId.HomeTwo, false);
            Check(sky.Mesh!.GetAabb().IsEqualApprox(homeTwoBounds), "returning to a sector restores its sky");
            // None is the outside-the-world state, with no stars and the neutral background.
            backdrop.SetSector(SectorId.None, false);
            Check(backdrop.StarsVisible is false, "stars hidden outside the world");
            Check(backdrop.Environment!.BackgroundColor.IsEqualApprox(SectorBackdrop.BackgroundOf(SectorId.None)),
                "neutral background outside the world");

            // Capture is optional, so without a directory only the checks run.
            if (args.Length == 1)
            {
                // Creates the directory if it is missing and does nothing if it already exists.
                Directory.CreateDirectory(args[0]);
                backdrop.SetSector(SectorId.HomeTwo, false);
                for (int frame = 0; frame < 4; frame++)
                {
                    await ToSignal(this, SignalName.ProcessFrame);
                }
                // FramePostDraw ensures the viewport texture holds a finished draw before
                // GetImage.
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                using Image image = viewport.GetTexture().GetImage();
                string path = Path.Combine(args[0], "procedural-sky.png");
                Check(image.SavePng(path) == Error.Ok, "capture save failed");
                GD.Print("CAPTURE " + path);
            }

            GD.Print("PASS sector backdrop: faction backgrounds, procedural stars only without artwork and deterministic per sector, environment kept, retired panorama, planet, base and camera stars absent");
            Quit(0);
        }
        catch (Exception error)
        {
            GD.PushError("FAIL sector backdrop: " + error);
            Quit(1);
        }
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            // The first failed check ends Run through the catch, which exits with code 1.
            throw new InvalidOperationException(message);
        }
    }
}
