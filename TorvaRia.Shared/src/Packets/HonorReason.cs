/*
 * Declares a byte enum of honor reasons whose zero value is None.
 */
namespace TorvaRia.Shared.Packets;

public enum HonorReason : byte
{
    None = 0,
    EnemyKill = 1,
    SameFactionKill = 2,
    RepeatedVictim = 3,
    LevelGap = 4,
    Companion = 5,
}
