/*
 * Packet reporting one shot from an attacker entity to a target entity, with shield and hull
 * damage as separate floats plus the ammunition type and outcome; the constructor sets every field
 * once and stamps the CombatHit header.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct CombatHitPacket
{
    public PacketHeader Header { get; }
    public uint AttackerPlayerEntityId { get; }
    public uint TargetPlayerEntityId { get; }
    public float ShieldDamage { get; }
    public float HullDamage { get; }
    /// <summary>Which laser ammunition the shot fired.</summary>
    public LaserAmmunitionType LaserAmmunitionType { get; }
    public CombatShotOutcome Outcome { get; }

    /// <summary>
    /// Callers that omit outcome get CombatShotOutcome.Normal.
    /// </summary>
    public CombatHitPacket(
        uint attackerPlayerEntityId,
        uint targetPlayerEntityId,
        float shieldDamage,
        float hullDamage,
        LaserAmmunitionType laserAmmunitionType,
        CombatShotOutcome outcome = CombatShotOutcome.Normal)
    {
        Header = new PacketHeader(PacketType.CombatHit);
        AttackerPlayerEntityId = attackerPlayerEntityId;
        TargetPlayerEntityId = targetPlayerEntityId;
        ShieldDamage = shieldDamage;
        HullDamage = hullDamage;
        LaserAmmunitionType = laserAmmunitionType;
        Outcome = outcome;
    }
}
