/*
 * Holds the missile rule values and the three missile packets: a client launch request, the launch
 * result, and an ammunition and reload state update. Rule values other than the ammunition item id
 * are read from SharedDataCatalog.Current once, when MissileRules is first used, and are not
 * re-read later. RequestSequence appears in both the request and the result.
 */
using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

public static class MissileRules
{
    public const int AmmunitionItemDefinitionId = 2002;
    public static readonly int StarterAmmunition
        = SharedDataCatalog.Current.Missile.StarterQuantity;
    /// <summary>
    /// Tick counts are cast to ulong so they compare directly with ulong tick values such as
    /// NextReadyTick.
    /// </summary>
    public static readonly ulong CooldownTicks
        = (ulong)SharedDataCatalog.Current.Missile.CooldownTicks;
    public static readonly ulong MaximumLifetimeTicks
        = (ulong)SharedDataCatalog.Current.Missile.MaximumLifetimeTicks;
    public static readonly int MaximumActivePerAttacker
        = SharedDataCatalog.Current.Missile.MaximumActivePerAttacker;
    public static readonly float Damage
        = SharedDataCatalog.Current.Missile.Damage;
    public static readonly float TravelSpeed
        = SharedDataCatalog.Current.Missile.TravelSpeed;
    public static readonly float ImpactRadius
        = SharedDataCatalog.Current.Missile.ImpactRadius;
}

/// <summary>Client intent to launch a missile at a target.</summary>
public readonly record struct MissileLaunchRequestPacket(
    uint RequestSequence,
    MissileTargetKind TargetKind,
    uint TargetEntityId,
    MissileType Type = MissileType.Rocket)
{
    /// <summary>
    /// Header is not a positional parameter, so callers cannot set it and every instance carries
    /// the same type.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.MissileLaunchRequest);
}

/// <summary>Launch outcome with remaining ammunition and reload state.</summary>
public readonly record struct MissileLaunchResultPacket(
    uint RequestSequence,
    MissileLaunchStatus Status,
    uint MissileEntityId,
    int RemainingAmmunition,
    ulong NextReadyTick,
    MissileType Type = MissileType.Rocket)
{
    public PacketHeader Header { get; } = new(PacketType.MissileLaunchResult);
}

/// <summary>Missile ammunition and reload state.</summary>
public readonly record struct MissileAmmoStatePacket(
    int Ammunition,
    ulong NextReadyTick,
    MissileType Type = MissileType.Rocket)
{
    public PacketHeader Header { get; } = new(PacketType.MissileAmmoState);
}
