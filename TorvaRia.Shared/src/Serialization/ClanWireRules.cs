/*
 * Holds the size limits and text rules shared by the clan serializers, plus validation of clan
 * action requests. The string checks combine character rules with a strict UTF-8 step through
 * TryEncode and TryDecode, which report failure instead of throwing when text cannot be encoded or
 * bytes are malformed.
 */
using System.Text;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Serialization;

/// <summary>Regole comuni del protocollo clan.</summary>
public static class ClanWireRules
{
    public const int MaximumNameBytes = 256;
    public const int MaximumTagBytes = 64;
    public const int MaximumUsernameBytes = 32;
    /// <summary>
    /// No byte-order mark is emitted, and invalid input throws; TryEncode and TryDecode turn that
    /// exception into a false result.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Only the numeric value is checked: 1 through 18 pass, while 0 and higher values are
    /// rejected.
    /// </summary>
    public static bool IsValidAction(ClanAction action) => (byte)action is >= 1 and <= 18;
    public static bool IsValidResultCode(ClanResultCode code) => (byte)code is >= 1 and <= 11;

    public static bool IsValidRequest(ClanActionRequestPacket request)
    {
        // Null strings are rejected first so the switch can read their lengths. From then on, an
        // empty string means the field is absent.
        if (!IsValidAction(request.Action) || request.ClanId < 0 || request.TargetUsername is null ||
            request.Name is null || request.Tag is null)
            return false;
        var noTarget = request.TargetUsername.Length == 0;
        var noName = request.Name.Length == 0;
        var noTag = request.Tag.Length == 0;
        // Each action fixes which fields are present. Create carries a name and tag with clan id
        // 0, and Apply-style actions carry only a positive id. Member actions such as Kick carry
        // only a valid target username, QueryClanByTag carries only a tag, and Leave, Disband and
        // QueryMyState carry nothing.
        return request.Action switch
        {
            ClanAction.Create => request.ClanId == 0 && noTarget && IsValidName(request.Name) && IsValidTag(request.Tag),
            ClanAction.Apply or ClanAction.WithdrawApplication or ClanAction.AcceptInvitation or ClanAction.DeclineInvitation or
            ClanAction.QueryClan => request.ClanId > 0 && noTarget && noName && noTag,
            ClanAction.Invite or ClanAction.ApproveApplication or ClanAction.RejectApplication or ClanAction.RevokeInvitation or
            ClanAction.Kick or ClanAction.PromoteOfficer or ClanAction.DemoteOfficer or ClanAction.TransferLeadership =>
                request.ClanId == 0 && IsValidUsername(request.TargetUsername) && noName && noTag,
            ClanAction.Leave or ClanAction.Disband or ClanAction.QueryMyState => request.ClanId == 0 && noTarget && noName && noTag,
            ClanAction.QueryClanByTag => request.ClanId == 0 && noTarget && noName && IsValidTag(request.Tag),
            _ => false
        };
    }

    /// <summary>
    /// Needs 3 to 64 UTF-16 characters, no surrounding whitespace and no control characters, and
    /// must encode within 256 UTF-8 bytes.
    /// </summary>
    public static bool IsValidName(string? name) =>
        name is not null && name.Length is >= 3 and <= MaximumTagBytes && name == name.Trim() &&
        !name.Any(char.IsControl) && TryEncode(name, MaximumNameBytes, out _);

    /// <summary>
    /// Tags are 2 to 16 characters, with no whitespace or control characters anywhere.
    /// </summary>
    public static bool IsValidTag(string? tag) =>
        tag is not null && tag.Length is >= 2 and <= 16 && tag == tag.Trim() &&
        !tag.Any(char.IsWhiteSpace) && !tag.Any(char.IsControl) && TryEncode(tag, MaximumTagBytes, out _);

    public static bool IsValidUsername(string? username)
    {
        // Only ASCII letters, digits and underscore are allowed, so the UTF-8 byte count equals
        // the length, 3 to 32, which fits one length byte.
        if (username is null || username.Length is < 3 or > MaximumUsernameBytes) return false;
        foreach (var character in username)
            if (!char.IsAsciiLetterOrDigit(character) && character != '_') return false;
        return true;
    }

    public static bool TryEncode(string? text, int maximumBytes, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (text is null) return false;
        try
        {
            // When the result is over the limit, bytes still holds the full encoding even though
            // the method returns false.
            bytes = StrictUtf8.GetBytes(text);
            return bytes.Length <= maximumBytes;
        }
        catch (EncoderFallbackException) { return false; }
    }

    public static bool TryDecode(ReadOnlySpan<byte> bytes, int maximumBytes, out string text)
    {
        text = string.Empty;
        // The size limit is checked before decoding, so oversized input is never decoded. On any
        // failure, text stays empty.
        if (bytes.Length > maximumBytes) return false;
        try
        {
            text = StrictUtf8.GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException) { return false; }
    }
}
