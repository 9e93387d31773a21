/*
 * Checks the daily contract tracker line that is pinned on the HUD.
 */
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Xunit;

namespace TorvaRia.Tests.Views;

// The daily contract tracker pinned on the HUD.
public class DailyContractTextTests
{
    [Fact]
    public void TrackerCountsDoneContractsAndFollowsTheFirstOpenOne()
    {
        var morning = new DailyContractsStatePacket(800000, 18720, false, [new(0, 1, 10), new(1, 7, 3), new(2, 10, 0)]);
        // The second argument also goes to Tracker.
        Assert.Equal(new QuestLine("CONTRATTI — 1/3", "Nido di Wasp: 3/10", 3, 10), DailyContractText.Tracker(morning, 18720));
        var evening = new DailyContractsStatePacket(800000, 600, true, [new(0, 1, 10), new(1, 7, 10), new(2, 10, 60)]);
        // 600 seconds is shown as "10 min" once all three contracts are done.
        Assert.Equal(new QuestLine("CONTRATTI — 3/3", "Nuovi tra 10 min", 3, 3), DailyContractText.Tracker(evening, 600));
    }
}
