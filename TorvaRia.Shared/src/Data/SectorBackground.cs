/*
 * Holds one sector's background data as a positional record: its sector, label, theme id and tint,
 * plus specs for starfield, backdrop, overlays, landmarks, lensflares, light and minimap.
 */
namespace TorvaRia.Shared.Data;

/// <summary>
/// Record equality compares the three list properties by reference, so two instances whose lists
/// have equal contents but are different objects are not equal.
/// </summary>
public sealed record SectorBackground(TorvaRia.Shared.Packets.SectorId Sector, string Label, string ThemeId, uint Tint, StarfieldSpec Starfield, BackdropSpec Backdrop, System.Collections.Generic.IReadOnlyList<OverlaySpec> Overlays, System.Collections.Generic.IReadOnlyList<LandmarkSpec> Landmarks, System.Collections.Generic.IReadOnlyList<LensflareSpec> Lensflares, LightSpec Light, MinimapSpec Minimap);
