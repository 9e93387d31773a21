/*
 * Holds caps for kill reward amounts as const values, which are copied into every assembly
 * compiled against them.
 */
namespace TorvaRia.Shared.Packets;

public static class KillRewardWire
{
    public const long MaximumCredits = 100000000L;
    public const long MaximumVanadiumCents = 100000000L;
    public const long MaximumExperience = 100000000L;
    public const int MaximumHonor = 1000000;
}
