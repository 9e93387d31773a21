/*
 * Immutable value of reward amounts; the booster and cipher-key fields default to none or zero.
 */
using System.Text.Json;

namespace TorvaRia.Shared.Data;

public readonly record struct MissionReward(
    long Solaris,long Experience,long Honor,long AetheriumCents,
    BoosterKind Booster=BoosterKind.None,int BoosterSeconds=0,int CipherKeys=0);
