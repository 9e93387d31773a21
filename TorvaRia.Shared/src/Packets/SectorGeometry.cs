/*
 * Fixed sector dimensions in world units, centered on the origin. A safe interior is inset by
 * SafeMargin, and a radiation band RadiationMargin wide lies beyond it where simulation still
 * runs. The code also clamps and grades positions against the safe bounds and scales sizes for
 * display.
 */
using System.Numerics;

namespace TorvaRia.Shared.Packets;

public static class SectorGeometry
{
	public const float Width = 21000f;
	public const float Height = 13000f;
	public const float SpeedDisplayScale = 1f;
	public const float DisplayHeight = 140f;
	public const float WorldScale = 92.85714f;
	/// <summary>
	/// 140 × 21000 / 13000 ≈ 226.15 display units.
	/// </summary>
	public const float DisplayWidth = DisplayHeight * Width / Height;
	public const float SafeMargin = 2000f;
	public const float RadiationMargin = 6000f;
	public const float SafeWidth = Width - SafeMargin * 2f;
	public const float SafeHeight = Height - SafeMargin * 2f;
	/// <summary>
	/// Safe X spans −8500 to 8500 and safe Z spans −4500 to 4500.
	/// </summary>
	public const float MinimumX = -Width * 0.5f + SafeMargin;
	public const float MaximumX = Width * 0.5f - SafeMargin;
	public const float MinimumZ = -Height * 0.5f + SafeMargin;
	public const float MaximumZ = Height * 0.5f - SafeMargin;

	/// <summary>
	/// Simulation spans −14500 to 14500 in X and −10500 to 10500 in Z.
	/// </summary>
	public const float SimulationMinimumX = MinimumX - RadiationMargin;
	public const float SimulationMaximumX = MaximumX + RadiationMargin;
	public const float SimulationMinimumZ = MinimumZ - RadiationMargin  ;
	public const float SimulationMaximumZ = MaximumZ + RadiationMargin ;

	public const float SafeDisplayWidth = SafeWidth * DisplayHeight / Height;
	public const float SafeDisplayHeight = SafeHeight * DisplayHeight / Height;
	public const float HomeSpawnX = -4642.857f;
	public const float HomeSpawnZ = -3250f;
	public const float HomeBaseX = -5103.159f;
	public const float HomeBaseZ = -3556.865f;

	public static float ClampSafeX(float x) => MathF.Min(MathF.Max(x, MinimumX), MaximumX);
	public static float ClampSafeZ(float z) => MathF.Min(MathF.Max(z, MinimumZ), MaximumZ);

	public static bool IsInRadiation(float x, float z) =>
		x < MinimumX || x > MaximumX || z < MinimumZ || z > MaximumZ;

	public static float RadiationDepth(float x, float z)
	{
		float horizontal = MathF.Max(MinimumX - x, x - MaximumX);
		float vertical = MathF.Max(MinimumZ - z, z - MaximumZ);
		float outside = MathF.Max(horizontal, vertical);
		// Takes the largest overshoot past any safe edge as a fraction of RadiationMargin, capped
		// at 1. For example, x = 11500 is 3000 past 8500, giving 0.5, and any inside point gives
		// 0.
		return outside <= 0f ? 0f : MathF.Min(outside / RadiationMargin, 1f);
	}
}
