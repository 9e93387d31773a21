using System.Text.Json;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Profanity filter shared by server and client, data in
/// shared-data/chat-filter.json. Detection works on a fold of each word
/// (lowercase, no accents, leetspeak resolved), so variants built with
/// accents or leetspeak ("cázzo", "c@zzo") are caught as well.
///
/// Words are fold-normalised at load time: a hand-edited JSON cannot
/// introduce a variant that goes undetected. The filter is intentionally not
/// exhaustive.
/// </summary>
public static class ChatFilter
{
    private static readonly HashSet<string> Words;

    public static int Version { get; }
    /// <summary>How many words each language section contributed — for diagnostics.</summary>
    public static IReadOnlyDictionary<string, int> WordsPerLanguage { get; }

    static ChatFilter()
    {
        // Ordinal comparison is enough because both the stored words and the looked-up tokens are
        // folded first.
        Words = new HashSet<string>(StringComparer.Ordinal);
        using var stream = typeof(ChatFilter).Assembly.GetManifestResourceStream("TorvaRia.SharedData.chat-filter.json")
            ?? throw new InvalidDataException("Missing embedded shared-data/chat-filter.json");
        using var document = JsonDocument.Parse(stream);
        Version = document.RootElement.GetProperty("version").GetInt32();
        if (Version < 1) throw new InvalidDataException("chat-filter.json: version non valida");
        var perLanguage = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var language in document.RootElement.GetProperty("words").EnumerateObject())
        {
            int count = 0;
            foreach (var entry in language.Value.EnumerateArray())
            {
                string raw = entry.GetString() ?? string.Empty;
                // Only runs of word characters are ever looked up, so a stored word containing a
                // space or punctuation could never match; such entries fail the load instead.
                if (raw.Length == 0 || !raw.All(IsWordChar))
                    throw new InvalidDataException($"chat-filter.json: parola non valida in {language.Name}");
                // Entries that fold to the same string collapse in the set but are still counted,
                // so the per-language figures count entries, not distinct words.
                Words.Add(Fold(raw));
                count++;
            }
            perLanguage[language.Name] = count;
        }
        WordsPerLanguage = perLanguage;
    }

    /// <summary>What counts as a word or as part of one: letters, digits, and the
    /// leetspeak substitutes used for masking ('@' and '$').</summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '$' or '@';

    /// <summary>Maps one character to its canonical form for matching: lowercases,
    /// resolves leetspeak, strips accents. Never changes the length or the word
    /// bounds — masking replaces text position by position.</summary>
    private static char FoldChar(char c)
    {
        switch (c)
        {
            case '0': return 'o';
            case '1': return 'i';
            case '3': return 'e';
            case '4': return 'a';
            case '5': return 's';
            case '@': return 'a';
            case '$': return 's';
            case 'I' or 'İ' or 'ı': return 'i';
        }
        // ASCII needs no decomposition.
        if (c < 128) return char.ToLowerInvariant(c);
        char lower = char.ToLowerInvariant(c);
        string decomposed = lower.ToString().Normalize(System.Text.NormalizationForm.FormD);
        // FormD splits 'á' into 'a' plus a combining accent, so the base letter is kept. Exactly
        // one char is returned, which keeps positions aligned.
        return decomposed.Length > 0 && char.IsLetter(decomposed[0]) ? decomposed[0] : lower;
    }

    private static string Fold(string word)
    {
        // Short words are folded on the stack to avoid a heap buffer.
        Span<char> folded = word.Length <= 128 ? stackalloc char[word.Length] : new char[word.Length];
        for (int i = 0; i < word.Length; i++) folded[i] = FoldChar(word[i]);
        return new string(folded);
    }

    /// <summary>Returns the text with every matched word replaced by '*'s of the
    /// same length, or the same instance when nothing matches. Masking never
    /// changes the length: admission limits hold before and after.</summary>
    public static string Mask(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        char[]? masked = null;
        int start = -1;
        // The loop runs one past the end so a word that reaches the end of the text is still
        // closed and checked.
        for (int i = 0; i <= text.Length; i++)
        {
            bool inWord = i < text.Length && IsWordChar(text[i]);
            if (inWord)
            {
                if (start < 0) start = i;
                continue;
            }
            if (start < 0) continue;
            int length = i - start;
            // Tokens longer than 64 characters are never matched, which bounds the folding cost.
            if (length <= 64
                && Words.Contains(Fold(text.Substring(start, length))))
            {
                // The copy is made only on the first match. When nothing matches, the original
                // instance is returned, and Contains depends on that.
                masked ??= text.ToCharArray();
                for (int j = start; j < i; j++) masked[j] = '*';
            }
            start = -1;
        }
        return masked == null ? text : new string(masked);
    }

    /// <summary>
    /// Null or empty text returns the same reference from Mask, so it gives false.
    /// </summary>
    public static bool Contains(string text) => !ReferenceEquals(Mask(text), text);

    /// <summary>A name is rejected when a word is one of its tokens, or when it
    /// sits next to digits inside a token ("cazzo123").</summary>
    public static bool IsNameAllowed(string name)
    {
        // Empty or null names pass.
        if (string.IsNullOrEmpty(name)) return true;
        int start = -1;
        for (int i = 0; i <= name.Length; i++)
        {
            if (i < name.Length && IsWordChar(name[i]))
            {
                if (start < 0) start = i;
                continue;
            }
            if (start >= 0 && !IsChunkAllowed(name.Substring(start, i - start))) return false;
            start = -1;
        }
        return true;
    }

    /// <summary>Checks a maximal letters/digits chunk of the name: forbidden as a
    /// whole token, and forbidden when a word sits inside the chunk next to a
    /// group of digits. Chunks longer than 64 characters are not checked.</summary>
    private static bool IsChunkAllowed(string chunk)
    {
        if (chunk.Length > 64) return true;
        if (Words.Contains(Fold(chunk))) return false;
        // kind 1: letters touching digits, in any order ("cazzo123", "123cazzo", "A1cazzoz")
        foreach (string group in Split(chunk, char.IsDigit))
            if (Words.Contains(Fold(group))) return false;
        // kind 2: leetspeak digits stay part of the word; digits at the edge of
        // a group are trimmed before the check ("66bestemmia66")
        foreach (string group in Split(chunk, c => char.IsDigit(c) && c is not ('0' or '1' or '3' or '4' or '5')))
        {
            if (Words.Contains(Fold(group))) return false;
            // With 0, 1, 3, 4 and 5 kept inside the group, "5cazzo" folds to "scazzo" and misses;
            // trimming the digits leaves "cazzo", which matches.
            string letters = group.Trim("0123456789".ToCharArray());
            if (letters.Length > 0 && letters != group && Words.Contains(Fold(letters))) return false;
        }
        return true;
    }

    private static List<string> Split(string chunk, Func<char, bool> kind)
    {
        var groups = new List<string>();
        int start = 0;
        // Splits at every change of kind. For example, "ab12c" with IsDigit gives "ab", "12", "c".
        // An empty chunk gives no groups.
        for (int i = 1; i <= chunk.Length; i++)
        {
            if (i < chunk.Length && kind(chunk[i]) == kind(chunk[i - 1])) continue;
            groups.Add(chunk.Substring(start, i - start));
            start = i;
        }
        return groups;
    }
}
