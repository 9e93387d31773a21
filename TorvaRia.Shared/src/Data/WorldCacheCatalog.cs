/*
 * Builds the world cache tables from the embedded caches.json when the class is first used: each
 * tier lists weighted rewards and the sectors it covers, and a separate encrypted tier has its own
 * sector set and open time. Sector patterns are expanded through SectorTopology, and construction
 * fails unless every known sector belongs to exactly one regular tier. Rewards are stored as
 * definition ids, with two reserved ids for currencies and booster ids taken from BoosterCatalog.
 * Callers get a sector's tier through TierFor and pass it to Roll together with two random
 * fractions to pick a reward and an amount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Minimum and Maximum bound the rolled amount inclusively, and Weight is relative to the other
/// rewards of the same tier.
/// </summary>
public sealed record WorldCacheReward(int DefinitionId, int Minimum, int Maximum, int Weight);

public sealed record WorldCacheTier(string Id, int MaximumPerSector, int RespawnSeconds, int LifetimeSeconds,
    IReadOnlyList<WorldCacheReward> Rewards)
{
    public int TotalWeight { get; } = Rewards.Sum(reward => reward.Weight);
}

public static class WorldCacheCatalog
{
    /// <summary>
    /// Currency rewards have no item definition, so these fixed ids stand for them and IsCurrency
    /// recognises them.
    /// </summary>
    public const int CreditsRewardId = 9001;
    public const int AetheriumRewardId = 9002;
    static readonly Dictionary<SectorId, WorldCacheTier> BySector = new();
    static readonly List<WorldCacheTier> AllTiers = new();
    static readonly HashSet<SectorId> EncryptedSectors = new();
    public static IReadOnlyList<WorldCacheTier> Tiers => AllTiers;
    public static WorldCacheTier EncryptedTier { get; }
    public static int EncryptedOpenMilliseconds { get; }

    /// <summary>
    /// Every validation failure throws, which makes the type unusable for the rest of the process.
    /// </summary>
    static WorldCacheCatalog()
    {
        using var stream = typeof(WorldCacheCatalog).Assembly.GetManifestResourceStream("TorvaRia.SharedData.caches.json")
            ?? throw new InvalidDataException("Missing embedded shared-data/caches.json");
        using var document = JsonDocument.Parse(stream);
        foreach (var element in document.RootElement.GetProperty("tiers").EnumerateArray())
        {
            var rewards = ReadRewards(element);
            var tier = new WorldCacheTier(element.GetProperty("id").GetString()
                ?? throw new InvalidDataException("Cache tier without id"), Positive(element.GetProperty("maximumPerSector")),
                Positive(element.GetProperty("respawnSeconds")), Positive(element.GetProperty("lifetimeSeconds")), rewards);
            AllTiers.Add(tier);
            foreach (var pattern in element.GetProperty("sectors").EnumerateArray())
                foreach (var sector in Matching(pattern.GetString()))
                    if (!BySector.TryAdd(sector, tier)) throw new InvalidDataException($"Sector {SectorTopology.Label(sector)} in two cache tiers");
        }
        // Completeness check: every sector in SectorTopology.All needs a regular tier.
        foreach (var sector in SectorTopology.All)
            if (!BySector.ContainsKey(sector)) throw new InvalidDataException($"Sector {SectorTopology.Label(sector)} without cache tier");
        var encryptedElement = document.RootElement.GetProperty("encrypted");
        EncryptedTier = new WorldCacheTier("encrypted", Positive(encryptedElement.GetProperty("maximumPerSector")),
            Positive(encryptedElement.GetProperty("respawnSeconds")), Positive(encryptedElement.GetProperty("lifetimeSeconds")),
            ReadRewards(encryptedElement));
        EncryptedOpenMilliseconds = Positive(encryptedElement.GetProperty("openSeconds")) * 1_000;
        foreach (var pattern in encryptedElement.GetProperty("sectors").EnumerateArray())
            foreach (var sector in Matching(pattern.GetString()))
                EncryptedSectors.Add(sector);
        // The encrypted tier needs at least one sector and at most 16 caches per sector.
        if (EncryptedSectors.Count == 0 || EncryptedTier.MaximumPerSector > 16)
            throw new InvalidDataException("Encrypted caches out of range");
    }

    static List<WorldCacheReward> ReadRewards(JsonElement tier)
    {
        var rewards = new List<WorldCacheReward>();
        foreach (var element in tier.GetProperty("rewards").EnumerateArray())
        {
            // The reward kind string selects the id: the two currencies map to the reserved ids, a
            // booster maps to its BoosterCatalog reward id, and an item uses its own positive
            // definitionId.
            int item = element.GetProperty("reward").GetString() switch
            {
                "credits" => CreditsRewardId,
                "aetherium" => AetheriumRewardId,
                "booster" => BoosterCatalog.TryGet(BoosterCatalog.ParseKind(element.GetProperty("booster").GetString()), out var booster)
                    ? booster.RewardId : throw new InvalidDataException("Unknown cache booster"),
                "item" => Positive(element.GetProperty("definitionId")),
                string kind => throw new InvalidDataException("Unknown cache reward: " + kind),
                null => throw new InvalidDataException("Cache reward without kind"),
            };
            // Ids 1001 to 1003 and ore crates are rejected because they come from another reward
            // source.
            if (item is >= 1001 and <= 1003 ||
                AlienOreDrops.IsOreCrate(item))
                throw new InvalidDataException($"Cache reward {item} is reserved to another source");
            int minimum = Positive(element.GetProperty("min"));
            int maximum = Positive(element.GetProperty("max"));
            if (maximum < minimum) throw new InvalidDataException("Cache reward max below min");
            // A booster amount is read as minutes, so max times 60 must not exceed the per-kind
            // seconds cap.
            if (BoosterCatalog.IsReward(item) && maximum * 60 > BoosterCatalog.MaximumSecondsPerKind)
                throw new InvalidDataException("Cache booster above the cap");
            rewards.Add(new(item, minimum, maximum, Positive(element.GetProperty("weight"))));
        }
        if (rewards.Count == 0) throw new InvalidDataException("Cache tier without rewards");
        return rewards;
    }

    /// <summary>
    /// Every sector in SectorTopology.All is guaranteed a tier, so this throws only for sectors
    /// outside that set.
    /// </summary>
    public static WorldCacheTier TierFor(SectorId sector)
        => BySector.TryGetValue(sector, out var tier) ? tier : throw new ArgumentOutOfRangeException(nameof(sector));

    public static bool IsCurrency(int definitionId) => definitionId is CreditsRewardId or AetheriumRewardId;
    public static bool IsBooster(int definitionId) => BoosterCatalog.IsReward(definitionId);
    public static bool HasEncryptedCaches(SectorId sector) => EncryptedSectors.Contains(sector);

    /// <summary>
    /// Pick and amount are fractions that are clamped to just below 1. This keeps the scaled pick
    /// below TotalWeight and the rolled amount within Maximum. For weights 3 and 1 (total 4) with
    /// pick 0.8, the offset is 3: it skips the first reward (3 &lt; 3 fails), drops to 0 and
    /// selects the second. For min 5 and max 10 the span is 6, so amount 0.5 gives 5 + 3 = 8.
    /// </summary>
    public static (int Definition, int Amount) Roll(WorldCacheTier tier, double pick, double amount)
    {
        ArgumentNullException.ThrowIfNull(tier);
        pick = Math.Clamp(pick, 0, Math.BitDecrement(1));
        amount = Math.Clamp(amount, 0, Math.BitDecrement(1));
        var offset = (int)(pick * tier.TotalWeight);
        var selectedTemplate = tier.Rewards[^1];
        foreach (var reward in tier.Rewards)
        {
            if (offset < reward.Weight) { selectedTemplate = reward; break; }
            offset -= reward.Weight;
        }
        int span = selectedTemplate.Maximum - selectedTemplate.Minimum + 1;
        return (selectedTemplate.DefinitionId, selectedTemplate.Minimum + (int)(amount * span));
    }

    /// <summary>
    /// Patterns have the form chain-index: "x" expands to chains 1, 2 and 3, "N" to chain 9, and a
    /// number to that single chain, so "x-4" yields three sectors. The method is a lazy iterator,
    /// so its exceptions are thrown while the constructor enumerates it.
    /// </summary>
    static IEnumerable<SectorId> Matching(string? pattern)
    {
        var fields = (pattern ?? string.Empty).Split('-');
        if (fields.Length != 2 || !int.TryParse(fields[1], out int index))
            throw new InvalidDataException("Invalid cache sector: " + pattern);
        int[] chains = fields[0] switch { "x" => new[] { 1, 2, 3 }, "N" => new[] { 9 },
            _ when int.TryParse(fields[0], out int one) => new[] { one },
            _ => throw new InvalidDataException("Invalid cache sector: " + pattern) };
        foreach (int chain in chains)
        {
            var sector = SectorTopology.Sector(chain, index);
            // Unknown sectors and rift slots cannot hold world caches.
            if (!SectorTopology.IsKnown(sector) || SectorTopology.IsRiftSlot(sector))
                throw new InvalidDataException("Unknown cache sector: " + pattern);
            yield return sector;
        }
    }
    /// <summary>
    /// Zero and negative values are rejected, and GetInt32 itself throws for values that are not
    /// integers.
    /// </summary>
    static int Positive(JsonElement value)
    {
        int result = value.GetInt32();
        return result > 0 ? result : throw new InvalidDataException("Expected a positive cache value");
    }
}
