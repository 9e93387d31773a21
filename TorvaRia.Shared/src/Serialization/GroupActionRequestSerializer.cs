/*
 * Encodes and decodes the six-byte group action request: packet type, action byte and a
 * little-endian uint target player entity id. Both directions leave the action and target check to
 * GroupWireRules.IsValidActionTarget, so the encoder throws and the decoder returns false on the
 * same pairs.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GroupActionRequestSerializer
{
    public const int PacketSize = 1 + 1 + 4;

    public static byte[] Serialize(GroupActionRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.GroupActionRequest ||
            !GroupWireRules.IsValidActionTarget(packet.Action, packet.TargetPlayerEntityId))
            throw new ArgumentException("GroupActionRequest non valida.", nameof(packet));

        var bytes = new byte[PacketSize];
        bytes[0] = (byte)PacketType.GroupActionRequest;
        bytes[1] = (byte)packet.Action;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(2, 4), packet.TargetPlayerEntityId);
        return bytes;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out GroupActionRequestPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.GroupActionRequest)
            return false;
        // The action byte is cast without a range check of its own, so IsValidActionTarget alone
        // decides which action values are accepted.
        var action = (GroupAction)data[1];
        uint targetId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(2, 4));
        if (!GroupWireRules.IsValidActionTarget(action, targetId)) return false;
        packet = new GroupActionRequestPacket(action, targetId);
        return true;
    }
}
