/*
 * Converts a group invitation to and from a fixed 9-byte frame: byte 0 is the packet type,
 * followed by the group id and then the leader's player entity id, each as a little-endian uint.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GroupInvitationSerializer
{
    public const int PacketSize = 9;

    public static byte[] Serialize(GroupInvitationPacket packet)
    {
        if (packet.Header.Type != PacketType.GroupInvitation || !IsValid(packet))
        {
            throw new ArgumentException("GroupInvitation non valida.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.GroupInvitation;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.GroupId);
        BinaryPrimitives.WriteUInt32LittleEndian(
            data.AsSpan(5, 4), packet.LeaderPlayerEntityId);
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out GroupInvitationPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.GroupInvitation)
        {
            return false;
        }

        // The packet is built before it is checked, so the same IsValid rule serves both Serialize
        // and TryDeserialize.
        var candidate = new GroupInvitationPacket(
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(5, 4)));
        if (!IsValid(candidate))
        {
            return false;
        }

        packet = candidate;
        return true;
    }

    /// <summary>
    /// The group id and leader id must be both zero or both nonzero. Group 7 with leader 0, or
    /// group 0 with leader 3, fails in either direction.
    /// </summary>
    private static bool IsValid(GroupInvitationPacket packet) =>
        (packet.GroupId == 0 && packet.LeaderPlayerEntityId == 0) ||
        (packet.GroupId != 0 && packet.LeaderPlayerEntityId != 0);
}
