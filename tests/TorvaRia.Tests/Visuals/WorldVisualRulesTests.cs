/*
 * Pins the client's visual and audio lookup rules. These cover ship scale and exhaust per hull,
 * alien length by species and variant, engine and impact sound keys, sector fallback themes and
 * backdrop colours, explosion follow-ons and monolith rotation. Each test feeds fixed inputs to a
 * static lookup; the fallback theme is reached through reflection.
 */
using System.Reflection;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Xunit;

namespace TorvaRia.Tests.Visuals;

public class WorldVisualRulesTests
{
    [Fact]
    public void EveryShipHasItsOwnLengthAndNozzles()
    {
        foreach (ShipType type in Enum.GetValues<ShipType>())
        {
            // No player hull keeps the plain scale of 1, and none is longer than AlienMaximum.
            Assert.NotEqual(1f, ShipVisualScale.Player(type));
            Assert.True(ShipVisualScale.Player(type) <= ShipVisualScale.AlienMaximum, $"{type}");
            Assert.NotNull(ShipExhaust.For(type));
        }
        Assert.Equal(3.9f, ShipVisualScale.AlienMaximum);
        // Dart's nozzle direction equals the rear direction taken from its catalog model.
        Assert.Equal(ShipExhaust.Rear(ModelCatalog.Dart), ShipExhaust.For(ShipType.Dart)!.Direction);
    }

    [Theory]
    [InlineData("overlord", NpcVariant.Apex, 3.9f)]     // 3.6 x 1.6, capped at the Colossus Prime
    [InlineData("hive_monolith", NpcVariant.Apex, 9.6f)] // bosses skip the cap
    [InlineData("scavenger", NpcVariant.Alpha, 2.08f)]
    [InlineData("unknown", NpcVariant.Standard, 0f)]
    public void AlienLengthByVariant(string species, NpcVariant variant, float length)
        => Assert.Equal(length, ShipVisualScale.Alien(species, variant), 3);

    [Theory]
    [InlineData(ShipType.Dart, "ship/engine_light_loop")]
    [InlineData(ShipType.ColossusPrime, "ship/engine_heavy_loop")]
    [InlineData(ShipType.Seraph, "ship/engine_medium_loop")]
    public void EngineCueByHullWeight(ShipType type, string key) => Assert.Equal(key, GameAudio.EngineKey(type));

    [Theory]
    [InlineData(MissileType.Emp, "missiles/emp_impact")]
    [InlineData(MissileType.Mamba, "combat/explosion_medium")]
    [InlineData(MissileType.Rocket, "combat/explosion_small")]
    public void MissileImpactCue(MissileType type, string key) => Assert.Equal(key, GameAudio.MissileImpactKey(type));

    [Theory]
    [InlineData(SectorId.S1_2, "Syndicate_Soft")]
    [InlineData(SectorId.S2_4, "Directorate_Soft")]
    [InlineData(SectorId.S3_1, "Collective_Soft")]
    [InlineData(SectorId.S4_2, "Battle_Frontier")]
    [InlineData(SectorId.S4_4, "Eclipse_Core")]
    [InlineData(SectorId.S2_6, "Deep_Swarm")]
    [InlineData(SectorId.S3_8, "Corsair_Nebula")]
    [InlineData(SectorId.SN_1, "Null_Space")]
    public void FallbackThemeByRegion(SectorId sector, string theme)
    {
        // FallbackThemeOf is private and static, so the test finds it by name. If it is renamed,
        // GetMethod returns null and the Invoke below throws.
        var fallback = typeof(SectorBackgroundCatalog).GetMethod("FallbackThemeOf", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The sector goes in as the single argument, and the returned Theme is compared by its Id.
        Assert.Equal(theme, ((SectorBackgroundCatalog.Theme)fallback.Invoke(null, [sector])!).Id);
    }

    [Fact]
    public void BackdropTintFollowsTheHomeFaction()
    {
        // Sectors with different home factions get different backgrounds.
        Assert.NotEqual(SectorBackdrop.BackgroundOf(SectorId.S1_1), SectorBackdrop.BackgroundOf(SectorId.S2_1));
        // The two sectors of region 3 share one background.
        Assert.Equal(SectorBackdrop.BackgroundOf(SectorId.S3_1), SectorBackdrop.BackgroundOf(SectorId.S3_4));
        // Outside the world keeps the neutral sky; unowned sectors get the dim one.
        Assert.NotEqual(SectorBackdrop.BackgroundOf(SectorId.None), SectorBackdrop.BackgroundOf(SectorId.S4_1));
    }

    [Theory]
    [InlineData(NpcVariant.Standard, 0)]
    [InlineData(NpcVariant.Alpha, 1)]
    [InlineData(NpcVariant.Apex, 2)]
    public void FollowOnDetonationsByVariant(NpcVariant variant, int count)
        => Assert.Equal(count, AlienExplosionEffect.SecondariesFor(variant));

    [Fact]
    public void MonolithTurnsOncePerMinute()
    {
        // Yaw takes milliseconds. A quarter of the 60000 ms turn, 15000 ms, gives π/2, and a full
        // 60000 ms wraps back to 0.
        Assert.Equal(MathF.PI / 2f, MonolithSpin.Yaw(15_000), 4);
        Assert.Equal(0f, MonolithSpin.Yaw(60_000), 4);
    }
}
