/*
 * Declares byte codes for why a missile despawns, how a launch request is answered and what kind
 * of target it has.
 */
namespace TorvaRia.Shared.Packets;

/// <summary>
/// Despawn reasons start at 1, so zero matches none of them.
/// </summary>
public enum MissileDespawnReason : byte
{
    Expired = 1,
    TargetLost = 2,
    WorldChanged = 3,
    AttackerGone = 4,
    Cancelled = 5,
    Missed = 6,
}

public enum MissileLaunchStatus : byte
{
    Accepted = 0,
    InvalidState = 1,
    InvalidTarget = 2,
    OutOfRange = 3,
    NoAmmo = 4,
    Cooldown = 5,
    LimitReached = 6,
    DuplicateRequest = 7,
}

public enum MissileTargetKind : byte
{
    Player = 1,
    Npc = 2,
}
