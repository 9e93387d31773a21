/*
 * Turns active booster timers and granted or rewarded booster time into display strings, looking
 * each kind up in BoosterCatalog. Kinds the catalog doesn't know are skipped in lists and yield an
 * empty string elsewhere. Clock formats a remaining-time countdown and Duration a coarse
 * hours-and-minutes length; the other methods join these with the catalog's names and percentages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>Testi deterministici dei booster temporanei, separati dalla scena per test puri.</summary>
internal static class BoosterText
{
    public static string Hud(IReadOnlyList<BoosterTimer> active)
    {
        StringBuilder text = new StringBuilder();
        foreach (BoosterTimer timer in active)
        {
            if (!BoosterCatalog.TryGet(timer.Kind, out BoosterDefinition definition)) continue;
            // The separator is added only before later entries, so there is no leading or trailing
            // line break.
            if (text.Length > 0) text.Append('\n');
            text.Append(definition.ShortName).Append(' ').Append(Clock(timer.SecondsLeft));
        }
        return text.ToString();
    }

    public static string Hint(IReadOnlyList<BoosterTimer> active)
    {
        if (active.Count == 0) return "Nessun booster attivo. Si trovano nelle cache e nei premi delle missioni; il tempo scorre solo nel mondo.";
        StringBuilder text = new StringBuilder();
        foreach (BoosterTimer timer in active)
        {
            if (!BoosterCatalog.TryGet(timer.Kind, out BoosterDefinition definition)) continue;
            // Every entry ends in a newline, so the closing sentence always sits on its own line.
            text.Append(definition.Name).Append(" +").Append(definition.Percent).Append("%: ").Append(Clock(timer.SecondsLeft)).Append('\n');
        }
        return text.Append("Il tempo scorre solo nel mondo.").ToString();
    }

    public static string Granted(BoosterKind kind, int seconds)
    {
        if (!BoosterCatalog.TryGet(kind, out BoosterDefinition definition)) return string.Empty;
        return $"{definition.Name} +{definition.Percent}% · +{Duration(seconds)}";
    }

    public static string Reward(int rewardId, int minutes)
    {
        if (!BoosterCatalog.TryGetByRewardId(rewardId, out BoosterDefinition definition)) return string.Empty;
        // Minutes become seconds so Duration's formatting applies; 90 minutes gives "+1 h 30 min".
        return "+" + Duration(minutes * 60) + " " + definition.Name;
    }

    public static string Reward(BoosterKind kind, int seconds)
    {
        // Unlike Granted, zero or negative seconds also give an empty string.
        if (!BoosterCatalog.TryGet(kind, out BoosterDefinition definition) || seconds <= 0) return string.Empty;
        return "+" + Duration(seconds) + " " + definition.Name;
    }

    public static string Clock(int seconds)
    {
        seconds = Math.Max(0, seconds);
        // 3725 gives "1:02:05", 125 gives "02:05", and negative input clamps to "00:00".
        int hours = seconds / 3600, minutes = (seconds / 60) % 60, remaining = seconds % 60;
        return hours <= 0 ? $"{minutes:00}:{remaining:00}" : $"{hours}:{minutes:00}:{remaining:00}";
    }

    public static string Duration(int seconds)
    {
        // Leftover seconds are dropped: 3659 gives "1 h", 5400 gives "1 h 30 min", under 60 gives
        // "0 min".
        int minutes = Math.Max(0, seconds) / 60, hours = minutes / 60;
        minutes %= 60;
        if (hours <= 0) return $"{minutes} min";
        return minutes <= 0 ? $"{hours} h" : $"{hours} h {minutes} min";
    }
}
