/*
 * Converts one pending clan entry to and from a little-endian layout: a type byte, a 4-byte
 * revision, a kind byte, an 8-byte clan id, a 2-byte clan name length and the name, a 1-byte tag
 * length and the tag, then a 1-byte applicant length and the applicant. Invitation and
 * OwnApplication entries carry a clan name and tag with an empty applicant, while Application
 * entries carry only an applicant username. Serialize and TryDeserialize apply the same IsValid
 * rules to the fields.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ClanPendingEntrySerializer
{
    /// <summary>
    /// 1 type + 4 revision + 1 kind + 8 clan id + 2 name length + 1 tag length + 1 applicant
    /// length; the three strings follow as variable parts.
    /// </summary>
    public const int HeaderSize = 18;
    public const int MaximumPacketSize = HeaderSize + ClanWireRules.MaximumNameBytes + ClanWireRules.MaximumTagBytes + ClanWireRules.MaximumUsernameBytes;

    public static byte[] Serialize(ClanPendingEntryPacket packet)
    {
        if (packet.Header.Type != PacketType.ClanPendingEntry ||
            !IsValid(packet) ||
            !ClanWireRules.TryEncode(packet.ClanName, ClanWireRules.MaximumNameBytes, out var clanName) ||
            !ClanWireRules.TryEncode(packet.ClanTag, ClanWireRules.MaximumTagBytes, out var clanTag) ||
            !ClanWireRules.TryEncode(packet.ApplicantUsername, ClanWireRules.MaximumUsernameBytes, out var applicant))
            throw new ArgumentException("ClanPendingEntry non valida.", nameof(packet));
        // IsValid and the TryEncode calls have already bounded each string (name at most 256
        // bytes, tag 64, username 32), so the ushort and byte length casts below cannot truncate.
        var data = new byte[HeaderSize + clanName.Length + clanTag.Length + applicant.Length];
        data[0] = (byte)PacketType.ClanPendingEntry;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1, 4), packet.Revision);
        // The kind byte is cast back unchecked on read, and undefined values are rejected later by
        // the default arm of IsValid.
        data[5] = (byte)packet.Kind;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(6, 8), packet.ClanId);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(14, 2), (ushort)clanName.Length);
        // Example: an Application from "bob_1" is 18 + 0 + 0 + 5 = 23 bytes. The name length 0
        // sits at 14–15, the tag length 0 at 16, the applicant length 5 at 17, and the name bytes
        // start at 18.
        var cursor = 16;
        clanName.CopyTo(data.AsSpan(cursor)); cursor += clanName.Length;
        data[cursor++] = (byte)clanTag.Length; clanTag.CopyTo(data.AsSpan(cursor)); cursor += clanTag.Length;
        data[cursor++] = (byte)applicant.Length; applicant.CopyTo(data.AsSpan(cursor));
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ClanPendingEntryPacket packet)
    {
        packet = default;
        if (data.Length < HeaderSize || data.Length > MaximumPacketSize ||
            data[0] != (byte)PacketType.ClanPendingEntry) return false;
        var revision = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(1, 4));
        var kind = (ClanPendingKind)data[5];
        var clanId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(6, 8));
        var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(14, 2));
        var cursor = 16;
        // The +2 reserves the tag length byte and the applicant length byte, which must still
        // follow the name.
        if (nameLength > ClanWireRules.MaximumNameBytes || data.Length - cursor < nameLength + 2) return false;
        if (!ClanWireRules.TryDecode(data.Slice(cursor, nameLength), ClanWireRules.MaximumNameBytes, out var clanName)) return false;
        cursor += nameLength;
        var tagLength = data[cursor++];
        // The +1 reserves the applicant length byte that follows the tag.
        if (tagLength > ClanWireRules.MaximumTagBytes || data.Length - cursor < tagLength + 1) return false;
        if (!ClanWireRules.TryDecode(data.Slice(cursor, tagLength), ClanWireRules.MaximumTagBytes, out var clanTag)) return false;
        cursor += tagLength;
        var applicantLength = data[cursor++];
        // The applicant must use exactly the remaining bytes, so any trailing data is rejected.
        if (applicantLength > ClanWireRules.MaximumUsernameBytes || data.Length - cursor != applicantLength) return false;
        if (!ClanWireRules.TryDecode(data.Slice(cursor, applicantLength), ClanWireRules.MaximumUsernameBytes, out var applicant)) return false;
        var candidate = new ClanPendingEntryPacket(revision, kind, clanId, clanName, clanTag, applicant);
        // Structural decoding alone accepts any kind, revision or id, so IsValid applies the field
        // rules here. For example, an Application with a non-empty clan name fails at this point.
        if (!IsValid(candidate)) return false;
        packet = candidate;
        return true;
    }

    /// <summary>
    /// Revision 0 and non-positive clan ids are never valid. The kind decides which strings must be
    /// filled and which must be empty, and any other kind value fails.
    /// </summary>
    private static bool IsValid(ClanPendingEntryPacket packet) =>
        packet.Revision != 0 &&
        packet.ClanId > 0 &&
        packet.ClanName is not null &&
        packet.ClanTag is not null &&
        packet.ApplicantUsername is not null &&
        (packet.Kind switch
        {
            ClanPendingKind.Invitation or ClanPendingKind.OwnApplication =>
                ClanWireRules.IsValidName(packet.ClanName) &&
                ClanWireRules.IsValidTag(packet.ClanTag) &&
                packet.ApplicantUsername.Length == 0,
            ClanPendingKind.Application =>
                packet.ClanName.Length == 0 &&
                packet.ClanTag.Length == 0 &&
                ClanWireRules.IsValidUsername(packet.ApplicantUsername),
            _ => false
        });
}
