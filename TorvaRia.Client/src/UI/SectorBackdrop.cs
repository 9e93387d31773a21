/*
 * Draws a per-sector space backdrop: a world environment whose background colour follows the
 * sector's home faction, and an optional field of procedural star quads. The node builds the
 * environment in _Ready and adds both children, so SetSector must come after _Ready because it
 * writes to that environment. SetSector picks the colour through BackgroundOf and rebuilds the
 * star mesh only when stars are shown. Faction lookups go through SectorTopology rules.
 */
using System;
using TorvaRia.Shared.Packets;
using Godot;
using Godot.Collections;

namespace TorvaRia.Client.UI;

internal sealed partial class SectorBackdrop : Node3D
{
    private const int StarCount = 96;
    private static readonly Color NeutralBackground = new(0.025f, 0.045f, 0.075f, 1f);

    private readonly WorldEnvironment _worldEnvironment = new() { Name = "WorldEnvironment" };
    private readonly MeshInstance3D _stars = new() { Name = "ProceduralStars", Visible = false };
    private SectorId _sector;
    private bool _sectorHasArtwork;

    public bool StarsVisible => _stars.Visible;
    public Godot.Environment Environment => _worldEnvironment.Environment;

    public override void _Ready()
    {
        _worldEnvironment.Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = NeutralBackground
        };
        WorldLighting.Apply(_worldEnvironment.Environment);
        AddChild(_worldEnvironment);
        AddChild(_stars);
    }

    /// <summary>
    /// Repeating the same sector and artwork flag returns early, so the star mesh is not rebuilt on
    /// every call.
    /// </summary>
    public void SetSector(SectorId sector, bool sectorHasArtwork = false)
    {
        if (sector == _sector && sectorHasArtwork == _sectorHasArtwork)
        {
            return;
        }

        _sector = sector;
        _sectorHasArtwork = sectorHasArtwork;
        _worldEnvironment.Environment.BackgroundColor = BackgroundOf(sector);
        // Stars show only when the sector has no artwork and is not SectorId.None; once hidden,
        // the previous mesh stays assigned but unseen.
        _stars.Visible = !sectorHasArtwork && sector != SectorId.None;
        if (_stars.Visible)
        {
            _stars.Mesh = CreateStars(sector);
        }
    }

    /// <summary>
    /// A sector with no topology rule counts as FactionId.None. If the sector itself is not None,
    /// it gets the muted fallback colour; SectorId.None and any unlisted faction get
    /// NeutralBackground.
    /// </summary>
    public static Color BackgroundOf(SectorId sector)
        => FactionOf(sector) switch
        {
            FactionId.Two => new Color(0.025f, 0.05f, 0.095f, 1f),
            FactionId.One => new Color(0.058f, 0.037f, 0.085f, 1f),
            FactionId.Three => new Color(0.023f, 0.065f, 0.07f, 1f),
            FactionId.None when sector != SectorId.None => new Color(0.063f, 0.047f, 0.065f, 1f),
            _ => NeutralBackground
        };

    private static FactionId FactionOf(SectorId sector)
    {
        return SectorTopology.TryGetRule(sector, out SectorRule rule) ? rule.HomeFaction : FactionId.None;
    }

    private static ImmediateMesh CreateStars(SectorId sector)
    {
        FactionId faction = FactionOf(sector);
        Color tint = faction switch
        {
            FactionId.Two => new Color(0.38f, 0.55f, 0.73f, 1f),
            FactionId.One => new Color(0.56f, 0.43f, 0.69f, 1f),
            FactionId.Three => new Color(0.38f, 0.65f, 0.62f, 1f),
            _ => new Color(0.65f, 0.55f, 0.48f, 1f)
        };
        // The seed depends only on the sector, so revisiting a sector redraws the same star
        // layout.
        var random = new Random(0x419 + (byte)sector * 7919);
        var mesh = new ImmediateMesh();
        var material = new StandardMaterial3D
        {
            AlbedoColor = Colors.White,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            VertexColorUseAsAlbedo = true
        };
        mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, material);
        for (int index = 0; index < StarCount; index++)
        {
            // Positions span x in [-56, 56) and y in [-32, 32).
            float x = (float)(random.NextDouble() * 112.0 - 56.0);
            float y = (float)(random.NextDouble() * 64.0 - 32.0);
            // Points in the central 10 by 8 box are skipped rather than redrawn, so fewer than
            // StarCount stars may appear.
            if (Mathf.Abs(x) < 5f && Mathf.Abs(y) < 4f)
            {
                continue;
            }
            // Half-width runs 0.08 to 0.20 and brightness 0.55 to 1.0; for example, brightness
            // 0.55 scales the neutral tint red from 0.65 to about 0.36.
            float size = 0.08f + (float)random.NextDouble() * 0.12f;
            float brightness = 0.55f + (float)random.NextDouble() * 0.45f;
            mesh.SurfaceSetColor(tint * brightness);
            Vector3 left = new(x - size, y, -45f);
            Vector3 top = new(x, y + size, -45f);
            Vector3 right = new(x + size, y, -45f);
            Vector3 bottom = new(x, y - size, -45f);
            // Each star is a diamond made of two triangles, left-top-right and left-right-bottom,
            // at depth -45. Culling is disabled, so winding order does not matter.
            mesh.SurfaceAddVertex(left);
            mesh.SurfaceAddVertex(top);
            mesh.SurfaceAddVertex(right);
            mesh.SurfaceAddVertex(left);
            mesh.SurfaceAddVertex(right);
            mesh.SurfaceAddVertex(bottom);
        }
        mesh.SurfaceEnd();
        return mesh;
    }
}
