namespace TorvaRia.Shared.Packets;

/// <summary>
/// Codice di conferma a sei cifre del login Google, validato allo stesso modo da client e server.
/// </summary>
public static class GoogleLoginConfirmation
{
    /// <summary>Lunghezza del codice, in cifre.</summary>
    public const int CodeLength = 6;

    /// <summary>Numero massimo di tentativi errati.</summary>
    public const int MaxAttempts = 5;

    public static bool IsValidCode(string? code)
    {
        // Null or a wrong length fails before any character is scanned.
        if (code is null || code.Length != CodeLength)
            return false;

        foreach (var character in code)
        {
            // Only ASCII 0-9 passes. char.IsDigit would also accept other Unicode digits.
            if (character is < '0' or > '9')
                return false;
        }

        return true;
    }

    /// <summary>
    /// Riconduce il valore digitato a un codice, tollerando gli spazi inseriti per leggibilità.
    /// </summary>
    public static bool TryNormalize(string? typed, out string code)
    {
        // code is empty on every failure path.
        code = string.Empty;

        // Un valore smisurato è già fuori misura: non vale la pena di ripulirlo.
        if (typed is null || typed.Length > 32)
            return false;

        // Spaces are removed first, so "123 456" becomes "123456". Trim then strips only other
        // whitespace at the ends.
        var normalized = typed.Replace(" ", string.Empty).Trim();

        if (!IsValidCode(normalized))
            return false;

        code = normalized;

        return true;
    }
}
