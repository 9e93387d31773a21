using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Target geometry for an NPC mesh: the inner radius from the model's horizontal extent, the beam impact
/// point on that radius towards the beam's origin, and the on-screen radius used for picking.
/// </summary>
internal static class NpcTargetGeometry
{
    /// <summary>
    /// Half the narrower horizontal side keeps the radius inside the hull. Abs keeps a mirrored
    /// negative scale from giving a negative size. Example: a 4×2 mesh at scale 1.5 gives 6×3, so
    /// the radius is 1.5.
    /// </summary>
    public static float InnerRadius(MeshInstance3D? visual)
    {
        if (visual?.Mesh is null)
        {
            return 0f;
        }
        Vector3 extent = visual.Mesh.GetAabb().Size * visual.Scale.Abs();
        return 0.5f * Mathf.Min(extent.X, extent.Z);
    }

    /// <summary>
    /// The point on the horizontal circle of the given radius facing the beam's origin; the centre when the
    /// origin lies inside that circle or the radius is not positive.
    /// </summary>
    public static Vector3 BeamImpactPoint(Vector3 from, Vector3 centre, float radius)
    {
        Vector3 delta = from - centre;
        // Flattened to the XZ plane so height differences do not move the impact point.
        delta.Y = 0f;
        float distance = delta.Length();
        // The distance guard also avoids dividing by zero when the origin equals the centre.
        return radius <= 0f || distance <= radius ? centre : centre + delta / distance * radius;
    }

    public static float ScreenRadius(Camera3D? camera, Vector3 centre, float sceneRadius, Vector2 pixelScale)
    {
        if (camera is null || sceneRadius <= 0f || camera.IsPositionBehind(centre))
        {
            return 0f;
        }
        Vector2 screenCentre = camera.UnprojectPosition(centre);
        // Offsetting along the camera's right axis measures the radius across the view.
        Vector3 horizon = centre + camera.GlobalTransform.Basis.X.Normalized() * sceneRadius;
        return ((camera.UnprojectPosition(horizon) - screenCentre) * pixelScale).Length();
    }

    /// <summary>
    /// The minimum keeps small or distant targets pickable.
    /// </summary>
    public static float PickRadius(float minimum, float screenRadius) => Mathf.Max(minimum, screenRadius);
}
