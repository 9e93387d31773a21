/*
 * Creates, checks and cleans up invite keys made of the prefix followed by three groups of four
 * symbols, each group led by a dash. Create draws random symbols and TryNormalize cleans typed
 * input; both pass the bare symbols to Format, so IsValid accepts exactly the shape Format builds,
 * and LookupPrefix slices only keys of that shape.
 */
using System.Security.Cryptography;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Alphabet and format of invite keys; random symbols come from RandomNumberGenerator.
/// </summary>
public static class InviteKeyRules
{
    public const string Prefix = "SFE";
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    public const int GroupCount = 3;
    public const int GroupLength = 4;
    public const int SymbolCount = GroupCount * GroupLength;
    /// <summary>
    /// 3 + 12 + 3 = 18 characters, e.g. "SFE-ABCD-2345-6789".
    /// </summary>
    public static readonly int NormalizedLength = Prefix.Length + SymbolCount + GroupCount;
    /// <summary>
    /// Eight characters: the prefix, the first dash and the first group, e.g. "SFE-ABCD".
    /// </summary>
    public static readonly int LookupPrefixLength = Prefix.Length + 5;
    public const int MaxTypedLength = 64;

    public static bool IsValid(string key)
    {
        if (key is null || key.Length != NormalizedLength || !key.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        for (var position = Prefix.Length; position < key.Length; position++)
        {
            // Offsets 0, 5 and 10 after the prefix must be dashes and all other places symbols;
            // for example, index 8 gives offset 5.
            if ((position - Prefix.Length) % (GroupLength + 1) == 0 ? key[position] != '-'
                : Alphabet.IndexOf(key[position]) < 0) return false;
        }
        return true;
    }

    /// <summary>Accepts "SFE ABCD - 2345" with spaces, dashes and lowercase ASCII letters; rejects every ambiguous character.</summary>
    public static bool TryNormalize(string typed, out string key)
    {
        key = string.Empty;
        if (typed is null || typed.Length > MaxTypedLength) return false;
        // Each input character adds at most one character, so count never exceeds 64.
        Span<char> buffer = stackalloc char[MaxTypedLength];
        var count = 0;
        foreach (var raw in typed)
        {
            if (raw is ' ' or '-') continue;
            if (raw > 127) return false;
            buffer[count++] = char.ToUpperInvariant(raw);
        }

        ReadOnlySpan<char> body = buffer[..count];
        // The prefix is stripped only when 15 characters remain, so twelve symbols typed without
        // it are also accepted.
        if (body.Length == Prefix.Length + SymbolCount && body.StartsWith(Prefix)) body = body[Prefix.Length..];
        if (body.Length != SymbolCount) return false;
        foreach (var symbol in body)
        {
            if (Alphabet.IndexOf(symbol) < 0) return false;
        }
        key = Format(body);
        return true;
    }

    public static string LookupPrefix(string key)
    {
        if (!IsValid(key)) throw new ArgumentException("Chiave d'invito non valida.", nameof(key));
        return key[..LookupPrefixLength];
    }

    public static string Create()
    {
        Span<char> body = stackalloc char[SymbolCount];
        for (var index = 0; index < body.Length; index++) body[index] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return Format(body);
    }

    private static string Format(ReadOnlySpan<char> body)
    {
        Span<char> result = stackalloc char[NormalizedLength];
        Prefix.AsSpan().CopyTo(result);
        var destination = Prefix.Length;
        for (var group = 0; group < GroupCount; group++)
        {
            result[destination++] = '-';
            body.Slice(group * GroupLength, GroupLength).CopyTo(result[destination..]);
            destination += GroupLength;
        }
        return new string(result);
    }
}
