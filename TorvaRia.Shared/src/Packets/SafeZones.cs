/*
 * Tests whether a position lies within StationRadius of the sector's station or within GateRadius
 * of any gate leaving that sector. Each kind of protection depends on the sector's PvP rule, and
 * unknown sectors get none. Comparisons use squared distances.
 */
using System.Numerics;

namespace TorvaRia.Shared.Packets;

public static class SafeZones
{
	public const float StationRadius = 2000f;
	public const float GateRadius = 1200f;

	public static bool HasStation(SectorId sector) =>
		SectorTopology.TryGetRule(sector, out SectorRule rule) &&
		rule.PvpRule is SectorPvpRule.None or SectorPvpRule.SafeNearStation;

	/// <summary>
	/// Gates are protected under every known rule except None and Rift.
	/// </summary>
	public static bool HasGateProtection(SectorId sector) =>
		SectorTopology.TryGetRule(sector, out SectorRule rule) &&
		rule.PvpRule is not (SectorPvpRule.None or SectorPvpRule.Rift);

	public static bool IsNearStation(SectorId sector, Vector2 positionXZ) =>
		HasStation(sector) && Vector2.DistanceSquared(SectorStations.Station(sector), positionXZ) <= StationRadius * StationRadius;

	public static bool IsNearProtectedGate(SectorId sector, Vector2 positionXZ)
	{
		if (!HasGateProtection(sector))
			return false;
		foreach (GateDefinition gate in GateCatalog.All)
			if (gate.FromSector == sector && Vector2.DistanceSquared(gate.PositionXZ, positionXZ) <= GateRadius * GateRadius)
				return true;
		return false;
	}
}
