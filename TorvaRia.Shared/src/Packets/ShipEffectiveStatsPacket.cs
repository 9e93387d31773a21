/*
 * Immutable record carrying one ship's effective stat limits and slot counts; CpuSlots defaults to
 * 0 when omitted.
 */
namespace TorvaRia.Shared.Packets;
public readonly record struct ShipEffectiveStatsPacket(
    long   ShipId,
    float  MaximumHull,
    float  MaximumShield,
    float  MaximumSpeed,
    float  LaserDamage,
    ushort WeaponSlots,
    ushort EquipmentSlots,
    ushort CpuSlots = 0
)
{
    /// <summary>
    /// Initialised on every instance, so each packet carries the ShipEffectiveStats type.
    /// </summary>
    public PacketHeader Header { get; } = new PacketHeader(PacketType.ShipEffectiveStats);
}
