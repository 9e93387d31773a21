/*
 * Five immutable records with positional properties and value equality describe a sector's
 * background: tiled overlays, placed landmarks, lens flares, lighting and a minimap image.
 */
namespace TorvaRia.Shared.Data
{
    public sealed record OverlaySpec(
        string Image,
        float Parallax,
        float TileSize,
        float Opacity,
        bool Additive
    );
    public sealed record LandmarkSpec(
        string Image,
        float X,
        float Z,
        float Parallax,
        float ScreenWidth,
        bool ShowOnMinimap
    );
    public sealed record LensflareSpec(
        float X,
        float Z,
        float Parallax,
        uint Color,
        float Intensity
    );
    /// <summary>
    /// Every property here is nullable, so a light spec can leave any of its values unset.
    /// </summary>
    public sealed record LightSpec(
        uint? Color,
        float? Energy,
        float? Pitch,
        float? Yaw,
        uint? AmbientColor,
        float? AmbientEnergy
    );
    public sealed record MinimapSpec(
        string Image,
        float Brightness,
        float Opacity
    );
}
