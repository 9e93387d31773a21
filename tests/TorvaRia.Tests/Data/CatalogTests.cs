/*
 * Reads the shared data catalogs as shipped and checks one known answer from each, so a change to
 * a data file or to its loader shows up here. The last theory reads four embedded JSON resources
 * and confirms that each parses. It then edits one fragment and expects the same loader to refuse
 * the changed text.
 */
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Xunit;

namespace TorvaRia.Tests.Data;

public class CatalogTests
{
    [Fact]
    public void ShipStatsAndEquipmentComeFromTheirFiles()
    {
        // The same configuration, holding one cannon and one shield, fills both configuration
        // places of the loadout, and the titan's expected stats are asserted with that equipment.
        var cannon = new StatCalculator.Item("pulse_cannon_mk1");
        var config = new StatCalculator.Configuration([cannon], [new("aegis_shell_a1")], []);
        Assert.True(StatCalculator.TryCalculate("titan", new StatCalculator.Loadout(1, config, config), out var stats));
        Assert.Equal((256000f, 100f, 2000f, 10), (stats.MaxHp, stats.WeaponDamage, stats.MaxShield, stats.WeaponSlots));
        // Every ShipType value must have a legacy ship entry, not only Dart below.
        Assert.All(Enum.GetValues<ShipType>(), type => Assert.True(SharedDataCatalog.Current.TryGetLegacyShip(type, out _)));
        Assert.True(SharedDataCatalog.Current.TryGetLegacyShip(ShipType.Dart, out var dart));
        // Dart's display speed divided by 600 and by its tick modulo must come out at exactly
        // 0.25.
        Assert.Equal(0.25f, dart.DisplaySpeed / 600 / dart.TickModulo);
        Assert.Equal(3, AbilityCatalog.ForShip("phantom").Count);
        Assert.True(RespawnRules.IsExemptShip(ShipType.Dart));
        Assert.True(CpuCatalog.TryGet(6001, out var repair) && repair.Effect == CpuEffect.Repair);
        Assert.Equal(2002, MissileCatalog.Get(MissileType.Rocket).ItemDefinitionId);
        Assert.True(LaserAmmunitionRules.TryGet(LaserAmmunitionType.Syp2, out var syp2) && syp2.PremiumCentPrice == 30);
        Assert.Equal("standard_array", ArrayCatalog.Ordered[0]);
        // 125000 experience must fall in wing-pod level 2.
        Assert.Equal(2, WingPodExperience.LevelFor(125_000));
        Assert.True(FoundryRefinement.CanLoad(ResourceType.Valkyrium, RefinementPiece.Shields));
        Assert.Contains(NpcCatalog.SpeciesFor(SectorId.S1_1), species => species.Id == "scavenger");
    }

    /// <summary>
    /// The definition id that the craft catalog gives for phase_cannon_mk2 is the key for its 50000
    /// sale refund; the standard pod offer must carry 8 prices.
    /// </summary>
    [Fact]
    public void ShopOffersCarryTheirPrices()
    {
        Assert.True(ItemCraftCatalog.TryGetEquipmentDefinitionId("phase_cannon_mk2", out int cannon));
        Assert.True(ShopCatalog.TryItemSaleRefund(cannon, out long refund) && refund == 50_000);
        Assert.True(ShopCatalog.TryGetPodOffer(ItemCraftCatalog.StandardPodId, out var pod) && pod.Prices.Count == 8);
        // Asserted as an exact total, so any change to the ore prices breaks this line.
        Assert.Equal(12_415, OreSaleCatalog.Total(1234, 5, 0));
    }

    [Fact]
    public void ProgressionCatalogsAnswerTheirJobs()
    {
        Assert.Equal(MissionObjective.VisitGate, MissionChainCatalog.Tutorial.Steps[0].Objective);
        Assert.Equal(16, MissionChainCatalog.ChainsOf(MissionTrack.Main).Count);
        // Given a fixed date, the daily pick is expected to hold three contracts.
        Assert.Equal(3, DailyContractCatalog.Pick(1, new DateOnly(2026, 1, 5), 16).Length);
        Assert.True(EventCatalog.TryGet("spaceball", out var spaceball) && spaceball.Spaceball is not null);
        Assert.Equal("low", WorldCacheCatalog.TierFor(SectorId.S1_1).Id);
        Assert.Equal(1.1f, BoosterCatalog.Multiplier(BoosterKind.Damage, true));
        Assert.Equal(132, HonorCatalog.Evaluate(10, 12, false, false).KillerDelta);
        Assert.Equal(1.1f, PremiumCatalog.ExperienceMultiplier);
        Assert.Equal(RegisterRejectReason.None, RegistrationRules.CheckNickname("Nuovo_Pilota"));
        // The trailing '!' is kept, and each of the five characters before it becomes '*'.
        Assert.Equal("*****!", ChatFilter.Mask("c4zzo!"));
        Assert.True(SectorBackgroundData.TryGetEmbedded(out var backgrounds, out _));
        // The embedded backgrounds must parse, and sector S1_1 must hold exactly one landmark.
        Assert.Single(backgrounds.Sectors[SectorId.S1_1].Landmarks);
    }

    [Fact]
    public void RiftGeneratorSpinsAndPrices()
    {
        var ember = RiftCatalog.All[0];
        // Every extractable rift starts with an empty parts mask, keyed by its network id.
        var masks = RiftCatalog.All.Where(rift => rift.Extractable).ToDictionary(rift => rift.NetworkId, _ => RiftPartsMask.Empty);
        // The seeded Random makes the ten-spin batch repeatable from run to run.
        var batch = RiftCatalog.SpinBatch(ember, 10, new RiftGeneratorState(0, false), masks, new Random(7));
        Assert.Equal(10, batch.Spins.Count);
        Assert.True(RiftSpinSerializer.IsAllowedBatch(5));
        Assert.Equal("zenith_rift", RiftCatalog.Zenith.Id);
        // With every discount flag set, the generator's price must be 55.
        Assert.Equal(55, RiftCatalog.Generator.Pricing.PriceFor(RiftDiscountFlags.All));
    }

    /// <summary>Each shipped file, changed in one place, is refused by the loader that takes text.</summary>
    [Theory]
    [InlineData("premium", "\"dailyAetherium\": 10", "\"dailyAetherium\": 10001")]
    [InlineData("missions", "{\"id\": 1, \"name\": \"Primi passi\"", "{\"id\": 1, \"name\": \"Primi passi\", \"minLevel\": 2")]
    [InlineData("rifts", "\"weight\": 20}", "\"weight\": 21}")]
    [InlineData("backgrounds", "\"4-4\": {\"theme\": \"Eclipse_Core\"},", "")]
    public void BrokenFileIsRefused(string name, string shipped, string broken)
    {
        // The resource name is TorvaRia.SharedData.<name>.json. A missing resource gives a null
        // stream, and StreamReader then throws.
        using var stream = typeof(SharedDataCatalog).Assembly.GetManifestResourceStream($"TorvaRia.SharedData.{name}.json")!;
        string json = new StreamReader(stream).ReadToEnd();
        // The shipped text must contain the fragment; otherwise Replace below would change nothing
        // and the refusal checks would be meaningless.
        Assert.Contains(shipped, json);
        // Each name maps to its loader. Any other name, here backgrounds, uses the Try parser,
        // which reports failure by returning false.
        Func<string, bool> parses = name switch
        {
            "premium" => text => PremiumCatalog.Parse(text) is not null,
            "missions" => text => MissionChainCatalog.Parse(text).Count > 0,
            "rifts" => text => RiftCatalog.Parse(text) is not null,
            _ => text => SectorBackgroundData.TryParse(text, out _, out _),
        };
        Assert.True(parses(json));
        string changed = json.Replace(shipped, broken);
        // The backgrounds row removes one sector entry and expects a false return. The other
        // loaders must throw InvalidDataException or a type derived from it, since ThrowsAny
        // accepts subclasses.
        if (name == "backgrounds") Assert.False(parses(changed));
        else Assert.ThrowsAny<InvalidDataException>(() => parses(changed));
    }
}
