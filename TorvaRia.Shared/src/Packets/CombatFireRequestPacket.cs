/*
 * Packet pairing a CombatFireAction with the target's uint entity id; the constructor stamps the
 * CombatFireRequest header, which default(CombatFireRequestPacket) would leave unset.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct CombatFireRequestPacket
{
    public PacketHeader Header { get; }
    public CombatFireAction Action { get; }
    public uint TargetPlayerEntityId { get; }

    public CombatFireRequestPacket(CombatFireAction action, uint targetPlayerEntityId)
    {
        Header = new PacketHeader(PacketType.CombatFireRequest);
        Action = action;
        TargetPlayerEntityId = targetPlayerEntityId;
    }
}
