/*
 * Holds a group's id, leader and member entity ids; the constructor fixes Header to GroupState.
 */
namespace TorvaRia.Shared.Packets
{
   public readonly struct GroupStatePacket
   {
      public PacketHeader Header { get; }
      public uint GroupId { get; }
      public uint LeaderPlayerEntityId { get; }
      /// <summary>
      /// The caller's array is stored by reference, so later changes to it show through this
      /// readonly struct.
      /// </summary>
      public uint[] MemberPlayerEntityIds { get; }

      public GroupStatePacket(uint groupId, uint leaderPlayerEntityId, uint[] memberPlayerEntityIds)
      {
         Header = new PacketHeader(PacketType.GroupState);
         GroupId = groupId;
         LeaderPlayerEntityId = leaderPlayerEntityId;
         MemberPlayerEntityIds = memberPlayerEntityIds;
      }
   }
}
