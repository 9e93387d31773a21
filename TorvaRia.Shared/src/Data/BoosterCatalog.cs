/*
 * Reads the booster definitions once, in the static constructor, from an embedded JSON resource.
 * It validates each definition and indexes it by kind and by reward id. Lookups, multipliers and
 * duration extension then read these fixed tables. Any invalid entry throws during type
 * initialization, so the first use of the class fails instead of running with a partial catalog.
 */
using System.Text.Json;

namespace TorvaRia.Shared.Data;

public sealed record BoosterDefinition(
    BoosterKind Kind,
    string Name,
    string ShortName,
    int RewardId,
    int Percent)
{
    /// <summary>
    /// Percent is validated to 1..100, so the multiplier ranges from 1.01 to 2.0; for example, 25
    /// gives 1.25.
    /// </summary>
    public float Multiplier => 1f + Percent / 100f;
}

/// <summary>
/// RewardId 9000..9999 is reserved for boosters; the ids 9001 and 9002 are
/// not accepted.
/// </summary>
public static class BoosterCatalog
{
    private static readonly Dictionary<BoosterKind, BoosterDefinition> ByKind = [];
    private static readonly Dictionary<int, BoosterDefinition> ByRewardId = [];
    private static readonly List<BoosterDefinition> AllBoosters = [];

    /// <summary>Shared ceiling per booster kind: legacy infinite rewards cannot grow forever.</summary>
    public static int MaximumSecondsPerKind { get; }

    /// <summary>Historical DAMAGE/SHIELD grant default.</summary>
    public static int DefaultSeconds { get; }
    public static IReadOnlyList<BoosterDefinition> All => AllBoosters;

    static BoosterCatalog()
    {
        // The lookup uses the manifest resource name, not a file path, so renaming or moving the
        // embedded JSON without updating this string makes loading throw.
        using var stream = typeof(BoosterCatalog).Assembly.GetManifestResourceStream("TorvaRia.SharedData.boosters.json")
            ?? throw new InvalidDataException("Missing embedded shared-data/boosters.json");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        MaximumSecondsPerKind = root.GetProperty("maximumSecondsPerKind").GetInt32();
        DefaultSeconds = root.GetProperty("defaultSeconds").GetInt32();
        // The default grant must be positive and must fit under the per-kind ceiling; otherwise a
        // single default grant would already be clamped.
        if (DefaultSeconds <= 0 || MaximumSecondsPerKind < DefaultSeconds)
            throw new InvalidDataException("Booster durations out of range");

        // Entries are added to All in JSON order, so All lists the boosters in file order.
        foreach (var entry in root.GetProperty("boosters").EnumerateArray())
        {
            var kind = ParseKind(entry.GetProperty("kind").GetString());
            int rewardId = entry.GetProperty("rewardId").GetInt32();
            int percent = entry.GetProperty("percent").GetInt32();
            if (percent is <= 0 or > 100)
                throw new InvalidDataException($"Booster {kind}: percent out of range");
            // Accepted ids lie in 9000..9999 and must not be either world cache reward id.
            if (rewardId is WorldCacheCatalog.CreditsRewardId or WorldCacheCatalog.AetheriumRewardId || rewardId < 9000 || rewardId > 9999)
                throw new InvalidDataException($"Booster {kind}: reserved reward id {rewardId}");

            var definition = new BoosterDefinition(kind,
                entry.GetProperty("name").GetString() ?? kind.ToString(),
                entry.GetProperty("short").GetString() ?? kind.ToString(),
                rewardId, percent);
            // Both kind and reward id must be unique. A repeat of either one throws, which aborts
            // loading entirely.
            if (!ByKind.TryAdd(kind, definition) || !ByRewardId.TryAdd(rewardId, definition))
                throw new InvalidDataException($"Duplicate booster: {kind}");
            AllBoosters.Add(definition);
        }
        // The catalog must define the damage, shield and experience boosters.
        foreach (var kind in new[] { BoosterKind.Damage, BoosterKind.Shield, BoosterKind.Experience })
            if (!ByKind.ContainsKey(kind)) throw new InvalidDataException($"Missing booster {kind}");
    }

    public static bool TryGet(BoosterKind kind, out BoosterDefinition booster) => ByKind.TryGetValue(kind, out booster);
    public static bool TryGetByRewardId(int rewardId, out BoosterDefinition booster) => ByRewardId.TryGetValue(rewardId, out booster);
    /// <summary>True for every reward id owned by the catalog.</summary>
    public static bool IsReward(int rewardId) => ByRewardId.ContainsKey(rewardId);
    /// <summary>
    /// Returns 1 when the booster is inactive or its kind has no catalog entry.
    /// </summary>
    public static float Multiplier(BoosterKind kind, bool active) =>
        active && ByKind.TryGetValue(kind, out var booster) ? booster.Multiplier : 1f;

    /// <summary>New remaining time after a reward: never negative, never above the per-kind ceiling.</summary>
    public static int Extend(int currentSeconds, int addedSeconds) =>
        (int)Math.Clamp((long)Math.Max(0, currentSeconds) + Math.Max(0, addedSeconds), 0, MaximumSecondsPerKind);

    /// <summary>
    /// Matching is exact and case-sensitive: "damage" or null throws.
    /// </summary>
    public static BoosterKind ParseKind(string? value) => value switch
    {
        "DAMAGE" => BoosterKind.Damage,
        "SHIELD" => BoosterKind.Shield,
        "EXPERIENCE" => BoosterKind.Experience,
        _ => throw new InvalidDataException("Unknown booster kind: " + value),
    };
}
