namespace TorvaRia.Shared.Packets;

/// <summary>
/// Server response to PingPacket, mirroring the sequence ID.
/// </summary>
public struct PongPacket
{
    public PacketHeader Header { get; set; }
    public uint SequenceId { get; set; }

    /// <summary>
    /// Pass the ping's sequence ID unchanged so the client can match replies.
    /// </summary>
    public PongPacket(uint sequenceId)
    {
        Header = new PacketHeader(PacketType.Pong);
        SequenceId = sequenceId;
    }
}
