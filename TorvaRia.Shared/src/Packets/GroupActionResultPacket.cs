/*
 * Repeats a GroupAction and target player entity id and adds a GroupResultCode for the outcome.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct GroupActionResultPacket(GroupAction Action, uint TargetPlayerEntityId, GroupResultCode Code)
{
    public PacketHeader Header { get; } = new(PacketType.GroupActionResult);
}
