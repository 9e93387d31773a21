/*
 * Carries a clan action, clan id, target username, name and tag, tagged ClanActionRequest.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct ClanActionRequestPacket(
    ClanAction Action, long ClanId, string TargetUsername, string Name, string Tag)
{
    public PacketHeader Header { get; } = new(PacketType.ClanActionRequest);
}
