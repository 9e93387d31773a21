using SystemVector3 = System.Numerics.Vector3;
using Godot;

namespace TorvaRia.Client.UI;

internal static class SectorSceneScale
{
  /// <summary>
  /// The two factors are reciprocals (their product is about 1), so change both together. 1000
  /// world units become about 32.6 scene units.
  /// </summary>
  public static readonly float WorldToScene = 0.03258734f;
  public static readonly float SceneToWorld = 30.686768f;
  /// <summary>
  /// Scene units per canvas layout unit, used to place the painted sky on the
  /// same planes the sector actors occupy.
  /// </summary>
  public const float SceneUnitsPerLayoutUnit = 3.025967f;

  public static Vector3 ToScene(SystemVector3 world) =>
    new(world.X * WorldToScene, world.Y * WorldToScene, world.Z * WorldToScene);

  public static Vector3 ToScene(Vector3 world) => world * WorldToScene;
  /// <summary>
  /// The world pair lies on the scene's XZ plane at height 0.
  /// </summary>
  public static Vector3 ToScene(float worldX, float worldZ) =>
    new(worldX * WorldToScene, 0, worldZ * WorldToScene);

  public static Vector2 ToWorldXZ(Vector3 scene) => new(scene.X * SceneToWorld, scene.Z * SceneToWorld);

  public static float SpeedToScene(float worldUnitsPerSecond) => worldUnitsPerSecond * WorldToScene;
}
