/*
 * Packet pairing a byte config index with a ulong tick under a ConfigState header; being readonly,
 * it fixes both at construction.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct ConfigStatePacket
{
    public PacketHeader Header { get; }
    public byte ConfigIndex { get; }
    public ulong NextReadyTick { get; }

    public ConfigStatePacket(byte configIndex, ulong nextReadyTick)
    {
        Header = new PacketHeader(PacketType.ConfigState);
        ConfigIndex = configIndex;
        NextReadyTick = nextReadyTick;
    }
}
