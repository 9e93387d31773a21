/*
 * Packet listing server event entries, with the header fixed to ServerEventsState.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct ServerEventsStatePacket(ServerEventEntry[] Entries)
{
    public PacketHeader Header { get; } = new(PacketType.ServerEventsState);
}
