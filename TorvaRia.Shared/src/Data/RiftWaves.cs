using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvaRia.Shared.Data;

/// <summary>One sub-wave of a rift wave: the spawn list plus the time limit to clear it.</summary>
public sealed record RiftSubWave(
    int MaxSeconds,
    IReadOnlyList<RiftSpawn> Spawns,
    RiftCaptain? Captain)
{
    /// <summary>
    /// The captain counts as one enemy. For example, spawns of 3 and 4 plus a captain give 8. An
    /// empty spawn list with no captain gives 0.
    /// </summary>
    public int Total => Spawns.Sum(spawn => spawn.Count) + (Captain is null ? 0 : 1);
}

/// <summary>A rift wave: its sub-waves, each with its own time limit.</summary>
public sealed record RiftWave(IReadOnlyList<RiftSubWave> SubWaves)
{
    /// <summary>
    /// Includes one per sub-wave captain, and is 0 when there are no sub-waves.
    /// </summary>
    public int Total => SubWaves.Sum(sub => sub.Total);
}

/// <summary>A loot item granted by a rift run: a quantity of one item definition.</summary>
public readonly record struct RiftRewardItem(int DefinitionId, int Quantity);

/// <summary>A rare rift drop: an item, or with Booster set, minutes of booster time; rolled at ChancePercent.</summary>
public readonly record struct RiftRareDrop(
    int DefinitionId,
    int Quantity,
    BoosterKind Booster,
    int Minutes,
    int ChancePercent)
{
    /// <summary>
    /// Any kind other than None makes this a booster-time drop.
    /// </summary>
    public bool IsBooster => Booster != BoosterKind.None;
}

/// <summary>The end-of-run payout for a rift: currencies, experience, items, booster time,
/// rare drops and zenith parts.</summary>
public sealed record RiftReward(
    long Solaris,
    long Experience,
    long Aetherium,
    long Honor,
    IReadOnlyList<RiftRewardItem> Items,
    BoosterKind Booster,
    int BoosterMinutes,
    IReadOnlyList<RiftRareDrop> RareDrops,
    int ZenithParts);
