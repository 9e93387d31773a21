using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Orthographic overhead camera that follows the player's ship at a fixed offset, with clamped zoom.
/// </summary>
internal static class PlanarWorldCamera
{
    public const float ViewSize = 36f;
    public const float MinimumViewSize = 18f;
    public const float MaximumViewSize = 45f;
    private const float ZoomStep = 1.15f;

    public static void Configure(Camera3D camera)
    {
        camera.Projection = Camera3D.ProjectionType.Orthogonal;
        camera.Size = ViewSize;
    }

    /// <summary>Keeps a fixed offset from the given position and looks at it.</summary>
    public static void Follow(Camera3D camera, Vector3 position)
    {
        // Height 40 and depth 40/√3 ≈ 23.1 put the line of sight 60° below the horizontal.
        camera.Position = position + new Vector3(0f, 40f, 40f / Mathf.Sqrt(3f));
        camera.LookAt(position, Vector3.Up);
    }

    public static void Zoom(Camera3D camera, bool zoomIn)
    {
        // A smaller Size shows less, so zooming in divides by 1.15. Example: 36 becomes about
        // 31.3. Steps stop at 18 and 45.
        camera.Size = Mathf.Clamp(camera.Size * (zoomIn ? 1f / ZoomStep : ZoomStep), MinimumViewSize, MaximumViewSize);
    }
}
