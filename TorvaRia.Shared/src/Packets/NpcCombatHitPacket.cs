/*
 * Immutable record of one shot between a player entity and an NPC entity, with shield and hull
 * damage kept apart, plus a direction value, the server tick, the ammunition type and the outcome.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct NpcCombatHitPacket
{
    public PacketHeader Header { get; }
    public NpcCombatDirection Direction { get; }
    public uint PlayerEntityId { get; }
    public uint NpcEntityId { get; }
    public float ShieldDamage { get; }
    public float HullDamage { get; }
    public ulong ServerTick { get; }
    public LaserAmmunitionType LaserAmmunitionType { get; }
    public CombatShotOutcome Outcome { get; }

    public NpcCombatHitPacket(
        NpcCombatDirection direction,
        uint playerEntityId,
        uint npcEntityId,
        float shieldDamage,
        float hullDamage,
        ulong serverTick,
        LaserAmmunitionType laserAmmunitionType,
        CombatShotOutcome outcome = CombatShotOutcome.Normal)
    {
        Header = new PacketHeader(PacketType.NpcCombatHit);
        Direction = direction;
        PlayerEntityId = playerEntityId;
        NpcEntityId = npcEntityId;
        ShieldDamage = shieldDamage;
        HullDamage = hullDamage;
        ServerTick = serverTick;
        LaserAmmunitionType = laserAmmunitionType;
        // Outcome falls back to CombatShotOutcome.Normal when the caller omits it, so only shots
        // with another outcome need to pass one.
        Outcome = outcome;
    }
}
