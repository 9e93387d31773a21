/*
 * Immutable positional record tying a player entity to a movement epoch, sector and server tick;
 * unlike its siblings it holds no PacketHeader.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct MovementContextPacket(
    uint PlayerEntityId,
    ulong MovementContextEpoch,
    SectorId SectorId,
    ulong ServerTick);
