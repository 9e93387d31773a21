/*
 * Mutable packet answering a connection with an accepted flag, the server's ushort protocol
 * version and a reject reason; the constructor sets all three and stamps the ConnectResponse
 * header.
 */
namespace TorvaRia.Shared.Packets;

public struct ConnectResponsePacket
{
    public PacketHeader Header { get; set; }
    public bool Accepted { get; set; }
    public ushort ServerProtocolVersion { get; set; }
    public ConnectionRejectReason RejectReason { get; set; }

    public ConnectResponsePacket(
        bool accepted,
        ushort serverProtocolVersion,
        ConnectionRejectReason rejectReason)
    {
        Header = new PacketHeader(PacketType.ConnectResponse);
        Accepted = accepted;
        ServerProtocolVersion = serverProtocolVersion;
        RejectReason = rejectReason;
    }
}
