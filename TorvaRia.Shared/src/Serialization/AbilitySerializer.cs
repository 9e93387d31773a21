/*
 * Converts ability-use requests and ability effect packets to and from fixed-size little-endian
 * byte arrays. Both packets share one prefix: the type byte at 0, a 32-byte zero-padded ASCII
 * ability id at 1, the target kind at 33 and the target entity id at 34. The effect packet then
 * appends the caster id at 38 and a 16-bit duration at 42. Serialize throws ArgumentException on a
 * packet that fails validation, while the Try methods return false with a default packet. Both
 * directions apply the same IsValid rules, so anything written can be read back.
 */
using System.Buffers.Binary;
using System.Text;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

public static class AbilitySerializer
{
    public const int AbilityIdSize = 32;
    /// <summary>
    /// 1 type byte + 32 id bytes + 1 kind byte + 4 target bytes = 38.
    /// </summary>
    public const int RequestSize = 1 + AbilityIdSize + 1 + sizeof(uint);
    /// <summary>
    /// 38 request bytes + 4 caster bytes + 2 duration bytes = 44.
    /// </summary>
    public const int FxSize = RequestSize + sizeof(uint) + sizeof(ushort);

    public static byte[] Serialize(AbilityUseRequestPacket packet)
    {
        if (packet.Header.Type != PacketType.AbilityUseRequest || !IsValid(packet.AbilityId, packet.TargetKind, packet.TargetEntityId))
        {
            throw new ArgumentException("AbilityUseRequest non valido.", nameof(packet));
        }

        byte[] data = new byte[RequestSize];
        data[0] = (byte)PacketType.AbilityUseRequest;
        WriteAbilityId(data.AsSpan(1, AbilityIdSize), packet.AbilityId);
        data[33] = (byte)packet.TargetKind;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(34, sizeof(uint)), packet.TargetEntityId);
        return data;
    }

    public static bool TryDeserializeRequest(ReadOnlySpan<byte> data, out AbilityUseRequestPacket packet)
    {
        packet = default;
        // The exact length is required, so a 37- or 39-byte buffer is rejected before any field is
        // read.
        if (data.Length != RequestSize
            || !PacketHeaderSerializer.TryDeserialize(data, out PacketHeader header)
            || header.Type != PacketType.AbilityUseRequest
            || !TryReadAbilityId(data.Slice(1, AbilityIdSize), out string abilityId))
        {
            return false;
        }

        // The raw byte is cast with no range check here; IsValid later rejects values that are not
        // defined members of the enum.
        var kind = (AbilityTargetKind)data[33];
        uint targetId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(34, sizeof(uint)));
        if (!IsValid(abilityId, kind, targetId))
        {
            return false;
        }

        packet = new AbilityUseRequestPacket(abilityId, kind, targetId);
        return true;
    }

    public static byte[] Serialize(AbilityFxPacket packet)
    {
        // The effect packet also requires a nonzero caster id, on top of the rules it shares with
        // the request.
        if (packet.Header.Type != PacketType.AbilityFx
            || packet.CasterPlayerEntityId == 0
            || !IsValid(packet.AbilityId, packet.TargetKind, packet.TargetEntityId))
        {
            throw new ArgumentException("AbilityFx non valido.", nameof(packet));
        }

        byte[] data = new byte[FxSize];
        data[0] = (byte)PacketType.AbilityFx;
        WriteAbilityId(data.AsSpan(1, AbilityIdSize), packet.AbilityId);
        data[33] = (byte)packet.TargetKind;
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(34, sizeof(uint)), packet.TargetEntityId);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(RequestSize, sizeof(uint)), packet.CasterPlayerEntityId);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(42, sizeof(ushort)), packet.DurationMilliseconds);
        return data;
    }

    public static bool TryDeserializeFx(ReadOnlySpan<byte> data, out AbilityFxPacket packet)
    {
        packet = default;
        if (data.Length != FxSize
            || !PacketHeaderSerializer.TryDeserialize(data, out PacketHeader header)
            || header.Type != PacketType.AbilityFx
            || !TryReadAbilityId(data.Slice(1, AbilityIdSize), out string abilityId))
        {
            return false;
        }

        var kind = (AbilityTargetKind)data[33];
        uint targetId = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(34, sizeof(uint)));
        uint caster = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(RequestSize, sizeof(uint)));
        ushort duration = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(42, sizeof(ushort)));
        // Reading applies the same checks as writing.
        if (caster == 0 || !IsValid(abilityId, kind, targetId))
        {
            return false;
        }

        packet = new AbilityFxPacket(caster, abilityId, duration, kind, targetId);
        return true;
    }

    /// <summary>
    /// Clearing first leaves every byte after the id as zero, which TryReadAbilityId requires as
    /// padding; an id of exactly 32 bytes fills the field with no terminator.
    /// </summary>
    private static void WriteAbilityId(Span<byte> destination, string abilityId)
    {
        destination.Clear();
        Encoding.ASCII.GetBytes(abilityId, destination);
    }

    private static bool TryReadAbilityId(ReadOnlySpan<byte> source, out string abilityId)
    {
        abilityId = string.Empty;
        // The first zero byte ends the id; with no zero byte, the whole 32-byte field is the id.
        int length = source.IndexOf((byte)0);
        if (length < 0)
        {
            length = source.Length;
        }
        for (int i = 0; i < source.Length; i++)
        {
            byte value = source[i];
            // Before the terminator each byte must be printable ASCII (32 to 126), and after it
            // every byte must be zero. For example, 'abc' followed by 29 zeros passes, but a zero
            // at index 3 followed by any nonzero byte fails.
            if (i < length ? value is < 32 or > 126 : value != 0)
            {
                return false;
            }
        }
        // A zero in the first byte gives an empty id, which is rejected.
        if (length == 0)
        {
            return false;
        }
        abilityId = Encoding.ASCII.GetString(source[..length]);
        return true;
    }

    private static bool IsValid(string abilityId, AbilityTargetKind targetKind, uint targetEntityId)
    {
        // The byte-count limit keeps WriteAbilityId within its 32-byte field, and the id must be
        // found by AbilityCatalog.TryGet. The last clause ties target kind to target id: None
        // requires id 0, and every other kind requires a nonzero id.
        return !string.IsNullOrEmpty(abilityId)
            && Encoding.ASCII.GetByteCount(abilityId) <= AbilityIdSize
            && AbilityCatalog.TryGet(abilityId, out _)
            && Enum.IsDefined(targetKind)
            && ((targetKind == AbilityTargetKind.None) == (targetEntityId == 0));
    }
}
