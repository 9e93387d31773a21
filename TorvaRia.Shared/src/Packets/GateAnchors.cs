using System;
using System.Numerics;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Coordinate dei portali riferite alle semi-dimensioni di un quadrante.
///
/// I portali perimetrali stanno al 40% del semi-lato su X/Z; i portali interni usano
/// frazioni proprie del semi-lato.
/// </summary>
public static class GateAnchors
{
    /// <summary>Distanza dei portali perimetrali rispetto al semi-lato del quadrante.</summary>
    public const float EdgeFraction = 0.40f;

    /// <summary>Frazioni del semi-lato usate dai portali interni.</summary>
    public const float InnerLeftFraction = 0.15f;
    /// <summary>
    /// Inner gates use these fractions instead of EdgeFraction, so they sit closer to the centre
    /// than perimeter gates.
    /// </summary>
    public const float InnerRightFraction = 0.10f;
    public const float InnerVerticalFraction = 0.30f;

    public static Vector2 PositionOf(GateAnchor anchor)
    {
        // Perimeter gates sit at 40% of the half-extent. If MaximumX were 1000, edge gates would
        // sit at X = ±400. Both values are compile-time constants, so client and server get
        // identical positions.
        const float halfWidth = SectorGeometry.MaximumX * EdgeFraction;
        const float halfHeight = SectorGeometry.MaximumZ * EdgeFraction;

        // "Top" anchors use negative Z and "Bottom" anchors positive Z. Any other enum value
        // throws ArgumentOutOfRangeException.
        return anchor switch
        {
            GateAnchor.TopLeft => new Vector2(-halfWidth, -halfHeight),
            GateAnchor.TopCenter => new Vector2(0f, -halfHeight),
            GateAnchor.TopRight => new Vector2(halfWidth, -halfHeight),
            GateAnchor.MidLeft => new Vector2(-halfWidth, 0f),
            GateAnchor.Center => Vector2.Zero,
            GateAnchor.MidRight => new Vector2(halfWidth, 0f),
            GateAnchor.BottomLeft => new Vector2(-halfWidth, halfHeight),
            GateAnchor.BottomCenter => new Vector2(0f, halfHeight),
            GateAnchor.BottomRight => new Vector2(halfWidth, halfHeight),
            GateAnchor.InnerLeft => new Vector2(
                SectorGeometry.MaximumX * -InnerLeftFraction,
                SectorGeometry.MaximumZ * 0f),
            GateAnchor.InnerTopRight => new Vector2(
                SectorGeometry.MaximumX * InnerRightFraction,
                SectorGeometry.MaximumZ * -InnerVerticalFraction),
            GateAnchor.InnerBottomRight => new Vector2(
                SectorGeometry.MaximumX * InnerRightFraction,
                SectorGeometry.MaximumZ * InnerVerticalFraction),
            _ => throw new ArgumentOutOfRangeException(nameof(anchor)),
        };
    }
}
