/*
 * Turns a daily-contracts state packet into Italian display text: a two-line HUD label, a tracker
 * line, a per-contract hint list, a full details screen, and messages for one or all contracts
 * completed. Every state-based method treats a null packet or an empty contract list as still
 * waiting for the server. Each one looks up every entry's id in DailyContractCatalog, skips
 * unknown ids, and judges completion by comparing Progress with the catalog Count through
 * IsCompleted. Reward, Bonus and Countdown are shared helpers that build the comma-joined reward
 * text and the rounded-up hours and minutes string.
 */
using System.Text;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

/// <summary>
/// Normalizza lo stato autoritativo dei contratti per HUD, tracker e schermata completa.
/// Tiene la piccola formattazione italiana fuori dalla scena Godot.
/// </summary>
internal static class DailyContractText
{
    /// <summary>
    /// A fixed it-IT culture makes Format group thousands the Italian way whatever the machine
    /// locale is, so 12345 shows as "12.345".
    /// </summary>
    private static readonly System.Globalization.CultureInfo ItalianCulture =
        System.Globalization.CultureInfo.GetCultureInfo("it-IT");

    /// <summary>
    /// The first line is a completed/total counter. The second is the first unfinished known
    /// contract with its progress or, once none is unfinished, the time left until the reset.
    /// </summary>
    public static string Hud(DailyContractsStatePacket? state, int secondsToReset)
    {
        if (state is null || state.Value.Contracts.Length == 0)
        {
            return "CONTRATTI\nIn attesa del server";
        }

        int completed = 0;
        string? activeLine = null;
        foreach (DailyContractEntry entry in state.Value.Contracts)
        {
            if (!DailyContractCatalog.TryGet(entry.ContractId, out DailyContract contract)) continue;

            if (entry.IsCompleted(contract.Count))
            {
                completed++;
            }
            else if (activeLine is null)
            {
                activeLine = contract.Title + ": " +
                             entry.Progress + "/" + contract.Count;
            }
        }

        // The denominator is Contracts.Length, so entries skipped for an unknown id still count.
        // With three entries, one unknown and two done, this shows 2/3.
        return "CONTRATTI · " + completed + "/" + state.Value.Contracts.Length + "\n" +
               (activeLine ?? "Nuovi tra " + Countdown(secondsToReset));
    }

    /// <summary>
    /// Uses the same selection as Hud, but returns a QuestLine whose numbers carry progress: the
    /// first unfinished contract's Progress and Count, or completed and total when no known
    /// contract is unfinished.
    /// </summary>
    public static QuestLine Tracker(DailyContractsStatePacket? state, int secondsToReset)
    {
        if (state is null || state.Value.Contracts.Length == 0)
        {
            return new QuestLine("CONTRATTI", "In attesa del server", 0, 0);
        }

        int completed = 0;
        QuestLine? current = null;
        string title = string.Empty;
        foreach (DailyContractEntry entry in state.Value.Contracts)
        {
            if (!DailyContractCatalog.TryGet(entry.ContractId, out DailyContract contract)) continue;

            if (entry.IsCompleted(contract.Count))
            {
                completed++;
            }
            else
            {
                // ??= keeps only the first unfinished contract. Its title is left empty here and
                // filled in after the loop, once the completed count is known.
                current ??= new QuestLine(string.Empty,
                    contract.Title + ": " + entry.Progress + "/" + contract.Count,
                    entry.Progress, contract.Count);
            }
        }

        title = "CONTRATTI — " + completed + "/" + state.Value.Contracts.Length;
        if (current is not null)
        {
            // QuestLine is a value type, so `with` returns a copy. The copy gets the counter title
            // but keeps the first unfinished contract's progress.
            return current.Value with { Title = title };
        }

        // With nothing unfinished, the progress pair becomes completed/total (for example 3/3) and
        // the text shows the reset countdown instead.
        return new QuestLine(title,
            "Nuovi tra " + Countdown(secondsToReset), completed, state.Value.Contracts.Length);
    }

    /// <summary>
    /// Builds one line per known contract: status mark, difficulty, description and progress.
    /// Returns empty text when there is no state.
    /// </summary>
    public static string Hint(DailyContractsStatePacket? state)
    {
        if (state is null || state.Value.Contracts.Length == 0)
        {
            return string.Empty;
        }

        var text = new StringBuilder();
        foreach (DailyContractEntry entry in state.Value.Contracts)
        {
            if (!DailyContractCatalog.TryGet(entry.ContractId, out DailyContract contract)) continue;

            text.Append(Mark(entry, contract))
                .Append(' ').Append(Difficulty(contract.Difficulty))
                .Append(" · ").Append(contract.Text)
                .Append(' ').Append(entry.Progress).Append('/')
                .Append(contract.Count).Append('\n');
        }

        // Removes the newline left after the last entry.
        return text.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// Starts with a header carrying the countdown, then adds one block per known contract after a
    /// blank line, with the description and reward indented three spaces. It ends with the
    /// all-three bonus when the catalog defines one, marked as received once the packet reports it
    /// paid.
    /// </summary>
    public static string Details(DailyContractsStatePacket? state, int secondsToReset)
    {
        if (state is null || state.Value.Contracts.Length == 0)
        {
            return "Contratti: in attesa del server.";
        }

        var text = new StringBuilder("Contratti di oggi · nuovi tra " + Countdown(secondsToReset));
        foreach (DailyContractEntry entry in state.Value.Contracts)
        {
            if (!DailyContractCatalog.TryGet(entry.ContractId, out DailyContract contract)) continue;

            text.Append("\n\n")
                .Append(Mark(entry, contract))
                .Append(' ').Append(Difficulty(contract.Difficulty))
                .Append(" — ").Append(contract.Title)
                .Append(" (").Append(entry.Progress).Append('/')
                .Append(contract.Count).Append(")\n   ")
                .Append(contract.Text)
                .Append("\n   Premio: ").Append(Reward(contract.Reward));
        }

        // When Bonus returns null, the all-three line is left out entirely.
        string? bonus = Bonus();
        if (bonus is not null)
        {
            text.Append("\n\nTutti e tre: ").Append(bonus)
                .Append(state.Value.AllCompletedBonusPaid ? " · ricevuto ✓" : string.Empty);
        }

        return text.ToString();
    }


    /// <summary>
    /// Builds the bonus from the catalog's all-completed amounts. Returns null when both amounts
    /// are zero, so callers can drop the line.
    /// </summary>
    public static string? Bonus()
    {
        var parts = new System.Collections.Generic.List<string>();
        if (DailyContractCatalog.AllCompletedRiftTickets > 0)
        {
            parts.Add("+" + DailyContractCatalog.AllCompletedRiftTickets + " Ticket Rift");
        }
        if (DailyContractCatalog.AllCompletedCipherKeys > 0)
        {
            parts.Add(Keys(DailyContractCatalog.AllCompletedCipherKeys));
        }

        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    public static string Completed(ushort contractId)
    {
        // An unknown id yields empty text.
        if (!DailyContractCatalog.TryGet(contractId, out DailyContract contract)) return string.Empty;

        return "Contratto: " + contract.Title + " completato · " + Reward(contract.Reward);
    }

    public static string AllCompleted()
    {
        string? bonus = Bonus();
        return bonus is null
            ? "Contratti di oggi completati"
            : "Contratti di oggi completati · " + bonus;
    }

    /// <summary>
    /// Lists only the nonzero parts, in a fixed order, and returns "nessuno" when there are none.
    /// </summary>
    public static string Reward(ContractReward reward)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (reward.Solaris > 0) parts.Add("+" + Format(reward.Solaris) + " Solaris");
        if (reward.Experience > 0) parts.Add("+" + Format(reward.Experience) + " XP");
        // Integer division by 100 truncates cents, so 250 cents shows as +2 Aetherium and 99 cents
        // as +0.
        if (reward.AetheriumCents > 0) parts.Add("+" + Format(reward.AetheriumCents / 100L) + " Aetherium");
        if (reward.Booster != BoosterKind.None)
        {
            parts.Add(BoosterText.Reward(reward.Booster, reward.BoosterSeconds));
        }
        if (reward.CipherKeys > 0) parts.Add(Keys(reward.CipherKeys));

        return parts.Count == 0 ? "nessuno" : string.Join(", ", parts);
    }

    public static string Countdown(int seconds)
    {
        // Clamps negatives to zero and rounds up to whole minutes. 0 s gives 0 minutes and the
        // under-a-minute text, 61 s gives "2 min", 3600 s gives "1 h 0 min", and 3601 s gives "1 h
        // 1 min".
        int minutes = (System.Math.Max(0, seconds) + 59) / 60;
        if (minutes <= 0) return "meno di un minuto";

        int hours = minutes / 60;
        minutes %= 60;
        if (hours <= 0) return minutes + " min";

        return hours + " h " + minutes + " min";
    }

    private static string Keys(int keys)
    {
        // Picks the Italian singular for exactly one key and the plural otherwise.
        return keys == 1 ? "+1 chiave cifrata" : "+" + keys + " chiavi cifrate";
    }

    private static string Mark(DailyContractEntry entry, DailyContract contract)
    {
        if (entry.IsCompleted(contract.Count)) return "✓";

        // A started but unfinished contract gets ▶, and an untouched one gets ·.
        return entry.Progress > 0 ? "▶" : "·";
    }

    internal static string Difficulty(ContractDifficulty difficulty)
    {
        // Any value other than Easy or Medium, including values outside the enum, maps to
        // "Difficile".
        return difficulty switch
        {
            ContractDifficulty.Easy => "Facile",
            ContractDifficulty.Medium => "Medio",
            _ => "Difficile"
        };
    }

    private static string Format(long value)
    {
        return value.ToString("N0", ItalianCulture);
    }
}
