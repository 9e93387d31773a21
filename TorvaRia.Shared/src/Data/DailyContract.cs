/*
 * Defines an authored contract and its fixed reward, plus an inclusive player-level check.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>Immutable reward of one authored contract.</summary>
public readonly record struct ContractReward(
    long Solaris,
    long Experience,
    BoosterKind Booster,
    int BoosterSeconds,
    int CipherKeys,
    long AetheriumCents = 0);

public sealed record DailyContract(
    ushort Id,
    ContractDifficulty Difficulty,
    ContractObjective Objective,
    ushort SpeciesNetworkId,
    ResourceType Resource,
    ushort Count,
    int MinimumLevel,
    int MaximumLevel,
    string Title,
    string Text,
    ContractReward Reward)
{
    /// <summary>
    /// Both bounds are inclusive: with a range of 5 to 10, levels 5 and 10 fit and level 11 does
    /// not.
    /// </summary>
    public bool Fits(int level) => level >= MinimumLevel && level <= MaximumLevel;
}
