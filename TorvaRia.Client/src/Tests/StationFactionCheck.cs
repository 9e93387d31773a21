/*
 * Runs as a custom Godot main loop that checks the faction station visuals and exits with code 0
 * on success or 1 on the first failed check. Run first checks logic with no rendering: which
 * sectors get a station, the faction hues, and the safe zone ring counts, radii and positions. It
 * then builds an isolated lit viewport and places the three x-1 stations there. It checks their
 * placement, size, minimap icons, materials and emblem holograms. Last, it captures one frame per
 * station and compares pixel colours against each faction hue. Check throws, and the single catch
 * in Run turns any failure into an error and exit code 1.
 */
using System;
using System.IO;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class StationFactionCheck : SceneTree
{
    private const int CaptureSize = 512;

    /// <summary>
    /// Clears the NetworkService autoload entry in the constructor, before the tree initialises, so
    /// this run does not use that autoload.
    /// </summary>
    public StationFactionCheck() => ProjectSettings.SetSetting("autoload/NetworkService", default);

    /// <summary>
    /// Defers the async Run until the tree is set up, so Root exists and Run can await frame
    /// signals.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    private static void Check(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// The search uses owned: false so nodes created in code, which have no owner, are still found.
    /// It returns the first match that has a mesh and throws if none has one.
    /// </summary>
    private static MeshInstance3D StationMesh(SectorStationVisuals station)
    {
        foreach (var node in station.Pivot.FindChildren("*", "MeshInstance3D", recursive: true, owned: false))
            if (node is MeshInstance3D mesh && mesh.Mesh != null) return mesh;
        throw new InvalidOperationException("station mesh absent");
    }

    /// <summary>
    /// Godot's Color.H is in the range 0 to 1, so scaling by 360 gives degrees to match the
    /// expected hues and HueDistance.
    /// </summary>
    private static float Hue(Color c) => c.H * 360f;

    /// <summary>
    /// Weighted brightness using the Rec. 601 luma coefficients.
    /// </summary>
    private static float Luma(Color c) => 0.299f * c.R + 0.587f * c.G + 0.114f * c.B;

    private static bool IsTinted(Color c, float hue)
    {
        // Counts as faction-coloured only if the pixel is clearly saturated, not dark, and within
        // 20 degrees of the hue, so shading and grey hull pixels do not count.
        return c.S > 0.45f && c.V > 0.3f && HueDistance(Hue(c), hue) < 20f;
    }

    /// <summary>
    /// The brightness floor leaves out the black background, which has V of 0, so the mask only
    /// covers lit hull pixels.
    /// </summary>
    private static bool IsGrey(Color c) => c.S < 0.12f && c.V > 0.2f;

    /// <summary>Circular mean of the saturation-weighted hues.</summary>
    private static float MeanHue(Image image, bool[] where, out int count)
    {
        double sx = 0, sy = 0;
        count = 0;
        for (int i = 0; i < where.Length; i++)
        {
            if (!where[i]) continue;
            var c = image.GetPixel(i % CaptureSize, i / CaptureSize);
            double rad = c.H * Math.Tau;
            sx += Math.Cos(rad) * c.S;
            sy += Math.Sin(rad) * c.S;
            count++;
        }

        double deg = Math.Atan2(sy, sx) * 180.0 / Math.PI;
        return (float)(deg < 0 ? deg + 360.0 : deg);
    }

    private static float MeanLuma(Image image, bool[] where)
    {
        double sum = 0;
        int count = 0;
        for (int i = 0; i < where.Length; i++)
        {
            if (!where[i]) continue;
            sum += Luma(image.GetPixel(i % CaptureSize, i / CaptureSize));
            count++;
        }

        return count == 0 ? 0f : (float)(sum / count);
    }

    /// <summary>
    /// Mask index i maps to x = i % CaptureSize and y = i / CaptureSize, so both images and the
    /// mask must be CaptureSize square. Each RGB channel difference is in 0 to 1, so the result is
    /// too. An empty mask yields 0.
    /// </summary>
    private static float MeanDifference(Image a, Image b, bool[] where)
    {
        double sum = 0;
        int count = 0;
        for (int i = 0; i < where.Length; i++)
        {
            if (!where[i]) continue;
            var pa = a.GetPixel(i % CaptureSize, i / CaptureSize);
            var pb = b.GetPixel(i % CaptureSize, i / CaptureSize);
            sum += (Math.Abs(pa.R - pb.R) + Math.Abs(pa.G - pb.G) + Math.Abs(pa.B - pb.B)) / 3.0;
            count++;
        }

        return count == 0 ? 0f : (float)(sum / count);
    }

    private static float HueDistance(float a, float b)
    {
        // Wraps around the hue circle: for 355 and 5, d is 350, so the result is 10.
        var d = Mathf.Abs(a - b) % 360f;
        return d > 180f ? 360f - d : d;
    }

    private async void Run()
    {
        try
        {
            foreach (var sector in SectorTopology.All)
            {
                var station = new SectorStationVisuals();
                station.SetSector(sector);
                var label = SectorTopology.Label(sector);
                // Only the x-1 and x-8 sectors carry a station. Every other sector in the topology
                // must report none.
                bool expected = label is "1-1" or "2-1" or "3-1" or "1-8" or "2-8" or "3-8";
                Check(station.HasStation == expected, $"station in {label}: {station.HasStation}, expected {expected}");
                station.Free();
            }

            // Exact float comparison: each value equals a degree hue used later (355, 215, 150)
            // divided by 360.
            Check(
                SectorStationVisuals.FactionHue(SectorId.S1_8) == 0.9861111f &&
                SectorStationVisuals.FactionHue(SectorId.S2_8) == 0.5972222f &&
                SectorStationVisuals.FactionHue(SectorId.S3_8) == 0.41666666f,
                "x-8 stations must take the colour of their faction");

            foreach (var (sector, expectedRings) in new[] {
                (SectorId.S1_1, 1), (SectorId.S2_8, 3), (SectorId.S1_4, 4), (SectorId.S4_4, 6) })
            {
                var rings = new SafeZoneRings();
                rings.SetSector(sector);
                Check(rings.RingCount == expectedRings,
                    $"{SectorTopology.Label(sector)} has {rings.RingCount} safe zone rings, expected {expectedRings}");

                foreach (var ring in rings.Rings)
                {
                    // Converts the scene-space plane width back to a world radius. Rings named
                    // Station must be 2000 world units and the others 1200, within one unit.
                    var worldRadius = ((PlaneMesh)ring.Mesh).Size.X * 0.5f / SectorSceneScale.WorldToScene;
                    bool isStation = ring.Name.ToString().StartsWith("Station");
                    Check(Mathf.Abs(worldRadius - (isStation ? 2000f : 1200f)) < 1f,
                        $"{ring.Name} radius {worldRadius:F0}");
                }

                if (sector == SectorId.S2_8)
                {
                    var centre = SectorStations.Station(sector);
                    var scenePos = SectorSceneScale.ToScene(centre.X, centre.Y);
                    var ringPos = rings.Rings[0].Position;
                    // Scene Z is shifted by height times TiltZPerHeight, so the expected Z adds
                    // that offset for the ring's own Y before comparing.
                    Check(
                        Mathf.Abs(ringPos.X - scenePos.X) < 0.001f &&
                        Mathf.Abs(ringPos.Z - scenePos.Z -
                            ringPos.Y * SectorParallaxBackground.TiltZPerHeight) < 0.001f,
                        "station ring not centred on the station");
                }

                rings.Free();
            }

            var viewport = new SubViewport { Size = new Vector2I(CaptureSize, CaptureSize) };
            // Its own world keeps the test scene apart from the root scene. Always updating
            // ensures the texture read later holds the latest frame.
            viewport.OwnWorld3D = true;
            viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
            Root.AddChild(viewport);
            viewport.AddChild(new WorldEnvironment
            {
                Environment = new Godot.Environment
                {
                    BackgroundMode = Godot.Environment.BGMode.Color,
                    BackgroundColor = Colors.Black,
                    AmbientLightSource = Godot.Environment.AmbientSource.Color,
                    AmbientLightColor = Colors.White,
                    AmbientLightEnergy = 0.5f,
                },
            });

            viewport.AddChild(new DirectionalLight3D
            {
                RotationDegrees = new Vector3(-55f, -25f, 0f),
                LightEnergy = 1.5f,
            });

            var camera = new Camera3D { Current = true };
            viewport.AddChild(camera);
            PlanarWorldCamera.Configure(camera);
            camera.Size = 44f;

            var sectors = new[] { SectorId.S1_1, SectorId.S2_1, SectorId.S3_1 };
            var names = new[] { "red", "blue", "green" };
            var stations = new SectorStationVisuals[3];
            var shots = new Image[3];
            for (int i = 0; i < 3; i++)
            {
                var station = new SectorStationVisuals();
                station.ProcessMode = Node.ProcessModeEnum.Always;
                // The station is added to the tree before SetSector, so Pivot.GlobalPosition below
                // reads a real global transform.
                viewport.AddChild(station);
                station.SetSector(sectors[i]);
                Check(station.HasStation, $"station in {sectors[i]}");

                var centre = SectorStations.Station(sectors[i]);
                var scenePos = SectorSceneScale.ToScene(centre.X, centre.Y);
                // Same tilt compensation as the ring check, using the pivot's height above the
                // base point's scene Y.
                Check(
                    Mathf.Abs(station.Pivot.GlobalPosition.X - scenePos.X) < 0.001f &&
                    Mathf.Abs(station.Pivot.GlobalPosition.Z - scenePos.Z -
                        (station.Pivot.GlobalPosition.Y - scenePos.Y) * SectorParallaxBackground.TiltZPerHeight) < 0.001f,
                    $"{sectors[i]} station not on its own base point");

                var stationMesh = StationMesh(station);
                var bounds = stationMesh.GlobalTransform * stationMesh.Mesh.GetAabb();
                // The mesh's world-space box must lie wholly below Y 0, the flight plane according
                // to the message, and be between 30.6 and 36.5 units wide.
                Check(bounds.End.Y < 0f, $"{sectors[i]} station rises above the flight plane (top {bounds.End.Y:F2})");
                Check(bounds.Size.X <= 36.5f && bounds.Size.X >= 30.6f,
                    $"{sectors[i]} station is {bounds.Size.X:F1} wide, expected up to {36f}");
                stations[i] = station;
            }

            foreach (var sector in new[] { SectorId.S1_1, SectorId.S2_1, SectorId.S3_1, SectorId.S1_8, SectorId.S2_8, SectorId.S3_8 })
                Check(SectorStationVisuals.IsStationSector(sector), $"{sector} has no minimap base icon");

            foreach (var sector in new[] { SectorId.S2_4, SectorId.S4_4, SectorId.None })
                Check(!SectorStationVisuals.IsStationSector(sector), $"{sector} would show a base icon");

            // Each base icon lands inside the minimap, in the corner that
            // matches the quadrant its base sits in.
            const float MinimapSize = 300f;
            var mapRect = new Rect2(0f, 0f, MinimapSize, 160f);
            foreach (var (sector, expectedX, expectedY) in new[] {
                (SectorId.S1_1, -1, -1), (SectorId.S2_1, 1, -1), (SectorId.S3_1, 1, 1) })
            {
                var stationPosition = SectorStations.Station(sector);
                var icon = SectorMinimapProjection.WorldToMap(
                    new Vector2(stationPosition.X, stationPosition.Y), mapRect, 8f);
                // Shrinks the map by just under the 8 pixel padding passed to WorldToMap, so an
                // icon exactly at the padding edge still passes. Mathf.Sign returns 0 on the
                // centre line, so an icon there fails the corner check.
                var inner = mapRect.Grow(-7.99f);
                Check(inner.HasPoint(icon), $"base icon at {icon} falls outside the minimap");
                Check(
                    Mathf.Sign(icon.X - mapRect.GetCenter().X) == expectedX &&
                    Mathf.Sign(icon.Y - mapRect.GetCenter().Y) == expectedY,
                    $"{sector} base icon at {icon} is in the wrong corner");
            }

            var redLight = StationMesh(stations[0]).GetSurfaceOverrideMaterial(0) as ShaderMaterial;
            var blueLight = StationMesh(stations[1]).GetSurfaceOverrideMaterial(0) as ShaderMaterial;
            var greenLight = StationMesh(stations[2]).GetSurfaceOverrideMaterial(0) as ShaderMaterial;
            // Materials are compared by reference, so each listed pair must be distinct instances.
            Check(redLight != null && blueLight != null && greenLight != null && redLight != blueLight && blueLight != greenLight,
                "each faction has its own light colour");

            // Each station carries an emblem hologram that stays inside the
            // station's bounds, below the ships, and does not turn with the
            // station's own spin.
            for (int i = 0; i < 3; i++)
            {
                var emblem = stations[i].Hologram;
                var emblemMaterial = (emblem as GeometryInstance3D)?.MaterialOverride as ShaderMaterial;
                Check(emblemMaterial?.GetShaderParameter("emblem").AsGodotObject() is Texture2D,
                    $"{names[i]} station has no emblem hologram");
                var stationBounds = StationMesh(stations[i]).GlobalTransform * StationMesh(stations[i]).Mesh.GetAabb();
                var pos = emblem.GlobalPosition;
                Check(
                    pos.Y < 0f && pos.X > stationBounds.Position.X && pos.X < stationBounds.End.X &&
                    pos.Z > stationBounds.Position.Z && pos.Z < stationBounds.End.Z,
                    $"{names[i]} hologram at {pos} is outside the station or above the ships");

                var basis = emblem.GlobalBasis;
                // Spins the pivot by one radian and runs one process step. The hologram's global
                // basis must stay the same and it may move less than 2 units. The reverse rotation
                // restores the pose before the captures.
                stations[i].Pivot.RotateY(1f);
                stations[i]._Process(0);
                Check(
                    emblem.GlobalBasis.IsEqualApprox(basis) && emblem.GlobalPosition.DistanceTo(pos) < 2f,
                    $"{names[i]} hologram turned with the station or left the ring centre");
                stations[i].Pivot.RotateY(-1f);
                stations[i]._Process(0);
            }

            // The twin is never added to the tree. Getting the very same blue material instance
            // shows materials are shared per colour.
            var twin = new SectorStationVisuals();
            twin.SetSector(SectorId.S2_1);
            Check(StationMesh(twin).GetSurfaceOverrideMaterial(0) == blueLight, "same colour shares one material");
            twin.Free();

            for (int shot = 0; shot < 3; shot++)
            {
                for (int i = 0; i < 3; i++)
                    stations[i].Visible = shot == i;
                PlanarWorldCamera.Follow(camera, stations[shot].Pivot.GlobalPosition);

                // Waits a few process frames, then for a finished draw, so the viewport texture
                // reflects the new visibility and camera position.
                for (int frame = 0; frame < 4; frame++)
                    await ToSignal(this, SignalName.ProcessFrame);
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

                shots[shot] = viewport.GetTexture().GetImage();
                Check(shots[shot] != null && !shots[shot].IsEmpty(), "capture needs a real renderer (not --headless)");
                // Converting to Rgba8 gives every capture the same pixel format for the GetPixel
                // comparisons.
                shots[shot].Convert(Image.Format.Rgba8);
            }

            var args = OS.GetCmdlineUserArgs();
            // Saving is optional: exactly one user argument after -- is taken as the output
            // directory.
            if (args.Length == 1)
            {
                Directory.CreateDirectory(args[0]);
                for (int i = 0; i < 3; i++)
                    Check(shots[i].SavePng(Path.Combine(args[0], $"station-{names[i]}.png")) == Error.Ok, $"save {names[i]} capture");
            }

            var near = new bool[CaptureSize * CaptureSize];
            int nearCount = 0;
            // Builds the grey hull mask from the red capture only. The later grey comparison
            // measures the other captures against these same pixels.
            for (int i = 0; i < near.Length; i++)
            {
                near[i] = IsGrey(shots[0].GetPixel(i % CaptureSize, i / CaptureSize));
                if (near[i]) nearCount++;
            }

            Check(nearCount > 500, $"station not visible enough (grey {nearCount})");

            var expectedHues = new[] { 355f, 215f, 150f };
            for (int f = 0; f < 3; f++)
            {
                var counts = new int[3];
                // Tints are counted over every pixel, not just the grey mask.
                for (int p = 0; p < near.Length; p++)
                {
                    var pixel = shots[f].GetPixel(p % CaptureSize, p / CaptureSize);
                    for (int h = 0; h < 3; h++)
                        if (IsTinted(pixel, expectedHues[h])) counts[h]++;
                }

                var difference = MeanDifference(shots[0], shots[f], near);
                GD.Print($"{names[f]}: faction pixels {counts[0]}/{counts[1]}/{counts[2]}, grey diff {difference:F3}");

                Check(counts[f] > 30, $"{names[f]} station shows only {counts[f]} pixels of its colour");
                for (int other = 0; other < 3; other++)
                    if (other != f)
                        Check(counts[other] < counts[f] / 3, $"{names[f]} station shows {counts[other]} pixels of {names[other]}");

                // For the red shot this difference is 0, since it is compared with itself. For
                // blue and green it checks that the grey hull looks the same as in the red
                // capture.
                Check(difference < 0.05f, $"{names[f]} greys changed by {difference:F3}");
            }

            GD.Print("StationFactionCheck OK");
            // Quit() exits with code 0. The catch below reports the message and exits with 1.
            Quit();
        }
        catch (Exception e)
        {
            GD.PushError(e.Message);
            Quit(1);
        }
    }
}
