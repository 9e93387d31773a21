/*
 * Encodes a clan action request as fixed fields followed by three length-prefixed UTF-8 strings:
 * target username, name and tag. Decoding walks an offset through those fields with a bounds check
 * at each step. ClanWireRules handles string coding and the request check on both sides, so a
 * decoded request must meet the same rules Serialize enforces.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Serializes version one of a generic clan action request.</summary>
public static class ClanActionRequestSerializer
{
    /// <summary>Fixed-width fields preceding the three UTF-8 payloads.</summary>
    public const int HeaderSize = 1 + 1 + 8 + 1 + 2 + 1;

    /// <summary>
    /// Per-field UTF-8 byte caps. They also bound MaximumPacketSize at 14 + 32 + 256 + 64 = 366
    /// bytes.
    /// </summary>
    private const int MaxTargetBytes = 32;
    private const int MaxNameBytes = 256;
    private const int MaxTagBytes = 64;

    /// <summary>Longest packet accepted before its first byte is consumed.</summary>
    public const int MaximumPacketSize =
        HeaderSize + MaxTargetBytes +
        MaxNameBytes + MaxTagBytes;

    /// <summary>Serializes a validated request to stable version-one bytes.</summary>
    public static byte[] Serialize(ClanActionRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.ClanActionRequest ||
            !ClanWireRules.IsValidRequest(packet) ||
            !ClanWireRules.TryEncode(packet.TargetUsername, MaxTargetBytes, out var target) ||
            !ClanWireRules.TryEncode(packet.Name, MaxNameBytes, out var name) ||
            !ClanWireRules.TryEncode(packet.Tag, MaxTagBytes, out var tag))
        {
            throw new ArgumentException("ClanActionRequest non valida.", nameof(packet));
        }

        // For example, a 5-byte target, 10-byte name and 3-byte tag give 14 + 18 = 32 bytes:
        // action at 1, clan id at 2, target length at 10, target 11-15, name length 16-17, name
        // 18-27, tag length 28, tag 29-31.
        var result = new byte[HeaderSize + target.Length + name.Length + tag.Length];
        result[0] = (byte)PacketType.ClanActionRequest;
        result[1] = (byte)packet.Action;
        BinaryPrimitives.WriteInt64LittleEndian(result.AsSpan(2, 8), packet.ClanId);
        var offset = 10;
        result[offset++] = (byte)target.Length;
        target.CopyTo(result.AsSpan(offset));
        offset += target.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(offset, 2), (ushort)name.Length);
        offset += 2;
        name.CopyTo(result.AsSpan(offset));
        offset += name.Length;
        result[offset++] = (byte)tag.Length;
        tag.CopyTo(result.AsSpan(offset));
        return result;
    }

    /// <summary>Strictly validates fixed fields, exact lengths, UTF-8 payloads and action context.</summary>
    public static bool TryDeserialize(
        ReadOnlySpan<byte> data,
        out ClanActionRequestPacket packet)
    {
        packet = default;
        // The HeaderSize minimum guarantees that the fixed fields and the target length byte can
        // be read.
        if (data.Length < HeaderSize || data.Length > MaximumPacketSize ||
            data[0] != (byte)PacketType.ClanActionRequest)
        {
            return false;
        }

        var action = (ClanAction)data[1];
        var clanId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(2, 8));
        var offset = 10;
        var targetLength = data[offset++];
        // Requiring the target plus two more bytes ensures the name length can be read next.
        if (targetLength > MaxTargetBytes || data.Length - offset < targetLength + 2 ||
            !ClanWireRules.TryDecode(data.Slice(offset, targetLength),
                MaxTargetBytes, out var target))
        {
            return false;
        }

        offset += targetLength;
        var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset, 2));
        offset += 2;
        // The extra byte required here is the tag length prefix.
        if (nameLength > MaxNameBytes || data.Length - offset < nameLength + 1 ||
            !ClanWireRules.TryDecode(data.Slice(offset, nameLength),
                MaxNameBytes, out var name))
        {
            return false;
        }

        offset += nameLength;
        var tagLength = data[offset++];
        // The tag must consume exactly the rest of the buffer, so trailing bytes are rejected.
        if (tagLength > MaxTagBytes || data.Length - offset != tagLength ||
            !ClanWireRules.TryDecode(data.Slice(offset, tagLength),
                MaxTagBytes, out var tag))
        {
            return false;
        }

        var result = new ClanActionRequestPacket(action, clanId, target, name, tag);
        // Action and clan id are checked only after every string is decoded, because
        // IsValidRequest takes the complete packet.
        if (!ClanWireRules.IsValidRequest(result))
        {
            return false;
        }

        packet = result;
        return true;
    }
}
