/*
 * Mutable struct naming one player entity to despawn; its constructor sets the PlayerDespawn
 * header type.
 */
namespace TorvaRia.Shared.Packets;

public struct PlayerDespawnPacket
{
    public PacketHeader Header { get; set; }
    public uint PlayerEntityId { get; set; }

    public PlayerDespawnPacket(uint playerEntityId)
    {
        Header = new PacketHeader(PacketType.PlayerDespawn);
        PlayerEntityId = playerEntityId;
    }
}
