/*
 * Immutable record replying with the request Guid, a result code, three ore amounts and two long
 * totals.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct OreSaleResultPacket(
    Guid RequestId,
    OreSaleCode Code,
    ushort Ferrite,
    ushort Silicium,
    ushort Cobalt,
    long Earned,
    long Solaris)
{
    public PacketHeader Header { get; } = new PacketHeader(PacketType.OreSaleResult);
}
