/*
 * Carries one on/off flag, with the header fixed to AutoWeaveState.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct AutoWeaveStatePacket(bool Enabled)
{
    public PacketHeader Header { get; } = new(PacketType.AutoWeaveState);
}
