/*
 * Encodes and decodes the packets of a Google sign-in flow: the start request and its URL
 * response, the login result, the confirmation code and the registration request. Each frame
 * starts with its packet type byte. Text fields are strict UTF-8 behind a length prefix, and the
 * decoders require the frame to end exactly after the last field. Where an IsConsistent check
 * exists, Serialize throws and TryDeserialize returns false on the same combinations, while
 * TryDecode enforces the byte limits on the read side.
 */
using System;
using System.Buffers.Binary;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Codec dei login Google. Le stringhe sono UTF-8 valido con
/// prefisso di lunghezza: l'URL fino a 2048 byte, email e nickname fino a 254
/// e 32 (il limite GoogleRegisterRequest). Testo invalido rifiuta la frame.</summary>
public static class GoogleLoginSerializer
{
    public const int MaxUrlBytes = 2048;
    public const int MaxEmailBytes = 254;
    public const int MaxNicknameBytes = 32;
    public const int ConfirmRequestSize = 1 + GoogleLoginConfirmation.CodeLength;

    public static byte[] Serialize(GoogleLoginStartRequestPacket packet) =>
        new[] { (byte)PacketType.GoogleLoginStartRequest };

    public static bool TryDeserialize(
        System.ReadOnlySpan<byte> data, out GoogleLoginStartRequestPacket packet)
    {
        packet = new GoogleLoginStartRequestPacket();
        // The start request is only its type byte, so any other length fails.
        return data.Length == 1 &&
            data[0] == (byte)PacketType.GoogleLoginStartRequest;
    }

    public static byte[] Serialize(GoogleLoginStartResponsePacket packet)
    {
        if (!IsConsistent(packet)) throw new ArgumentException(
            "GoogleLoginStartResponse incoerente.", nameof(packet));
        byte[] url = StrictUtf8.GetBytes(packet.Url);
        // The layout is type, status, the ushort URL byte length at offset 2 and the URL bytes
        // from offset 4. A Ready status with a 20-byte URL gives a 24-byte frame.
        var bytes = new byte[2 + 2 + url.Length];
        bytes[0] = (byte)PacketType.GoogleLoginStartResponse;
        bytes[1] = (byte)packet.Status;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(2, 2), (ushort)url.Length);
        url.CopyTo(bytes, 4);
        return bytes;
    }

    public static bool TryDeserialize(
        System.ReadOnlySpan<byte> data, out GoogleLoginStartResponsePacket packet)
    {
        packet = default;
        if (data.Length < 4 || data[0] != (byte)PacketType.GoogleLoginStartResponse)
            return false;
        int urlLength = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(2, 2));
        // The URL must fill the rest of the frame exactly, and TryDecode rejects it when it
        // exceeds 2048 bytes or is not valid UTF-8.
        if (data.Length - 4 != urlLength ||
            !TryDecode(data.Slice(4, urlLength), MaxUrlBytes, out string url))
            return false;
        // The status byte is cast unchecked; IsConsistent rejects values past InvalidRequest.
        var decoded = new GoogleLoginStartResponsePacket((GoogleLoginStartStatus)data[1], url);
        if (!IsConsistent(decoded)) return false;
        packet = decoded;
        return true;
    }

    public static byte[] Serialize(GoogleLoginResultPacket packet)
    {
        if (!IsConsistent(packet)) throw new ArgumentException(
            "GoogleLoginResult incoerente.", nameof(packet));
        byte[] email = StrictUtf8.GetBytes(packet.Email);
        byte[] nickname = StrictUtf8.GetBytes(packet.Nickname);
        // The layout is type, outcome, int64 account id at 2, email length at 10, email bytes,
        // nickname length, then nickname bytes. IsConsistent has already capped the two strings at
        // 254 and 32 bytes, so each length fits its one-byte prefix.
        var bytes = new byte[2 + 8 + 1 + email.Length + 1 + nickname.Length];
        bytes[0] = (byte)PacketType.GoogleLoginResult;
        bytes[1] = (byte)packet.Outcome;
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(2, 8), packet.AccountId);
        bytes[10] = (byte)email.Length;
        email.CopyTo(bytes, 11);
        bytes[11 + email.Length] = (byte)nickname.Length;
        nickname.CopyTo(bytes, 12 + email.Length);
        return bytes;
    }

    public static bool TryDeserialize(
        System.ReadOnlySpan<byte> data, out GoogleLoginResultPacket packet)
    {
        packet = default;
        if (data.Length < 2 + 8 + 1 + 1 || data[0] != (byte)PacketType.GoogleLoginResult)
            return false;
        int emailLength = data[10];
        // The frame must reach past the email to include the nickname length byte at 11 +
        // emailLength. With a 5-byte email that is byte 16, and the nickname starts at byte 17.
        if (data.Length < 11 + emailLength + 1 ||
            !TryDecode(data.Slice(11, emailLength), MaxEmailBytes, out string email))
            return false;
        int nicknameLength = data[11 + emailLength];
        // The nickname must take up all remaining bytes; with a 5-byte email and a 3-byte nickname
        // the frame is exactly 20 bytes.
        if (data.Length - 12 - emailLength != nicknameLength ||
            !TryDecode(data.Slice(12 + emailLength, nicknameLength),
                MaxNicknameBytes, out string nickname))
            return false;
        var decoded = new GoogleLoginResultPacket(
            (GoogleLoginOutcome)data[1],
            BinaryPrimitives.ReadInt64LittleEndian(data.Slice(2, 8)),
            email,
            nickname);
        if (!IsConsistent(decoded)) return false;
        packet = decoded;
        return true;
    }

    /// <summary>GoogleLoginConfirmRequest: 6 cifre ASCII, niente frame piena.</summary>
    public static byte[] Serialize(GoogleLoginConfirmRequestPacket packet)
    {
        // The loop below reads exactly CodeLength characters and narrows each to one byte, after
        // IsValidCode has accepted the code.
        if (!GoogleLoginConfirmation.IsValidCode(packet.Code))
            throw new ArgumentException("Codice di conferma non valido.", nameof(packet));
        var bytes = new byte[ConfirmRequestSize];
        bytes[0] = (byte)PacketType.GoogleLoginConfirmRequest;
        for (int index = 0; index < GoogleLoginConfirmation.CodeLength; index++)
            bytes[1 + index] = (byte)packet.Code[index];
        return bytes;
    }

    public static bool TryDeserialize(
        System.ReadOnlySpan<byte> data, out GoogleLoginConfirmRequestPacket packet)
    {
        packet = default;
        if (data.Length != ConfirmRequestSize ||
            data[0] != (byte)PacketType.GoogleLoginConfirmRequest) return false;
        var chars = new char[GoogleLoginConfirmation.CodeLength];
        for (int index = 0; index < chars.Length; index++)
        {
            byte value = data[1 + index];
            // Only ASCII digits are accepted, so each byte maps back to the same character the
            // encoder wrote.
            if (value is < (byte)'0' or > (byte)'9') return false;
            chars[index] = (char)value;
        }
        packet = new GoogleLoginConfirmRequestPacket(new string(chars));
        return true;
    }

    /// <summary>GoogleRegisterRequest: nickname, chiave invito, data di
    /// nascita e accettazione dei termini.</summary>
    public static byte[] Serialize(GoogleRegisterRequestPacket packet)
    {
        // An empty nickname or one over 32 UTF-8 bytes throws, and the decoder rejects the same
        // cases. The frame is type, nickname length and bytes, invite key length and bytes, ushort
        // year, month, day and the terms flag.
        if (string.IsNullOrEmpty(packet.Nickname))
            throw new ArgumentException("Nickname vuoto.", nameof(packet));
        byte[] nickname = StrictUtf8.GetBytes(packet.Nickname);
        if (nickname.Length > MaxNicknameBytes) throw new ArgumentException(
            "Nickname oltre il limite.", nameof(packet));
        byte[] inviteKey = RegistrationSerializer.EncodeInviteKey(packet.InviteKey);
        var bytes = new byte[2 + nickname.Length + 1 + inviteKey.Length + 2 + 1 + 1 + 1];
        bytes[0] = (byte)PacketType.GoogleRegisterRequest;
        bytes[1] = (byte)nickname.Length;
        nickname.CopyTo(bytes, 2);
        int cursor = 2 + nickname.Length;
        bytes[cursor++] = (byte)inviteKey.Length;
        inviteKey.CopyTo(bytes, cursor);
        cursor += inviteKey.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(
            bytes.AsSpan(cursor, 2), (ushort)packet.BirthDate.Year);
        bytes[cursor + 2] = (byte)packet.BirthDate.Month;
        bytes[cursor + 3] = (byte)packet.BirthDate.Day;
        bytes[cursor + 4] = packet.AcceptedTerms ? (byte)1 : (byte)0;
        return bytes;
    }

    public static bool TryDeserialize(
        System.ReadOnlySpan<byte> data, out GoogleRegisterRequestPacket packet)
    {
        packet = default;
        // Nine bytes is the smallest frame: a one-byte nickname, an empty invite key and the five
        // date and flag bytes, plus the type and two length prefixes.
        if (data.Length < 9 || data[0] != (byte)PacketType.GoogleRegisterRequest)
            return false;
        int nicknameLength = data[1];
        // 8 + nicknameLength covers the header, the nickname, the invite key length byte and the
        // five trailing bytes, so the invite key read starts in range.
        if (nicknameLength == 0 || data.Length < 8 + nicknameLength ||
            !TryDecode(data.Slice(2, nicknameLength), MaxNicknameBytes, out string nickname))
            return false;
        int cursor = 2 + nicknameLength;
        // TryReadInviteKey takes the cursor by reference, and afterwards exactly five bytes must
        // remain for year, month, day and the terms flag.
        if (!RegistrationSerializer.TryReadInviteKey(data, ref cursor, out string inviteKey) ||
            data.Length - cursor != 2 + 1 + 1 + 1)
            return false;
        int year = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(cursor, 2));
        int month = data[cursor + 2];
        int day = data[cursor + 3];
        byte acceptedByte = data[cursor + 4];
        // Year, month and day are range-checked, with day bounded by DateTime.DaysInMonth, so the
        // DateOnly constructor below cannot throw. For example, month 4 with day 31 fails because
        // DaysInMonth returns 30.
        if (acceptedByte is > 1 || year is < 1 or > 9999 || month is < 1 or > 12 ||
            day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
        packet = new GoogleRegisterRequestPacket(
            nickname, new DateOnly(year, month, day), acceptedByte == 1, inviteKey);
        return true;
    }

    /// <summary>
    /// Ready must carry an https URL, and every other status an empty one. Statuses beyond
    /// InvalidRequest are rejected.
    /// </summary>
    static bool IsConsistent(GoogleLoginStartResponsePacket packet) =>
        packet.Url is not null && packet.Status <= GoogleLoginStartStatus.InvalidRequest &&
        StrictUtf8.GetByteCount(packet.Url) <= MaxUrlBytes &&
        (packet.Status is GoogleLoginStartStatus.Ready
            ? packet.Url.StartsWith("https://", StringComparison.Ordinal)
            : packet.Url.Length == 0);

    /// <summary>
    /// Both strings must be non-null and within their byte limits. LoggedIn needs a positive
    /// account id, a nickname and no email, and RegistrationRequired needs id 0 and an email.
    /// EmailInUse needs id 0, an email and no nickname, the remaining listed outcomes need id 0 and
    /// both strings empty, and any other outcome fails. A negative account id therefore fails every
    /// outcome.
    /// </summary>
    static bool IsConsistent(GoogleLoginResultPacket packet)
    {
        if (packet.Email is null || packet.Nickname is null ||
            StrictUtf8.GetByteCount(packet.Email) > MaxEmailBytes ||
            StrictUtf8.GetByteCount(packet.Nickname) > MaxNicknameBytes) return false;
        bool account = packet.AccountId > 0;
        bool email = packet.Email.Length > 0;
        bool nickname = packet.Nickname.Length > 0;
        return packet.Outcome switch
        {
            GoogleLoginOutcome.LoggedIn => account && !email && nickname,
            GoogleLoginOutcome.RegistrationRequired => packet.AccountId == 0 && email,
            GoogleLoginOutcome.EmailInUse => packet.AccountId == 0 && email && !nickname,
            GoogleLoginOutcome.Denied or GoogleLoginOutcome.Expired or
                GoogleLoginOutcome.AlreadyConnected or GoogleLoginOutcome.ServerError or
                GoogleLoginOutcome.ConfirmationRequired or GoogleLoginOutcome.AccountBlocked =>
                    packet.AccountId == 0 && !email && !nickname,
            _ => false
        };
    }

    /// <summary>UTF-8 rigoroso: byte invalidi rifiutano la frame.</summary>
    static readonly System.Text.UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// The length limit is checked before decoding. Invalid UTF-8 makes StrictUtf8 throw
    /// DecoderFallbackException, which is turned into false, and text is then left as the empty
    /// string.
    /// </summary>
    static bool TryDecode(System.ReadOnlySpan<byte> bytes, int maximumBytes, out string text)
    {
        text = string.Empty;
        if (bytes.Length > maximumBytes) return false;
        try { text = StrictUtf8.GetString(bytes); }
        catch (System.Text.DecoderFallbackException) { return false; }
        return true;
    }
}
