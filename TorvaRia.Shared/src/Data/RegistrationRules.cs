/*
 * Reads registration limits, reserved nicknames, banned words and reserved name roots from an
 * embedded JSON resource in the static constructor, throwing if the resource is missing or its
 * limits are inconsistent, then offers stateless checks for nickname, email, birth date and
 * password. Nickname checking is layered: character shape, reserved names matched on the
 * lowercased and squeezed forms, banned words as substrings of the squeezed form, ChatFilter, and
 * finally reserved roots found in the unified form and bounded by word edges. Squeeze and Unify
 * map look-alike characters only for comparison; callers keep the nickname as typed.
 */
using System.Text;
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Regole di registrazione (<c>registration.json</c>): età, nickname riservati, parole e radici vietate, formato email.
/// </summary>
public static class RegistrationRules
{
    public const int EmailMaxLength = 254;

    public static int MinimumAge { get; }
    public static int MaximumAge { get; }
    public static int NicknameMinLength { get; }
    public static int NicknameMaxLength { get; }
    public static int PasswordMinLength { get; }
    public static int PasswordMaxLength { get; }
    public static string TermsVersion { get; }
    public const int TermsVersionMaxLength = 32;

    /// <summary>
    /// Ordinal comparer on entries lowercased at load, with lowercased lookups, gives
    /// case-insensitive matching.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal);
    private static readonly List<string> Banned = [];
    /// <summary>
    /// Stored already passed through Unify so they compare directly with the unified nickname in
    /// ImitatesStaff.
    /// </summary>
    private static readonly List<string> NameParts;

    static RegistrationRules()
    {
        using var stream = typeof(RegistrationRules).Assembly.GetManifestResourceStream("TorvaRia.SharedData.registration.json")
            ?? throw new InvalidDataException("Missing embedded shared-data/registration.json");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;

        // A missing key or a non-number value throws here, also aborting type initialization.
        MinimumAge = root.GetProperty("minimumAge").GetInt32();
        MaximumAge = root.GetProperty("maximumAge").GetInt32();
        NicknameMinLength = root.GetProperty("nicknameMinLength").GetInt32();
        NicknameMaxLength = root.GetProperty("nicknameMaxLength").GetInt32();
        PasswordMinLength = root.GetProperty("passwordMinLength").GetInt32();
        PasswordMaxLength = root.GetProperty("passwordMaxLength").GetInt32();
        TermsVersion = ReadTermsVersion(root.GetProperty("termsVersion"));
        // Besides ordering the bounds, this keeps the nickname maximum within
        // RegistrationSerializer.MaxNicknameBytes.
        if (MinimumAge < 1 || MaximumAge <= MinimumAge || NicknameMinLength < 3 || NicknameMaxLength < NicknameMinLength
            || NicknameMaxLength > Serialization.RegistrationSerializer.MaxNicknameBytes || PasswordMinLength < 8 || PasswordMaxLength < PasswordMinLength)
            throw new InvalidDataException("registration.json fuori dai limiti");

        // A null entry throws; an empty one is accepted but never matches, since nicknames are at
        // least 3 characters.
        foreach (var reserved in root.GetProperty("reservedNicknames").EnumerateArray())
            Reserved.Add(reserved.GetString()?.ToLowerInvariant() ?? throw new InvalidDataException("Nome riservato vuoto"));
        foreach (var banned in root.GetProperty("bannedWords").EnumerateArray())
        {
            var word = banned.GetString();
            // Empty words are refused because Contains with an empty string is true for every
            // nickname and would block all registrations.
            if (string.IsNullOrEmpty(word)) throw new InvalidDataException("Parola vietata vuota");
            Banned.Add(word.ToLowerInvariant());
        }

        NameParts = ReadReservedNameParts(root.GetProperty("reservedNameParts"));
    }

    /// <summary>Radici staff in forma normalizzata: solo lettere e cifre ASCII.</summary>
    public static List<string> ReadReservedNameParts(JsonElement array)
    {
        var parts = new List<string>();
        foreach (var value in array.EnumerateArray())
        {
            var part = value.GetString();
            // Only ASCII letters and digits are allowed so that Unify keeps the length and the
            // root aligns character by character with the nickname.
            if (string.IsNullOrEmpty(part) || !part.All(char.IsAsciiLetterOrDigit)) throw new InvalidDataException("Radice riservata vuota o con caratteri non ammessi");
            parts.Add(Unify(part.ToLowerInvariant()));
        }
        return parts;
    }

    /// <summary>Versione del testo legale: ASCII stampabile senza spazi, al massimo <see cref="TermsVersionMaxLength"/> caratteri.</summary>
    public static string ReadTermsVersion(JsonElement value)
    {
        var version = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // Accepts characters strictly above space up to '~', i.e. printable ASCII without spaces.
        if (string.IsNullOrEmpty(version) || version.Length > TermsVersionMaxLength || !version.All(c => c is > ' ' and <= '~'))
            throw new InvalidDataException("termsVersion vuota o con caratteri non ammessi");
        return version;
    }

    /// <summary>Nickname valido: lunghezza da <c>registration.json</c>, sola [a-zA-Z0-9_], mai parola vietata o riservata.</summary>
    public static RegisterRejectReason CheckNickname(string nickname)
    {
        if (nickname == null || nickname.Length < NicknameMinLength || nickname.Length > NicknameMaxLength) return RegisterRejectReason.NicknameInvalid;
        var hasLetter = false;
        foreach (var c in nickname)
        {
            if (char.IsAsciiLetter(c)) hasLetter = true;
            else if (!char.IsAsciiDigit(c) && c != '_') return RegisterRejectReason.NicknameInvalid;
        }
        // Needs at least one letter and no leading, trailing or doubled underscore: "_abc", "a__b"
        // and "123" are rejected.
        if (!hasLetter || nickname[0] == '_' || nickname[^1] == '_' || nickname.Contains("__", StringComparison.Ordinal)) return RegisterRejectReason.NicknameInvalid;

        var lower = nickname.ToLowerInvariant();
        // Dropping underscores makes "ad_min" compare as "admin" against the reserved set.
        var squeezed = Squeeze(lower);
        if (Reserved.Contains(lower) || Reserved.Contains(squeezed)) return RegisterRejectReason.NicknameNotAllowed;
        foreach (var banned in Banned) if (squeezed.Contains(banned, StringComparison.Ordinal)) return RegisterRejectReason.NicknameNotAllowed;
        if (!ChatFilter.IsNameAllowed(nickname)) return RegisterRejectReason.NicknameNotAllowed;
        return ImitatesStaff(nickname) ? RegisterRejectReason.NicknameNotAllowed : RegisterRejectReason.None;
    }

    /// <summary>Radice riservata come parola contigua, delimitata da confini di parola.</summary>
    private static bool ImitatesStaff(string nickname)
    {
        // Unify preserves length, so an index found in the unified string is the same position in
        // the original, where casing still marks CamelCase edges for IsWordEdge.
        var unified = Unify(nickname.ToLowerInvariant());
        foreach (var part in NameParts)
        {
            // Steps by one past each hit so overlapping occurrences are tried too. With root
            // "mod", "ModPower" matches at 0 and 'd'|'P' changes case, so it is rejected; "Modest"
            // has 'd'|'e' at the end and is accepted.
            for (var i = unified.IndexOf(part, StringComparison.Ordinal); i >= 0; i = unified.IndexOf(part, i + 1, StringComparison.Ordinal))
                if (IsWordEdge(nickname, i) && IsWordEdge(nickname, i + part.Length)) return true;
        }
        return false;
    }

    /// <summary>Confine fra parole: inizio/fine, separatore, cifra↔lettera, CamelCase (<c>Mod</c> in <c>ModPower</c>).</summary>
    private static bool IsWordEdge(string name, int index)
    {
        if (index == 0 || index == name.Length) return true;
        var left = name[index - 1];
        var right = name[index];
        // A boundary is an underscore on either side, a switch between digit and non-digit, or a
        // switch in uppercase status.
        return left == '_' || right == '_' || char.IsAsciiDigit(left) != char.IsAsciiDigit(right) || char.IsAsciiLetterUpper(left) != char.IsAsciiLetterUpper(right);
    }

    /// <summary>Camuffamento comune: cifre e <c>l</c> → lettere simili, solo per il confronto.</summary>
    private static string Unify(string lower)
    {
        var chars = lower.ToCharArray();
        for (var i = 0; i < chars.Length; i++) chars[i] = chars[i] switch
        {
            '0' => 'o', '1' or 'l' => 'i', '3' => 'e', '4' => 'a', '5' => 's', '7' => 't',
            _ => chars[i]
        };
        return new string(chars);
    }

    /// <summary>Email strutturalmente valida e canonica: trim, una sola chiocciola, dominio a etichette, TLD di lettere.</summary>
    public static bool TryNormalizeEmail(string email, out string normalized)
    {
        // Left empty whenever false is returned.
        normalized = string.Empty;
        if (email == null) return false;
        var candidate = email.Trim();
        if (candidate.Length < 6 || candidate.Length > EmailMaxLength) return false;
        var at = candidate.IndexOf('@');
        // Requires a non-empty local part, exactly one '@', and since at equals the local length,
        // at most 64 local characters.
        if (at < 1 || at != candidate.LastIndexOf('@') || at > 64) return false;
        // Rejects spaces, control and non-ASCII characters and the listed specials anywhere in the
        // address.
        foreach (var c in candidate) if (c <= ' ' || c > '~' || c == '"' || c == '(' || c == ')' || c == ',' || c == ':' || c == ';' || c == '<' || c == '>' || c == '[' || c == '\\' || c == ']') return false;

        var local = candidate[..at];
        var domain = candidate[(at + 1)..];
        if (local[0] == '.' || local[^1] == '.' || local.Contains("..", StringComparison.Ordinal)) return false;

        // Split keeps empty pieces, so "a@b..co" or a trailing dot yields an empty label that
        // fails the length test below.
        var labels = domain.Split('.');
        if (labels.Length < 2) return false;
        foreach (var label in labels)
        {
            // Each label has 1 to 63 characters of letters, digits or hyphen, never starting or
            // ending with a hyphen.
            if (label.Length is < 1 or > 63 || label[0] == '-' || label[^1] == '-' || !label.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-')) return false;
        }
        var tld = labels[^1];
        // The last label must be at least two letters, so numeric top-level domains fail.
        if (tld.Length < 2 || !tld.All(char.IsAsciiLetter)) return false;

        // Both local part and domain are lowercased.
        normalized = candidate.ToLowerInvariant();
        return true;
    }

    /// <summary>Età in anni compiuti alla data indicata, calendario gregoriano.</summary>
    public static int AgeOn(DateOnly birthDate, DateOnly today)
    {
        var age = today.Year - birthDate.Year;
        // Subtracts one when the birthday has not yet come this year; a 29 February birth on 28
        // February of a non-leap year is still one short, and the year counts from 1 March.
        if (today.Month < birthDate.Month || (today.Month == birthDate.Month && today.Day < birthDate.Day)) age--;
        return age;
    }

    /// <summary>Data di nascita plausibile: mai nel futuro, mai oltre <see cref="MaximumAge"/>, sotto <see cref="MinimumAge"/> respinti.</summary>
    public static RegisterRejectReason CheckBirthDate(DateOnly birthDate, DateOnly today)
    {
        // Checked first so future dates report invalid rather than a negative age.
        if (birthDate > today) return RegisterRejectReason.BirthDateInvalid;
        var age = AgeOn(birthDate, today);
        if (age > MaximumAge) return RegisterRejectReason.BirthDateInvalid;
        // An age above the maximum is invalid before the too-young test applies.
        return age < MinimumAge ? RegisterRejectReason.TooYoung : RegisterRejectReason.None;
    }

    /// <summary>Password accettata dal protocollo: lunghezza in caratteri Unicode e nessun controllo.</summary>
    public static bool IsValidPassword(string password) => password != null && password.Length >= PasswordMinLength && password.Length <= PasswordMaxLength
        && !password.Any(char.IsControl);

    /// <summary>Rimuove i trattini bassi e applica le sostituzioni di camuffamento, solo per il confronto.</summary>
    private static string Squeeze(string lower)
    {
        // Safe to size on the stack because CheckNickname has already capped the length at
        // NicknameMaxLength.
        Span<char> buffer = stackalloc char[lower.Length];
        var length = 0;
        foreach (var original in lower)
        {
            if (original == '_') continue;
            // Unlike Unify, 'l' is kept as is here.
            buffer[length++] = original switch
            {
                '0' => 'o', '1' => 'i', '3' => 'e', '4' => 'a', '5' => 's', '7' => 't',
                _ => original
            };
        }
        return new string(buffer[..length]);
    }
}
