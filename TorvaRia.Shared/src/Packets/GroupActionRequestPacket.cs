/*
 * Value record pairing a GroupAction with the entity id of the target player.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct GroupActionRequestPacket(GroupAction Action, uint TargetPlayerEntityId)
{
    /// <summary>
    /// Each instance builds its own header with the GroupActionRequest packet type.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.GroupActionRequest);
}
