/*
 * Sets the rules for alien ore drops: the crate definition ids, the quantities per sector tier and
 * variant, and how a crate's contents fit into free space. Contents builds a crate's full list
 * from sector, AI pattern and variant, and takes its randomness from a caller-supplied pick. Split
 * then hands that list out in FillOrder, alloys first, and returns what fits and what remains.
 * TryGetOre and CrateIdFor map between the five per-resource crate ids and resource types. Every
 * member is static and keeps no state.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Convenzioni del drop minerario degli alieni.
/// </summary>
public static class AlienOreDrops
{
    public const int CrateId = 1100;
    public const int FerriteCrateId = 1101;
    public const int SiliciumCrateId = 1102;
    public const int CobaltCrateId = 1103;
    public const int PyroniteCrateId = 1104;
    public const int CryoniteCrateId = 1105;

    public static readonly ResourceType[] Ores = [ResourceType.Ferrite, ResourceType.Silicium, ResourceType.Cobalt];
    public static readonly ResourceType[] Alloys = [ResourceType.Pyronite, ResourceType.Cryonite];
    public static readonly ResourceType[] FillOrder = [ResourceType.Pyronite, ResourceType.Cryonite, ResourceType.Ferrite, ResourceType.Silicium, ResourceType.Cobalt];

    public const int RaidBossRawPerOre = 20;
    public const int RaidBossAlloyPerType = 5;
    public const int WorldBossRawPerOre = 40;
    public const int WorldBossAlloyPerType = 10;

    public readonly record struct OreShare(ResourceType Ore, int Quantity);

    /// <summary>
    /// Accepts the generic crate id 1100 and the five per-resource ids 1101 to 1105.
    /// </summary>
    public static bool IsOreCrate(int definitionId) => definitionId is >= CrateId and <= CrateId + 5;

    /// <summary>
    /// Divide un contenuto secondo l'ordine di riempimento: ciò che entra nello
    /// spazio libero è preso, il resto rimane nella cassa.
    /// </summary>
    public static bool Split(IReadOnlyList<OreShare> contents, int free, out List<OreShare> taken, out List<OreShare> left)
    {
        taken = [];
        left = [];
        // Null or empty contents, a non-positive quantity, a resource outside FillOrder, or a
        // repeated resource all return false with both lists empty.
        if (contents is null || contents.Count == 0) return false;
        for (var i = 0; i < contents.Count; i++)
        {
            if (contents[i].Quantity <= 0
                || Array.IndexOf(FillOrder, contents[i].Ore) < 0) return false;
            for (var j = 0; j < i; j++) if (contents[j].Ore == contents[i].Ore) return false;
        }

        var allocation = new int[contents.Count];
        // Negative free space counts as zero, so everything goes to left.
        var remaining = Math.Max(0, free);
        // Example: for Ferrite 5 and Pyronite 3 with free 6, Pyronite takes 3 first and Ferrite
        // then takes the remaining 3. This gives taken Ferrite 3, Pyronite 3, and left Ferrite 2.
        foreach (var ore in FillOrder)
            for (var i = 0; i < contents.Count && remaining > 0; i++)
            {
                if (contents[i].Ore != ore) continue;
                allocation[i] = Math.Min(contents[i].Quantity, remaining);
                remaining -= allocation[i];
            }
        // Both output lists keep the input order, not FillOrder.
        for (var i = 0; i < contents.Count; i++)
        {
            if (allocation[i] > 0) taken.Add(new OreShare(contents[i].Ore, allocation[i]));
            if (allocation[i] < contents[i].Quantity)
                left.Add(new OreShare(contents[i].Ore, contents[i].Quantity - allocation[i]));
        }
        return true;
    }

    public static bool TryGetOre(int definitionId, out ResourceType ore)
    {
        ore = definitionId switch
        {
            FerriteCrateId => ResourceType.Ferrite,
            SiliciumCrateId => ResourceType.Silicium,
            CobaltCrateId => ResourceType.Cobalt,
            PyroniteCrateId => ResourceType.Pyronite,
            CryoniteCrateId => ResourceType.Cryonite,
            _ => 0,
        };
        // Unmapped ids, including the generic crate 1100, leave ore at 0 and return false.
        return ore != 0;
    }

    public static int CrateIdFor(ResourceType ore) => ore switch
    {
        ResourceType.Ferrite => FerriteCrateId,
        ResourceType.Silicium => SiliciumCrateId,
        ResourceType.Cobalt => CobaltCrateId,
        ResourceType.Pyronite => PyroniteCrateId,
        ResourceType.Cryonite => CryoniteCrateId,
        _ => throw new ArgumentOutOfRangeException(nameof(ore)),
    };

    public static int VariantMultiplier(NpcVariant variant) => variant switch
    {
        NpcVariant.Standard => 1,
        NpcVariant.Alpha => 2,
        NpcVariant.Apex => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(variant)),
    };

    /// <summary>
    /// A sector byte whose tens digit is 1 to 3 uses its units digit as the tier. For example, 23
    /// gives 3, while 7 or 45 gives 5.
    /// </summary>
    public static int MapTier(SectorId sector) => ((byte)sector) / 10 is >= 1 and <= 3 ? (byte)sector % 10 : 5;
    /// <summary>
    /// Tier 0 is reachable, for example with sector 10, and yields the same 3 as tier 1.
    /// </summary>
    public static int RawPerOre(SectorId sector) => MapTier(sector) switch
    {
        0 or 1 => 3,
        2 => 4,
        3 => 5,
        4 => 6,
        _ => 8,
    };
    public static int AlloyChancePercent(SectorId sector) => MapTier(sector) switch
    {
        0 or 1 or 2 => 0,
        3 or 4 => 30,
        _ => 100,
    };

    /// <summary>
    /// Contenuto totale della cassa. Il chiamante fornisce l'unica fonte di
    /// imprevedibilità: pick(100) decide se cade una lega; pick(2) sceglie quale.
    /// Tutti gli ore comuni e l'eventuale lega finiscono nella stessa cassa.
    /// </summary>
    public static IReadOnlyList<OreShare> Contents(SectorId sector, NpcAiPattern ai, NpcVariant variant, Func<int, int> pick)
    {
        ArgumentNullException.ThrowIfNull(pick);
        var contents = new List<OreShare>(5);
        // I boss ricevono una quota fissa, indipendente dal settore e dalla variante.
        if (ai is NpcAiPattern.RaidBoss or NpcAiPattern.WorldBoss)
        {
            // Bosses ignore sector and variant, and never call pick.
            var worldBoss = ai == NpcAiPattern.WorldBoss;
            foreach (var ore in Ores) contents.Add(new OreShare(ore, worldBoss ? WorldBossRawPerOre : RaidBossRawPerOre));
            foreach (var alloy in Alloys) contents.Add(new OreShare(alloy, worldBoss ? WorldBossAlloyPerType : RaidBossAlloyPerType));
            return contents;
        }
        var multiplier = VariantMultiplier(variant);
        // Example: sector 23 is tier 3, giving 5 per ore, and an Alpha doubles this to 10.
        var raw = RawPerOre(sector) * multiplier;
        // Halving rounds up, so 9 becomes 5 and 1 stays 1.
        if (ai == NpcAiPattern.Passive) raw = (raw + 1) / 2;
        foreach (var ore in Ores) contents.Add(new OreShare(ore, raw));
        var chance = AlloyChancePercent(sector);
        if (chance <= 0) return contents;
        var alloyRoll = pick(100);
        // pick(100) must return 0 to 99, and an out-of-range value empties the whole crate instead
        // of being clamped.
        if (alloyRoll < 0 || alloyRoll >= 100) return [];
        // With chance 30, a roll of 0 to 29 adds an alloy, while 30 to 99 keeps only the ores.
        if (alloyRoll >= chance) return contents;
        var alloyIndex = pick(Alloys.Length);
        if (alloyIndex < 0 || alloyIndex >= Alloys.Length) return [];
        // The alloy quantity equals the variant multiplier, so Apex adds 4 of the chosen alloy.
        contents.Add(new OreShare(Alloys[alloyIndex], multiplier));
        return contents;
    }
}
