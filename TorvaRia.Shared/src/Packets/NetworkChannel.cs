/*
 * Names three byte channel ids, with Reliable as the default zero value.
 */
namespace TorvaRia.Shared.Packets;

public enum NetworkChannel : byte
{
    Reliable = 0,
    Gameplay = 1,
    NpcGameplay = 2,
}
