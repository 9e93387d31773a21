/*
 * Encodes direct feedback for one clan action as a fixed 11-byte message: opcode, action, result
 * code and little-endian clan id. Decoding applies the same rules used when writing.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializes version one direct feedback for one clan action.</summary>
public static class ClanActionResultSerializer
{
    /// <summary>Fixed size of version one.</summary>
    public const int PacketSize = 1 + 1 + 1 + 8;

    /// <summary>Serializes a strictly validated action, code and clan identifier.</summary>
    public static byte[] Serialize(ClanActionResultPacket packet)
    {
        if (packet.Header.Type != PacketType.ClanActionResult ||
            !ClanWireRules.IsValidAction(packet.Action) ||
            !ClanWireRules.IsValidResultCode(packet.Code) || packet.ClanId < 0)
        {
            throw new ArgumentException("ClanActionResult non valido.", nameof(packet));
        }

        var result = new byte[PacketSize];
        result[0] = (byte)PacketType.ClanActionResult;
        result[1] = (byte)packet.Action;
        result[2] = (byte)packet.Code;
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(3, 8), packet.ClanId);
        return result;
    }

    /// <summary>Accepts only canonical fields with a non-negative clan identifier.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ClanActionResultPacket packet)
    {
        packet = default;
        // The exact length check comes first, so the fixed offsets below are always readable.
        if (data.Length != PacketSize || data[0] != (byte)PacketType.ClanActionResult)
        {
            return false;
        }

        // Action and code come from raw bytes and can hold any value until the ClanWireRules
        // checks below accept them.
        var action = (ClanAction)data[1];
        var code = (ClanResultCode)data[2];
        var clanId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(3, 8));
        // Clan id zero is accepted here, unlike the positive id the clan history terminator
        // requires.
        if (!ClanWireRules.IsValidAction(action) || !ClanWireRules.IsValidResultCode(code) ||
            clanId < 0)
        {
            return false;
        }

        packet = new ClanActionResultPacket(action, code, clanId);
        return true;
    }
}
