/*
 * Holds an invasion phase enum numbered from 1 and a cap of nine waves.
 */
namespace TorvaRia.Shared.Packets;

public enum InvasionPhase : byte
{
    Running = 1,
    Won = 2,
    Lost = 3,
}

public static class InvasionWire
{
    public const int MaximumWaves = 9;
}
