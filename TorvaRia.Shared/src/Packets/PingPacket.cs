/*
 * Mutable struct carrying a sequence id; its constructor stamps the Ping header type.
 */
namespace TorvaRia.Shared.Packets;

public struct PingPacket
{
    public PacketHeader Header { get; set; }
    public uint SequenceId { get; set; }

    public PingPacket(uint sequenceId)
    {
        Header = new PacketHeader(PacketType.Ping);
        SequenceId = sequenceId;
    }
}
