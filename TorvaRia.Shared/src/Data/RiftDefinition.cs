/*
 * Immutable description of one rift kind, with helpers that take 1-based wave and sub-wave numbers
 * and turn them into 0-based list indexes.
 */
using System.Collections.Generic;
using System.Numerics;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>
/// A rift kind.
/// </summary>
public sealed record RiftDefinition(
    byte NetworkId,        // wire id
    string Id,             // stable string id: "verdant_swamp"
    string Name,
    string Nickname,
    int MinLevel,
    int Parts,
    string PoolId,         // spawn set id
    bool Extractable,
    int MaxAlive,
    uint Color,            // overworld tint
    IReadOnlyList<RiftWave> Waves,
    RiftReward Reward,
    RiftReward FirstTimeReward,
    Vector2 Entrance)      // overworld spot
{
    public RiftPartsMask FullMask => RiftPartsMask.Full(Parts);
    public int WaveCount => Waves.Count;
    /// <summary>
    /// Wave numbers start at 1, so wave 1 reads Waves[0]; no range check happens here.
    /// </summary>
    public int SubWaveCount(int wave) => Waves[wave - 1].SubWaves.Count;
    /// <summary>
    /// Both numbers are 1-based, so (2, 3) reads Waves[1].SubWaves[2]; call IsValidStep first.
    /// </summary>
    public RiftSubWave SubWave(int wave, int subWave) => Waves[wave - 1].SubWaves[subWave - 1];
    /// <summary>
    /// Short-circuiting &amp;&amp; tests the wave bounds before Waves is indexed, so wave 0 or
    /// WaveCount + 1 returns false.
    /// </summary>
    public bool IsValidStep(int wave, int subWave) =>
        wave >= 1 && wave <= Waves.Count && subWave >= 1 && subWave <= Waves[wave - 1].SubWaves.Count;
}
