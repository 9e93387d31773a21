/*
 * Carries an array identifier and the tick at which it is next ready, under an ArrayState packet
 * header.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct ArrayStatePacket
{
    public PacketHeader Header { get; }

    public string ArrayId { get; }

    public ulong NextReadyTick { get; }

    public ArrayStatePacket(
        string arrayId,
        ulong nextReadyTick)
    {
        Header = new PacketHeader(PacketType.ArrayState);
        ArrayId = arrayId;
        NextReadyTick = nextReadyTick;
    }
}
