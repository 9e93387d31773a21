/*
 * Loads five JSON catalogs embedded in the assembly, validates them, and exposes them both as raw
 * JSON elements and as typed values that other code reads. The static Current property triggers
 * LoadEmbedded once: Read parses each resource, checks its root kind and rejects duplicate
 * property names, and then the constructor copies the elements and validates ship, constant,
 * Wing-Pod, laser and missile data. Each check throws InvalidDataException or a JSON reading
 * exception, so bad data stops the load instead of producing a partial catalog. The result is
 * immutable after construction.
 */
using System.Reflection;
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

public sealed class SharedDataCatalog
{
    /// <summary>
    /// Initialized once, on first use of the type. If loading throws, the runtime wraps the error
    /// in a TypeInitializationException, and every later access to the type fails the same way.
    /// </summary>
    public static SharedDataCatalog Current { get; } = LoadEmbedded();
    /// <summary>
    /// Built from the ships.json fields baseHp, baseShield, baseSpeed, weaponSlots, generatorSlots,
    /// cargoCapacity and tickModulo, in that order. Shield may be zero; every other number must be
    /// positive.
    /// </summary>
    public readonly record struct LegacyShip(
        float Hull,
        float Shield,
        float DisplaySpeed,
        int WeaponSlots,
        int EquipmentSlots,
        ushort CargoCapacity,
        int TickModulo);

    public readonly record struct LegacyLaser(
        int DamageMultiplier,
        int CreditPrice,
        int PremiumCentPrice);

    /// <summary>
    /// Every field comes from the equipment catalog's missile object and must be positive.
    /// </summary>
    public readonly record struct LegacyMissile(
        int StarterQuantity,
        int CooldownTicks,
        int MaximumLifetimeTicks,
        int MaximumActivePerAttacker,
        float Damage,
        float TravelSpeed,
        float ImpactRadius);

    /// <summary>
    /// The five raw catalogs are cloned, so they stay readable after LoadEmbedded disposes the
    /// parsed documents.
    /// </summary>
    public JsonElement Constants { get; }
    public JsonElement Ships { get; }
    public JsonElement Equipment { get; }
    public JsonElement Arrays { get; }
    public JsonElement Npcs { get; }
    public float ShieldBaseAbsorption { get; }
    public float MaxShieldAbsorption { get; }
    public float PlayerExtraHullFactor { get; }
    public int MaxPilotLevel { get; }
    public float UpgradeBonusPerLevel { get; }
    /// <summary>
    /// Typed as long but read through PositiveInt, so values are limited to the positive int range;
    /// AuctionMinIncrementFloor works the same way.
    /// </summary>
    public long UpgradeSolarisPerLevel { get; }
    public int AuctionMinIncrementPercent { get; }
    public long AuctionMinIncrementFloor { get; }
    public int RespawnAetheriumCost { get; }
    public int RespawnFreeMaxLevel { get; }
    public int RespawnWaitSeconds { get; }
    public int RespawnMaxPaidPerHour { get; }
    public IReadOnlyList<float> PodWeaponBonusByLevel { get; }
    public IReadOnlyList<float> PodShieldBonusByLevel { get; }
    public int StarterLaserX1 { get; }
    public int CommonLaserCooldownTicks { get; }
    public int X6LaserCooldownTicks { get; }
    public LegacyMissile Missile { get; }

    /// <summary>
    /// These dictionaries are filled only in the constructor and read only through the TryGet
    /// methods below.
    /// </summary>
    private readonly Dictionary<ShipType, LegacyShip> _ships = new();
    private readonly Dictionary<LaserAmmunitionType, LegacyLaser> _lasers = new();

    private SharedDataCatalog(JsonElement constants, JsonElement ships, JsonElement equipment, JsonElement arrays, JsonElement npcs)
    {
        // Clone detaches each element from its JsonDocument. Without it, these properties would
        // point into memory that is released when LoadEmbedded's using statements end. The loops
        // below still read the original elements, which are valid while the constructor runs.
        Constants = constants.Clone();
        Ships = ships.Clone();
        Equipment = equipment.Clone();
        Arrays = arrays.Clone();
        Npcs = npcs.Clone();
        foreach (JsonElement ship in ships.EnumerateArray())
        {
            // Ship entries without legacyShipType are skipped. Those that have it must convert to
            // a defined ShipType and appear only once.
            if (!ship.TryGetProperty("legacyShipType", out JsonElement identifier)) continue;
            ShipType type = (ShipType)(byte)PositiveInt(identifier);
            if (!Enum.IsDefined(type) || !_ships.TryAdd(type, new LegacyShip(
                PositiveFloat(ship.GetProperty("baseHp")), NonnegativeFloat(ship.GetProperty("baseShield")),
                PositiveFloat(ship.GetProperty("baseSpeed")), PositiveInt(ship.GetProperty("weaponSlots")),
                PositiveInt(ship.GetProperty("generatorSlots")), checked((ushort)PositiveInt(ship.GetProperty("cargoCapacity"))),
                PositiveInt(ship.GetProperty("tickModulo")))))
                throw new InvalidDataException($"Invalid or duplicate legacy ship ID: {identifier}");
        }
        // Unknown and duplicate IDs are already rejected, so an equal count means each enum value
        // has exactly one entry.
        if (_ships.Count != Enum.GetValues<ShipType>().Length) throw new InvalidDataException("Missing legacy ship IDs in ships.json");

        ShieldBaseAbsorption = NonnegativeFloat(constants.GetProperty("SHIELD_BASE_ABSORPTION"));
        if (ShieldBaseAbsorption > 1f) throw new InvalidDataException("Invalid shield absorption");
        MaxShieldAbsorption = NonnegativeFloat(constants.GetProperty("MAX_SHIELD_ABSORPTION"));
        // Sets the range 0 ≤ base ≤ max ≤ 1. For example, base 0.2 with max 0.8 passes, but max
        // 0.1 fails because it is below the base.
        if (MaxShieldAbsorption > 1f || MaxShieldAbsorption < ShieldBaseAbsorption) throw new InvalidDataException("Invalid shield absorption cap");
        PlayerExtraHullFactor = PositiveFloat(constants.GetProperty("PLAYER_EXTRA_HULL_FACTOR"));
        if (PlayerExtraHullFactor is < 1f or > 10f) throw new InvalidDataException("Invalid player extra hull factor");
        JsonElement pilotLimit = constants.GetProperty("MAX_PILOT_LEVEL");
        // The value is checked by hand so that a non-numeric or fractional value gives
        // InvalidDataException instead of the exceptions GetInt32 would throw.
        if (pilotLimit.ValueKind != JsonValueKind.Number || !pilotLimit.TryGetInt32(out int maxPilotLevel) || maxPilotLevel is < 2 or > 50)
            throw new InvalidDataException("Invalid maximum pilot level");
        MaxPilotLevel = maxPilotLevel;
        UpgradeBonusPerLevel = PositiveFloat(constants.GetProperty("UPGRADE_BONUS_PER_LEVEL"));
        if (UpgradeBonusPerLevel > 1f) throw new InvalidDataException("Invalid upgrade bonus per level");
        UpgradeSolarisPerLevel = PositiveInt(constants.GetProperty("UPGRADE_SOLARIS_PER_LEVEL"));
        AuctionMinIncrementPercent = PositiveInt(constants.GetProperty("AUCTION_MIN_INCREMENT_PERCENT"));
        AuctionMinIncrementFloor = PositiveInt(constants.GetProperty("AUCTION_MIN_INCREMENT_FLOOR"));
        if (AuctionMinIncrementPercent > 100) throw new InvalidDataException("Invalid auction increment");
        RespawnAetheriumCost = NonnegativeInt(constants.GetProperty("RESPAWN_AETHERIUM_COST"));
        RespawnFreeMaxLevel = NonnegativeInt(constants.GetProperty("RESPAWN_FREE_MAX_LEVEL"));
        RespawnWaitSeconds = PositiveInt(constants.GetProperty("RESPAWN_WAIT_SECONDS"));
        RespawnMaxPaidPerHour = NonnegativeInt(constants.GetProperty("RESPAWN_MAX_PAID_PER_HOUR"));
        // This must run after MaxPilotLevel is set. With a maximum of 50, a free-respawn level of
        // 60 is rejected.
        if (RespawnFreeMaxLevel > MaxPilotLevel || RespawnWaitSeconds > 3600 || RespawnAetheriumCost > 1_000_000)
            throw new InvalidDataException("Invalid respawn rules");

        // Both bonus tables must have exactly maxPodLevel entries.
        JsonElement podRules = arrays.GetProperty("wingPodConfig");
        int podLevels = PositiveInt(podRules.GetProperty("maxPodLevel"));
        PodWeaponBonusByLevel = PodBonuses(podRules.GetProperty("weaponBonusByLevel"), podLevels);
        PodShieldBonusByLevel = PodBonuses(podRules.GetProperty("shieldBonusByLevel"), podLevels);

        JsonElement equipmentRules = equipment.GetProperty("legacyEquipment");
        JsonElement laserRules = equipmentRules.GetProperty("laserAmmoRules");
        StarterLaserX1 = PositiveInt(laserRules.GetProperty("starterX1Quantity"));
        CommonLaserCooldownTicks = PositiveInt(laserRules.GetProperty("commonCooldownTicks"));
        X6LaserCooldownTicks = PositiveInt(laserRules.GetProperty("x6CooldownTicks"));
        foreach (JsonElement ammo in equipmentRules.GetProperty("laserAmmo").EnumerateArray())
        {
            LaserAmmunitionType type = (LaserAmmunitionType)(byte)PositiveInt(ammo.GetProperty("type"));
            // Each of the five laser types must carry its fixed definitionId. Any other type maps
            // to 0 and is rejected.
            int expectedID = type switch { LaserAmmunitionType.X1 => 2003, LaserAmmunitionType.X2 => 2004, LaserAmmunitionType.X3 => 2005, LaserAmmunitionType.X4 => 2006, LaserAmmunitionType.X6 => 2007, _ => 0 };
            if (expectedID == 0 || PositiveInt(ammo.GetProperty("definitionId")) != expectedID || !_lasers.TryAdd(type, new LegacyLaser(
                PositiveInt(ammo.GetProperty("damageMultiplier")), NonnegativeInt(ammo.GetProperty("creditPrice")),
                NonnegativeInt(ammo.GetProperty("premiumCentPrice")))))
                throw new InvalidDataException($"Invalid or duplicate legacy laser ID: {type}");
        }
        // The five mapped types can each be added only once, so a count of 5 means every type is
        // present.
        if (_lasers.Count != 5) throw new InvalidDataException("Missing legacy laser ammunition entries");
        JsonElement missileRules = equipmentRules.GetProperty("missile");
        // The catalog's missile entry must use the same definition ID as MissileRules.
        if (PositiveInt(missileRules.GetProperty("definitionId")) != MissileRules.AmmunitionItemDefinitionId) throw new InvalidDataException("Legacy missile ID changed");
        Missile = new LegacyMissile(
            PositiveInt(missileRules.GetProperty("starterQuantity")),
            PositiveInt(missileRules.GetProperty("cooldownTicks")),
            PositiveInt(missileRules.GetProperty("maximumLifetimeTicks")),
            PositiveInt(missileRules.GetProperty("maximumActivePerAttacker")),
            PositiveFloat(missileRules.GetProperty("damage")),
            PositiveFloat(missileRules.GetProperty("travelSpeed")),
            PositiveFloat(missileRules.GetProperty("impactRadius")));
    }

    /// <summary>
    /// After construction every defined ShipType is present, so this returns false only for values
    /// outside the enum.
    /// </summary>
    public bool TryGetLegacyShip(ShipType type, out LegacyShip ship) => _ships.TryGetValue(type, out ship);
    public bool TryGetLegacyLaser(LaserAmmunitionType type, out LegacyLaser ammo) => _lasers.TryGetValue(type, out ammo);
    private static SharedDataCatalog LoadEmbedded()
    {
        // Ships has an array root, so it gets no marker-property check below. The other four
        // catalogs must each contain one expected top-level field.
        Assembly assembly = typeof(SharedDataCatalog).Assembly;
        using JsonDocument constants = Read(assembly, "constants", JsonValueKind.Object);
        using JsonDocument ships = Read(assembly, "ships", JsonValueKind.Array);
        using JsonDocument equipment = Read(assembly, "equipment", JsonValueKind.Object);
        using JsonDocument arrays = Read(assembly, "arrays", JsonValueKind.Object);
        using JsonDocument npcs = Read(assembly, "npcs", JsonValueKind.Object);
        if (!constants.RootElement.TryGetProperty("TICK_RATE_MOVEMENT_HZ", out _) ||
            !equipment.RootElement.TryGetProperty("weapons", out _) ||
            !arrays.RootElement.TryGetProperty("arrays", out _) ||
            !npcs.RootElement.TryGetProperty("npcs", out _))
            throw new InvalidDataException("One SPECS.md catalog lacks its expected root fields");
        // The documents are disposed when this method returns; the constructor's clones are what
        // survive.
        return new SharedDataCatalog(constants.RootElement, ships.RootElement, equipment.RootElement, arrays.RootElement, npcs.RootElement);
    }

    /// <summary>
    /// The resource name is built as TorvaRia.SharedData.{name}.json. On success the caller owns
    /// the returned document and must dispose it.
    /// </summary>
    private static JsonDocument Read(Assembly assembly, string name, JsonValueKind rootKind)
    {
        using Stream stream = assembly.GetManifestResourceStream($"TorvaRia.SharedData.{name}.json") ??
                              throw new InvalidDataException($"Missing embedded shared-data/{name}.json");
        // Malformed JSON makes Parse throw before the try block, so no document exists yet to
        // dispose.
        JsonDocument document = JsonDocument.Parse(stream);
        try
        {
            if (document.RootElement.ValueKind != rootKind) throw new InvalidDataException($"Invalid root in shared-data/{name}.json");
            CheckUniqueProperties(document.RootElement);
            return document;
        }
        catch
        {
            // Releases the pooled document memory when validation fails, because the caller never
            // receives the document.
            document.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Walks the whole tree recursively, so repeated property names are rejected at any depth,
    /// including objects nested in arrays. Names are compared ordinally, so "a" and "A" count as
    /// distinct.
    /// </summary>
    private static void CheckUniqueProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement child in element.EnumerateArray()) CheckUniqueProperties(child);
        }
        else if (element.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty child in element.EnumerateObject())
            {
                if (!names.Add(child.Name)) throw new InvalidDataException($"Duplicate JSON property: {child.Name}");
                CheckUniqueProperties(child.Value);
            }
        }
    }

    /// <summary>
    /// Bonuses must start at 0, never decrease, and end at most 1, so every level lies within 0 to
    /// 1. For example, with 3 levels, [0, 0.1, 0.25] passes and [0, 0.3, 0.2] fails. The length
    /// check runs first, so bonuses[0] is never read from an empty array, because levels is at
    /// least 1.
    /// </summary>
    private static float[] PodBonuses(JsonElement values, int levels)
    {
        float[] bonuses = values.EnumerateArray().Select(NonnegativeFloat).ToArray();
        if (bonuses.Length != levels || bonuses[0] != 0f || bonuses.Zip(bonuses.Skip(1)).Any(pair => pair.Second < pair.First) || bonuses[^1] > 1f)
            throw new InvalidDataException("Invalid Wing-Pod bonus by level");
        return bonuses;
    }
    /// <summary>
    /// A missing or non-integer value fails inside GetInt32; zero and negatives fail here.
    /// </summary>
    private static int PositiveInt(JsonElement value)
    {
        int result = value.GetInt32();
        if (result <= 0) throw new InvalidDataException("Expected positive integer in shared data");
        return result;
    }
    private static int NonnegativeInt(JsonElement value)
    {
        int result = value.GetInt32();
        if (result < 0) throw new InvalidDataException("Expected nonnegative integer in shared data");
        return result;
    }
    private static float PositiveFloat(JsonElement value)
    {
        float result = value.GetSingle();
        // Rejects NaN and infinities as well as values of zero or below. NonnegativeFloat allows
        // zero.
        if (!float.IsFinite(result) || result <= 0f) throw new InvalidDataException("Expected positive finite number in shared data");
        return result;
    }
    private static float NonnegativeFloat(JsonElement value)
    {
        float result = value.GetSingle();
        if (!float.IsFinite(result) || result < 0f) throw new InvalidDataException("Expected nonnegative finite number in shared data");
        return result;
    }
}
