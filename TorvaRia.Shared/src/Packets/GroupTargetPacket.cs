/*
 * Pairs a target request holding a kind and entity id with the target packet, which adds the
 * sharer's entity id and sector.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct GroupTargetRequestPacket(
   GroupTargetKind Kind,
   uint EntityId
) {
   public PacketHeader Header { get; } = new(PacketType.GroupTargetRequest);
}

public readonly record struct GroupTargetPacket(
   uint SharerPlayerEntityId,
   SectorId SectorId,
   GroupTargetKind Kind,
   uint EntityId
) {
   public PacketHeader Header { get; } = new(PacketType.GroupTarget);
}
