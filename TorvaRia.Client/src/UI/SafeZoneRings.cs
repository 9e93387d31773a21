/*
 * Places flat, unshaded, semi-transparent rings on the ground plane around the current sector's
 * station and outbound gates, and rebuilds them when SetSector receives a different sector.
 * SetSector frees the old rings and then checks SafeZones and GateCatalog to choose which rings to
 * add. Add converts each world centre and radius into scene space and parents the quad under this
 * node. All rings share one radial gradient texture, built on first use and kept in a static
 * field.
 */
using System.Collections.Generic;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Ground-plane rings marking the station and gate safe zones of the current sector.
/// </summary>
internal sealed partial class SafeZoneRings : Node3D
{
    /// <summary>
    /// Add lowers each ring by this amount on Y and also shifts it on Z by this amount times
    /// SectorParallaxBackground.TiltZPerHeight.
    /// </summary>
    internal const float RingHeight = -1f;
    /// <summary>
    /// Godot draws transparent materials with lower render priority first, so the rings draw before
    /// transparent geometry with a higher priority.
    /// </summary>
    internal const int RingPriority = -10;
    internal static readonly Color StationColor = new(0.45f, 0.95f, 0.75f, 1f);
    internal static readonly Color GateColor = new(0.55f, 0.85f, 1f, 1f);
    /// <summary>
    /// Only this list holds the ring nodes, and it is emptied on every sector change.
    /// </summary>
    private readonly List<MeshInstance3D> _rings = [];
    private static Texture2D? _ringTexture;
    /// <summary>
    /// Starts at the default value, so a first SetSector call with that value is ignored and leaves
    /// no rings.
    /// </summary>
    private SectorId _sector;

    public int RingCount => _rings.Count;
    internal IReadOnlyList<MeshInstance3D> Rings => _rings;

    public void SetSector(SectorId sector)
    {
        // Calling again with the same sector keeps the existing rings instead of rebuilding them.
        if (sector == _sector)
        {
            return;
        }

        _sector = sector;
        foreach (MeshInstance3D ring in _rings)
        {
            // QueueFree deletes the node later, but the list is cleared right away, so RingCount
            // reads 0 at once.
            ring.QueueFree();
        }
        _rings.Clear();
        // Sector zero ends up with no rings, since the old ones have already been removed.
        if ((byte)sector == 0)
        {
            return;
        }
        if (SafeZones.HasStation(sector))
        {
            Add("StationSafeZone", SectorStations.Station(sector), 2000f, StationColor);
        }
        // Without gate protection, only the station ring, if any, is kept.
        if (!SafeZones.HasGateProtection(sector))
        {
            return;
        }
        foreach (GateDefinition gate in GateCatalog.All)
        {
            if (gate.FromSector == sector)
            {
                // Only gates leaving this sector get a ring, and the node name carries the numeric
                // id; for example, gate 7 gives "GateSafeZone_7".
                Add($"GateSafeZone_{(ushort)gate.Id}", gate.PositionXZ, 1200f, GateColor);
            }
        }
    }

    private void Add(string name, System.Numerics.Vector2 centre, float worldRadius, Color color)
    {
        // The plane's Size is the full diameter, so a 1200 world-unit radius gives a side of 2400
        // × WorldToScene.
        float sceneRadius = worldRadius * SectorSceneScale.WorldToScene;
        var instance = new MeshInstance3D
        {
            Name = name,
            Mesh = new PlaneMesh
            {
                Size = new Vector2(sceneRadius * 2f, sceneRadius * 2f),
                SubdivideWidth = 0,
                SubdivideDepth = 0,
                Material = new StandardMaterial3D
                {
                    AlbedoTexture = RingTexture(),
                    AlbedoColor = color,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    NoDepthTest = false,
                    RenderPriority = RingPriority,
                    DisableFog = true
                }
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = SectorSceneScale.ToScene(centre.X, centre.Y)
                + new Vector3(0f, RingHeight, RingHeight * SectorParallaxBackground.TiltZPerHeight)
        };
        AddChild(instance);
        _rings.Add(instance);
    }

    private static Texture2D RingTexture()
    {
        // The texture is made once and shared by every ring material. Alpha stays faint out to 0.9
        // of the radius, peaks at 0.55 at 0.975, and falls to 0 at offset 1. The fill runs from
        // the centre (0.5, 0.5) to the right edge (1, 0.5), so offset 1 lands on the plane's edge
        // and draws a thin bright rim.
        return _ringTexture ??= new GradientTexture2D
        {
            Gradient = new Gradient
            {
                Offsets = [0f, 0.9f, 0.955f, 0.975f, 0.99f, 1f],
                Colors = [
                    new Color(1f, 1f, 1f, 0.035f), new Color(1f, 1f, 1f, 0.05f),
                    new Color(1f, 1f, 1f, 0.12f), new Color(1f, 1f, 1f, 0.55f),
                    new Color(1f, 1f, 1f, 0.12f), new Color(1f, 1f, 1f, 0f)]
            },
            Width = 512,
            Height = 512,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f)
        };
    }
}
