// shared/SpaceballDefinition.cs :: Data — SpaceballDefinition + GoalReward + WinReward
#nullable enable
using System.Collections.Generic;
using System.Linq;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Immutable spaceball settings and reward records; Goals builds one goal per faction by taking the
/// gates from this sector to three fixed sectors and pulling them onto a shared circle.
/// </summary>
public sealed record SpaceballGoalReward(long Solaris, long Aetherium, int Honor);
public sealed record SpaceballWinReward(long Solaris, long Aetherium, BoosterKind Booster, int BoosterMinutes);
public sealed record SpaceballDefinition(NpcSpecies Species, SectorId Sector, float Speed, int PushWindowSeconds, float GoalRadius, float GoalOffset, int RestartSeconds, int ContributionWindowSeconds, float MinimumContribution, SpaceballGoalReward GoalReward, SpaceballWinReward WinReward)
{
    public IReadOnlyList<(FactionId Faction, System.Numerics.Vector2 Position)> Goals()
    {
        (FactionId, SectorId)[] pairs = [(FactionId.One, SectorId.S1_5), (FactionId.Two, SectorId.S2_5), (FactionId.Three, SectorId.S3_5)];
        List<(FactionId Faction, System.Numerics.Vector2 Position)> values = [];
        foreach ((FactionId faction, SectorId target) in pairs)
        {
            // If any of the three sectors has no gate from Sector, the whole call throws, so no
            // partial goal list is returned.
            if (!GateCatalog.TryGetBetween(Sector, target, out GateDefinition gate)) throw new System.IO.InvalidDataException($"Spaceball: nessun portale da {SectorTopology.Label(Sector)} a {SectorTopology.Label(target)}");
            values.Add((faction, gate.PositionXZ));
        }
        // The nearest gate sets the radius: gate lengths 100, 120, 150 with GoalOffset 10 give 90.
        float distance = values.Min(p => p.Position.Length()) - GoalOffset;
        // Each goal keeps its gate's direction but sits at that common distance.
        return values.Select(p => (p.Faction, System.Numerics.Vector2.Normalize(p.Position) * distance)).ToList();
    }
}
