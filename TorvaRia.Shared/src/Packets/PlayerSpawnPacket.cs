namespace TorvaRia.Shared.Packets;

/// <summary>
/// Server-to-clients event indicating the local player has spawned on the server.
/// </summary>
public struct PlayerSpawnPacket
{
    public PacketHeader Header { get; set; }
    public uint PlayerEntityId { get; set; }

    public PlayerSpawnPacket(uint playerEntityId)
    {
        // Only this constructor sets the type; a default instance has an unset Header.
        Header = new PacketHeader(PacketType.PlayerSpawn);
        PlayerEntityId = playerEntityId;
    }
}
