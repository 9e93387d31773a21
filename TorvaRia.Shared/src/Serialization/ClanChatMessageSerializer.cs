/*
 * Converts a clan chat message between its packet object and a little-endian byte layout: a type
 * byte, an 8-byte clan id, an 8-byte send time in Unix milliseconds, a 0/1 history flag, a
 * length-prefixed username, and UTF-8 text with a 2-byte length prefix. Serialize throws on any
 * invalid field. TryDeserialize returns false and leaves the default packet for malformed input,
 * and it applies the same id, time and username rules.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ClanChatMessageSerializer
{
    /// <summary>
    /// Fixed bytes: 1 type + 8 clan id + 8 time + 1 flag + 1 username length + 2 text length.
    /// </summary>
    public const int HeaderSize = 21;
    public const int MaximumPacketSize = HeaderSize + ClanWireRules.MaximumUsernameBytes + ChatWireRules.MaxTextUtf8Bytes;

    public static byte[] Serialize(ClanChatMessagePacket packet)
    {
        if (packet.Header.Type != PacketType.ClanChatMessage ||
            packet.ClanId <= 0 ||
            packet.SentAtUnixMilliseconds <= 0 ||
            !ClanWireRules.IsValidUsername(packet.SenderUsername) ||
            !ClanWireRules.TryEncode(packet.SenderUsername, ClanWireRules.MaximumUsernameBytes, out var username) ||
            !ChatWireRules.TryEncodeText(packet.Text, out var text))
            throw new ArgumentException("ClanChatMessage non valido.", nameof(packet));

        // Example: username "abc" and 5 text bytes give 21 + 3 + 5 = 29 bytes, with the text
        // length at offsets 22–23 and the text starting at 24.
        var data = new byte[HeaderSize + username.Length + text.Length];
        data[0] = (byte)PacketType.ClanChatMessage;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(1, 8), packet.ClanId);
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(9, 8), packet.SentAtUnixMilliseconds);
        data[17] = packet.IsHistory ? (byte)1 : (byte)0;
        // IsValidUsername above limits the username to at most 32 ASCII characters, so its byte
        // count fits in this single length byte.
        data[18] = (byte)username.Length;
        username.CopyTo(data.AsSpan(19));
        var cursor = 19 + username.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(cursor, 2), (ushort)text.Length);
        text.CopyTo(data.AsSpan(cursor + 2));
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ClanChatMessagePacket packet)
    {
        packet = default;
        // The 22-byte minimum is the fixed header plus at least one payload byte. Flag values
        // other than 0 and 1 are rejected.
        if (data.Length < 22 || data.Length > MaximumPacketSize ||
            data[0] != (byte)PacketType.ClanChatMessage || data[17] > 1)
            return false;
        var usernameLength = data[18];
        var textLengthOffset = 19 + usernameLength;
        var textOffset = textLengthOffset + 2;
        // Bounds are checked before each slice, so a short buffer returns false instead of
        // throwing. The text length prefix must match the remaining bytes exactly, which rejects
        // both trailing bytes and an empty text.
        if (usernameLength > ClanWireRules.MaximumUsernameBytes ||
            data.Length < textOffset + 1 ||
            !ClanWireRules.TryDecode(data.Slice(19, usernameLength), ClanWireRules.MaximumUsernameBytes, out var username) ||
            !ClanWireRules.IsValidUsername(username) ||
            BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(textLengthOffset, 2)) != data.Length - textOffset ||
            !ChatWireRules.TryDecodeText(data[textOffset..], out var text))
            return false;
        var clanId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(1, 8));
        var sentAt = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(9, 8));
        if (clanId <= 0 || sentAt <= 0) return false;
        packet = new ClanChatMessagePacket(clanId, username, sentAt, data[17] == 1, text);
        return true;
    }
}
