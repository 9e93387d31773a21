/*
 * Any hull damage makes a hit count as hull; otherwise shield damage, or an earlier shield-only
 * state, means a shield impact.
 */
namespace TorvaRia.Client.UI;

internal static class CombatHitVisual
{
    public static bool ShieldOnly(bool wasShieldOnly, float shieldDamage, float hullDamage)
        => !(hullDamage > 0f) && (shieldDamage > 0f || wasShieldOnly);

    public static LaserImpactKind Impact(bool shieldOnly)
        => shieldOnly ? LaserImpactKind.Shield : LaserImpactKind.Hull;
}
