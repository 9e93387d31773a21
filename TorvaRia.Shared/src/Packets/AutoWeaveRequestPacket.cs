/*
 * Carries one on/off flag, with the header fixed to AutoWeaveRequest.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct AutoWeaveRequestPacket(bool Enabled)
{
    public PacketHeader Header { get; } = new(PacketType.AutoWeaveRequest);
}
