/*
 * Mutable packet carrying a ushort protocol version; its public setters let Header and the version
 * change after construction.
 */
namespace TorvaRia.Shared.Packets;

public struct ConnectRequestPacket
{
    public PacketHeader Header { get; set; }
    public ushort ProtocolVersion { get; set; }

    public ConnectRequestPacket(ushort protocolVersion)
    {
        Header = new PacketHeader(PacketType.ConnectRequest);
        ProtocolVersion = protocolVersion;
    }
}
