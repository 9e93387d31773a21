using TorvaRia.Client.UI;
using Xunit;

namespace TorvaRia.Tests.Views;

// Job 31: premium and booster lines of the info panel and the HUD.
public class BoosterPremiumTextTests
{
    [Theory]
    [InlineData(0L, 1000L)]
    [InlineData(1000L, 1000L)]
    public void PremiumEndedOrNeverBoughtReadsInactive(long until, long now)
    {
        Assert.Equal([("Premium", PremiumText.Inactive)], PremiumText.Rows(until, true, now, TimeZoneInfo.Utc));
    }

    [Fact]
    public void BoosterTimersShowHoursOnlyWhenThereAreAny()
    {
        Assert.Equal("1:02:05", BoosterText.Clock(3725));
        Assert.Equal("02:05", BoosterText.Clock(125));
        Assert.Equal("00:00", BoosterText.Clock(-5));
        Assert.Equal("1 h 30 min", BoosterText.Duration(5400));
        Assert.Equal("1 h", BoosterText.Duration(3600));
    }
}
