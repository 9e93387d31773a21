/*
 * Static helpers giving lights, environments and materials one shared lighting setup: a white sun,
 * flat white ambient, no reflections and matte surfaces. Each method ignores null or non-matching
 * input.
 */
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// The shared TorvaRia lighting contract used by World and preview
/// cameras: one fixed uniform sun, constant ambient colour with no
/// reflections, and stationary neutral light.
/// </summary>
internal static class WorldLighting
{
    /// <summary>
    /// Columns are the X, Y, Z axes; Z is world up, so the light's -Z shine direction points
    /// straight down.
    /// </summary>
    public static readonly Basis LightBasis = new(
        new Vector3(1f, 0f, 0f),
        new Vector3(0f, 0f, -1f),
        new Vector3(0f, 1f, 0f));

    public const float LightEnergy = 0.55f;
    public const float AmbientEnergy = 0.65f;

    public static void Apply(DirectionalLight3D light)
    {
        if (light == null)
            return;
        light.Basis = LightBasis;
        light.LightEnergy = LightEnergy;
        light.LightColor = Colors.White;
        // No specular highlight and no shadows, so lighting stays flat.
        light.LightSpecular = 0f;
        light.ShadowEnabled = false;
    }

    public static void Apply(Godot.Environment environment)
    {
        if (environment == null)
            return;
        // Ambient comes from a fixed colour, not the sky.
        environment.AmbientLightSource =
            Godot.Environment.AmbientSource.Color;
        environment.AmbientLightColor = Colors.White;
        environment.AmbientLightEnergy = AmbientEnergy;
        environment.ReflectedLightSource =
            Godot.Environment.ReflectionSource.Disabled;
    }

    public static void MakeMatte(Material material)
    {
        // Only BaseMaterial3D is changed; shader materials are left as they are.
        if (material is not BaseMaterial3D surface)
            return;
        surface.Metallic = 0f;
        surface.MetallicSpecular = 0f;
        surface.Roughness = 1f;
    }
}
