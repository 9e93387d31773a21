/*
 * Per-sector record of home faction, minimum level and PvP rule.
 */
using System.Numerics;

namespace TorvaRia.Shared.Packets;

public readonly record struct SectorRule(
	SectorId Id,
	FactionId HomeFaction,
	int MinimumLevel,
	SectorPvpRule PvpRule);
