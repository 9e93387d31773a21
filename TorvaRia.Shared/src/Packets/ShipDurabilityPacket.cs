/*
 * Reports hull and shield values for a player entity, with the header set to ShipDurability only
 * when built through the constructor.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct ShipDurabilityPacket
{
    public PacketHeader Header { get; }
    public uint PlayerEntityId { get; }
    public float Hull { get; }
    public float Shield { get; }

    public ShipDurabilityPacket(uint playerEntityId, float hull, float shield)
    {
        Header = new PacketHeader(PacketType.ShipDurability);
        PlayerEntityId = playerEntityId;
        Hull = hull;
        Shield = shield;
    }
}
