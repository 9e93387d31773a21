/*
 * Converts a clan's full state (id, faction, name, tag, and member list with roles) to and from a
 * little-endian byte layout. Serialize validates first, then encodes every string in a sizing pass
 * before writing, so the array is allocated once at its exact size. TryDeserialize walks the
 * buffer with a cursor, checks each length before slicing, and finally runs the same IsValid rules
 * on the rebuilt packet. Clan id 0 is a distinct empty state with no faction, name, tag or
 * members.
 */
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class ClanStateSerializer
{
    /// <summary>Numero massimo di membri del clan.</summary>
    public const int MaximumMembers = 50;
    /// <summary>
    /// 1 type + 8 clan id + 1 faction + 1 member count + 2 name length + 1 tag length. Each member
    /// then adds a role byte, a length byte and the username.
    /// </summary>
    public const int HeaderSize = 14;
    /// <summary>
    /// 34 is the 2 bytes per member plus a 32-byte username, so the bound is 14 + 256 + 64 + 50 ×
    /// 34 = 2034 bytes.
    /// </summary>
    public const int MaximumPacketSize = HeaderSize + ClanWireRules.MaximumNameBytes + ClanWireRules.MaximumTagBytes + MaximumMembers * 34;

    public static byte[] Serialize(ClanStatePacket packet)
    {
        if (packet.Header.Type != PacketType.ClanState || !IsValid(packet))
            throw new ArgumentException("ClanState non valido.", nameof(packet));

        // These TryEncode results go unchecked because IsValid has just confirmed that the name
        // and tag encode within these limits. The empty state encodes them as empty arrays, and
        // usernames are ASCII of at most 32 characters, so their encoding fits as well.
        ClanWireRules.TryEncode(packet.Name, ClanWireRules.MaximumNameBytes, out var name);
        ClanWireRules.TryEncode(packet.Tag, ClanWireRules.MaximumTagBytes, out var tag);
        var encodedMembers = new byte[packet.Members.Count][];
        var length = HeaderSize + name.Length + tag.Length;
        for (var index = 0; index < encodedMembers.Length; index++)
        {
            ClanWireRules.TryEncode(packet.Members[index].Username, ClanWireRules.MaximumUsernameBytes, out encodedMembers[index]);
            length += 2 + encodedMembers[index].Length;
        }

        var data = new byte[length];
        data[0] = (byte)PacketType.ClanState;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(1, 8), packet.ClanId);
        data[9] = (byte)packet.Faction;
        // IsValid limits the member list to 50, so the count fits in one byte.
        data[10] = (byte)packet.Members.Count;
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(11, 2), (ushort)name.Length);
        var cursor = 13;
        name.CopyTo(data.AsSpan(cursor));
        cursor += name.Length;
        data[cursor++] = (byte)tag.Length;
        tag.CopyTo(data.AsSpan(cursor));
        cursor += tag.Length;
        for (var index = 0; index < encodedMembers.Length; index++)
        {
            data[cursor++] = (byte)packet.Members[index].Role;
            data[cursor++] = (byte)encodedMembers[index].Length;
            encodedMembers[index].CopyTo(data.AsSpan(cursor));
            cursor += encodedMembers[index].Length;
        }
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out ClanStatePacket packet)
    {
        packet = default;
        // The member count is bounded to 50 before it is used to size the members array.
        if (data.Length < HeaderSize || data.Length > MaximumPacketSize || data[0] != (byte)PacketType.ClanState ||
            data[10] > MaximumMembers)
            return false;

        var clanId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(1, 8));
        var faction = (FactionId)data[9];
        var count = data[10];
        var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(11, 2));
        var cursor = 13;
        // The +1 makes sure the tag length byte after the name exists.
        if (nameLength > ClanWireRules.MaximumNameBytes || data.Length - cursor < nameLength + 1) return false;
        if (!ClanWireRules.TryDecode(data.Slice(cursor, nameLength), ClanWireRules.MaximumNameBytes, out var name)) return false;
        cursor += nameLength;
        var tagLength = data[cursor++];
        if (tagLength > ClanWireRules.MaximumTagBytes || data.Length - cursor < tagLength) return false;
        if (!ClanWireRules.TryDecode(data.Slice(cursor, tagLength), ClanWireRules.MaximumTagBytes, out var tag)) return false;
        cursor += tagLength;
        var members = new ClanMemberStatePacket[count];
        for (var index = 0; index < count; index++)
        {
            // Each member needs its role byte and length byte before the username. The role is
            // cast unchecked here and checked later by IsValid.
            if (data.Length - cursor < 2) return false;
            var role = (ClanMemberRole)data[cursor++];
            var usernameLength = data[cursor++];
            if (usernameLength > ClanWireRules.MaximumUsernameBytes || data.Length - cursor < usernameLength) return false;
            if (!ClanWireRules.TryDecode(data.Slice(cursor, usernameLength), ClanWireRules.MaximumUsernameBytes, out var username)) return false;
            cursor += usernameLength;
            members[index] = new ClanMemberStatePacket(username, role);
        }
        // Any bytes left after the declared members make the packet invalid.
        if (cursor != data.Length) return false;

        var candidate = new ClanStatePacket(clanId, faction, name, tag, Array.AsReadOnly(members));
        if (!IsValid(candidate)) return false;
        packet = candidate;
        return true;
    }

    private static bool IsValid(ClanStatePacket packet)
    {
        if (packet.Members is null || packet.Members.Count > MaximumMembers) return false;
        // Clan id 0 is accepted only as the empty state: faction None, empty name and tag, and no
        // members.
        if (packet.ClanId == 0)
            return packet.Faction == FactionId.None && packet.Name == string.Empty && packet.Tag == string.Empty &&
                   packet.Members.Count == 0;
        // A clan with a nonzero id needs a positive id, one of the three listed factions, a valid
        // name and tag, and at least one member.
        if (packet.ClanId < 0 || packet.Faction is not FactionId.One and not FactionId.Two and not FactionId.Three ||
            !ClanWireRules.IsValidName(packet.Name) || !ClanWireRules.IsValidTag(packet.Tag) || packet.Members.Count == 0)
            return false;
        // Usernames are compared case-insensitively, so "Ann" and "ann" in one list count as a
        // duplicate and fail.
        var members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var leaders = 0;
        foreach (var member in packet.Members)
        {
            // Roles are checked by their numeric order, so only values from Member through Leader
            // pass.
            if (!ClanWireRules.IsValidUsername(member.Username) || member.Role is < ClanMemberRole.Member or > ClanMemberRole.Leader ||
                !members.Add(member.Username)) return false;
            if (member.Role == ClanMemberRole.Leader) leaders++;
        }
        // Exactly one member must hold the Leader role; zero leaders or two leaders reject the
        // state.
        return leaders == 1;
    }
}
