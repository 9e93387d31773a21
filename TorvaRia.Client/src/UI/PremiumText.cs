/*
 * Builds the Italian display text for premium status. The three-argument Rows uses the local time
 * zone and passes it to the overload that takes an explicit zone. That overload returns either one
 * inactive row or three rows: end date, bonus and daily Aetherium.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TorvaRia.Shared.Data;

namespace TorvaRia.Client.UI;

internal static class PremiumText
{
    public const string Inactive = "non attivo";

    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");

    public static IReadOnlyList<(string Label, string Value)> Rows(long premiumUntilUnixSeconds,
                                                                   bool dailyGrantedToday,
                                                                   long nowUnixSeconds)
    {
        return Rows(premiumUntilUnixSeconds, dailyGrantedToday, nowUnixSeconds, TimeZoneInfo.Local);
    }

    public static IReadOnlyList<(string Label, string Value)> Rows(long premiumUntilUnixSeconds,
                                                                   bool dailyGrantedToday,
                                                                   long nowUnixSeconds,
                                                                   TimeZoneInfo zone)
    {
        // A value of zero or less means no premium, and an end time equal to now already counts as
        // expired, so until=100 with now=100 shows inactive.
        if (premiumUntilUnixSeconds <= 0 || premiumUntilUnixSeconds <= nowUnixSeconds)
            return new[] { ("Premium", Inactive) };

        // Converts the UTC instant into the given zone, so the date shown is that zone's calendar
        // date and can differ from the UTC date near midnight.
        var end = TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeSeconds(premiumUntilUnixSeconds), zone);
        var daily = $"{Amount(PremiumCatalog.DailyAetherium)} Aetherium al giorno";
        if (dailyGrantedToday)
            daily += "\noggi ricevuti";
        return new[]
        {
            ("Premium", "attivo fino al " + end.ToString("dd/MM/yyyy", Italian)),
            ("Dagli alieni", Bonus()),
            ("Assegno", daily)
        };
    }

    public static string Bonus()
    {
        // When the two percentages differ they are listed separately, and when they are equal they
        // share one figure.
        if (PremiumCatalog.ExperiencePercent != PremiumCatalog.SolarisPercent)
        {
            return $"+{PremiumCatalog.ExperiencePercent}% XP, " +
                   $"+{PremiumCatalog.SolarisPercent}% Solaris";
        }
        return $"+{PremiumCatalog.ExperiencePercent}% XP e Solaris";
    }

    public static string Granted(int aetherium) =>
        "Premium: +" + Amount(aetherium) + " Aetherium di oggi";

    /// <summary>
    /// The it-IT "N0" format uses a period as the group separator and no decimals, so 1500 becomes
    /// "1.500".
    /// </summary>
    private static string Amount(int value) =>
        value.ToString("N0", Italian);
}
