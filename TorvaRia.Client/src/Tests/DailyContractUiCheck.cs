/*
 * Checks the DailyContractText helpers against exact strings: the HUD tracker with no state,
 * mid-day and with all three contracts closed, the hint list, the details panel, the completion
 * notices and the countdown. Everything runs once in _Initialize without the network autoload. The
 * first failed Check throws, and the catch reports it and exits with 1; otherwise PASS is printed
 * and the process exits with 0.
 */
using System;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Testi del tracker, della scheda e degli avvisi dei contratti giornalieri.
/// </summary>
public partial class DailyContractUiCheck : SceneTree
{
    public DailyContractUiCheck()
    {
        // Il test non carica il servizio di rete.
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        try
        {
            // With a null state the tracker shows only the waiting text.
            Check(TorvaRia.Client.UI.DailyContractText.Hud(null, 0) == "CONTRATTI\nIn attesa del server", "senza stato");
            // Cinque ore e dodici minuti al rinnovo, solo il facile chiuso.
            var morning = new DailyContractsStatePacket(800000, 18720, false,
                [new DailyContractEntry(0, 1, 10), new DailyContractEntry(1, 7, 3), new DailyContractEntry(2, 10, 0)]);
            // 18720 seconds is 5 × 3600 + 12 × 60, the five hours twelve minutes above; the third
            // number of each entry is the progress the hint shows (10, 3, 0), and the tracker
            // shows the medium contract with 3/10.
            Check(TorvaRia.Client.UI.DailyContractText.Hud(morning, 18720) == "CONTRATTI · 1/3\nNido di Wasp: 3/10",
                "tracker: " + TorvaRia.Client.UI.DailyContractText.Hud(morning, 18720));
            // Dieci minuti al rinnovo, tutti e tre chiusi.
            var nightfall = new DailyContractsStatePacket(800000, 600, true,
                [new DailyContractEntry(0, 1, 10), new DailyContractEntry(1, 7, 10), new DailyContractEntry(2, 10, 60)]);
            // With 600 seconds left and all three closed, the tracker shows the time to renewal,
            // 10 min, instead of a contract.
            Check(TorvaRia.Client.UI.DailyContractText.Hud(nightfall, 600) == "CONTRATTI · 3/3\nNuovi tra 10 min",
                "tracker a contratti chiusi: " + TorvaRia.Client.UI.DailyContractText.Hud(nightfall, 600));
            // Lines are marked ✓ for done, ▶ for the one in progress and · for the rest, and each
            // line ends with progress over target.
            Check(TorvaRia.Client.UI.DailyContractText.Hint(morning)
                == "✓ Facile · Abbatti 10 Scavenger. 10/10\n"
                   + "▶ Medio · Abbatti 10 Wasp. 3/10\n"
                   + "· Difficile · Raffina 60 cobalt nella Stiva (tre cryonite). 0/60",
                "suggerimento:\n" + TorvaRia.Client.UI.DailyContractText.Hint(morning));
            var details = TorvaRia.Client.UI.DailyContractText.Details(morning, 18720);
            // The details start with the countdown, list each reward, end with the all-three bonus
            // and must not mention a key.
            Check(details.StartsWith("Contratti di oggi · nuovi tra 5 h 12 min")
                && details.Contains("▶ Medio — Nido di Wasp (3/10)")
                && details.Contains("Premio: +20.000 Solaris, +15.000 XP, +1 h Booster danno")
                && details.Contains("Premio: +20.000 Solaris, +10.000 XP\n")
                && details.EndsWith("Tutti e tre: +3 Ticket Rift")
                && !details.Contains("chiave"),
                "scheda:\n" + details);
            // The true flag in the nightfall state makes the all-three bonus line end with the
            // received mark.
            Check(TorvaRia.Client.UI.DailyContractText.Details(nightfall, 600)
                .EndsWith("Tutti e tre: +3 Ticket Rift · ricevuto ✓"), "premio dei tre ricevuto: " + TorvaRia.Client.UI.DailyContractText.Details(nightfall, 600));
            // Completed takes a single number and must produce the whole notice, rewards included.
            Check(TorvaRia.Client.UI.DailyContractText.Completed(6) == "Contratto: Fonderia completato · +10.000 Solaris, +6.000 XP, +1 h Booster scudo",
                "avviso: " + TorvaRia.Client.UI.DailyContractText.Completed(6));
            Check(TorvaRia.Client.UI.DailyContractText.Completed(410)
                == "Contratto: Lega di cobalt completato · +675.000 Solaris, +10.000 XP, +200 Aetherium",
                "avviso del difficile: " + TorvaRia.Client.UI.DailyContractText.Completed(410));
            Check(TorvaRia.Client.UI.DailyContractText.AllCompleted() == "Contratti di oggi completati · +3 Ticket Rift",
                "avviso dei tre: " + TorvaRia.Client.UI.DailyContractText.AllCompleted());
            // 61 seconds shows as 2 min, so partial minutes round up; zero seconds gets its own
            // wording, and 3600 keeps the zero minutes.
            Check(TorvaRia.Client.UI.DailyContractText.Countdown(0) == "meno di un minuto"
                && TorvaRia.Client.UI.DailyContractText.Countdown(61) == "2 min"
                && TorvaRia.Client.UI.DailyContractText.Countdown(3600) == "1 h 0 min",
                "conto alla rovescia");
            GD.Print("PASS daily contract ui: tracker aperto e chiuso, suggerimento, scheda coi premi e i 3 Ticket Rift dei tre, AET del difficile, avvisi, conto alla rovescia");
            Quit(0);
        }
        catch (Exception e)
        {
            GD.PushError($"FAIL daily contract ui: {e}");
            Quit(1);
        }
    }

    /// <summary>
    /// Throwing stops at the first failed expectation and hands its message, with the actual text,
    /// to the catch.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
