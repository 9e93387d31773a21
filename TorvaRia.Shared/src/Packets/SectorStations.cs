/*
 * Places a sector's station and spawn by mirroring the home coordinates: S2_1 flips X, S3_1 flips
 * both axes, and all other sectors use them unchanged.
 */
using System.Numerics;

namespace TorvaRia.Shared.Packets;

public static class SectorStations
{
	public static Vector2 Station(SectorId sector) =>
		Mirror(sector, new Vector2(SectorGeometry.HomeBaseX, SectorGeometry.HomeBaseZ));

	public static Vector2 Spawn(SectorId sector) =>
		Mirror(sector, new Vector2(SectorGeometry.HomeSpawnX, SectorGeometry.HomeSpawnZ));

	private static Vector2 Mirror(SectorId sector, Vector2 topLeft) => sector switch
	{
		SectorId.S2_1 => new Vector2(-topLeft.X, topLeft.Y),
		SectorId.S3_1 => new Vector2(-topLeft.X, -topLeft.Y),
		_ => topLeft,
	};
}
