/*
 * Immutable records holding settings for faction boss fights and multi-wave invasions, where an
 * invasion carries its ordered waves, timing limits and one reward.
 */
using System.Collections.Generic;

namespace TorvaRia.Shared.Data;

public sealed record FactionBossDefinition(NpcSpecies Species, float StationClearance, int Targets, int ReinforcementDrones, float SecondWaveHullFraction, int SecondWaveDrones, int MaxDrones, float EqualShare, float MinimumContribution, float DroneDamageWeight, float HealingWeight);
public readonly record struct InvasionWave(int Standard, int Alpha, int Apex)
{
    /// <summary>
    /// Computed on each read, e.g. 5 standard, 2 alpha and 1 apex give 8.
    /// </summary>
    public int Total => Standard + Alpha + Apex;
}
public sealed record InvasionReward(long Solaris, long Experience, long Aetherium, BoosterKind Booster, int BoosterMinutes);
public sealed record InvasionDefinition(IReadOnlyList<InvasionWave> Waves, int MaxAlive, int NextWaveDelaySeconds, int WaveTimeoutSeconds, int MaxMinutes, float SpawnDistance, int ParticipantHits, InvasionReward Reward);
