/*
 * Converts a player identity packet to and from a variable-length little-endian byte layout, and
 * holds the validation both directions share. Serialize validates and encodes the two text fields
 * before allocating. It then writes a 14-byte header, the username, a length-prefixed clan tag and
 * a 7-byte trailer. TryDeserialize walks the same offsets from the length bytes, demands an exact
 * total length, decodes both strings and rebuilds the packet. The rebuilt packet passes through
 * IsValid before it is returned, so a decoded packet meets the same rules the sender had to meet.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class PlayerIdentitySerializer
{
    /// <summary>
    /// Type byte, entity id, maximum hull and maximum shield as 4 bytes each, and the username
    /// length byte at offset 13.
    /// </summary>
    public const int HeaderSize = 1 + 4 + 4 + 4 + 1;
    /// <summary>
    /// Largest accepted frame: both strings at their byte limits plus the tag length byte and the
    /// trailer.
    /// </summary>
    public const int MaximumPacketSize = HeaderSize + ClanWireRules.MaximumUsernameBytes + 1 + ClanWireRules.MaximumTagBytes + TrailerSize;
    /// <summary>
    /// Title, faction and rank bytes, then the packed rift completion counts; both directions
    /// address the trailer from the end, with ^7 through ^4.
    /// </summary>
    private const int TrailerSize = 1 + 1 + 1 + 4;
    public const float MaximumDurability = 100_000_000;

    public static bool IsValid(PlayerIdentityPacket packet)
    {
        return packet.Header.Type == PacketType.PlayerIdentity
            && packet.PlayerEntityId != 0
            && ClanWireRules.IsValidUsername(packet.Username)
            && packet.ClanTag is not null
            && (packet.ClanTag.Length == 0 || ClanWireRules.IsValidTag(packet.ClanTag))
            && float.IsFinite(packet.MaximumHull)
            && packet.MaximumHull > 0f
            && packet.MaximumHull <= MaximumDurability
            && float.IsFinite(packet.MaximumShield)
            && packet.MaximumShield >= 0f
            && packet.MaximumShield <= MaximumDurability
            && HonorCatalog.IsValidTitle(packet.TitleId)
            && packet.Faction is >= FactionId.None and <= FactionId.Three
            && HonorCatalog.IsValidRank(packet.RankId)
            && IsValidRiftCompletions(packet.RiftCompletions);
    }

    /// <summary>
    /// Every slot from the catalog's rift count up to the capacity must be zero, so only counts for
    /// known rifts can be carried.
    /// </summary>
    public static bool IsValidRiftCompletions(RiftCompletionCounts counts)
    {
        for (var index = RiftCatalog.All.Count; index < RiftCompletionCounts.Capacity; index++)
            if (counts[index] != 0) return false;
        return true;
    }

    public static byte[] Serialize(PlayerIdentityPacket packet)
    {
        if (!IsValid(packet)
            || !ClanWireRules.TryEncode(packet.Username, ClanWireRules.MaximumUsernameBytes, out var username)
            || !ClanWireRules.TryEncode(packet.ClanTag, ClanWireRules.MaximumTagBytes, out var clanTag))
            throw new ArgumentException("PlayerIdentity non valido.", nameof(packet));

        // Example: a 5-byte username and a 3-byte tag give 14 + 5 + 1 + 3 + 7 = 30 bytes.
        var data = new byte[HeaderSize + username.Length + 1 + clanTag.Length + TrailerSize];
        data[0] = (byte)PacketType.PlayerIdentity;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(1), packet.PlayerEntityId);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(5), packet.MaximumHull);
        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(9), packet.MaximumShield);
        data[13] = (byte)username.Length;
        username.CopyTo(data.AsSpan(HeaderSize));
        var clanTagLengthOffset = HeaderSize + username.Length;
        data[clanTagLengthOffset] = (byte)clanTag.Length;
        clanTag.CopyTo(data.AsSpan(clanTagLengthOffset + 1));
        data[^7] = packet.TitleId;
        data[^6] = (byte)packet.Faction;
        data[^5] = packet.RankId;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(^4), packet.RiftCompletions.Packed);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out PlayerIdentityPacket packet)
    {
        packet = default;
        // The lower bound only guarantees the username length byte and one byte after it; the
        // exact length check below is what makes the trailer reads stay inside the span.
        if (data.Length is < HeaderSize + 1 or > MaximumPacketSize
            || data[0] != (byte)PacketType.PlayerIdentity)
            return false;

        var usernameLength = data[13];
        var clanTagLengthOffset = HeaderSize + usernameLength;
        // Checked before the tag length byte is read, so that index stays inside the span.
        if (usernameLength > ClanWireRules.MaximumUsernameBytes || data.Length < clanTagLengthOffset + 1) return false;
        var clanTagLength = data[clanTagLengthOffset];
        if (clanTagLength > ClanWireRules.MaximumTagBytes
            || data.Length != clanTagLengthOffset + 1 + clanTagLength + TrailerSize
            || !ClanWireRules.TryDecode(data.Slice(HeaderSize, usernameLength), ClanWireRules.MaximumUsernameBytes, out var username)
            || !ClanWireRules.TryDecode(data.Slice(clanTagLengthOffset + 1, clanTagLength), ClanWireRules.MaximumTagBytes, out var clanTag))
            return false;
        var candidate = new PlayerIdentityPacket(BinaryPrimitives.ReadUInt32LittleEndian(data[1..5]),
            username, clanTag,
            BinaryPrimitives.ReadSingleLittleEndian(data[5..9]), BinaryPrimitives.ReadSingleLittleEndian(data[9..13]),
            data[^7], (FactionId)data[^6], data[^5], new RiftCompletionCounts(BinaryPrimitives.ReadUInt32LittleEndian(data[^4..])));
        if (!IsValid(candidate)) return false;
        packet = candidate;
        return true;
    }
}
