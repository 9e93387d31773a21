/*
 * Loads the premium bonus rules once from an embedded JSON resource in the static constructor,
 * validates them through Parse and exposes them as static properties. PremiumRules carries the
 * three values and turns each percentage into a multiplier. Parse rejects unknown fields, missing
 * or non-Int32 values and out-of-range numbers with InvalidDataException, so a bad resource makes
 * the first use of PremiumCatalog fail. Parse is public and can validate other JSON text without
 * changing the loaded rules.
 */
using System.Text.Json;

namespace TorvaRia.Shared.Data;

/// <summary>Regole premium: percentuali di bonus e Aetherium giornaliero.</summary>
public sealed record PremiumRules(int ExperiencePercent, int SolarisPercent, int DailyAetherium)
{
    /// <summary>Moltiplicatore dell'esperienza derivato dalla percentuale.</summary>
    public float ExperienceMultiplier => 1f + ExperiencePercent / 100f;

    /// <summary>
    /// Built as 1 plus the percentage over 100, so 25 gives 1.25f; for rules returned by Parse the
    /// result lies between 1 and 2.
    /// </summary>
    public float SolarisMultiplier => 1f + SolarisPercent / 100f;
}

/// <summary>Regole premium caricate dalla risorsa incorporata <c>premium.json</c>.</summary>
public static class PremiumCatalog
{
    /// <summary>
    /// Inclusive upper bound shared by both percentages.
    /// </summary>
    public const int MaximumPercent = 100;
    public const int MaximumDailyAetherium = 10000;

    /// <summary>
    /// Assigned only in the static constructor, so every property reads the same validated
    /// snapshot.
    /// </summary>
    private static readonly PremiumRules Rules;

    public static int ExperiencePercent => Rules.ExperiencePercent;
    public static int SolarisPercent => Rules.SolarisPercent;
    public static int DailyAetherium => Rules.DailyAetherium;
    public static float ExperienceMultiplier => Rules.ExperienceMultiplier;
    public static float SolarisMultiplier => Rules.SolarisMultiplier;

    static PremiumCatalog()
    {
        // An exception thrown here surfaces as a type initialization failure on any later access
        // to the class.
        using var embedded = typeof(PremiumCatalog).Assembly.GetManifestResourceStream("TorvaRia.SharedData.premium.json") ?? throw new InvalidDataException("Missing embedded shared-data/premium.json");
        using var reader = new StreamReader(embedded);
        Rules = Parse(reader.ReadToEnd());
    }

    public static PremiumRules Parse(string json)
    {
        // JsonDocument is disposed on exit; malformed JSON throws JsonException here rather than
        // InvalidDataException.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Only "_comment" is tolerated besides the three values, so a misspelled key fails loudly
        // instead of silently reading as missing.
        foreach (var property in root.EnumerateObject())
            if (property.Name is not ("_comment" or "experiencePercent" or "solarisPercent" or "dailyAetherium")) throw new InvalidDataException("Premium: unknown field " + property.Name);

        var experience = ReadInt(root, "experiencePercent");
        var solaris = ReadInt(root, "solarisPercent");
        var daily = ReadInt(root, "dailyAetherium");
        if (experience is < 0 or > MaximumPercent || solaris is < 0 or > MaximumPercent) throw new InvalidDataException("Premium: percent out of range");
        if (daily is < 0 or > MaximumDailyAetherium) throw new InvalidDataException("Premium: daily Aetherium out of range");
        return new PremiumRules(experience, solaris, daily);
    }

    private static int ReadInt(JsonElement root, string name)
    {
        // The Number kind test comes first because TryGetInt32 throws on a non-number; TryGetInt32
        // then rejects fractions such as 10.5 and values outside Int32.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number)) throw new InvalidDataException("Premium: missing or invalid " + name);
        return number;
    }
}
