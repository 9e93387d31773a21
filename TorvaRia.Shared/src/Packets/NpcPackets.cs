/*
 * Declares byte enums for NPC combat direction, lifecycle state and type, all numbered from 1.
 */
namespace TorvaRia.Shared.Packets;

public enum NpcCombatDirection : byte
{
    PlayerToNpc = 1,
    NpcToPlayer = 2,
}

/// <summary>
/// Uses the same numbers as ShipLifecycleState: Active is 1 and Wreck is 2.
/// </summary>
public enum NpcLifecycleState : byte
{
    Active = 1,
    Wreck = 2,
}

public enum NpcType : byte
{
    Passive = 1,
    Aggressive = 2,
}
