/*
 * Builds an in-memory NPC bestiary once, in the static constructor, from the shared data document.
 * It also loads per-variant stat, reward and damage multipliers, plus optional "population alpha"
 * spawn settings. Every value is range-checked, and any bad, missing or repeated entry throws
 * InvalidDataException, which fails type initialization. Variants are read first, then species,
 * then population-alpha data, because the last step checks its species ids against the
 * already-filled ById. Queries compare an NPC's sector patterns such as "2-3", "x-3" or "N-3" with
 * a SectorId, read as chain = value / 10 and index = value % 10.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Catalog-validated ranges: Hull is above 0, Absorption lies in [0,1], and the other floats and
/// every reward are at least 0. Each Sectors entry is a chain-index pattern matched by
/// MatchesSector.
/// </summary>
public sealed record NpcSpecies(string Id, ushort NetworkId, string Name, string Faction, NpcAiPattern Ai,
    float Hull, float Shield, float Absorption, float Speed, float DamagePerSecond, float Range,
    long RewardSolaris, long RewardAetherium, long RewardExperience, long RewardVoidShards,
    IReadOnlyList<string> Sectors);

public static class NpcCatalog
{
    /// <summary>
    /// Ordinal comparison, so ids match case-sensitively and byte for byte.
    /// </summary>
    private static readonly Dictionary<string, NpcSpecies> ById = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Second index over the same species objects, used for lookups by the numeric id.
    /// </summary>
    private static readonly Dictionary<ushort, NpcSpecies> ByNetworkId = new();

    static NpcCatalog()
    {
        var doc = SharedDataCatalog.Current.Npcs;
        foreach (var property in doc.GetProperty("variantMultipliers").EnumerateObject())
        {
            // Only these three names are accepted. With the count check below, all three variants
            // are therefore guaranteed to have multipliers.
            var variant = property.Name switch
            {
                "STANDARD" => NpcVariant.Standard, "ALPHA" => NpcVariant.Alpha, "APEX" => NpcVariant.Apex,
                _ => throw new InvalidDataException("Unknown NPC variant: " + property.Name)
            };
            // All three multipliers must be finite and above 0. A repeated variant name overwrites
            // the earlier entry and leaves the count short.
            Variants[variant] = (Positive(property.Value.GetProperty("statMult")), Positive(property.Value.GetProperty("rewardMult")));
            DamageVariants[variant] = Positive(property.Value.GetProperty("dpsMult"));
        }
        if (Variants.Count != 3 || DamageVariants.Count != 3) throw new InvalidDataException("Missing NPC variant multipliers");
        foreach (var npc in doc.GetProperty("npcs").EnumerateArray())
        {
            var rewards = npc.GetProperty("rewards");
            var sectors = new List<string>();
            // Stored exactly as written; pattern syntax is only checked when MatchesSector runs.
            foreach (var sector in npc.GetProperty("sectors").EnumerateArray()) sectors.Add(sector.GetString() ?? throw new InvalidDataException("Empty NPC sector"));
            var species = new NpcSpecies(
                npc.GetProperty("id").GetString() ?? throw new InvalidDataException("NPC without id"),
                NetworkId(npc.GetProperty("networkId")),
                npc.GetProperty("name").GetString() ?? throw new InvalidDataException("NPC without name"),
                npc.GetProperty("faction").GetString() ?? throw new InvalidDataException("NPC without faction"),
                ParsePattern(npc.GetProperty("ai").GetString()),
                Positive(npc.GetProperty("hp")), Nonnegative(npc.GetProperty("shield")), Fraction(npc.GetProperty("absorption")),
                Nonnegative(npc.GetProperty("speed")), Nonnegative(npc.GetProperty("dps")), Nonnegative(npc.GetProperty("range")),
                Nonnegative64(rewards.GetProperty("solaris")), Nonnegative64(rewards.GetProperty("aetherium")),
                Nonnegative64(rewards.GetProperty("xp")), Nonnegative64(rewards.GetProperty("voidShards")), sectors);
            // A clash on either the string id or the network id aborts loading, and both cases
            // report the string id.
            if (!ById.TryAdd(species.Id, species) || !ByNetworkId.TryAdd(species.NetworkId, species)) throw new InvalidDataException("Duplicate NPC ID: " + species.Id);
        }
        // Later lookups can rely on at least one species existing.
        if (ById.Count == 0) throw new InvalidDataException("Empty NPC bestiary");
        // Must run after the species loop, since population-alpha species are checked against
        // ById.
        ReadPopulationAlpha(doc);
    }

    /// <summary>
    /// Enumerates ById, so each species appears exactly once.
    /// </summary>
    public static IReadOnlyCollection<NpcSpecies> All => ById.Values;

    public static IReadOnlyList<NpcSpecies> SpeciesFor(Packets.SectorId sector)
    {
        var result = new List<NpcSpecies>();
        // Example: sector value 23 gives chain 2 and index 3.
        int chain = (int)sector / 10, index = (int)sector % 10;
        foreach (var species in All)
        {
            foreach (string pattern in species.Sectors)
            {
                if (!MatchesSector(pattern, chain, index)) continue;
                result.Add(species);
                // Stops after the first matching pattern, so a species with several matching
                // patterns is still added only once.
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Pattern "chain-index". The index must equal the sector's index; "x" matches chains 1–3, "N"
    /// matches chain 9, and any other part must parse to the exact chain. For example, "x-3"
    /// matches sector 23 but not 43.
    /// </summary>
    private static bool MatchesSector(string pattern, int chain, int index)
    {
        var parts = pattern.Split('-');
        if (parts.Length != 2 || !int.TryParse(parts[1], out int sectorIndex) || sectorIndex != index) return false;
        return parts[0] switch
        {
            "x" => chain is >= 1 and <= 3,
            "N" => chain == 9,
            _ => int.TryParse(parts[0], out int sectorChain) && sectorChain == chain,
        };
    }

    /// <summary>
    /// Remains 0, like the two settings below, when the document has no populationAlpha block.
    /// </summary>
    public static float PopulationAlphaChance { get; private set; }
    public static int PopulationAlphaMaxPerSector { get; private set; }
    public static int PopulationAlphaLifetimeSeconds { get; private set; }

    /// <summary>
    /// Builds a new list on each access, sorted by NetworkId for a stable order.
    /// </summary>
    public static IReadOnlyList<NpcSpecies> PopulationAlphaCandidates =>
        All.Where(s => PopulationAlphaSpecies.Contains(s.Id)).OrderBy(s => s.NetworkId).ToList();

    public static IReadOnlyList<string> PopulationAlphaMapPatterns => PopulationAlphaMaps;

    /// <summary>
    /// True only if the species is a listed population-alpha species, has a pattern matching this
    /// sector, and the sector also matches one of the population-alpha map patterns.
    /// </summary>
    public static bool AllowsPopulationAlpha(Packets.SectorId sector, string? speciesId)
    {
        if (string.IsNullOrEmpty(speciesId) || !PopulationAlphaSpecies.Contains(speciesId) ||
            !ById.TryGetValue(speciesId, out var species)) return false;
        int chain = (int)sector / 10, index = (int)sector % 10;
        bool spawnsHere = false;
        // The OR accumulates across every pattern, so any single match is enough.
        foreach (string pattern in species.Sectors) spawnsHere |= MatchesSector(pattern, chain, index);
        if (!spawnsHere) return false;
        foreach (string pattern in PopulationAlphaMaps) if (MatchesSector(pattern, chain, index)) return true;
        return false;
    }

    private static void ReadPopulationAlpha(System.Text.Json.JsonElement root)
    {
        // The whole block is optional. Without it the species set and map list stay empty, and
        // AllowsPopulationAlpha always returns false.
        if (!root.TryGetProperty("populationAlpha", out var alpha)) return;
        float chance = alpha.GetProperty("chance").GetSingle();
        if (!float.IsFinite(chance) || chance < 0 || chance > 1) throw new InvalidDataException("populationAlpha.chance outside [0,1]");
        int maxPerSector = alpha.GetProperty("maxPerSector").GetInt32();
        if (maxPerSector < 0) throw new InvalidDataException("populationAlpha.maxPerSector below 0");
        int lifetimeSeconds = alpha.GetProperty("lifetimeSeconds").GetInt32();
        if (lifetimeSeconds <= 0) throw new InvalidDataException("populationAlpha.lifetimeSeconds not positive");
        foreach (var element in alpha.GetProperty("species").EnumerateArray())
        {
            string id = element.GetString() ?? "";
            // HashSet.Add returns false on a repeat, so duplicates and unknown ids fail the same
            // way.
            if (!ById.ContainsKey(id) || !PopulationAlphaSpecies.Add(id)) throw new InvalidDataException("populationAlpha: unknown or repeated species " + id);
        }
        foreach (var element in alpha.GetProperty("maps").EnumerateArray())
        {
            string pattern = element.GetString() ?? "";
            string[] parts = pattern.Split('-');
            // Requires an index of 1–9, and a chain part that is "x", "N" or an integer.
            if (parts.Length != 2 || !int.TryParse(parts[1], out int index) || index is < 1 or > 9 ||
                (parts[0] is not ("x" or "N") && !int.TryParse(parts[0], out int chain)))
                throw new InvalidDataException("populationAlpha: invalid map " + pattern);
            PopulationAlphaMaps.Add(pattern);
        }
        // Assigned only after every check has passed.
        PopulationAlphaChance = chance;
        PopulationAlphaMaxPerSector = maxPerSector;
        PopulationAlphaLifetimeSeconds = lifetimeSeconds;
    }

    /// <summary>
    /// The null-forgiving out gives null when the id is absent, so callers must check the return
    /// value.
    /// </summary>
    public static bool TryGetByNetworkId(ushort networkId, out NpcSpecies species) => ByNetworkId.TryGetValue(networkId, out species!);
    public static bool TryGet(string? speciesId, out NpcSpecies species)
    {
        // Null or empty ids are rejected before the dictionary lookup.
        if (string.IsNullOrEmpty(speciesId)) { species = null!; return false; }
        return ById.TryGetValue(speciesId, out species!);
    }

    /// <summary>
    /// These field initializers run before the static constructor body, so the constructor can fill
    /// them.
    /// </summary>
    private static readonly Dictionary<NpcVariant, (float Stat, float Reward)> Variants = new();
    private static readonly Dictionary<NpcVariant, float> DamageVariants = new();
    private static readonly HashSet<string> PopulationAlphaSpecies = new(System.StringComparer.Ordinal);
    private static readonly List<string> PopulationAlphaMaps = [];

    /// <summary>
    /// After loading, all three variants are present; the throw only covers enum values outside
    /// those three.
    /// </summary>
    public static (float Stat, float Reward) Multipliers(NpcVariant variant) =>
        Variants.TryGetValue(variant, out var multipliers) ? multipliers : throw new ArgumentOutOfRangeException(nameof(variant));
    public static float DamageMultiplier(NpcVariant variant) =>
        DamageVariants.TryGetValue(variant, out var multiplier) ? multiplier : throw new ArgumentOutOfRangeException(nameof(variant));

    /// <summary>
    /// Any AI string not listed here, including null, throws and stops the load.
    /// </summary>
    private static NpcAiPattern ParsePattern(string? value) => value switch
    {
        "PASSIVE" => NpcAiPattern.Passive, "AGGRESSIVE" => NpcAiPattern.Aggressive,
        "FLEE_LOW_HP" => NpcAiPattern.FleeLowHp, "SPAWNER_HIVE" => NpcAiPattern.SpawnerHive,
        "GUARD_PARENT" => NpcAiPattern.GuardParent, "DEBUFF_SLOW" => NpcAiPattern.DebuffSlow,
        "RAID_BOSS" => NpcAiPattern.RaidBoss, "WORLD_BOSS" => NpcAiPattern.WorldBoss,
        "FACTION_BOSS" => NpcAiPattern.FactionBoss, "SPACEBALL" => NpcAiPattern.Spaceball,
        _ => throw new InvalidDataException("Unknown NPC ai pattern: " + value)
    };

    /// <summary>
    /// Allows 1 through 65535. A value of 0 is rejected, as is anything too large for a ushort.
    /// </summary>
    private static ushort NetworkId(System.Text.Json.JsonElement value)
    {
        int id = value.GetInt32();
        if (id <= 0 || id > ushort.MaxValue) throw new InvalidDataException("Expected a positive NPC networkId");
        return (ushort)id;
    }

    /// <summary>
    /// Infinity and NaN are rejected as well as zero and negatives.
    /// </summary>
    private static float Positive(System.Text.Json.JsonElement value)
    {
        float result = value.GetSingle();
        if (!float.IsFinite(result) || result <= 0) throw new InvalidDataException("Expected a positive NPC value");
        return result;
    }

    private static float Nonnegative(System.Text.Json.JsonElement value)
    {
        float result = value.GetSingle();
        if (!float.IsFinite(result) || result < 0) throw new InvalidDataException("Expected a nonnegative NPC value");
        return result;
    }

    /// <summary>
    /// Absorption must lie between 0 and 1, both ends included.
    /// </summary>
    private static float Fraction(System.Text.Json.JsonElement value)
    {
        float result = value.GetSingle();
        if (!float.IsFinite(result) || result < 0 || result > 1) throw new InvalidDataException("Expected an NPC absorption in [0,1]");
        return result;
    }

    /// <summary>
    /// Rewards are read as 64-bit integers; only negative values are rejected.
    /// </summary>
    private static long Nonnegative64(System.Text.Json.JsonElement value)
    {
        long result = value.GetInt64();
        if (result < 0) throw new InvalidDataException("Expected a nonnegative NPC reward");
        return result;
    }
}
