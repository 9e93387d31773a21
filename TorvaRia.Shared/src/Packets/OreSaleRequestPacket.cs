/*
 * Immutable record requesting amounts of three ore types under a request Guid.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct OreSaleRequestPacket(Guid RequestId, ushort Ferrite, ushort Silicium, ushort Cobalt)
{
    public PacketHeader Header { get; } = new PacketHeader(PacketType.OreSaleRequest);
}
