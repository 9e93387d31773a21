using System.Buffers.Binary;

namespace TorvaRia.Shared.Packets;

/// <summary>
/// Server-authoritative nebula radiation state for one player.
/// </summary>
public readonly record struct RadiationStatePacket(
    uint PlayerEntityId,
    bool InRadiation,
    ushort NextPulseMilliseconds,
    ushort PulseIntervalMilliseconds,
    float PulseHullDamage,
    ulong ServerTick);
