/*
 * Builds a black radiation haze over a sector's floor: a flat quad textured with an alpha
 * gradient, ringed by an opaque black border that runs out past it on all sides. The gradient
 * texture samples the shared radiation depth at each texel and turns it into alpha through
 * Opacity. The ring is assembled triangle by triangle from two concentric rectangles of corners.
 * Both meshes are built once in _Ready and stay hidden until SetSector receives a sector other
 * than None.
 */
using Godot;

namespace TorvaRia.Client.UI;

internal sealed partial class RadiationZoneVisuals : Node3D
{
    private static readonly Color Haze = Colors.Black;
    /// <summary>
    /// World units the ring reaches past the gradient's edge on every side.
    /// </summary>
    private const float VoidMargin = 30000.0f;
    /// <summary>
    /// The quad and the ring share this height, so they meet edge to edge in one plane.
    /// </summary>
    private const float PlaneHeight = -2.0f;

    // The gradient's alpha: clear until depth reaches the darkening start, then
    // rising smoothly to the deepest alpha at full depth.
    private const float DeepestAlpha = 0.97f;
    private const float DarkeningStart = 0.55f;
    /// <summary>
    /// At this resolution each texel covers 29000/480 ≈ 60.4 world units in X and 21000/320 =
    /// 65.625 in Z.
    /// </summary>
    private const int TextureWidth = 480;
    private const int TextureHeight = 320;
    internal const int GradientPriority = -20;

    public override void _Ready()
    {
        // World extents are scaled into scene units. Half of these extents, ±14500 and ±10500, is
        // where the ring's inner border lies.
        float width = 29000.0f * SectorSceneScale.WorldToScene;
        float depth = 21000.0f * SectorSceneScale.WorldToScene;
        // Rotating -90 degrees about X lays the quad flat on the floor.
        MeshInstance3D gradient = new()
        {
            Name = "RadiationGradient",
            Mesh = new QuadMesh { Size = new Vector2(width, depth) },
            Position = new Vector3(0.0f, PlaneHeight, 0.0f),
            RotationDegrees = new Vector3(-90.0f, 0.0f, 0.0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        gradient.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Back,
            RenderPriority = GradientPriority,
            DisableFog = true,
            AlbedoTexture = BuildGradient()
        };
        AddChild(gradient);

        MeshInstance3D surround = new()
        {
            Name = "RadiationVoid",
            Mesh = BuildVoid(),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Back,
                DisableFog = true,
                AlbedoColor = Colors.Black
            }
        };
        AddChild(surround);
        // Starts hidden, so nothing shows before SetSector is called.
        Visible = false;
    }

    public void SetSector(TorvaRia.Shared.Packets.SectorId sector)
    {
        // Only the no-sector value, outside the world, has no zone.
        Visible = sector != TorvaRia.Shared.Packets.SectorId.None;
    }

    /// <summary>How dark a depth sits in the zone - its haze alpha.</summary>

    public static float Opacity(float depth)
    {
        // SmoothStep gives 0 at or below 0.55 and 1 at or above 1. A depth of 0.775, halfway
        // between, yields 0.97 × 0.5 = 0.485, and a depth of 1.0 yields 0.97.
        return DeepestAlpha * Mathf.SmoothStep(DarkeningStart, 1.0f, depth);
    }

    private static ImageTexture BuildGradient()
    {
        using Image image = Image.CreateEmpty(TextureWidth, TextureHeight, false, Image.Format.Rgba8);
        float stepX = 29000.0f / TextureWidth;
        float stepZ = 21000.0f / TextureHeight;
        for (int texelZ = 0; texelZ < TextureHeight; texelZ++)
        {
            // The +0.5 samples each texel at its centre rather than its corner.
            float zoneZ = TorvaRia.Shared.Packets.SectorGeometry.SimulationMinimumZ + (texelZ + 0.5f) * stepZ;
            for (int texelX = 0; texelX < TextureWidth; texelX++)
            {
                float zoneX = TorvaRia.Shared.Packets.SectorGeometry.SimulationMinimumX + (texelX + 0.5f) * stepX;
                float depth = TorvaRia.Shared.Packets.SectorGeometry.RadiationDepth(zoneX, zoneZ);
                // Only the alpha changes from texel to texel; the colour always comes from Haze.
                image.SetPixel(texelX, texelZ, new Color(Haze.R, Haze.G, Haze.B, Opacity(depth)));
            }
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// The sector's surroundings: a rectangular ring around the gradient,
    /// reaching out by the void margin on every side.
    /// </summary>

    private static ArrayMesh BuildVoid()
    {
        // The inner border matches the gradient quad's half-size, so the ring begins exactly where
        // the quad ends and leaves no gap.
        Vector3[] innerBorder = Rect(-14500.0f, 14500.0f, -10500.0f, 10500.0f);
        Vector3[] outerBorder = Rect(-14500.0f - VoidMargin, 14500.0f + VoidMargin,
            -10500.0f - VoidMargin, 10500.0f + VoidMargin);
        return BuildRing(innerBorder, outerBorder);
    }

    /// <summary>A rectangle ring from two matching rectangles of corners.</summary>

    private static ArrayMesh BuildRing(Vector3[] inner, Vector3[] outer)
    {
        SurfaceTool surface = new();
        surface.Begin(Mesh.PrimitiveType.Triangles);
        for (int corner = 0; corner < 4; corner++)
        {
            // The modulo wraps corner 3 back to corner 0, which closes the fourth side.
            int next = (corner + 1) % 4;
            // Two triangles per side; the material culls back faces, so the
            // winding decides which way the ring faces.
            Triangle(surface, inner[corner], outer[next], inner[next]);
            Triangle(surface, inner[corner], outer[corner], outer[next]);
        }
        return surface.Commit();
    }

    private static Vector3[] Rect(float minimumX, float maximumX,
        float minimumZ, float maximumZ)
    {
        // Corners run min-min, max-min, max-max, min-max. BuildRing relies on this order so that
        // the same index picks matching corners of the inner and outer rectangles.
        return new[]
        {
            Scene(minimumX, minimumZ),
            Scene(maximumX, minimumZ),
            Scene(maximumX, maximumZ),
            Scene(minimumX, maximumZ)
        };
    }

    private static Vector3 Scene(float worldX, float worldZ)
    {
        // World X and Z are scaled into scene units, and Y is pinned to PlaneHeight.
        return new Vector3(worldX * SectorSceneScale.WorldToScene, PlaneHeight,
            worldZ * SectorSceneScale.WorldToScene);
    }

    private static void Triangle(SurfaceTool surface, Vector3 first,
        Vector3 second, Vector3 third)
    {
        surface.AddVertex(first);
        surface.AddVertex(second);
        surface.AddVertex(third);
    }
}
