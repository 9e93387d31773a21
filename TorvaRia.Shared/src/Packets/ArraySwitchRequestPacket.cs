/*
 * Request carrying only an array identifier; the constructor always stamps the ArraySwitchRequest
 * header type.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct ArraySwitchRequestPacket
{
    public PacketHeader Header { get; }

    public string ArrayId { get; }

    public ArraySwitchRequestPacket(string arrayId)
    {
        Header = new PacketHeader(PacketType.ArraySwitchRequest);
        ArrayId = arrayId;
    }
}
