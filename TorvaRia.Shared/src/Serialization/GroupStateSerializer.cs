/*
 * Converts a group state to and from a little-endian frame. A 10-byte header holds the type, the
 * group id at 1, the leader id at 5 and the member count at 9, and 4 bytes per member entity id
 * follow it. Both directions apply IsValid.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GroupStateSerializer
{
    public const int HeaderSize = 10;
    /// <summary>
    /// With MaximumMembers at 5, this is 10 + 5 * 4 = 30 bytes.
    /// </summary>
    public const int MaximumPacketSize = HeaderSize + GroupWireRules.MaximumMembers * 4;

    public static byte[] Serialize(GroupStatePacket packet)
    {
        if (packet.Header.Type != PacketType.GroupState || !IsValid(packet))
        {
            throw new ArgumentException("GroupState non valido.", nameof(packet));
        }

        var data = new byte[HeaderSize + packet.MemberPlayerEntityIds.Length * 4];
        data[0] = (byte)PacketType.GroupState;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.GroupId);
        BinaryPrimitives.WriteUInt32LittleEndian(
            data.AsSpan(5, 4), packet.LeaderPlayerEntityId);
        // The count fits in one byte because IsValid has already capped the array at
        // MaximumMembers.
        data[9] = (byte)packet.MemberPlayerEntityIds.Length;
        for (var index = 0; index < packet.MemberPlayerEntityIds.Length; index++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(
                data.AsSpan(HeaderSize + index * 4, 4),
                packet.MemberPlayerEntityIds[index]);
        }

        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out GroupStatePacket packet)
    {
        packet = default;
        // The length test comes first, so data[9] is only read on a span of at least 10 bytes. The
        // count must then be within MaximumMembers and match the length exactly. For example, 3
        // members need 10 + 12 = 22 bytes.
        if (data.Length < HeaderSize || data.Length > MaximumPacketSize ||
            data[0] != (byte)PacketType.GroupState ||
            data[9] > GroupWireRules.MaximumMembers ||
            data.Length != HeaderSize + data[9] * 4)
        {
            return false;
        }

        var members = new uint[data[9]];
        for (var index = 0; index < members.Length; index++)
        {
            members[index] = BinaryPrimitives.ReadUInt32LittleEndian(
                data.Slice(HeaderSize + index * 4, 4));
        }

        var candidate = new GroupStatePacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, 4)),
            members);
        if (!IsValid(candidate))
        {
            return false;
        }

        packet = candidate;
        return true;
    }

    private static bool IsValid(GroupStatePacket packet)
    {
        var members = packet.MemberPlayerEntityIds;
        if (members is null || members.Length > GroupWireRules.MaximumMembers)
        {
            return false;
        }

        // Group id 0 passes only with leader 0 and no members. Any nonzero group needs a nonzero
        // leader and at least one member.
        if (packet.GroupId == 0)
        {
            return packet.LeaderPlayerEntityId == 0 && members.Length == 0;
        }

        if (packet.LeaderPlayerEntityId == 0 || members.Length == 0)
        {
            return false;
        }

        var unique = new HashSet<uint>();
        var hasLeader = false;
        // Every member must be nonzero and appear once, and the leader must be among them. Members
        // {4, 9} with leader 4 pass, while {4, 4}, or leader 7, fails.
        foreach (var member in members)
        {
            if (member == 0 || !unique.Add(member))
            {
                return false;
            }

            hasLeader |= member == packet.LeaderPlayerEntityId;
        }

        return hasLeader;
    }
}
