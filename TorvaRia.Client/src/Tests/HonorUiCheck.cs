/*
 * Runs as a Godot main loop that builds an honor section view, feeds it honor packets and reads
 * back the values shown on its week and rank cards, then checks the static HonorText helpers for
 * rules, faction names, event messages and title colours. Three Show calls cover a full profile, a
 * profile with zero honor and no statistics, and no data at all. Each check throws on failure, and
 * the catch turns any exception into an error print and exit code 1, while reaching the end prints
 * PASS and exits 0.
 */
using System;
using System.Linq;
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
namespace TorvaRia.Client.Tests;
public partial class HonorUiCheck : SceneTree
{
    /// <summary>
    /// Runs in the constructor, so the setting is already replaced when _Initialize builds the
    /// view.
    /// </summary>
    public HonorUiCheck() { ProjectSettings.SetSetting("autoload/NetworkService", new Variant()); }
    public override void _Initialize()
    {
        try
        {
            var day = new DateOnly(2026, 10, 26);
            // The 176400 seconds expected as "2 g 1 h" are 2 × 86400 + 3600, and the 80 is the
            // delta later shown as "+80 onore".
            var state = new HonorStatePacket(day, 340, 4, 1, 2, 1200, 2, 176400, 80,
                HonorReason.EnemyKill, false, 7);
            var section = new HonorSectionView();
            Root.AddChild(section);
            // The statistics packet supplies the "12ª su 340" faction position.
            section.Show(state, new PlayerStatisticsPacket(12, 4, 1, 7, 12, 340));
            Check(section.WeekCard.ValueOf("Titolo") == "Asso della settimana"
                && section.WeekCard.ValueOf("Posizione") == "2ª"
                && section.WeekCard.ValueOf("Onore") == "340"
                && section.WeekCard.ValueOf("Uccisioni · morti") == "4 · 1"
                && section.WeekCard.ValueOf("Nuova classifica fra") == "2 g 1 h", "scheda della settimana");
            // "1.200" expects the all-time honor of 1200 grouped with a dot.
            Check(section.RankCard.ValueOf("Onore di sempre") == "1.200"
                && section.RankCard.ValueOf("Posizione in fazione") == "12ª su 340"
                && section.RankTitle == HonorText.RankName(7).ToUpperInvariant()
                && section.RankTexture != null, "scheda del grado");
            // All-zero honor with null statistics must switch the cards to their "none" and
            // "waiting" texts.
            section.Show(new HonorStatePacket(day, 0, 0, 0, 0, 0, 0, 60, 0, HonorReason.None, false, 0), null);
            Check(section.WeekCard.ValueOf("Posizione") == "fuori classifica"
                && section.WeekCard.ValueOf("Titolo") == "nessuno questa settimana"
                && section.RankCard.ValueOf("Posizione in fazione") == "in attesa", "profilo senza onore");
            // With no state at all, the week card shows a single status row.
            section.Show(null, null);
            Check(section.WeekCard.ValueOf("Stato") == "in attesa del server", "profilo in attesa");
            // The expected text is built from the cooldown constant, so the check follows any
            // change to it.
            Check(HonorText.Rules().Any(rule => rule.Item2.Contains(
                $"{HonorCatalog.RepeatCooldownMinutes} minuti")), "regole");
            Check(HonorText.FactionName(FactionId.Two) == "Aegis Directorate"
                && HonorText.FactionName(FactionId.None) == "—", "nomi delle fazioni come in Info");
            // The view is freed here because the remaining checks use only the static HonorText
            // helpers.
            section.QueueFree();
            Check(HonorText.Event(state, "rival") == "Hai abbattuto rival: +80 onore"
                && HonorText.EventColor(state).G > 0.7f, "avviso dell'uccisione");
            // The expected text uses the Unicode minus sign "−", not a hyphen.
            HonorStatePacket death = state with { LastDelta = -40, LastWasDeath = true };
            Check(HonorText.Event(death, "rival") == "Abbattuto da rival: −40 onore"
                && HonorText.EventColor(death).G < 0.5f, "avviso della morte");
            // A zero delta with the repeated-victim reason must produce the no-honor message that
            // quotes the cooldown.
            HonorStatePacket repeat = state with { LastDelta = 0, LastReason = HonorReason.RepeatedVictim };
            Check(HonorText.Event(repeat, "rival")
                == $"Hai abbattuto rival: nessun onore (stesso pilota entro {HonorCatalog.RepeatCooldownMinutes} minuti)",
                "avviso senza onore");
            // Title 0 has an empty name and white colour.
            Check(HonorText.TitleName(0).Length == 0
                && HonorText.TitleName(1) == "Campione della settimana"
                && HonorText.TitleColor(1).R > 0.9f
                && HonorText.TitleColor(0) == Colors.White, "nomi e colori dei titoli");
            GD.Print("PASS honor ui: schede della settimana e del grado, regole, nomi delle fazioni, "
                + "avvisi di uccisione, morte e stessa coppia, colori dei titoli");
            Quit(0);
        }
        catch (Exception error)
        {
            GD.PushError($"FAIL honor ui: {error}");
            Quit(1);
        }
    }
    /// <summary>
    /// Throwing stops at the first failing check, and its message ends up in the FAIL line.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
