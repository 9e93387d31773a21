/*
 * Immutable packet announcing one NPC entity in a given sector; its constructor sets the NpcSpawn
 * header type.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct NpcSpawnPacket
{
    public PacketHeader Header { get; }
    public uint NpcEntityId { get; }
    public SectorId SectorId { get; }

    public NpcSpawnPacket(uint npcEntityId, SectorId sectorId)
    {
        Header = new PacketHeader(PacketType.NpcSpawn);
        NpcEntityId = npcEntityId;
        SectorId = sectorId;
    }
}
