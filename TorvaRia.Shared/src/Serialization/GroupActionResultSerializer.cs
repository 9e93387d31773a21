/*
 * Converts a group action result to and from a fixed 7-byte little-endian frame: byte 0 is the
 * packet type, byte 1 the action, bytes 2-5 the target player entity id and byte 6 the result
 * code. Serialize throws on a record that fails the GroupWireRules checks, and TryDeserialize
 * returns false on a frame that fails the same checks.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class GroupActionResultSerializer
{
    public const int PacketSize = 7;

    public static byte[] Serialize(GroupActionResultPacket packet)
    {
        if (packet.Header.Type != PacketType.GroupActionResult ||
            !GroupWireRules.IsValidActionTarget(packet.Action, packet.TargetPlayerEntityId) ||
            !GroupWireRules.IsValidResultCode(packet.Code))
        {
            throw new ArgumentException("GroupActionResult non valido.", nameof(packet));
        }

        var data = new byte[PacketSize];
        data[0] = (byte)PacketType.GroupActionResult;
        data[1] = (byte)packet.Action;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(2, 4), packet.TargetPlayerEntityId);
        data[6] = (byte)packet.Code;
        return data;
    }

    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out GroupActionResultPacket packet)
    {
        packet = default;
        if (data.Length != PacketSize || data[0] != (byte)PacketType.GroupActionResult)
        {
            return false;
        }

        // The action byte is cast without a range check. IsValidActionTarget below rejects any
        // value outside the six listed actions, so a byte such as 200 ends in false.
        var action = (GroupAction)data[1];
        var target = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(2, 4));
        var code = (GroupResultCode)data[6];
        if (!GroupWireRules.IsValidActionTarget(action, target) ||
            !GroupWireRules.IsValidResultCode(code))
        {
            return false;
        }

        packet = new GroupActionResultPacket(action, target, code);
        return true;
    }
}
