using System.Numerics;
using TorvaRia.Shared.Data;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Server spawns a missile. <paramref name="ServerTick"/> is the authoritative
/// spawn tick written by the server. <paramref name="Type"/> defaults to
/// `Rocket` and <paramref name="RocketCount"/> defaults to 1, so existing call
/// sites keep their meaning.
/// </summary>
public readonly record struct MissileSpawnPacket(
    uint MissileEntityId,
    uint AttackerPlayerEntityId,
    MissileTargetKind TargetKind,
    uint TargetEntityId,
    SectorId SectorId,
    Vector3 Position,
    ulong ServerTick,
    MissileType Type = MissileType.Rocket,
    byte RocketCount = 1)
{
    /// <summary>
    /// Set by an initializer rather than a positional parameter, so it stays out of the constructor
    /// and deconstruction but still counts in record equality. default(MissileSpawnPacket) skips
    /// initializers and leaves Header unset.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.MissileSpawn);
}

/// <summary>
/// Server impact announcement carrying the warhead class. Default `Type`
/// is `Rocket` for any caller that doesn't know the warhead.
/// </summary>
public readonly record struct MissileImpactPacket(
    uint MissileEntityId,
    MissileTargetKind TargetKind,
    uint TargetEntityId,
    Vector3 Position,
    float ShieldDamage,
    float HullDamage,
    ulong ServerTick,
    MissileType Type = MissileType.Rocket)
{
    public PacketHeader Header { get; } = new(PacketType.MissileImpact);
}

/// <summary>
/// Unlike spawn and impact, this carries no warhead type or position. Only the id and reason
/// describe the removal.
/// </summary>
public readonly record struct MissileDespawnPacket(
    uint MissileEntityId,
    MissileDespawnReason Reason,
    ulong ServerTick)
{
    public PacketHeader Header { get; } = new(PacketType.MissileDespawn);
}
