/*
 * Draws 64×64 rift marker textures procedurally, either a ring or a crown, and caches each one by
 * its packed RGB value so a colour is only rasterised once. Ring and Crown each pass a shape
 * function to Build. For every sample point, that function reports whether the point is covered
 * and, if so, which colour it has. A covered sample with no colour counts toward coverage but adds
 * nothing to the colour sums, so outlines come out black. Build averages 4×4 samples per pixel to
 * anti-alias the edges, then generates mipmaps.
 */
using System;
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using Godot;

namespace TorvaRia.Client.UI;

internal static class RiftMarkTextures
{
    internal const int Size = 64;
    /// <summary>
    /// Samples per axis, giving 16 samples per pixel; the alpha divisor of 16 in Build equals
    /// Samples squared, so the two must change together.
    /// </summary>
    private const int Samples = 4;
    /// <summary>
    /// The fill band spans radii 15 to 26 around the centre (32, 32), and the outline extends it to
    /// radii 10.5 to 30.5, which still fits inside the 64-pixel texture.
    /// </summary>
    private const float RingRadius = 20.5f;
    private const float RingHalfWidth = 5.5f;
    private const float Outline = 4.5f;
    private const float PearlRadius = 4f;
    private const float CrownBandTop = 43f;

    /// <summary>
    /// Closed silhouette in texture pixels, with y growing downward; the last vertex joins back to
    /// the first, and no two consecutive vertices coincide, so no edge has zero length.
    /// </summary>
    private static readonly Vector2[] CrownOutline =
    {
        new(12f, 54f), new(12f, 43f), new(8f, 21f), new(21f, 33f),
        new(32f, 13f), new(43f, 33f), new(56f, 21f), new(52f, 43f), new(52f, 54f),
    };

    private static readonly Vector2[] CrownPearls =
    {
        new(9f, 18f), new(32f, 10f), new(55f, 18f),
    };

    /// <summary>
    /// Caches keyed by the full uint, while FromRgb reads only the low 24 bits.
    /// </summary>
    private static readonly Dictionary<uint, Texture2D> Rings = new();
    private static readonly Dictionary<uint, Texture2D> Crowns = new();

    internal static Color ColorOf(RiftDefinition rift) => FromRgb(rift.Color);

    /// <summary>
    /// Unpacks 0xRRGGBB into 0–1 channels with alpha 1; for example, 0xFF8000 gives (1, 0.502, 0).
    /// </summary>
    internal static Color FromRgb(uint rgb) => new(
        ((rgb >> 16) & 0xFF) / 255f,
        ((rgb >> 8) & 0xFF) / 255f,
        (rgb & 0xFF) / 255f);

    /// <summary>
    /// False whenever RiftCatalog.Zenith is null; otherwise the rift's NetworkId must match it.
    /// </summary>
    internal static bool IsCrown(RiftDefinition rift) =>
        RiftCatalog.Zenith is { } crown && crown.NetworkId == rift.NetworkId;

    internal static Texture2D For(RiftDefinition rift) => IsCrown(rift) ? Crown(rift.Color) : Ring(rift.Color);

    internal static Texture2D Ring(uint rgb)
    {
        if (!Rings.TryGetValue(rgb, out var texture))
        {
            var fill = FromRgb(rgb);
            texture = Build((x, y) =>
            {
                // Distance from the ideal circle of radius RingRadius; at pixel (32, 52) this is
                // |20 − 20.5| = 0.5, inside the fill band.
                var distance = Mathf.Abs(new Vector2(x - 32f, y - 32f).Length() - RingRadius);
                return (distance <= RingHalfWidth + Outline,
                    distance <= RingHalfWidth ? fill : null);
            });
            Rings.Add(rgb, texture);
        }

        return texture;
    }

    internal static Texture2D Crown(uint rgb)
    {
        if (!Crowns.TryGetValue(rgb, out var texture))
        {
            var fill = FromRgb(rgb);
            var band = fill.Darkened(0.22f);
            texture = Build((x, y) =>
            {
                var point = new Vector2(x, y);
                // Pearl interiors count as solid fill even where they lie outside the polygon.
                var inPolygon = InsidePolygon(point) || NearPearl(point, 0f);
                var distance = inPolygon ? 0f : EdgeDistance(point);
                // Outline samples are those within Outline of a polygon edge, or within
                // PearlRadius + Outline = 8.5 of a pearl centre.
                var drawn = inPolygon || distance <= Outline || NearPearl(point, Outline);
                if (!inPolygon)
                {
                    return (drawn, null);
                }

                // A black seam 2.5 pixels tall along y = 43 separates the upper crown from the
                // darker base band.
                if (Mathf.Abs(y - CrownBandTop) <= 1.25f && x > 12f && x < 52f)
                {
                    return (true, Colors.Black);
                }

                return (true, y > CrownBandTop ? band : fill);
            });
            Crowns.Add(rgb, texture);
        }

        return texture;
    }

    private static Texture2D Build(Func<float, float, (bool Covered, Color? Hit)> shape)
    {
        var image = Image.CreateEmpty(Size, Size, false, Image.Format.Rgba8);
        var step = 1f / Samples;
        for (var py = 0; py < Size; py++)
        {
            for (var px = 0; px < Size; px++)
            {
                float covered = 0f, red = 0f, green = 0f, blue = 0f;
                for (var sy = 0; sy < Samples; sy++)
                {
                    for (var sx = 0; sx < Samples; sx++)
                    {
                        var (isCovered, hit) = shape(px + (sx + 0.5f) * step, py + (sy + 0.5f) * step);
                        if (!isCovered)
                        {
                            continue;
                        }

                        covered++;
                        // A covered sample with a null colour leaves the sums unchanged, so a
                        // pixel with 8 red fill samples and 8 outline samples averages to red 0.5
                        // at full alpha.
                        if (hit is { } color)
                        {
                            red += color.R;
                            green += color.G;
                            blue += color.B;
                        }
                    }
                }

                // Pixels with no covered sample are never written and keep the empty image's
                // initial value.
                if (covered > 0)
                {
                    image.SetPixel(px, py, new Color(red / covered, green / covered, blue / covered, covered / 16f));
                }
            }
        }

        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    private static bool NearPearl(Vector2 point, float margin)
    {
        foreach (var pearl in CrownPearls)
        {
            if (point.DistanceTo(pearl) <= PearlRadius + margin)
            {
                return true;
            }
        }

        return false;
    }

    // Ray casting over the crown silhouette; vertex-exact hits may land either side.
    private static bool InsidePolygon(Vector2 point)
    {
        var inside = false;
        for (int i = 0, j = CrownOutline.Length - 1; i < CrownOutline.Length; j = i++)
        {
            var a = CrownOutline[i];
            var b = CrownOutline[j];
            // The strict comparisons select only edges that straddle the ray's y, which also
            // ensures b.Y differs from a.Y before the division.
            if (a.Y > point.Y != b.Y > point.Y &&
                point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    private static float EdgeDistance(Vector2 point)
    {
        var distance = float.MaxValue;
        for (int i = 0, j = CrownOutline.Length - 1; i < CrownOutline.Length; j = i++)
        {
            var a = CrownOutline[j];
            var segment = CrownOutline[i] - a;
            // Projects the point onto the edge and clamps it to the segment, so points beyond
            // either end measure to the nearest endpoint.
            var t = Mathf.Clamp((point - a).Dot(segment) / segment.LengthSquared(), 0f, 1f);
            distance = Mathf.Min(distance, point.DistanceTo(a + segment * t));
        }

        return distance;
    }
}
