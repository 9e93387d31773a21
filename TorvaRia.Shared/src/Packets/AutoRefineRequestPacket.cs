/*
 * Carries one on/off flag, with the header fixed to AutoRefineRequest.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct AutoRefineRequestPacket(bool Enabled)
{
    public PacketHeader Header { get; } = new(PacketType.AutoRefineRequest);
}
