/*
 * Encodes a registration request as a length-prefixed little-endian frame and a registration
 * response as a fixed 10-byte frame, and decodes both. The request carries nickname, email and
 * password as strict UTF-8 and an optional invite key as ASCII, then birth year, month, day and a
 * terms flag. TryDeserialize reads the fields in the same order, moving one offset through the
 * private readers, and requires exactly five bytes after the invite key. Text goes through a UTF-8
 * instance that throws on invalid input instead of substituting characters, so bad text is refused
 * rather than altered.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Codec binario della registrazione; la chiave d'invito è un campo finale opzionale.</summary>
public static class RegistrationSerializer
{
    /// <summary>
    /// These are byte limits, not character limits, so a multi-byte UTF-8 character counts several
    /// times. Nickname and email fit a one-byte length prefix, while the password uses two bytes.
    /// </summary>
    public const int MaxNicknameBytes = 32;
    public const int MaxEmailBytes = 254;
    public const int MaxPasswordBytes = 512;
    /// <summary>
    /// Type byte, reason byte and a 64-bit account id.
    /// </summary>
    public const int ResponseSize = 10;

    /// <summary>
    /// Covers the type byte, all length prefixes, the date and the terms flag; the three text
    /// fields and the key add their own lengths. Example: a 3-byte nickname, a 10-byte email, an
    /// 8-byte password and no key give 11 + 21 = 32 bytes.
    /// </summary>
    private const int FixedRequestBytes = 1 + 1 + 1 + 2 + 1 + 2 + 1 + 1 + 1;
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static byte[] Serialize(RegisterRequestPacket packet)
    {
        var nickname = Encode(packet.Nickname, MaxNicknameBytes);
        var email = Encode(packet.Email, MaxEmailBytes);
        var password = Encode(packet.Password, MaxPasswordBytes);
        // Only the password buffer is cleared in finally, whether it was copied into the frame or
        // EncodeInviteKey threw first.
        try
        {
            var inviteKey = EncodeInviteKey(packet.InviteKey);
            var data = new byte[FixedRequestBytes + nickname.Length + email.Length + password.Length + inviteKey.Length];
            var offset = 0;
            data[offset++] = (byte)PacketType.RegisterRequest;
            data[offset++] = (byte)nickname.Length;
            nickname.CopyTo(data, offset); offset += nickname.Length;
            data[offset++] = (byte)email.Length;
            email.CopyTo(data, offset); offset += email.Length;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset), (ushort)password.Length); offset += 2;
            password.CopyTo(data, offset); offset += password.Length;
            data[offset++] = (byte)inviteKey.Length;
            inviteKey.CopyTo(data, offset); offset += inviteKey.Length;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(offset), (ushort)packet.BirthDate.Year); offset += 2;
            data[offset++] = (byte)packet.BirthDate.Month;
            data[offset++] = (byte)packet.BirthDate.Day;
            data[offset] = packet.AcceptedTerms ? (byte)1 : (byte)0;
            return data;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(password);
        }
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RegisterRequestPacket packet)
    {
        packet = default;
        // Fourteen bytes is the smallest possible frame, since TryRead refuses an empty nickname,
        // email or password.
        if (data.Length < FixedRequestBytes + 3 || data[0] != (byte)PacketType.RegisterRequest) return false;
        var offset = 2;
        // The bound check guards the email length byte that is read next.
        if (!TryRead(data, ref offset, data[1], MaxNicknameBytes, out var nickname) || offset >= data.Length) return false;
        var emailLength = data[offset++];
        if (!TryRead(data, ref offset, emailLength, MaxEmailBytes, out var email) || data.Length - offset < 2) return false;
        var passwordLength = BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]); offset += 2;
        if (!TryRead(data, ref offset, passwordLength, MaxPasswordBytes, out var password)
            || !TryReadInviteKey(data, ref offset, out var inviteKey)
            || data.Length - offset != 5) return false;
        var year = BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);
        var month = data[offset + 2];
        var day = data[offset + 3];
        var terms = data[offset + 4];
        // Year and month are range-checked before DateTime.DaysInMonth, which throws on an
        // out-of-range month; short-circuit order keeps that call from being reached. A February
        // 29 in a non-leap year fails the day check.
        if (terms > 1 || year is < 1 or > 9_999 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
        packet = new RegisterRequestPacket(nickname, email, password, new DateOnly(year, month, day), terms == 1, inviteKey);
        return true;
    }

    public static byte[] Serialize(RegisterResponsePacket packet)
    {
        if (!IsConsistent(packet)) throw new ArgumentException("RegisterResponse incoerente.", nameof(packet));
        var data = new byte[ResponseSize];
        data[0] = (byte)PacketType.RegisterResponse;
        data[1] = (byte)packet.Reason;
        BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(2), packet.AccountId);
        return data;
    }

    public static bool TryDeserialize(ReadOnlySpan<byte> data, out RegisterResponsePacket packet)
    {
        packet = default;
        if (data.Length != ResponseSize || data[0] != (byte)PacketType.RegisterResponse) return false;
        var candidate = new RegisterResponsePacket((RegisterRejectReason)data[1], BinaryPrimitives.ReadInt64LittleEndian(data[2..]));
        if (!IsConsistent(candidate)) return false;
        packet = candidate;
        return true;
    }

    /// <summary>
    /// Reason bytes above 16 are refused. The account id must be positive exactly when the packet
    /// reports acceptance, and zero otherwise.
    /// </summary>
    private static bool IsConsistent(RegisterResponsePacket packet) => (byte)packet.Reason <= 16
        && (packet.Accepted ? packet.AccountId > 0 : packet.AccountId == 0);

    /// <summary>Sicuro solo per chiavi normalizzate: niente spazi, controlli o byte oltre-ASCII.</summary>
    internal static byte[] EncodeInviteKey(string? key)
    {
        // Null and empty both encode as a zero-length key, so the decoder returns an empty string
        // for either.
        if (string.IsNullOrEmpty(key)) return [];
        if (!Data.InviteKeyRules.IsValid(key)) throw new ArgumentException("Chiave d'invito non normalizzata.");
        return Encoding.ASCII.GetBytes(key);
    }

    /// <summary>Estrae la chiave opzionale e ne verifica il formato.</summary>
    internal static bool TryReadInviteKey(ReadOnlySpan<byte> data, ref int offset, out string key)
    {
        key = string.Empty;
        if (offset >= data.Length) return false;
        var length = data[offset];
        // Only an absent key or a key of exactly 18 bytes is accepted.
        if (length is not 0 and not 18) return false;
        if (data.Length - offset - 1 < length) return false;
        for (var index = 0; index < length; index++)
        {
            var value = data[offset + 1 + index];
            // Allows printable ASCII from '!' to '~', excluding space, before the string is built
            // and checked by InviteKeyRules.
            if (value is < 33 or > 126) return false;
        }
        var candidate = Encoding.ASCII.GetString(data.Slice(offset + 1, length));
        if (length > 0 && !Data.InviteKeyRules.IsValid(candidate)) return false;
        // The offset moves only on success, so a failed read leaves it where it was.
        offset += 1 + length;
        key = candidate;
        return true;
    }

    /// <summary>Minimizza copie gestite: il chiamante deve azzerare il byte array restituito appena usato.</summary>
    private static byte[] Encode(string text, int maximumBytes)
    {
        // Empty fields are refused on encode, which matches TryRead rejecting zero lengths on
        // decode.
        if (string.IsNullOrEmpty(text)) throw new ArgumentException("Campo di registrazione vuoto.");
        byte[] encoded;
        // Invalid UTF-16, such as a lone surrogate, makes the strict encoder throw, and the
        // exception is rethrown as ArgumentException.
        try { encoded = StrictUtf8.GetBytes(text); }
        catch (EncoderFallbackException exception) { throw new ArgumentException("Testo Unicode non valido.", exception); }
        if (encoded.Length > maximumBytes) throw new ArgumentException($"Campo di registrazione oltre {maximumBytes} byte.");
        return encoded;
    }

    private static bool TryRead(ReadOnlySpan<byte> data, ref int offset, int length, int maximumBytes, out string text)
    {
        text = string.Empty;
        // Rejects a zero length, an over-limit length and a length that runs past the end of the
        // span, all before decoding; the offset advances only after a successful decode.
        if (length == 0 || length > maximumBytes || data.Length - offset < length) return false;
        try { text = StrictUtf8.GetString(data.Slice(offset, length)); }
        catch (DecoderFallbackException) { return false; }
        offset += length;
        return true;
    }
}
