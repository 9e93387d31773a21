/*
 * Loads CPU hardpoint profiles and per-ship CPU slot counts once, in the static constructor, from
 * the shared equipment and ship data, then serves read-only lookups and cargo helpers. Each CPU
 * row must map to a Cpu-group equipment id from ItemCraftCatalog. Its effect string picks which
 * tuning fields are read; every other field gets a neutral value. Slot counts are checked in both
 * directions against the ship list. Any invalid row throws InvalidDataException, which the runtime
 * wraps in TypeInitializationException on first use of the class.
 */
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>
/// Passive CPU profiles mounted on ship hardpoints.
/// CPUs describe only identity and immutable tuning; runtime/persistent state is intentionally absent.
/// </summary>
public static class CpuCatalog
{
    /// <summary>Hard physical limit. Individual vessels may expose fewer hardpoints.</summary>
    public const int MaximumSlots = 4;

    /// <summary>
    /// Keyed by the numeric equipment definition id resolved from the row's string id, not by the
    /// string itself.
    /// </summary>
    private static readonly Dictionary<int, CpuDefinition> ByDefinition = new();
    /// <summary>
    /// Holds only ships that declare legacyShipType; SlotsFor answers 0 for any other type.
    /// </summary>
    private static readonly Dictionary<ShipType, int> Slots = new();

    static CpuCatalog()
    {
        var equipment = SharedDataCatalog.Current.Equipment;
        foreach (var row in equipment.GetProperty("cpus").EnumerateArray())
        {
            var key = row.GetProperty("id").GetString()
                ?? throw new InvalidDataException("CPU senza id in equipment.json");
            // The id must both resolve and belong to the Cpu group; equipment of another group is
            // rejected.
            if (!ItemCraftCatalog.TryGetEquipmentDefinitionId(key, out var id)
                || ItemCraftCatalog.GroupOf(id) != ItemCraftCatalog.EquipmentGroup.Cpu)
                throw new InvalidDataException($"CPU senza identità di catalogo: {key}");
            var effect = row.GetProperty("effect").GetString() switch
            {
                "REPAIR" => CpuEffect.Repair,
                "CARGO" => CpuEffect.Cargo,
                "MISSILE_COOLDOWN" => CpuEffect.MissileCooldown,
                "ACCURACY" => CpuEffect.Accuracy,
                "AUTO_LASER_AMMO" => CpuEffect.AutoLaserAmmo,
                "AUTO_MISSILES" => CpuEffect.AutoMissiles,
                "CLOAK" => CpuEffect.Cloak,
                "HOME_JUMP" => CpuEffect.HomeJump,
                null => throw new InvalidDataException($"CPU {key} senza effetto"),
                var unknown => throw new InvalidDataException($"Effetto CPU sconosciuto: {unknown}"),
            };
            // Fields unrelated to the effect get neutral values: 0 for counts and times, 1 for
            // cargo and cooldown multipliers, 0 for miss reduction. ownSectorsUpTo is optional for
            // HomeJump and is clamped to 1..8, so 12 becomes 8 and 0 becomes 1; if it is absent
            // the value is 0.
            var cpu = new CpuDefinition(
                id,
                key,
                effect,
                effect == CpuEffect.Repair ? Positive(row, "fullRepairSec") : 0,
                effect == CpuEffect.Cargo ? Multiplier(row, "cargoMultiplier", 1f, 4f) : 1,
                effect == CpuEffect.MissileCooldown ? Multiplier(row, "cooldownMultiplier", .10f, 1f) : 1,
                effect == CpuEffect.Accuracy ? Multiplier(row, "missReduction", 0f, 1f) : 0,
                effect is CpuEffect.AutoLaserAmmo or CpuEffect.AutoMissiles ? Positive(row, "belowQuantity") : 0,
                effect is CpuEffect.AutoLaserAmmo or CpuEffect.AutoMissiles ? Positive(row, "buyQuantity") : 0,
                effect is CpuEffect.Cloak or CpuEffect.HomeJump ? Positive(row, "charges") : 0,
                effect == CpuEffect.HomeJump && row.TryGetProperty("ownSectorsUpTo", out var sectors)
                    ? Math.Clamp(sectors.GetInt32(), 1, 8) : 0);
            // Two rows resolving to the same definition id are rejected rather than overwritten.
            if (!ByDefinition.TryAdd(id, cpu)) throw new InvalidDataException($"CPU duplicata: {key}");
        }
        var bySlot = equipment.GetProperty("cpuSlotsByShip");
        foreach (var ship in SharedDataCatalog.Current.Ships.EnumerateArray())
        {
            var key = ship.GetProperty("id").GetString() ?? string.Empty;
            // Every ship needs an entry whose count lies in 0..MaximumSlots inclusive.
            if (!bySlot.TryGetProperty(key, out var element) || element.GetInt32() is < 0 or > MaximumSlots)
                throw new InvalidDataException($"Slot CPU mancanti o fuori scala: {key}");
            // The slot count is stored only for ships with a legacy type; if two ships share a
            // legacy type, the later one wins.
            if (ship.TryGetProperty("legacyShipType", out var legacy))
                Slots[(ShipType)(byte)legacy.GetInt32()] = element.GetInt32();
        }

        // Reverse check: each slot entry must name an existing ship id. The ship array is scanned
        // again for each entry.
        foreach (var entry in bySlot.EnumerateObject())
            if (!SharedDataCatalog.Current.Ships.EnumerateArray()
                .Any(ship => ship.GetProperty("id").GetString() == entry.Name))
                throw new InvalidDataException($"Slot CPU di una nave sconosciuta: {entry.Name}");
    }

    public static IReadOnlyCollection<CpuDefinition> All => ByDefinition.Values;
    public static bool TryGet(int definitionId, out CpuDefinition definition)
        => ByDefinition.TryGetValue(definitionId, out definition!);
    public static int SlotsFor(ShipType ship) => Slots.TryGetValue(ship, out var limit) ? limit : 0;

    /// <summary>
    /// The strongest multiplier wins and multipliers are not stacked: CPUs of 1.5 and 2 give 2.
    /// Unknown ids and other effects are skipped, and an empty list gives 1.
    /// </summary>
    public static float CargoMultiplier(IEnumerable<int> definitionIds)
    {
        var result = 1f;
        foreach (var id in definitionIds)
            if (TryGet(id, out var cpu) && cpu.Effect == CpuEffect.Cargo) result = Math.Max(result, cpu.CargoMultiplier);
        return result;
    }

    /// <summary>
    /// Uses Math.Round's default to-even rounding, so 5 × 1.5 = 7.5 becomes 8 while 3 × 1.5 = 4.5
    /// becomes 4. The result is capped at 65535, so 50000 × 2 yields 65535.
    /// </summary>
    public static ushort CargoCapacity(ushort baseCapacity, float multiplier)
        => (ushort)Math.Min(ushort.MaxValue, Math.Round(baseCapacity * (double)multiplier));

    /// <summary>All authored storage multipliers, plus the neutral one.</summary>
    public static IEnumerable<float> CargoMultipliers => ByDefinition.Values
        .Where(cpu => cpu.Effect == CpuEffect.Cargo)
        .Select(cpu => cpu.CargoMultiplier)
        .Append(1)
        .Distinct();

    /// <summary>
    /// A missing property or a non-integer value throws from JsonElement; zero and negative values
    /// are rejected here.
    /// </summary>
    private static int Positive(JsonElement row, string name)
    {
        var value = row.GetProperty(name).GetInt32();
        return value > 0 ? value : throw new InvalidDataException($"CPU: {name} deve essere positivo");
    }

    /// <summary>
    /// Bounds are inclusive, and NaN or infinity is rejected before the range check.
    /// </summary>
    private static float Multiplier(JsonElement row, string name, float minimum, float maximum)
    {
        var value = row.GetProperty(name).GetSingle();
        return float.IsFinite(value) && value >= minimum && value <= maximum
            ? value : throw new InvalidDataException($"CPU: {name} fuori scala");
    }
}
