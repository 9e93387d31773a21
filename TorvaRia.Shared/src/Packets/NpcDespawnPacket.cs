/*
 * Immutable packet naming one NPC entity to remove; its constructor sets the NpcDespawn header
 * type.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct NpcDespawnPacket
{
    public PacketHeader Header { get; }
    public uint NpcEntityId { get; }

    public NpcDespawnPacket(uint npcEntityId)
    {
        Header = new PacketHeader(PacketType.NpcDespawn);
        NpcEntityId = npcEntityId;
    }
}
