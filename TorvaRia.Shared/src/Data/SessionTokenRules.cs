using System.Security.Cryptography;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Formato del gettone di sessione, capito sia dal server sia dal client:
/// abbastanza casuale da non indovinarsi (32 byte), in testo sicuro su un URL
/// (43 caratteri, Base64URL senza riempimento).
/// </summary>
public static class SessionTokenRules
{
    /// <summary>Byte casuali del gettone.</summary>
    public const int TokenBytes = 32;

    /// <summary>Lunghezza del gettone codificato in Base64URL senza riempimento.</summary>
    public const int EncodedLength = 43;

    /// <summary>Durata del gettone, in giorni.</summary>
    public const int LifetimeDays = 30;

    /// <summary>Gettone casuale da TokenBytes byte.</summary>
    public static string Create()
    {
        Span<byte> bytes = stackalloc byte[TokenBytes];
        // The bytes come from the cryptographic generator and are wiped once encoded, so the raw
        // token does not linger on the stack.
        RandomNumberGenerator.Fill(bytes);
        try { return Encode(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>Codifica Base64URL senza riempimento.</summary>
    public static string Encode(ReadOnlySpan<byte> bytes)
    {
        // Only 32 bytes are accepted, which always encode to 44 Base64 characters ending in one
        // "=", hence 43 after trimming.
        if (bytes.Length != TokenBytes)
            throw new ArgumentException("Gettone di lunghezza sbagliata.", nameof(bytes));
        // "+" and "/" become "-" and "_", giving the URL-safe alphabet.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>false per ogni gettone che non sia esattamente EncodedLength caratteri del formato accettato.</summary>
    public static bool TryDecode(string token, Span<byte> destination)
    {
        // A null or wrong-length token returns false instead of throwing.
        if (token == null || token.Length != EncodedLength || destination.Length != TokenBytes)
            return false;
        // One extra slot holds the "=" padding that Convert needs to read 43 characters.
        Span<char> padded = stackalloc char[EncodedLength + 1];
        for (int i = 0; i < EncodedLength; i++)
        {
            char value = token[i];
            // Only the URL-safe alphabet is allowed, so whitespace and standard "+" or "/" forms
            // are refused before decoding.
            if (!((value >= 'A' && value <= 'Z') || (value >= 'a' && value <= 'z')
                || (value >= '0' && value <= '9') || value == '-' || value == '_'))
                return false;
            padded[i] = value switch { '-' => '+', '_' => '/', _ => value };
        }
        padded[EncodedLength] = '=';
        if (!Convert.TryFromBase64Chars(padded, destination, out int written) || written != TokenBytes)
            return false;
        // The 43rd character carries two spare bits. Re-encoding and comparing leaves exactly one
        // accepted spelling per token.
        return Encode(destination) == token;
    }

    /// <summary>true soltanto per un gettone della lunghezza e dei caratteri giusti.</summary>
    public static bool IsValid(string token)
    {
        // The decoded bytes are only needed for validation and are wiped afterwards.
        Span<byte> scratch = stackalloc byte[TokenBytes];
        try { return TryDecode(token, scratch); }
        finally { CryptographicOperations.ZeroMemory(scratch); }
    }
}
