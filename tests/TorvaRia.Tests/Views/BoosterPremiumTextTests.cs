/*
 * Checks the premium rows of the info panel and the booster text of the HUD, both built from the
 * same timer values the client shows.
 */
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Xunit;

namespace TorvaRia.Tests.Views;

// Premium rows of the info panel and the booster timers on the HUD.
public class BoosterPremiumTextTests
{
    [Theory]
    [InlineData(0L, 1000L)]
    [InlineData(1000L, 1000L)]
    public void PremiumEndedOrNeverBoughtReadsInactive(long until, long now)
    {
        // Premium is inactive both when the end is 0 and when the end equals now, so the end
        // second itself counts as ended.
        Assert.Equal([("Premium", PremiumText.Inactive)], PremiumText.Rows(until, true, now, TimeZoneInfo.Utc));
    }

    [Fact]
    public void ActivePremiumShowsTheEndDayInThePlayersZone()
    {
        var zone = TimeZoneInfo.CreateCustomTimeZone("UTC+2", TimeSpan.FromHours(2), "UTC+2", "UTC+2");
        // 23:30 UTC on 13 December is 01:30 on the 14th in UTC+2, so the row shows the 14th.
        long until = new DateTimeOffset(2026, 12, 13, 23, 30, 0, TimeSpan.Zero).ToUnixTimeSeconds();
        Assert.Equal([("Premium", "attivo fino al 14/12/2026"), ("Dagli alieni", "+10% XP e Solaris"), ("Assegno", "10 Aetherium al giorno\noggi ricevuti")],
            PremiumText.Rows(until, true, until - 60, zone));
    }

    [Fact]
    public void BoosterHudListsKnownTimersWithHoursOnlyWhenThereAreAny()
    {
        BoosterTimer[] active = [new(BoosterKind.Damage, 3725), new((BoosterKind)9, 99), new(BoosterKind.Experience, 125)];
        // Kind 9 is dropped; 3725 s prints with hours as 1:02:05, while 125 s prints as 02:05 with
        // no hours.
        Assert.Equal("DANNO 1:02:05\nXP 02:05", BoosterText.Hud(active));
    }
}
