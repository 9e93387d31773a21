using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

// Two limits apply: the group, owned by the itemType (weapon/generator/wing-pod/cpu),
// and the cap, owned by the specific piece through its maxUpgradeLevel.
// Upgrades climb from +1 to the piece cap; the absolute cap is always 16.
public static class ItemCraftCatalog
{
    // Material definition identifiers.
    public const int BasicMaterialId = 1001;
    public const int VoidShardsId = 1002;
    public const int ChronoAlloyId = 1003;
    public const int SynthCoolantId = 1004;
    public const int CipherKeyId = 1007;
    public const int RiftTicketId = 1008;

    // Equipment definition identifiers referenced directly.
    public const int StarterWeaponId = 3002;
    public const int StarterShieldId = 4010;
    public const int VortexRepeaterId = 3007;
    public const int ValkyriePodId = 5001;
    public const int OraclePodId = 5002;
    public const int StandardPodId = 5003;
    public const int SolarisPodId = 5004;

    // Shared upgrade limits; the cost of each step comes from the shared data.
    public const int MinimumUpgradeLevel = 1;
    public const int MaximumUpgradeLevel = 16;
    /// <summary>
    /// This is read from SharedDataCatalog.Current on every access, not fixed when the type loads.
    /// </summary>
    public static long UpgradeSolarisStep => SharedDataCatalog.Current.UpgradeSolarisPerLevel;

    [Obsolete("Valore fisso di prima: usare UpgradePrice o UpgradeSolarisStep.")]
    public const long UpgradeSolarisPerLevel = 1000;
    public const int CoolantFromLevel = 13;
    public const int CoolantPerStep = 1;

    // Vortex Repeater recipe cost.
    public const int VortexRepeaterVoidShards = 100;

    // Valkyrie and Oracle pod recipe cost.
    public const int SpecialPodVoidShards = 150;

    // Hull recipe: 500 VoidShards + 250 ChronoAlloy.
    public const int PrimeHullVoidShards = 500;

    // Rare equipment recipes, all below the cost of the hull.
    public const int SolarLanceVoidShards = 150;
    public const int GravitonDriverVoidShards = 200;
    public const int QuantumBarrierVoidShards = 150;

    public const int SolarLanceId = 3008;
    public const int GravitonDriverId = 3009;
    public const int QuantumBarrierId = 4003;
    public const int PrimeHullChronoAlloy = 250;

    public static bool TryGetEquipmentDataId(int definitionId, out string dataId) =>
        DataIds.TryGetValue(definitionId, out dataId);

    public static bool TryGetEquipmentDefinitionId(string dataId, out int definitionId)
    {
        // This is a linear scan with an ordinal, case-sensitive comparison. It returns the first
        // definition whose data id matches.
        foreach ((var definition, var data) in DataIds)
        {
            if (data == dataId) { definitionId = definition; return true; }
        }
        definitionId = 0;
        return false;
    }

    public static bool TryGetMaterialDataId(int definitionId, out string dataId)
    {
        // Only the synthesis materials are listed, so BasicMaterialId returns false.
        foreach ((var definition, var data) in SynthesisMaterials)
        {
            if (definition == definitionId) { dataId = data; return true; }
        }
        dataId = string.Empty;
        return false;
    }

    // The physical slot the piece arms: closed set, independent from the pieces' identity.
    public enum EquipmentGroup : byte { None, Weapon, Generator, WingPod, Cpu }

    // Definition id to data id tables, one per group: adding a piece only adds a row.

    private static readonly (int Id, string DataId)[] SpecsWeapons =
    [
        (StarterWeaponId, "pulse_cannon_mk1"), (3003, "phase_cannon_mk2"),
        (3004, "ion_disruptor_pvp"), (3005, "ion_disruptor_pve"), (3006, "ion_disruptor_hull"),
        (VortexRepeaterId, "vortex_repeater"),
        (SolarLanceId, "solar_lance"), (GravitonDriverId, "graviton_driver")
    ];

    private static readonly (int Id, string DataId)[] SpecsEquipment =
    [
        (4002, "aegis_core_mk2"), (QuantumBarrierId, "quantum_barrier_mk3"), (4004, "hyper_drive_g3"),
        (4005, "ion_thruster_t1"), (4006, "ion_thruster_t2"), (4007, "ion_thruster_t3"), (4008, "ion_thruster_t4"), (4009, "ion_thruster_t5"),
        (StarterShieldId, "aegis_shell_a1"), (4011, "aegis_shell_a2"), (4012, "aegis_shell_a3"), (4013, "aegis_shell_b1")
    ];

    // Wing-pods.
    private static readonly (int Id, string DataId)[] SpecsWingPods =
    [
        (ValkyriePodId, "valkyrie_pod"), (OraclePodId, "oracle_pod"), (StandardPodId, "standard_pod"), (SolarisPodId, "solaris_pod")
    ];

    // CPU modules.
    private static readonly (int Id, string DataId)[] Cpus =
    [
        (6001, "repair_bot_r1"), (6002, "repair_bot_r2"), (6003, "repair_bot_r3"), (6004, "repair_bot_r4"),
        (6005, "cargo_compressor"), (6006, "rocket_turbo"), (6007, "aim_assist_a1"), (6008, "aim_assist_a2"),
        (6009, "laser_resupply"), (6010, "missile_resupply"),
        (6011, "optic_veil_v1"), (6012, "optic_veil_v10"), (6013, "optic_veil_v50"),
        (6014, "return_navigator_j1"), (6015, "return_navigator_j2")
    ];

    private static readonly (int Id, string DataId)[] SynthesisMaterials =
    [
        (VoidShardsId, "void_shards"), (ChronoAlloyId, "chrono_alloy"), (SynthCoolantId, "synth_coolant"),
        (CipherKeyId, "cipher_keys"), (RiftTicketId, "rift_tickets")
    ];

    private static Dictionary<int, string> BuildDataIds()
    {
        var result = new Dictionary<int, string>();
        // Add throws on a repeated id. An id listed in two tables makes type initialization fail
        // instead of one row silently replacing the other.
        foreach ((var id, var dataId) in SpecsWeapons) result.Add(id, dataId);
        foreach ((var id, var dataId) in SpecsEquipment) result.Add(id, dataId);
        foreach ((var id, var dataId) in SpecsWingPods) result.Add(id, dataId);
        foreach ((var id, var dataId) in Cpus) result.Add(id, dataId);
        return result;
    }

    // Data ids match the "id" entries of the shared equipment data.
    private static readonly Dictionary<int, string> DataIds = BuildDataIds();

    // Macro group of a piece.
    public static EquipmentGroup GroupOf(int definitionId)
    {
        foreach ((var id, _) in SpecsWeapons) if (id == definitionId) return EquipmentGroup.Weapon;
        // Every row of the equipment table, shields and thrusters included, counts as Generator.
        foreach ((var id, _) in SpecsEquipment) if (id == definitionId) return EquipmentGroup.Generator;
        foreach ((var id, _) in SpecsWingPods) if (id == definitionId) return EquipmentGroup.WingPod;
        foreach ((var id, _) in Cpus) if (id == definitionId) return EquipmentGroup.Cpu;
        return EquipmentGroup.None;
    }

    // Authoritative ceiling from the shared piece data (capped at the absolute 16).
    public static bool TryGetMaximumUpgradeLevel(int definitionId, out int maximumLevel)
    {
        maximumLevel = 0;
        if (!TryGetEquipmentDataId(definitionId, out var dataId)) return false;
        // Only these three sections are searched, and GetProperty throws if one is absent. A piece
        // found in none of them ends at the fallback below.
        foreach (var group in new[] { "weapons", "generators", "wingPods" })
        {
            foreach (var root in SharedDataCatalog.Current.Equipment.GetProperty(group).EnumerateArray())
            {
                if (root.GetProperty("id").GetString() != dataId) continue;
                // A data value of 20 becomes 16. A value of 0 or less returns false and leaves
                // that value in maximumLevel.
                maximumLevel = Math.Min(root.GetProperty("maxUpgradeLevel").GetInt32(), MaximumUpgradeLevel);
                return maximumLevel >= MinimumUpgradeLevel;
            }
        }
        // Pieces absent from the equipment data keep level 1.
        maximumLevel = 1;
        return true;
    }

    // Slots of a wing-pod, clamped to the configured slots per pod.
    public static int WingPodSlots(int definitionId)
    {
        if (GroupOf(definitionId) != EquipmentGroup.WingPod || !TryGetEquipmentDataId(definitionId, out var dataId)) return 0;
        // A configured maximum below 1 makes Math.Clamp throw.
        var configuredMaximum = SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig").GetProperty("slotsPerPod").GetInt32();
        foreach (var root in SharedDataCatalog.Current.Equipment.GetProperty("wingPods").EnumerateArray())
        {
            if (root.GetProperty("id").GetString() != dataId) continue;
            // A matching entry without "slots" falls through to the configured maximum. A value of
            // 0 becomes 1.
            if (root.TryGetProperty("slots", out var slots))
                return Math.Clamp(slots.GetInt32(), 1, configuredMaximum);
        }
        return configuredMaximum;
    }

    // Wing-pods upgrade through experience; other pieces through materials.
    public static bool UpgradesByExperience(int definitionId) =>
        GroupOf(definitionId) == EquipmentGroup.WingPod;

    public static long UpgradePrice(int fromLevel) =>
        fromLevel >= MinimumUpgradeLevel && fromLevel < MaximumUpgradeLevel ? UpgradeSolarisStep * fromLevel : 0;
    /// <summary>
    /// The steps ending at 13 through 16 need coolant, so 12 to 13 is the first.
    /// </summary>
    public static bool RequiresCoolant(int toLevel) => toLevel >= CoolantFromLevel;

    public readonly record struct Material(int DefinitionId, int Quantity);

    public readonly record struct Recipe(int ProductDefinitionId, ShipType ProductHull, Material[] Materials)
    {
        /// <summary>
        /// Any hull other than the default (0) marks the recipe as producing a ship rather than a piece.
        /// </summary>
        public bool ProducesHull => ProductHull != default;
    }

    public static bool TryGetRecipe(ItemSynthesisRecipe recipe, out Recipe found)
    {
        found = recipe switch
        {
            ItemSynthesisRecipe.VortexRepeater => new Recipe(VortexRepeaterId, default, [new(VoidShardsId, VortexRepeaterVoidShards)]),
            ItemSynthesisRecipe.ValkyriePod => new Recipe(ValkyriePodId, default, [new(VoidShardsId, SpecialPodVoidShards)]),
            ItemSynthesisRecipe.OraclePod => new Recipe(OraclePodId, default, [new(VoidShardsId, SpecialPodVoidShards)]),
            ItemSynthesisRecipe.TitanPrime => new Recipe(0, ShipType.TitanPrime, [new(VoidShardsId, PrimeHullVoidShards), new(ChronoAlloyId, PrimeHullChronoAlloy)]),
            ItemSynthesisRecipe.SolarLance => new Recipe(SolarLanceId, default, [new(VoidShardsId, SolarLanceVoidShards)]),
            ItemSynthesisRecipe.GravitonDriver => new Recipe(GravitonDriverId, default, [new(VoidShardsId, GravitonDriverVoidShards)]),
            ItemSynthesisRecipe.QuantumBarrier => new Recipe(QuantumBarrierId, default, [new(VoidShardsId, QuantumBarrierVoidShards)]),
            _ => default
        };
        // Unknown recipes fall to default, which has product id 0 and null Materials.
        return found.ProductDefinitionId != 0 || found.ProducesHull;
    }
}
