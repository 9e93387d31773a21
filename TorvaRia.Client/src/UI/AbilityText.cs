using System.Text;
using TorvaRia.Shared.Data;

namespace TorvaRia.Client.UI;

/// <summary>
/// Pure formatting of the ships' manual abilities for the HUD: the abilities strip shows a
/// short command name and the tooltip says what they do and their timings. Italian, as the
/// rest of the interface.
/// </summary>
public static class AbilityText
{
    /// <summary>The Italian command names; ids without an entry are de-slugged.</summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["zero_cost_rebuild"] = "Riparazione gratuita",
        ["home_grid_link"] = "Collegamento alla rete di casa",
        ["plasma_thruster"] = "Propulsore al plasma",
        ["modular_hull"] = "Scafo modulare",
        ["nanite_mend"] = "Riparazione a naniti",
        ["capacitor_surge"] = "Sovraccarico dei condensatori",
        ["restoration_beacon"] = "Faro di ripristino",
        ["phase_cloak"] = "Occultamento di fase",
        ["cyber_scramble"] = "Disturbo cibernetico",
        ["telemetry_lock"] = "Aggancio telemetrico",
        ["taunt_pulse"] = "Impulso di provocazione",
        ["siege_mode"] = "Modalità assedio",
        ["warp_draft"] = "Scia di curvatura",
        ["emergency_reconstruction"] = "Ricostruzione d'emergenza",
        ["refraction_field"] = "Campo di rifrazione",
        ["corrosive_swarm"] = "Sciame corrosivo",
        ["core_synergy"] = "Sinergia del nucleo",
        ["nemesis_passive"] = "Istinto della Nemesis",
        ["quantum_decay"] = "Decadimento quantico",
        ["overcharged_reconstruction"] = "Ricostruzione sovraccarica",
        ["cruise_protocol"] = "Protocollo di crociera",
        ["barrage_overdrive"] = "Sbarramento potenziato",
        ["fury_passive"] = "Furia",
        ["kinetic_mirror"] = "Specchio cinetico",
    };

    /// <summary>Italian uses the decimal comma; the rest of the interface follows suit.</summary>
    private static readonly System.Globalization.CultureInfo ItalianCulture =
        System.Globalization.CultureInfo.GetCultureInfo("it-IT");

    /// <summary>The command's short Italian name (commands not in the table get de-slugged).</summary>
    public static string Name(string abilityId) => Names.TryGetValue(abilityId, out string? name) ? name : Fallback(abilityId);

    /// <summary>The ability kind as the tooltip spells it.</summary>
    public static string Kind(AbilityKind kind) => kind switch
    {
        AbilityKind.Passive => "passiva",
        AbilityKind.Toggle => "interruttore",
        _ => "attiva",
    };

    /// <summary>
    /// The ability's cooldown, duration and toggle note as one short line. Passives have
    /// nothing to report, and a toggle that does not run out of its own accord says so.
    /// </summary>
    public static string Timing(AbilityDefinition ability)
    {
        if (ability.Kind == AbilityKind.Passive)
        {
            return string.Empty;
        }

        var bits = new List<string>();
        if (ability.CooldownSeconds > 0f)
        {
            bits.Add("ricarica " + Seconds(ability.CooldownSeconds));
        }

        if (ability.Kind == AbilityKind.Toggle)
        {
            bits.Add("resta accesa finché non la spegni");
        }
        else
        {
            bits.Add(ability.DurationSeconds > 0f ? "durata " + Seconds(ability.DurationSeconds) : "istantanea");
        }

        return string.Join(" · ", bits);
    }

    /// <summary>
    /// What the ability does, from its effect fields: each known command has its own
    /// sentence, anything without a bespoke sentence falls back to a generic one.
    /// </summary>
    public static string Description(AbilityDefinition ability)
    {
        float N(string key) => ability.Number(key, 0f);
        return ability.Id switch
        {
            "zero_cost_rebuild" => "Riparare la nave non costa nulla.",
            "home_grid_link" => $"Nei settori di casa: scafo ×{Plain(N("hpMult"))}, "
                + $"+{Plain(N("speedBonus"))} velocità, {Signed(N("dmgMod"))} danno, {Signed(N("shdMod"))} scudo.",
            "plasma_thruster" => Signed(N("speedMod")) + " velocità.",
            "modular_hull" => $"Scafo a moduli: {Signed(N("vanguardDmgMod"))} danno o "
                + $"{Signed(N("bulwarkShdMod"))} scudo, secondo la configurazione.",
            "nanite_mend" => "Ripara " + Whole(N("hpPerSec")) + " di scafo al secondo.",
            "capacitor_surge" => "Ricarica " + Whole(N("shdPerSec")) + " di scudo al secondo.",
            "restoration_beacon" => $"Ripara {Whole(N("hpPerSec"))} di scafo al secondo alle navi entro "
                + Whole(N("aoeRadius")) + " u.",
            "phase_cloak" => "Diventi invisibile: gli alieni non ti attaccano e nessuno può colpirti"
                + (ability.Flag("empImmune") ? "; immune all'EMP." : "."),
            "cyber_scramble" => "Sul bersaglio: annulla i suoi effetti attivi e gli blocca le abilità "
                + "per la durata.",
            "telemetry_lock" => "Il bersaglio subisce " + Signed(N("targetVulnerabilityMod")) + " danni.",
            "taunt_pulse" => "Attira su di te gli attacchi dei nemici entro " + Whole(N("radius")) + " u.",
            "siege_mode" => (ability.Flag("immobilizeSelf") ? "Resti fermo e subisci " : "Subisci ")
                + Signed(N("dmgTakenMod")) + " danni dai laser dei giocatori.",
            "warp_draft" => Signed(N("groupSpeedMod")) + " velocità al tuo gruppo.",
            "emergency_reconstruction" or "overcharged_reconstruction" => $"Ripara subito il "
                + Percent(N("selfHealPct")) + " del tuo scafo e il " + Percent(N("groupHealPct"))
                + " al gruppo" + (ability.Flag("cleanseSlow") ? "; toglie i rallentamenti." : "."),
            "refraction_field" => $"I laser dei giocatori ti fanno −{Percent(N("enemyWeaponDmgReduction"))} danni, "
                + $"i tuoi sui giocatori −{Percent(N("selfWeaponDmgPenalty"))}.",
            "corrosive_swarm" or "quantum_decay" => $"Sul bersaglio: {Whole(N("baseTrueDmgPerSec"))} "
                + $"danni al secondo, +{Whole(N("escalationPerSec"))} ogni secondo"
                + (ability.Flag("bypassShield") ? ", direttamente sullo scafo." : "."),
            "core_synergy" => $"{Signed(N("speedMod"))} velocità, {Signed(N("shdMod"))} scudo e "
                + Signed(N("coreBonusAmplifier")) + " ai bonus dei chip core.",
            "nemesis_passive" => Signed(N("dmgMod")) + " danno.",
            "cruise_protocol" => $"Accesa: {Signed(N("speedMod"))} velocità e {Signed(N("dmgMod"))} danno.",
            "barrage_overdrive" => $"Lanciarazzi multiplo con ricarica di {Seconds(N("multiPodCooldownOverrideSec"))} "
                + $"e {Signed(N("torpedoDmgMod"))} danno dei razzi.",
            "fury_passive" => Signed(N("furyFraction")) + " danno per ogni 1% di scafo mancante.",
            "kinetic_mirror" => $"Rimanda al giocatore che ti colpisce col laser il "
                + Percent(N("reflectDamagePct")) + " del danno subito.",
            _ => ability.Kind == AbilityKind.Passive ? "Effetto passivo della nave." : "Abilità della nave.",
        };
    }

    /// <summary>
    /// The full tooltip: the command's name with the dock command's label in parentheses,
    /// its kind and timings, then what it does.
    /// </summary>
    public static string Tooltip(AbilityDefinition ability, string dockLabel)
    {
        string timing = Timing(ability);
        return Name(ability.Id)
            + (dockLabel.Length > 0 ? " (" + dockLabel + ")" : string.Empty) + "\n"
            + Kind(ability.Kind) + (timing.Length > 0 ? " · " + timing : string.Empty) + "\n"
            + Wrap(Description(ability));
    }

    /// <summary>Greedy word wrap, so the tooltip paragraph keeps a readable width.</summary>
    public static string Wrap(string text, int width = 64)
    {
        var builder = new StringBuilder();
        int column = 0;
        foreach (string word in text.Split(' '))
        {
            if (column > 0 && column + 1 + word.Length > width)
            {
                builder.Append('\n');
                column = 0;
            }
            else if (column > 0)
            {
                builder.Append(' ');
                column++;
            }

            builder.Append(word);
            column += word.Length;
        }

        return builder.ToString();
    }

    private static string Fallback(string abilityId)
    {
        string words = abilityId.Replace('_', ' ').Trim();
        if (words.Length == 0)
        {
            return "Abilità";
        }

        char first = char.ToUpper(words[0], ItalianCulture);
        return first + words[1..];
    }

    /// <summary>Seconds, one decimal at most, with a decimal comma: <c>18</c>, <c>12,5</c>.</summary>
    private static string Seconds(float seconds) =>
        seconds.ToString("0.#", ItalianCulture) + " s";

    /// <summary>A fraction as an unsigned percentage with a decimal comma: <c>0.25</c> → <c>25%</c>.</summary>
    private static string Percent(float fraction) => (MathF.Abs(fraction) * 100f).ToString("0.#", ItalianCulture) + "%";

    /// <summary>A fraction as a signed percentage: <c>-0.25</c> → <c>−25%</c>, <c>0.5</c> → <c>+50%</c>.</summary>
    private static string Signed(float fraction) => (fraction < 0f ? "−" : "+") + Percent(fraction);

    /// <summary>A whole number as the thousands-grouped text used all over the UI: <c>1250</c> → <c>1.250</c>.</summary>
    private static string Whole(float value) => value.ToString("N0", ItalianCulture);

    /// <summary>A number with the Italian decimal comma, at most one decimal: <c>1.5</c> → <c>1,5</c>.</summary>
    private static string Plain(float value) => value.ToString("0.#", ItalianCulture);
}
