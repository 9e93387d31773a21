/*
 * Immutable request pairing a fire action with a target NPC entity id; the constructor stamps the
 * NpcFireRequest header type.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct NpcFireRequestPacket
{
    public PacketHeader Header { get; }
    public CombatFireAction Action { get; }
    public uint TargetNpcEntityId { get; }

    public NpcFireRequestPacket(CombatFireAction action, uint targetNpcEntityId)
    {
        Header = new PacketHeader(PacketType.NpcFireRequest);
        Action = action;
        TargetNpcEntityId = targetNpcEntityId;
    }
}
