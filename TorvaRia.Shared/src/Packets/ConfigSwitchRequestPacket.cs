/*
 * Header-only packet; the parameterless constructor stamps ConfigSwitchRequest, but
 * default(ConfigSwitchRequestPacket) skips it.
 */
namespace TorvaRia.Shared.Packets;

public readonly struct ConfigSwitchRequestPacket
{
    public PacketHeader Header { get; }

    public ConfigSwitchRequestPacket() =>
        Header = new PacketHeader(PacketType.ConfigSwitchRequest);
}
