/*
 * Pairs a ping request holding only X and Z with the ping packet, which adds the sender's entity
 * id and sector.
 */
namespace TorvaRia.Shared.Packets;

public readonly record struct GroupPingRequestPacket(
   float X,
   float Z
) {
   public PacketHeader Header { get; } = new(PacketType.GroupPingRequest);
}

public readonly record struct GroupPingPacket(
   uint SenderPlayerEntityId,
   SectorId SectorId,
   float X,
   float Z
) {
   public PacketHeader Header { get; } = new(PacketType.GroupPing);
}
