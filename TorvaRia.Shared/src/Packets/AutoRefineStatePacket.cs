/*
 * Carries one on/off flag, with the header fixed to AutoRefineState.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct AutoRefineStatePacket(bool Enabled)
{
    public PacketHeader Header { get; } = new(PacketType.AutoRefineState);
}
