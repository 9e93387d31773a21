/*
 * Carries a group invitation: the group's id and its leader's player entity id.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct GroupInvitationPacket(
   uint GroupId,
   uint LeaderPlayerEntityId
) {
   public PacketHeader Header { get; } = new(PacketType.GroupInvitation);
}
