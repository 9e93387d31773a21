/*
 * Resolves a ship's combat stats from a loadout by looking up the ship, the array and each
 * equipment item in the shared JSON catalog. It checks slot counts and upgrade levels, then sums
 * weapon damage, shield and speed from hull slots and wing pods. Modifiers are applied in a fixed
 * order: the core chip set bonus, array modifiers, solar lance crit, foundry refinement, and
 * finally boosters. An unknown id, an over-full slot list or a non-finite or out-of-range result
 * makes the Try methods return false with default outputs. TryMaximumShield builds an upper bound
 * by taking the best catalog value of each shield factor independently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Deterministic combat envelope resolution. This calculator recomputes from shared data and
/// explicit equipment tokens, so a hull/array configuration that refers to an unknown item or
/// exceeds its slots is rejected.
/// </summary>
public static class StatCalculator
{
    public const int HeavyLaserBeamTier = 3;

    /// <summary>
    /// UpgradeLevel defaults to 1, which makes Upgrade return exactly 1, so the item adds no
    /// upgrade bonus; each level is checked against the definition's maxUpgradeLevel.
    /// </summary>
    public readonly record struct Item(string Id, int UpgradeLevel = 1);

    /// <summary>
    /// Level indexes the catalog's pod bonus tables as Level - 1, and Weapons and Generators
    /// together share one slotsPerPod limit.
    /// </summary>
    public sealed record WingPod(
        int Level,
        string? CoreChip,
        IReadOnlyList<Item> Weapons,
        IReadOnlyList<Item> Generators);

    public sealed record Configuration(
        IReadOnlyList<Item> Weapons,
        IReadOnlyList<Item> Generators,
        IReadOnlyList<WingPod> WingPods,
        string ArrayId = "standard_array");

    public sealed record Loadout(
        int ActiveConfiguration,
        Configuration Config1,
        Configuration Config2,
        RefinementGrade EngineRefinement = RefinementGrade.None,
        RefinementGrade ShieldRefinement = RefinementGrade.None,
        RefinementGrade WeaponRefinement = RefinementGrade.None,
        bool DamageBooster = false,
        bool ShieldBooster = false);

    public readonly record struct Stats(
        float MaxHp,
        float Speed,
        float MaxShield,
        float WeaponDamage,
        float CritChance,
        int WeaponSlots,
        int GeneratorSlots,
        float ShieldAbsorption,
        float ShieldPenetration);

    /// <summary>
    /// Returns false with default stats on any invalid input instead of throwing for unknown ids or
    /// bad levels.
    /// </summary>
    public static bool TryCalculate(string shipId, Loadout? loadout, out Stats stats)
    {
        stats = default;
        if (string.IsNullOrWhiteSpace(shipId) || loadout is null || loadout.ActiveConfiguration is not (1 or 2)) return false;
        // Only the configuration chosen by ActiveConfiguration is validated; the other one may be
        // null or invalid without affecting the result.
        var configuration = loadout.ActiveConfiguration == 1 ? loadout.Config1 : loadout.Config2;
        if (configuration is null || configuration.Weapons is null || configuration.Generators is null || configuration.WingPods is null ||
            string.IsNullOrWhiteSpace(configuration.ArrayId)) return false;
        var catalog = SharedDataCatalog.Current;
        // The configured array id must itself exist, but the catalog row used for modifiers is the
        // one found under ArrayCatalog.EffectiveId for this id and pod count.
        if (!TryFind(catalog.Ships, shipId, out var ship) || !ArrayCatalog.Exists(configuration.ArrayId) ||
            !TryFind(catalog.Arrays.GetProperty("arrays"), ArrayCatalog.EffectiveId(configuration.ArrayId, configuration.WingPods.Count), out var array)) return false;

        var weaponSlots = ship.GetProperty("weaponSlots").GetInt32();
        var generatorSlots = ship.GetProperty("generatorSlots").GetInt32();
        var podConfig = catalog.Arrays.GetProperty("wingPodConfig");
        if (configuration.Weapons.Count > weaponSlots || configuration.Generators.Count > generatorSlots ||
            configuration.WingPods.Count > podConfig.GetProperty("maxTotalPods").GetInt32()) return false;

        float weaponDamage = 0, shield = 0, wingPodWeaponDamage = 0, wingPodShield = 0, shipSpeedBonus = 0;
        // Absorption is not summed: it starts at the catalog base and keeps the highest value
        // offered by any generator.
        float shieldAbsorption = catalog.ShieldBaseAbsorption;
        int solarLanceCount = 0;

        foreach (var item in configuration.Weapons)
        {
            if (!TryWeapon(catalog.Equipment, item, out var damage)) return false;
            weaponDamage += damage;
            // Solar lances are counted across hull and pod weapons together to drive the crit
            // chance below.
            if (item.Id == "solar_lance") solarLanceCount++;
        }
        foreach (var item in configuration.Generators)
        {
            if (!TryGenerator(catalog.Equipment, item, out var sh, out var spd, out var absorption)) return false;
            shield += sh;
            shipSpeedBonus += spd;
            shieldAbsorption = Math.Max(shieldAbsorption, absorption);
        }

        foreach (var pod in configuration.WingPods)
        {
            if (pod is null || pod.Level < 1 || pod.Level > podConfig.GetProperty("maxPodLevel").GetInt32() ||
                pod.Weapons is null || pod.Generators is null ||
                pod.Weapons.Count + pod.Generators.Count > podConfig.GetProperty("slotsPerPod").GetInt32()) return false;
            foreach (var item in pod.Weapons)
            {
                if (!TryWeapon(catalog.Equipment, item, out var damage)) return false;
                // Pod weapons get the pod level bonus; for example, base damage 100 at a level
                // whose bonus is 0.1 contributes 110.
                wingPodWeaponDamage += damage * (1 + catalog.PodWeaponBonusByLevel[pod.Level - 1]);
                if (item.Id == "solar_lance") solarLanceCount++;
            }
            foreach (var item in pod.Generators)
            {
                if (!TryGenerator(catalog.Equipment, item, out var sh, out var spd, out var absorption)) return false;
                wingPodShield += sh * (1 + catalog.PodShieldBonusByLevel[pod.Level - 1]);
                // Speed from pod generators is added unscaled, unlike pod shield and pod damage.
                shipSpeedBonus += spd;
                shieldAbsorption = Math.Max(shieldAbsorption, absorption);
            }
        }

        float maxHp = ship.GetProperty("baseHp").GetSingle();
        float speed = ship.GetProperty("baseSpeed").GetSingle() + shipSpeedBonus;
        float maxShield = ship.TryGetProperty("baseShield", out var baseShield) ? baseShield.GetSingle() : 0;
        float totalWeaponDamage = weaponDamage + wingPodWeaponDamage;
        float totalShield = maxShield + shield + wingPodShield;

        // The set bonus needs the pod count to equal maxTotalPods and every pod to carry the same
        // non-empty chip; a full set whose chip has no catalog entry fails the whole calculation.
        if (configuration.WingPods.Count == podConfig.GetProperty("maxTotalPods").GetInt32() && configuration.WingPods.Count > 0)
        {
            var chip = configuration.WingPods[0].CoreChip;
            if (!string.IsNullOrEmpty(chip) && configuration.WingPods.All(p => p.CoreChip == chip))
            {
                var setBonus = catalog.Arrays.GetProperty("coreChipsSetBonus10");
                if (!setBonus.TryGetProperty(chip, out var bonus)) return false;
                totalWeaponDamage *= 1 + bonus.GetProperty("weaponDamageMod").GetSingle();
                maxHp *= 1 + bonus.GetProperty("hpMod").GetSingle();
                // guardian_chip scales only the pod shield, while other chips scale the full
                // total. With base 100, hull generators 200, pods 300 and shieldMod 0.2, guardian
                // gives 100 + 200 + 360 = 660, and any other chip gives 600 × 1.2 = 720.
                if (chip == "guardian_chip")
                    totalShield = maxShield + shield + wingPodShield * (1 + bonus.GetProperty("shieldMod").GetSingle());
                else
                    totalShield *= 1 + bonus.GetProperty("shieldMod").GetSingle();
            }
        }

        maxHp *= 1 + array.GetProperty("hpMod").GetSingle();
        totalShield *= 1 + array.GetProperty("shdMod").GetSingle();
        totalWeaponDamage *= 1 + array.GetProperty("dmgMod").GetSingle();
        speed *= 1 + array.GetProperty("spdMod").GetSingle();
        var hardSpeedCap = catalog.Constants.GetProperty("HARD_SPEED_CAP").GetSingle();
        // Speed is clamped here and again after the engine refinement, so the refinement can never
        // push it past the hard cap.
        speed = Math.Clamp(speed, 0, hardSpeedCap);
        shieldAbsorption = Math.Clamp(shieldAbsorption + array.GetProperty("shdAbsorbBonus").GetSingle(), 0, catalog.MaxShieldAbsorption);
        var shieldPenetration = Math.Clamp(array.GetProperty("shdPenBonus").GetSingle(), 0, 1);
        float critChance = 0;
        // Crit is 0 without solar lances; otherwise it is the count times critChancePerWeapon,
        // capped at maxCritChance. For example, 3 lances at 0.05 each with a cap of 0.1 give 0.1.
        if (solarLanceCount > 0 && TryFind(catalog.Equipment.GetProperty("weapons"), "solar_lance", out var lance))
        {
            var special = lance.GetProperty("special");
            critChance = Math.Min(
                special.GetProperty("maxCritChance").GetSingle(),
                solarLanceCount * special.GetProperty("critChancePerWeapon").GetSingle());
        }
        // A refinement grade that has no modifier for its piece rejects the loadout; None always
        // maps to a multiplier of 1.
        if (!TryPieceMultiplier(loadout.EngineRefinement, RefinementPiece.Engines, out var engineMultiplier) ||
            !TryPieceMultiplier(loadout.ShieldRefinement, RefinementPiece.Shields, out var shieldRefinementMultiplier) ||
            !TryPieceMultiplier(loadout.WeaponRefinement, RefinementPiece.Weapons, out var weaponRefinementMultiplier))
            return false;
        speed = Math.Clamp(speed * engineMultiplier, 0, hardSpeedCap);
        totalShield *= shieldRefinementMultiplier;
        totalWeaponDamage *= weaponRefinementMultiplier;
        totalWeaponDamage *= BoosterCatalog.Multiplier(BoosterKind.Damage, loadout.DamageBooster);
        totalShield *= BoosterCatalog.Multiplier(BoosterKind.Shield, loadout.ShieldBooster);
        // Final sanity check: HP and speed must be strictly positive, while shield and damage may
        // be zero but not negative; NaN or infinity anywhere fails.
        if (!float.IsFinite(maxHp) || maxHp <= 0 || !float.IsFinite(totalShield) || totalShield < 0 ||
            !float.IsFinite(totalWeaponDamage) || totalWeaponDamage < 0 || !float.IsFinite(speed) || speed <= 0 ||
            !float.IsFinite(shieldAbsorption) || !float.IsFinite(shieldPenetration)) return false;
        stats = new Stats(maxHp, speed, totalShield, totalWeaponDamage, critChance, weaponSlots, generatorSlots, shieldAbsorption, shieldPenetration);
        return true;
    }

    /// <summary>
    /// Computes a shield upper bound for the ship by assuming every factor takes its best catalog
    /// value at once, even where no real loadout could combine them.
    /// </summary>
    public static bool TryMaximumShield(string shipId, out float ceiling)
    {
        ceiling = 0;
        var catalog = SharedDataCatalog.Current;
        if (string.IsNullOrWhiteSpace(shipId) || !TryFind(catalog.Ships, shipId, out var ship)) return false;
        var pod = catalog.Arrays.GetProperty("wingPodConfig");
        // Every hull generator slot and every slot of a full set of pods is counted as if it held
        // the strongest shield generator.
        int generatorSlots = ship.GetProperty("generatorSlots").GetInt32() + pod.GetProperty("maxTotalPods").GetInt32() * pod.GetProperty("slotsPerPod").GetInt32();
        float baseShield = ship.TryGetProperty("baseShield", out var value) ? value.GetSingle() : 0;
        float generatorUnit = 0;
        foreach (var item in catalog.Equipment.GetProperty("generators").EnumerateArray())
            if (item.TryGetProperty("baseShield", out var shield))
                generatorUnit = Math.Max(generatorUnit, shield.GetSingle() * Upgrade(item.GetProperty("maxUpgradeLevel").GetInt32()));
        float setBonus = 0;
        foreach (var chip in catalog.Arrays.GetProperty("coreChipsSetBonus10").EnumerateObject())
            setBonus = Math.Max(setBonus, chip.Value.GetProperty("shieldMod").GetSingle());
        float array = 0;
        foreach (var item in catalog.Arrays.GetProperty("arrays").EnumerateArray())
            array = Math.Max(array, item.GetProperty("shdMod").GetSingle());
        float refinement = 0;
        // Entries of foundryRefinement that are not objects or lack shieldMod are ignored, so
        // refinement stays 0 if none qualify.
        foreach (var grade in catalog.Arrays.GetProperty("foundryRefinement").EnumerateObject())
            if (grade.Value.ValueKind == JsonValueKind.Object && grade.Value.TryGetProperty("shieldMod", out var modifier))
                refinement = Math.Max(refinement, modifier.GetSingle());
        // The booster multiplier is taken as if the shield booster were active, matching the last
        // factor TryCalculate can apply.
        ceiling = (baseShield + generatorSlots * generatorUnit * (1 + catalog.PodShieldBonusByLevel.Max())) *
            (1 + setBonus) * (1 + array) * (1 + refinement) * BoosterCatalog.Multiplier(BoosterKind.Shield, true);
        // Fails if the product is non-finite or falls below the ship's base shield, as could
        // happen if the catalog held negative modifiers.
        return float.IsFinite(ceiling) && ceiling >= baseShield;
    }

    private static bool TryPieceMultiplier(RefinementGrade grade, RefinementPiece piece, out float multiplier)
    {
        multiplier = 1;
        // None is handled before the lookup, so it never depends on FoundryRefinement having an
        // entry for it.
        if (grade == RefinementGrade.None) return true;
        if (!FoundryRefinement.TryModifier(grade, piece, out var bonus)) return false;
        multiplier = 1 + bonus;
        return true;
    }

    public static bool TryWeaponTier(string id, out int tier)
    {
        tier = 0;
        if (!TryFind(SharedDataCatalog.Current.Equipment.GetProperty("weapons"), id, out var item) ||
            !item.TryGetProperty("tier", out var value)) return false;
        tier = value.GetInt32();
        // A weapon whose tier is zero or negative is treated as lacking a tier.
        return tier > 0;
    }

    private static bool TryWeapon(JsonElement equipment, Item item, out float damage)
    {
        damage = 0;
        if (!TryFind(equipment.GetProperty("weapons"), item.Id, out var definition) || !ValidLevel(item, definition)) return false;
        damage = definition.GetProperty("baseDamage").GetSingle() * Upgrade(item.UpgradeLevel);
        return true;
    }

    private static bool TryGenerator(JsonElement equipment, Item item, out float shield, out float speed, out float absorption)
    {
        // A generator is either a shield or a speed generator: baseShield takes precedence when
        // both are present, and absorption is read only for shield generators.
        shield = speed = 0; absorption = 0;
        if (!TryFind(equipment.GetProperty("generators"), item.Id, out var definition) || !ValidLevel(item, definition)) return false;
        if (definition.TryGetProperty("baseShield", out var baseShield))
        {
            shield = baseShield.GetSingle() * Upgrade(item.UpgradeLevel);
            if (definition.TryGetProperty("absorption", out var value)) absorption = value.GetSingle();
        }
        else if (definition.TryGetProperty("speedBonus", out var bonus)) speed = bonus.GetSingle() * Upgrade(item.UpgradeLevel);
        else return false;
        // A shield generator whose absorption lies outside 0 to 1 invalidates the loadout even
        // though its id and level are valid.
        return absorption is >= 0 and <= 1;
    }

    /// <summary>
    /// Linear in level: with a per-level bonus of 0.1, level 3 gives 1 + 2 × 0.1 = 1.2. Level 1
    /// always gives 1.
    /// </summary>
    public static float Upgrade(int level) => 1 + (level - 1) * SharedDataCatalog.Current.UpgradeBonusPerLevel;
    private static bool ValidLevel(Item item, JsonElement definition) => item.UpgradeLevel >= 1 && item.UpgradeLevel <= definition.GetProperty("maxUpgradeLevel").GetInt32();
    private static bool TryFind(JsonElement array, string id, out JsonElement match)
    {
        // Returns the first element whose id matches by exact string comparison, so later
        // duplicates in the catalog are never reached.
        foreach (var value in array.EnumerateArray()) if (value.GetProperty("id").GetString() == id) { match = value; return true; }
        match = default; return false;
    }
}
