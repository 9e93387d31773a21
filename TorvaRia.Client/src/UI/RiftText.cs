using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>Pure text for rift gates and the run HUD. Player-visible copy in Italian.</summary>
internal static class RiftText
{
    /// <summary>Client-side Italian fallback for unknown protocol codes.</summary>
    public const string UnknownPrefix = "Esito sconosciuto";

    /// <summary>Reason shown when the Zenith cannot be spun.</summary>
    public const string ZenithSpinReason = "Lo Zenith non si gira: riceve 1 parte a ogni completamento di Ember, Bastion o Splinter.";

    /// <summary>Ticket and Aetherium share one weight in the spin table.</summary>
    public const string SameOddsLine = "Ticket e Aetherium danno le stesse probabilità.";

    /// <summary>Whole seconds left in the "salto" phase below which it is shown as a warning.</summary>
    public const int ChoiceWarningSeconds = 30;

    /// <summary>Italian culture used for numbers and percents.</summary>
    private static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>RRGGBB of the catalog into a Godot colour; the protocol never carries Godot types.</summary>
    public static Color GateColor(RiftDefinition rift) =>
        new(((rift.Color >> 16) & 0xFF) / 255.0f, ((rift.Color >> 8) & 0xFF) / 255.0f, (rift.Color & 0xFF) / 255.0f);

    /// <summary>Thousands with dots, the game's currency convention; whole numbers as-is.</summary>
    public static string Number(long value) => value.ToString("N0", Italian);

    /// <summary>Aetherium carries an explicit code, unlike Solaris that doubles as money.</summary>
    public static string Aetherium(long aetherium) => Number(aetherium) + " AET";

    /// <summary>"Backarr" without the " Rift" suffix, for "il portale del Backarr".</summary>
    public static string Short(RiftDefinition rift) =>
        rift.Name.EndsWith(" Rift", StringComparison.Ordinal) ? rift.Name[..^5] : rift.Name;

    /// <summary>Italian definite article for the rift name: "del Backarr", "dell'Entropy".</summary>
    public static string Of(RiftDefinition rift)
    {
        string name = Short(rift);
        // Short strips a trailing " Rift", so a name that is only that suffix leaves nothing. It
        // falls back to the generic article.
        if (name.Length == 0)
        {
            return "del Rift";
        }

        // Vowels take "dell'"; x, y, z, s impura, gn and ps take "dello"; the rest "del".
        char first = char.ToLowerInvariant(name[0]);
        if ("aeiou".Contains(first))
        {
            return "dell'" + name;
        }

        // Only the first letter is lowercased and tested, so an accented initial falls through to
        // "del". A lone "s" with no second letter is not impura. Examples: "Splinter" gives "dello
        // Splinter", "Ember" gives "dell'Ember", "Bastion" gives "del Bastion".
        bool impura = first is 'x' or 'y' or 'z'
            || (first == 's' && name.Length > 1 && !"aeiou".Contains(char.ToLowerInvariant(name[1])))
            || name.StartsWith("gn", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("ps", StringComparison.OrdinalIgnoreCase);
        return impura ? "dello " + name : "del " + name;
    }

    /// <summary>Client preview for the server's split priority: tickets first, never a minus.</summary>
    public static (int Tickets, long Aetherium) BatchCost(int batch, int ownedTickets, int price)
    {
        // Owned tickets are clamped to 0..batch, so a negative count pays all in Aetherium and a
        // surplus is not spent. With batch 10, 3 tickets and price 1600, this gives (3, 7 × 1600 =
        // 11200). The cast to long comes before the multiply, so a large batch times price cannot
        // overflow int.
        int tickets = Math.Clamp(ownedTickets, 0, batch);
        return (tickets, (long)(batch - tickets) * price);
    }

    /// <summary>"3 TICKET + 4.800 AET" for a whole batch given the owned tickets.</summary>
    public static string BatchCostText(int batch, int ownedTickets, int price)
    {
        (int tickets, long aetherium) = BatchCost(batch, ownedTickets, price);
        // With no tickets and no Aetherium the text still shows "0 AET" rather than an empty
        // string.
        return tickets > 0 && aetherium > 0
            ? $"{tickets} TICKET + {Aetherium(aetherium)}"
            : tickets > 0 ? $"{tickets} TICKET" : Aetherium(aetherium);
    }

    /// <summary>Badges from the server's discount flags, for the buttons and the cost panel.</summary>
    public static List<string> DiscountBadges(RiftDiscountFlags discounts)
    {
        // Percentages come from the local catalog pricing. The server flags only decide which
        // badges appear, always in weekend, premium, pack order.
        RiftPricing pricing = RiftCatalog.Generator.Pricing;
        var badges = new List<string>();
        if ((discounts & RiftDiscountFlags.Weekend) != 0)
        {
            badges.Add($"FINE SETTIMANA −{pricing.WeekendPercent}%");
        }

        if ((discounts & RiftDiscountFlags.Premium) != 0)
        {
            badges.Add($"PREMIUM −{pricing.PremiumPercent}%");
        }

        if ((discounts & RiftDiscountFlags.DiscountPack) != 0)
        {
            badges.Add($"PACCHETTO SCONTO −{pricing.DiscountPackPercent}%");
        }

        return badges;
    }

    /// <summary>Italian text for a spin answer.</summary>
    public static string SpinCode(RiftSpinCode code, RiftDefinition? rift)
    {
        // Codes this client does not know show their raw byte, so new server codes stay
        // identifiable.
        return code switch
        {
            RiftSpinCode.Ok => "Lotto completato.",
            RiftSpinCode.NotEnoughAetherium =>
                "Ticket e Aetherium non bastano per il lotto intero: nulla è stato addebitato.",
            RiftSpinCode.PoolComplete =>
                "Tutti i portali del bacino hanno tutte le parti: prepara il salto e completa un portale prima di girare ancora.",
            RiftSpinCode.InvalidBatch => "Lotto non valido: si gira a 1, 5, 10 o 100 giri.",
            RiftSpinCode.LevelTooLow => rift is null
                ? "Livello troppo basso per questo portale."
                : $"Serve il livello {rift.MinLevel} per girare per il {rift.Name}.",
            RiftSpinCode.StaleRequest => "Richiesta già ricevuta dal server: nulla è stato addebitato di nuovo.",
            RiftSpinCode.WarehouseFull => "Magazzino pieno: libera qualche casella prima di girare.",
            RiftSpinCode.Busy => "Il server sta ancora elaborando una tua richiesta: riprova tra un attimo.",
            RiftSpinCode.NotAvailable => "Generatore non disponibile adesso (in combattimento o con un'altra sessione nel mondo): riprova tra poco.",
            RiftSpinCode.ServerError => "Errore del server: nulla è stato addebitato. Riprova più tardi.",
            RiftSpinCode.PriceChanged => "Il prezzo del giro è cambiato (inizio o fine del fine settimana): controlla il nuovo prezzo e rigira.",
            RiftSpinCode.NotExtractable => ZenithSpinReason,
            _ => $"{UnknownPrefix} ({(byte)code}).",
        };
    }

    /// <summary>"Lotto da 100 · 50 ticket + 4.800 AET · bacino completo al giro 41, gli altri 59 non pagati".</summary>
    public static string SpinSummary(RiftSpinResultPacket result)
    {
        // The server sends fewer entries than the batch when the basin completes partway, so the
        // entry count is the number of spins actually paid.
        int truncated = result.Entries.Count;
        // The spend arrives in cents, and integer division drops the remainder: 480050 cents shows
        // as 4.800 AET.
        long aetherium = (long)result.AetheriumCentsSpent / 100L;
        string cost = result.TicketsUsed > 0 && aetherium > 0
            ? $"{result.TicketsUsed} ticket + {Aetherium(aetherium)}"
            : result.TicketsUsed > 0 ? $"{result.TicketsUsed} ticket" : Aetherium(aetherium);
        string text = $"Lotto da {result.Batch} · {cost}";
        // The truncation note appears only when fewer entries came back than were requested. A
        // full batch shows just size and cost.
        if (truncated < result.Batch)
        {
            text += $" · bacino completo al giro {truncated}, gli altri {result.Batch - truncated} non pagati";
        }

        return text;
    }

    /// <summary>"1, 5": the part indices, shown one-based.</summary>
    public static string PartList(RiftPartIndices parts) =>
        string.Join(", ", parts.ToArray().Select(p => (p + 1).ToString(Italian)));

    /// <summary>One spin result as a player line about what was really awarded.</summary>
    public static string Entry(RiftSpinEntry entry)
    {
        // The multiplier prefix is shown only above ×1.
        string times = entry.Multiplier > 1 ? $"×{entry.Multiplier}: " : string.Empty;
        // An id missing from the client catalog still yields readable text through the generic
        // article.
        string region = RiftCatalog.TryGet(entry.RiftNetworkId, out RiftDefinition? rift) ? Of(rift) : "del Rift";
        return entry.Kind switch
        {
            RiftSpinEntryKind.NewPart => $"Parte {PartList(entry.Parts)} {region}: nuova!",
            RiftSpinEntryKind.Duplicate => $"Parte {PartList(entry.Parts)} {region} duplicata! " +
                $"Moltiplicatore a ×{RiftGenerator.MultiplierOf(entry.ProgressAfter)}",
            RiftSpinEntryKind.GuaranteedParts => $"{times}{entry.Parts.Count} {(entry.Parts.Count == 1 ? "parte nuova" : "parti nuove")} {region} ({PartList(entry.Parts)})",
            RiftSpinEntryKind.Item => $"{times}Hai ricevuto {Number(entry.Quantity)}× {ItemName(entry.DefinitionId)}",
            RiftSpinEntryKind.Booster => $"{times}Hai ricevuto {BoosterText.Reward(entry.Booster, entry.Quantity * 60)}",
            RiftSpinEntryKind.NanoHull => $"{times}Nano-scafo: +{entry.Quantity}% dello scafo, oltre il massimo diventa vita extra",
            _ => $"{UnknownPrefix} ({(byte)entry.Kind})",
        };
    }

    /// <summary>Colour that tells the player at a glance whether something improved.</summary>
    public static Color EntryColor(RiftSpinEntry entry) => entry.Kind switch
    {
        RiftSpinEntryKind.NewPart or RiftSpinEntryKind.GuaranteedParts => HudStyle.Hull,
        RiftSpinEntryKind.Duplicate => HudStyle.Amber,
        RiftSpinEntryKind.Booster => HudStyle.Accent,
        RiftSpinEntryKind.NanoHull => HudStyle.ExtraHull,
        _ => Colors.White,
    };

    /// <summary>A catalog item name: materials through HangarItems, everything else as a consumable.</summary>
    public static string ItemName(int definitionId)
    {
        // Materials are named by building a one-unit material entry for HangarItems. Every other
        // id is looked up as a consumable.
        return ItemCraftCatalog.TryGetMaterialDataId(definitionId, out _)
            ? HangarItems.Name(new(InventoryEntryKind.Material, definitionId, 1, 0, 0, -1, 0, -1, 0, 0))
            : HangarItems.ConsumableName(definitionId);
    }

    /// <summary>Group header of the pool table, in the game's Italian terms.</summary>
    public static string GroupTitle(string group)
    {
        // Groups without an Italian title are shown upper-cased as they come.
        return group switch
        {
            "ammo" => "MUNIZIONI",
            "part" => "PARTE",
            "resource" => "RISORSA",
            "nanoHull" => "NANO-SCAFO",
            "booster" => "BOOSTER",
            _ => group.ToUpperInvariant(),
        };
    }

    /// <summary>A percent with at most one Italian decimal.</summary>
    public static string Percent(double percent) => percent.ToString("0.#", Italian) + "%";

    /// <summary>Odds of the pool per outcome group, each reward row with its own percent.</summary>
    public static List<SpinOddsGroup> SpinOdds(RiftGenerator generator)
    {
        ArgumentNullException.ThrowIfNull(generator);
        var groups = new List<SpinOddsGroup>();
        // An empty or zero-weight pool returns no groups instead of dividing by zero.
        if (generator.TotalWeight <= 0)
        {
            return groups;
        }

        // The total is taken as a double so each row is a fractional percent: weight 30 of 200
        // gives 15.
        double total = generator.TotalWeight;
        foreach (IGrouping<string, RiftSpinOutcome> group in generator.Outcomes.GroupBy(o => o.Group))
        {
            List<SpinOddsRow> rows = group.Select(o => new SpinOddsRow(OutcomeReward(o), o.Weight * 100.0 / total)).ToList();
            // Groups keep the order their first outcome has in the pool. A group's kind comes from
            // its first outcome, and its percent is the sum of its rows.
            groups.Add(new SpinOddsGroup(GroupTitle(group.Key), group.First().Kind, rows.Sum(r => r.Percent), rows));
        }

        return groups;
    }

    /// <summary>Chance in percent that a spin lands on a part.</summary>
    public static double PartPercent(RiftGenerator generator) =>
        generator.TotalWeight <= 0 ? 0.0
            : generator.Outcomes.Where(o => o.Kind == RiftSpinOutcomeKind.Part).Sum(o => o.Weight) * 100.0 / generator.TotalWeight;

    /// <summary>What an outcome really awards, as a row of the odds table.</summary>
    public static string OutcomeReward(RiftSpinOutcome outcome) => outcome.Kind switch
    {
        RiftSpinOutcomeKind.Part => "1 parte di un portale del bacino, nuova o doppia",
        RiftSpinOutcomeKind.Item => $"{Number(outcome.Quantity)}× {ItemName(outcome.DefinitionId)}",
        RiftSpinOutcomeKind.NanoHull => $"+{outcome.Quantity}% dello scafo, oltre il massimo diventa vita extra",
        RiftSpinOutcomeKind.Booster =>
            "+" + BoosterText.Duration(outcome.Quantity * 60) +
            " di un booster a caso: " + OrList(outcome.Boosters.Select(BoosterName)),
        _ => $"{UnknownPrefix} ({(byte)outcome.Kind})",
    };

    /// <summary>Catalog name of a random-booster kind, the kind name when unknown to this client.</summary>
    private static string BoosterName(BoosterKind kind) =>
        BoosterCatalog.TryGet(kind, out BoosterDefinition? definition) ? definition.Name : kind.ToString();

    /// <summary>"a, b o c" for a short alternation, in the catalog's Italian register.</summary>
    private static string OrList(IEnumerable<string> items)
    {
        // Materialised once because the count and the last item are both needed. No items gives an
        // empty string, one gives that item, and three give "a, b o c".
        List<string> all = items.ToList();
        return all.Count > 1
            ? string.Join(", ", all.Take(all.Count - 1)) + " o " + all[^1]
            : string.Join(string.Empty, all);
    }

    /// <summary>Warning that a prize other than a part takes the multiplier and resets it.</summary>
    public static string MultiplierWarning(RiftGenerator generator)
    {
        ArgumentNullException.ThrowIfNull(generator);
        // With a zero-weight pool PartPercent is 0, so this reads as 100%.
        double nonPart = 100.0 - PartPercent(generator);
        // Several outcomes can share a group, so titles are de-duplicated before joining.
        string landed = OrList(generator.Outcomes
            .Where(o => o.Kind != RiftSpinOutcomeKind.Part)
            .Select(o => GroupTitle(o.Group).ToLowerInvariant())
            .Distinct());
        string text = $"Probabilità {Percent(nonPart)}: esce un premio che non è una parte ({landed}); " +
            "il moltiplicatore finisce su quel premio e si azzera.";
        // The auto-apply sentence is added only when the generator auto-applies at max and has at
        // least one progress step.
        if (generator.AutoAtMax && generator.MaxProgress >= 1)
        {
            text += $" Disarmato, sale coi doppioni fino a ×{generator.MaxMultiplier} e lì si applica da solo alla prossima parte.";
        }

        return text;
    }

    /// <summary>What the next life costs and what it adds, from the same rules the station shows.</summary>
    public readonly record struct LifeQuote(int Ordinal, long Price, long SpentSoFar, long? NextPrice, int LeftAfter);

    /// <summary>Quote for the next purchase: false at the per-placement cap.</summary>
    public static bool TryLifeQuote(RiftLifeRules rules, int alreadyBought, out LifeQuote quote)
    {
        ArgumentNullException.ThrowIfNull(rules);
        quote = default;
        // At the cap the out value stays default and false is returned. LifeConfirmText then
        // yields an empty string.
        if (!rules.TryGetPrice(alreadyBought, out long price))
        {
            return false;
        }

        // This is the running total of every earlier purchase on this placement. With prices 1000
        // and 2000 and alreadyBought 2, spent is 3000 and the quote is for life 3.
        long spent = 0;
        for (int i = 0; i < alreadyBought; i++)
        {
            spent += rules.Price(i);
        }

        // The next price is null when the purchase after this one would pass the cap, which
        // switches the confirm text to "the last one".
        long? next = rules.TryGetPrice(alreadyBought + 1, out long following) ? following : null;
        // LeftAfter counts purchases remaining after this one. With a cap of 5 and 2 bought, this
        // buys the 3rd and leaves 2.
        quote = new LifeQuote(alreadyBought + 1, price, spent, next,
            rules.MaxPurchases - alreadyBought - 1);
        return true;
    }

    /// <summary>The confirm question: exact amount, history already spent, what the next one costs.</summary>
    public static string LifeConfirmText(RiftLifeRules rules, int alreadyBought)
    {
        if (!TryLifeQuote(rules, alreadyBought, out LifeQuote quote))
        {
            return string.Empty;
        }

        return $"Vita {quote.Ordinal}/{rules.MaxPurchases} per {Aetherium(quote.Price)}? " +
            $"Già spesi in vite su questo portale: {Aetherium(quote.SpentSoFar)}." +
            (quote.NextPrice is long next
                ? $" La prossima: {Aetherium(next)}; dopo questa ne restano {quote.LeftAfter}."
                : " È l'ultima comprabile in questo piazzamento.");
    }

    /// <summary>Captain entity id of the current run, 0 outside combat.</summary>
    public static uint Captain(RiftActiveRun run)
    {
        // Outside combat this always returns 0, which PhaseLines reads as "no captain on the
        // field".
        return run.Phase == RiftRunPhase.SubWave ? run.CaptainNpcEntityId : 0;
    }


    /// <summary>Lives the placed rift has now: starting pool plus the permanent purchases.</summary>
    public static int LivesTotal(RiftGateState gate)
    {
        // Purchases add to the starting pool from the catalog, so the total grows with each life
        // bought.
        return RiftCatalog.Lives.Initial + gate.LivesBought;
    }

    /// <summary>
    /// What a death inside a rift means, derived client-side from the last known run and gate;
    /// null outside rift sectors.
    /// </summary>
    public static string? DeathHint(SectorId sector, RiftActiveRun? run, RiftGateState? gate)
    {
        // Outside rift slots there is no hint at all, so callers can skip the line on null.
        if (!SectorTopology.IsRiftSlot(sector))
        {
            return null;
        }

        // The placed gate is checked before the run because it knows the full total. The run's own
        // lives are the fallback when the gate is unknown or out of lives.
        if (gate is { Placed: true, LivesLeft: > 0 } placed)
        {
            return $"Vite rimaste {placed.LivesLeft}/{LivesTotal(placed)}: rientra dal portale in x-1 o x-8, " +
                $"riparti dall'ondata {placed.Wave}.{placed.SubWave}. {WreckHint()}";
        }

        if (run is { Lives: > 0 } alive)
        {
            return $"Vite rimaste {alive.Lives}: rientra dal portale in x-1 o x-8, riparti dall'ondata " +
                $"{alive.Wave}.{alive.SubWave}. {WreckHint()}";
        }

        // The gate is treated as destroyed when it is no longer placed, or when the run failed
        // with 0 lives. Any other case, including both null, gets the generic one-life line.
        return gate is { Placed: false } || run is { Phase: RiftRunPhase.Closed, Lives: 0 }
            ? "Vite finite: il portale è distrutto e le sue parti sono azzerate."
            : "La morte nel Rift toglie una vita: si torna alla base x-1.";
    }

    /// <summary>Recovery wording derived from the server timer, never a hardcoded literal.</summary>
    public static string WreckHint()
    {
        int seconds = RiftCatalog.Instance.WreckTimeoutSeconds;
        // Whole minutes read as minutes, anything else as seconds: 60 gives "1 minuto", 120 gives
        // "2 minuti", 90 gives "90 secondi".
        string window = seconds % 60 == 0
            ? seconds == 60 ? "1 minuto" : $"{seconds / 60} minuti"
            : $"{seconds} secondi";
        return $"Senza rinascita entro {window} torni alla base da solo.";
    }
    /// <summary>
    /// Portal time in its own colour while the player must decide: below <see cref="ChoiceWarningSeconds"/>
    /// of the choice phase the label warns in amber.
    /// </summary>
    public static Color PhaseTimeColor(RiftActiveRun run, int seconds, Color gate)
    {
        // Amber shows only strictly between 0 and the warning threshold and only in the choice
        // phase. At 0 and in every other phase the gate colour is kept.
        return run.Phase == RiftRunPhase.Choice && seconds > 0 && seconds < ChoiceWarningSeconds ? HudStyle.Amber : gate;
    }

    /// <summary>Short phase label for the portal column.</summary>
    public static string PhaseTime(RiftActiveRun run, int seconds)
    {
        return run.Phase switch
        {
            RiftRunPhase.Countdown => Clock(seconds),
            RiftRunPhase.SubWave => $"ONDATA {run.Wave}.{run.SubWave}",
            RiftRunPhase.Choice => seconds > 0 ? "SCEGLI " + Clock(seconds) : "SCEGLI",
            RiftRunPhase.Won => "VINTA",
            RiftRunPhase.Closed => run.Lives > 0 ? "CHIUSA" : "DISTRUTTO",
            _ => string.Empty,
        };
    }

    /// <summary>HUD lines for the run phase, lives shown out of the total when it is known.</summary>
    public static List<string> PhaseLines(RiftActiveRun run, int seconds, int livesTotal = 0)
    {
        // The "x/total" form is used only when a positive total is at least the current lives. The
        // default total of 0, or lives above the total, shows the bare count: 3 of 5 gives "vite
        // 3/5", 6 of 5 gives "vite 6".
        string lives = livesTotal >= run.Lives && livesTotal > 0
            ? $"vite {run.Lives}/{livesTotal}"
            : $"vite {run.Lives}";
        return PhaseLines(run, seconds, lives);
    }

    /// <summary>Shared body of the public phase lines, with the lives text already built.</summary>
    private static List<string> PhaseLines(RiftActiveRun run, int seconds, string lives)
    {
        // Switch arms are tested in order, so the captain arm must stay above the plain SubWave arm
        // or the "CAPO in campo" line would never show.
        return run.Phase switch
        {
            RiftRunPhase.Countdown => [$"Ondata {run.Wave}/{run.WaveCount} fra {Clock(seconds)} · {lives}"],
            RiftRunPhase.SubWave when Captain(run) != 0 =>
            [
                $"Ondata {run.Wave}/{run.WaveCount} · sotto-ondata {run.SubWave}/{run.SubWaveCount}",
                $"Vivi {run.Alive} · in arrivo {run.Pending} · {lives} · CAPO in campo",
            ],
            RiftRunPhase.SubWave =>
            [
                $"Ondata {run.Wave}/{run.WaveCount} · sotto-ondata {run.SubWave}/{run.SubWaveCount}",
                $"Vivi {run.Alive} · in arrivo {run.Pending} · {lives}",
            ],
            RiftRunPhase.Choice =>
            [
                $"Ondata {run.Wave} superata · {lives}",
                seconds > 0
                    ? "CONTINUA a sinistra, ESCI E SALVA a destra: [J] sul portale; allo scadere: Esci e salva"
                    : "CONTINUA a sinistra, ESCI E SALVA a destra: [J] sul portale",
            ],
            RiftRunPhase.Won => ["Rift completato: premio ricevuto. Ritorno alla base da cui sei entrato."],
            RiftRunPhase.Closed => [run.Lives <= 0 ? "Vite finite: il portale è distrutto. Ritorno in x-1."
                : $"Istanza chiusa · vite {run.Lives}: ritorno in x-1."],
            _ => [],
        };
    }

    /// <summary>Seconds as mm:ss for the run timer.</summary>
    public static string Clock(int seconds)
    {
        // Negative input shows as 00:00. Minutes are not capped at 59, so 3725 gives "62:05".
        seconds = Math.Max(0, seconds);
        return $"{seconds / 60:00}:{seconds % 60:00}";
    }

    /// <summary>Title and reward lines for a completion result.</summary>
    public static (string Title, List<string> Lines) Completion(RiftCompletionResultPacket result)
    {
        string name = RiftCatalog.TryGet(result.RiftNetworkId, out RiftDefinition? catalogRift)
            ? catalogRift.Name : "Rift";
        // Repeat completions show the server's count as an Italian ordinal, e.g. "3ª VOLTA".
        string headline = result.FirstTime
            ? name.ToUpperInvariant() + " COMPLETATO · PRIMA VOLTA"
            : $"{name.ToUpperInvariant()} COMPLETATO · {result.CompletedCount}ª VOLTA";

        var lines = new List<string>();
        var reward = new List<string>();
        // Zero amounts are left out, and when all are zero no reward line is added.
        if (result.Solaris > 0)
            {
                reward.Add(Number(result.Solaris) + " SLR");
            }

        if (result.Aetherium > 0)
            {
                reward.Add(Aetherium(result.Aetherium));
            }

        if (result.Experience > 0)
            {
                reward.Add(Number(result.Experience) + " XP");
            }

        if (result.Honor > 0)
            {
                reward.Add(Number(result.Honor) + " onore");
            }
        if (reward.Count > 0)
            {
                lines.Add(string.Join(" · ", reward));
            }

        // Sources are listed in this fixed order whatever order the server sent. Entries with any
        // other source are not shown, and guaranteed rewards have no lead text.
        foreach (RiftCompletionSource source in new[]
            {
            RiftCompletionSource.Reward, RiftCompletionSource.FirstTime, RiftCompletionSource.Rare
        })
        {
            List<string> entries = result.Entries.Where(e => e.Source == source).Select(CompletionEntry).ToList();
            if (entries.Count > 0)
            {
                string lead = source switch
                {
                    RiftCompletionSource.FirstTime => "Bonus della prima volta: ",
                    RiftCompletionSource.Rare => "Drop raro: ",
                    _ => string.Empty,
                };
                lines.Add(lead + string.Join(", ", entries));
            }
        }

        // A network id of 0 or a part of 255 means no Zenith part was awarded. An id unknown to
        // the client catalog also skips the line. The part is shown one-based.
        if (result.ZenithRiftNetworkId != 0 && result.ZenithPart != 255
            && RiftCatalog.TryGet(result.ZenithRiftNetworkId, out RiftDefinition? zenithRift))
        {
            lines.Add($"Parte {result.ZenithPart + 1} {Of(zenithRift)} ottenuta!");
        }
        return (headline, lines);
    }

    /// <summary>One completion entry as a player line.</summary>
    public static string CompletionEntry(RiftCompletionEntry entry) => entry.Kind switch
    {
        RiftCompletionEntryKind.Item => Number(entry.Quantity) + "× " + ItemName((int)entry.Id),
        RiftCompletionEntryKind.Booster => BoosterText.Reward((BoosterKind)(byte)entry.Id, entry.Quantity * 60),
        _ => $"{UnknownPrefix} ({(byte)entry.Kind})",
    };
    /// <summary>Italian button/log text for a portal answer.</summary>
    public static string EnterCode(RiftAction action, RiftEnterCode code, RiftDefinition? rift)
    {
        // An unknown rift falls back to the plain word in every message.
        string name = rift?.Name ?? "Rift";
        // Built up front because both Enter and PrepareJump use the same level text.
        string level = rift == null ? "Livello troppo basso per questo portale." : $"Serve il livello {rift.MinLevel} per il {name}.";
        // These three answers are the same for every action, so they are handled before the
        // per-action switch.
        switch (code)
        {
            case RiftEnterCode.StaleRequest: return "Richiesta già ricevuta dal server: nulla è cambiato.";
            case RiftEnterCode.ServerError: return "Errore del server: riprova più tardi.";
            case RiftEnterCode.Busy: return "Il server sta ancora elaborando una tua richiesta: riprova tra un attimo.";
        }

        return action switch
        {
            RiftAction.Enter => code switch
            {
                RiftEnterCode.Ok => "Salto nel " + name + ".",
                RiftEnterCode.LevelTooLow => level,
                RiftEnterCode.NotPlaced => "Il " + name + " non è piazzato: completa le parti e premi PREPARA IL SALTO.",
                RiftEnterCode.InCombat => "In combattimento: potrai saltare 10 s dopo l'ultimo scontro.",
                RiftEnterCode.TooFar => "Troppo lontano: avvicinati al portale del " + name + " nella base x-1 o x-8 della tua fazione.",
                RiftEnterCode.SlotsFull => "Rift pieni, riprova tra poco.",
                RiftEnterCode.AlreadyInside => "Sei già in un'istanza del Rift.",
                RiftEnterCode.ShipDamaged => "Si salta solo con la nave intera: riparala prima.",
                RiftEnterCode.NotAvailable =>
                    "Salto non disponibile adesso (nave distrutta, salto in corso o fuori dal mondo).",
                _ => $"{UnknownPrefix} ({(byte)code})."
            },
            RiftAction.PrepareJump => code switch
            {
                RiftEnterCode.Ok => "Salto preparato: il " + name + " ti aspetta nelle tue basi x-1 e x-8 con 5 vite.",
                RiftEnterCode.LevelTooLow => level,
                RiftEnterCode.NotComplete => "Mancano parti del " + name + ": completale col generatore.",
                RiftEnterCode.AlreadyPlaced => "Il " + name + " è già piazzato nelle tue basi x-1 e x-8.",
                RiftEnterCode.InCombat => "In combattimento: riprova 10 s dopo l'ultimo scontro.",
                RiftEnterCode.AlreadyInside => "Sei in un'istanza del Rift: esci prima di preparare un salto.",
                RiftEnterCode.NotAvailable => "Non disponibile adesso: riprova tra poco.",
                _ => $"{UnknownPrefix} ({(byte)code})."
            },
            RiftAction.BuyLife => code switch
            {
                RiftEnterCode.Ok => "Vita comprata per il " + name + ".",
                RiftEnterCode.NotPlaced => "Le vite si comprano solo col " + name + " piazzato.",
                RiftEnterCode.AlreadyInside => "Le vite si comprano fuori dall'istanza.",
                RiftEnterCode.NotEnoughAetherium => "Aetherium insufficiente per la vita.",
                RiftEnterCode.LifeLimitReached => $"Limite raggiunto: al più {RiftCatalog.Lives.MaxPurchases} vite comprate per piazzamento.",
                RiftEnterCode.PriceChanged => "Il prezzo della vita è cambiato: controlla il nuovo prezzo e riprova.",
                RiftEnterCode.NotAvailable => "Non disponibile adesso: riprova tra poco.",
                _ => $"{UnknownPrefix} ({(byte)code})."
            },
            // Choice portal outcomes. StaleRequest/Busy/ServerError are handled as generic
            // answers above; the per-button text covers the rest.
            RiftAction.Continue or RiftAction.ExitSave => code switch
            {
                RiftEnterCode.Ok => action == RiftAction.Continue
                    ? "Continua: la prossima ondata parte fra 15 s."
                    : "Esci e salva: ritorno alla base da cui sei entrato, l'ondata successiva resta salvata.",
                RiftEnterCode.NotInside => "Non sei in un'istanza del Rift.",
                RiftEnterCode.NotInChoice => "I portali di scelta valgono solo a ondata finita.",
                RiftEnterCode.TooFarFromPortal => action == RiftAction.Continue
                    ? "Avvicinati al portale CONTINUA, a sinistra."
                    : "Avvicinati al portale ESCI E SALVA, a destra.",
                RiftEnterCode.NotAvailable => "Non disponibile adesso.",
                _ => $"{UnknownPrefix} ({(byte)code})."
            },
            RiftAction.ArmMultiplier or RiftAction.DisarmMultiplier => code switch
            {
                RiftEnterCode.Ok => action == RiftAction.ArmMultiplier
                    ? "Moltiplicatore armato per il prossimo giro."
                    : "Moltiplicatore disarmato.",
                RiftEnterCode.NotAvailable => "Non disponibile adesso: riprova tra poco.",
                _ => $"{UnknownPrefix} ({(byte)code})."
            },
            _ => $"{UnknownPrefix}: azione {(byte)action}."
        };
    }

    /// <summary>One reward row with its chance in percent.</summary>
    public sealed record SpinOddsRow(string Reward, double Percent);

    /// <summary>One group of the odds table: its rows and their summed percent.</summary>
    public sealed record SpinOddsGroup(
        string Title,
        RiftSpinOutcomeKind Kind,
        double Percent,
        IReadOnlyList<SpinOddsRow> Rows);
}
