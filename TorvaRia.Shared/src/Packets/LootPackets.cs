/*
 * Holds loot collection timing and distance constants, plus byte enums for collection state and
 * loot kind.
 */
namespace TorvaRia.Shared.Packets;

public static class LootCollectionRules
{
    /// <summary>
    /// CollectMilliseconds is half a second and ArrivalTimeoutMilliseconds is 30 seconds.
    /// BreakRadius 120 is three times SettleRadius 40.
    /// </summary>
    public const int CollectMilliseconds = 500;
    public const float SettleRadius = 40f;
    public const float BreakRadius = 120f;
    public const int ArrivalTimeoutMilliseconds = 30000;
}

public enum LootCollectionState : byte
{
    Started = 1,
    Cancelled = 2,
    Completed = 3,
}

public enum LootKind : byte
{
    Drop = 1,
    Resource = 2,
}
