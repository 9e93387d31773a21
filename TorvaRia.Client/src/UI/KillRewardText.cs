/*
 * Turns a kill reward packet into feed lines, one for each positive amount, in a fixed order:
 * credits, vanadium, experience, honor. Zero or negative amounts add nothing, so the list can be
 * empty.
 */
using System.Collections.Generic;
using System.Globalization;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

internal static class KillRewardText
{
    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");

    public static List<string> Lines(KillRewardPacket reward)
    {
        var lines = new List<string>(4);
        if (reward.Credits > 0)
        {
            lines.Add("+" + Number(reward.Credits) + " Solaris");
        }

        if (reward.VanadiumCents > 0)
        {
            lines.Add("+" + ShopScreen.Aetherium(reward.VanadiumCents));
        }

        if (reward.Experience > 0)
        {
            lines.Add("+" + Number(reward.Experience) + " XP");
        }

        if (reward.Honor > 0)
        {
            lines.Add(Honor(reward.Honor));
        }

        return lines;
    }

    public static string Honor(long honor)
        => "+" + Number(honor) + " Onore";

    /// <summary>
    /// "N0" drops decimals and uses Italian grouping, e.g. 12345 becomes "12.345".
    /// </summary>
    private static string Number(long value)
        => value.ToString("N0", Italian);
}
