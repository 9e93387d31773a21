/*
 * Turns the mission-chain state sent by the server into Italian text for the HUD, the quest
 * tracker, the details panel and one-line notices. Most entry points look the chain up in
 * MissionChainCatalog by id. They treat a null state or an unknown chain as still waiting for the
 * server, and a step at or past the chain's CompletedStep as a finished chain. Step wording comes
 * from Progress and StepHint, which resolve species, offers, events, rifts and items to display
 * names through their catalogs and join lists with Either. Reward amounts use Italian digit
 * grouping from one cached culture.
 */
using System.Collections.Generic;
using System.Text;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.UI;

internal static class MissionChainText
{
    /// <summary>
    /// Returns the enum's default value when there is no state, the chain is unknown or the chain
    /// is finished. Only when Step is below CompletedStep is chain.Steps indexed.
    /// </summary>
    public static MissionObjective CurrentObjective(MissionChainStatePacket? state)
    {
        if (state is not MissionChainStatePacket current
            || !MissionChainCatalog.TryGet(current.ChainId, out MissionChain chain)
            || current.Step >= chain.CompletedStep)
        {
            return default;
        }

        return chain.Steps[current.Step].Objective;
    }

    /// <summary>
    /// Builds two lines split by a newline. Step is zero-based, so a main-track state at Step 0 of
    /// a four-step chain shows "MISSIONE · passo 1/4" above the Progress text.
    /// </summary>
    public static string Hud(MissionChainStatePacket? state)
    {
        if (state is not MissionChainStatePacket current
            || !MissionChainCatalog.TryGet(current.ChainId, out MissionChain chain))
        {
            return "MISSIONE\nIn attesa del server";
        }
        if (current.Step >= chain.CompletedStep)
        {
            return $"{Prefix(chain).ToUpperInvariant()} · {chain.Name}\nCompletata";
        }

        MissionStep step = chain.Steps[current.Step];
        return $"{Prefix(chain).ToUpperInvariant()} · passo {current.Step + 1}/{chain.Steps.Count}\n{Progress(step, current.Progress)}";
    }

    /// <summary>
    /// The last two QuestLine arguments are current.Progress and step.Count while a step runs. A
    /// finished chain passes 1 and 1, and the waiting case passes 0 and 0.
    /// </summary>
    public static QuestLine Tracker(MissionChainStatePacket? state)
    {
        if (state is not MissionChainStatePacket current
            || !MissionChainCatalog.TryGet(current.ChainId, out MissionChain chain))
        {
            return new QuestLine("MISSIONE", "In attesa del server", 0, 0);
        }
        if (current.Step >= chain.CompletedStep)
        {
            return new QuestLine(Prefix(chain).ToUpperInvariant() + " — " + chain.Name, "Completata", 1, 1);
        }

        MissionStep step = chain.Steps[current.Step];
        return new QuestLine($"{Prefix(chain).ToUpperInvariant()} — PASSO {current.Step + 1}/{chain.Steps.Count}",
            Progress(step, current.Progress), current.Progress, step.Count);
    }

    /// <summary>
    /// Returns the step's own Text unchanged. It returns an empty string whenever CurrentObjective
    /// would return the default.
    /// </summary>
    public static string Hint(MissionChainStatePacket? state)
    {
        if (state is not MissionChainStatePacket current
            || !MissionChainCatalog.TryGet(current.ChainId, out MissionChain chain)
            || current.Step >= chain.CompletedStep)
        {
            return string.Empty;
        }

        return chain.Steps[current.Step].Text;
    }

    /// <summary>
    /// The header ends with either "completata" or the one-based step position. Then each step gets
    /// a paragraph with its mark, title, text and reward.
    /// </summary>
    public static string Details(MissionChainStatePacket? state)
    {
        if (state is not MissionChainStatePacket current
            || !MissionChainCatalog.TryGet(current.ChainId, out MissionChain chain))
        {
            return "Missioni: in attesa del server.";
        }

        var text = new StringBuilder();
        text.Append(chain.Name).Append(current.Step >= chain.CompletedStep
            ? " · completata"
            : $" · passo {current.Step + 1} di {chain.Steps.Count}");
        for (int index = 0; index < chain.Steps.Count; index++)
        {
            MissionStep step = chain.Steps[index];
            // Steps before Step get a tick, the current step gets an arrow and later ones a dot.
            // At Step 1 of three steps this gives ✓, ▶, ·.
            string mark = index < current.Step ? "✓" : index == current.Step ? "▶" : "·";
            // The "(progress/count)" suffix goes only on the current step, and only when the step
            // needs more than one unit.
            string count = index == current.Step && step.Count > 1 ? $" ({current.Progress}/{step.Count})" : string.Empty;
            text.Append("\n\n").Append(mark).Append(' ')
                .Append(index + 1).Append(". ").Append(step.Title).Append(count)
                .Append(" — ").Append(step.Text)
                .Append("\n   Premio: ").Append(Reward(step.Reward));
        }

        return text.ToString();
    }

    /// <summary>
    /// Takes the chain id and step index directly rather than a state packet. It returns an empty
    /// string when the chain is unknown or the index is not below CompletedStep.
    /// </summary>
    public static string Completed(byte chainId, byte step)
    {
        if (!MissionChainCatalog.TryGet(chainId, out MissionChain chain) || step >= chain.CompletedStep)
        {
            return string.Empty;
        }

        return $"{Prefix(chain)}: {chain.Steps[step].Title} completata · {Reward(chain.Steps[step].Reward)}";
    }

    public static string ChainCompleted(byte chainId)
    {
        if (!MissionChainCatalog.TryGet(chainId, out MissionChain chain))
        {
            return string.Empty;
        }

        // Only MissionTrack.Main gets the plain wording. Every other track is worded as a Fronte
        // chain.
        return chain.Track == MissionTrack.Main
            ? "Catena completata: " + chain.Name
            : "Catena del Fronte completata: " + chain.Name;
    }

    public static string ChainStarted(byte chainId)
    {
        if (!MissionChainCatalog.TryGet(chainId, out MissionChain chain))
        {
            return string.Empty;
        }

        return chain.Track == MissionTrack.Main
            ? "Nuova missione: " + chain.Name
            : "Nuova catena del Fronte: " + chain.Name;
    }

    /// <summary>
    /// Any track other than Main is labelled "Fronte". The same split is used by TrackName and
    /// Idle.
    /// </summary>
    private static string Prefix(MissionChain chain)
    {
        return chain.Track == MissionTrack.Main ? "Missione" : "Fronte";
    }

    public static string TrackName(MissionTrack track)
    {
        return track == MissionTrack.Main ? "Principale" : "Fronte";
    }

    public static string ChainHeader(MissionChain chain)
    {
        return $"{chain.Name} · livello {chain.MinimumLevel}";
    }

    /// <summary>
    /// Covers the case when no step is running. In the Next phase with a chain, a level at or above
    /// its MinimumLevel reads "in arrivo". Otherwise the required level is shown: at level 8 with a
    /// main-track chain needing level 10, the result is "Prossima catena al livello 10 · " and the
    /// name. Next without a chain, and any other phase, falls through to the completed-path text.
    /// </summary>
    public static string Idle(MissionTrackState track, int level)
    {
        bool main = track.Track == MissionTrack.Main;
        return track.Phase switch
        {
            MissionTrackPhase.Waiting => "In attesa del server",
            MissionTrackPhase.Running => string.Empty,
            MissionTrackPhase.Next when track.Chain is { } next =>
                level >= next.MinimumLevel
                    ? (main ? "Prossima catena: " : string.Empty) + next.Name + " · in arrivo"
                    : (main ? $"Prossima catena al livello {next.MinimumLevel} · {next.Name}" : $"Fronte: dal livello {next.MinimumLevel}"),
            _ => main ? "Percorso completato" : "Fronte: percorso completato"
        };
    }

    /// <summary>
    /// When the track is running it delegates to the state-based overload. Otherwise it shows a
    /// MISSIONE or FRONTE title with the Idle text and zero progress values.
    /// </summary>
    public static QuestLine Tracker(MissionTrackState track, int level)
    {
        if (track.IsRunning)
        {
            return Tracker(track.RunningState);
        }

        return new QuestLine(track.Track == MissionTrack.Main ? "MISSIONE" : "FRONTE", Idle(track, level), 0, 0);
    }

    /// <summary>
    /// count is "progress/Count". For KillSpecies with progress 3, Count 10, two species A and B
    /// and sector X, the result is "3/10 A o B in X". VisitSector and SwitchConfig ignore the
    /// count. Objectives not listed fall back to the step title, adding the count only when Count
    /// is above one.
    /// </summary>
    public static string Progress(MissionStep step, int progress)
    {
        string count = $"{progress}/{step.Count}";
        return step.Objective switch
        {
            MissionObjective.KillSpecies => count + " " + SpeciesNames(step) + In(step),
            MissionObjective.VisitSector => "Raggiungi " + Sectors(step),
            MissionObjective.BuyItem => "Possiedi " + count + " " + OfferNames(step),
            MissionObjective.SellOre => count + " grezzi venduti",
            MissionObjective.CollectOre => count + " grezzi raccolti" + In(step),
            MissionObjective.RefineOre => count + " " + OreName(step) + " raffinato",
            MissionObjective.OpenCaches => count + " cache aperte",
            MissionObjective.UpgradeItem => $"{count} {ItemName(step.ItemDefinitionId)} al livello {step.Level}",
            MissionObjective.SwitchConfig => "Passa alla configurazione 2",
            MissionObjective.WingPodLevel => $"{count} Wing-Pod al livello {step.Level}",
            MissionObjective.OpenEncrypted => count + " Encrypted Cache aperte",
            MissionObjective.PvpKill => count + " piloti nemici" + In(step),
            MissionObjective.GroupKill => $"{count} {SpeciesNames(step)} in gruppo{In(step)}",
            MissionObjective.EventJoin => step.Count > 1 ? count + " eventi: " + EventNames(step) : "Partecipa: " + EventNames(step),
            MissionObjective.RiftClear => step.Count > 1 ? count + " vittorie: " + RiftNames(step) : "Vinci: " + RiftNames(step),
            _ => step.Count > 1 ? step.Title + ": " + count : step.Title
        };
    }

    /// <summary>Indicazione operativa propria di ogni passo: dove si conta e come si attiva. Quando non ha nulla da aggiungere restituisce stringa vuota.</summary>
    public static string StepHint(MissionStep step)
    {
        // Objectives not listed here return an empty string. Several cases add the sector list
        // only when the step names sectors.
        switch (step.Objective)
        {
            case MissionObjective.VisitGate:
                return "I portali sono gli anelli bianchi sulla minimappa: basta entrare nel loro raggio.";
            case MissionObjective.KillPassive:
                return "Gli alieni passivi non attaccano per primi: sceglili come bersaglio e spara.";
            case MissionObjective.Refine:
                return "Apri la Stiva dal Pannello di controllo e premi RAFFINA sotto la lega.";
            case MissionObjective.Purchase:
                return "Apri il Negozio dal Pannello di controllo: vale qualunque acquisto, anche le munizioni.";
            case MissionObjective.KillSpecies:
                return $"Cerca {SpeciesNames(step)} {(step.Sectors.Count > 0 ? "in " + Sectors(step) : "nei settori")}: "
                    + "l'abbattimento conta quando il premio arriva a te, anche in gruppo.";
            case MissionObjective.VisitSector:
                return "Apri la Mappa spaziale e attraversa i portali fino a " + Sectors(step) + ": vale anche se ci sei già.";
            case MissionObjective.BuyItem:
                return "Compra " + OfferNames(step) + " al Negozio dal Pannello di controllo: conta anche ciò che possiedi già.";
            case MissionObjective.SellOre:
                return "Apri la Stiva dal Pannello di controllo e premi VENDI TUTTI I GREZZI, lontano dai combattimenti.";
            case MissionObjective.CollectOre:
                return "Contano i grezzi raccolti dai nodi e dalle casse dei relitti"
                    + (step.Sectors.Count > 0 ? " in " + Sectors(step) : string.Empty) + ".";
            case MissionObjective.RefineOre:
                return "Raffina nella Stiva le leghe che usano " + OreName(step) + ": contano le unità consumate dalle ricette.";
            case MissionObjective.OpenCaches:
                return "Le cache sono sparse nei settori: avvicinati e raccoglile. Valgono anche le Encrypted Cache.";
            case MissionObjective.UpgradeItem:
                return $"Apri il Tech Lab dal Pannello di controllo e potenzia {ItemName(step.ItemDefinitionId)} "
                    + $"fino al livello {step.Level}.";
            case MissionObjective.SwitchConfig:
                return "In volo premi C o il pulsante CFG per passare alla configurazione 2.";
            case MissionObjective.WingPodLevel:
                return $"I Wing-Pod salgono di livello con l'esperienza degli alieni abbattuti: portane al livello {step.Level}.";
            case MissionObjective.OpenEncrypted:
                return "Le Encrypted Cache sono i segni viola sulla minimappa: per aprirle serve una chiave cifrata, che si compra nel Negozio.";
            case MissionObjective.PvpKill:
                return "Abbatti piloti di un'altra fazione" + (step.Sectors.Count > 0 ? " in " + Sectors(step) : string.Empty)
                    + ": conta solo se ricevi onore.";
            case MissionObjective.GroupKill:
                return "Forma un gruppo di almeno due piloti dalla sezione Gruppo e abbattete "
                    + SpeciesNames(step) + In(step) + ".";
            case MissionObjective.EventJoin:
                return "Partecipa a " + EventNames(step) + " quando il server lo annuncia: conta se ricevi il premio dell'evento.";
            case MissionObjective.RiftClear:
                return $"Completa le parti di {RiftNames(step)} col Generatore (Pannello di controllo › Rift Nexus), premi "
                    + "PREPARA IL SALTO, entra dal portale nella tua base x-1 o x-8 e supera tutte le 10 "
                    + "ondate: conta il completamento.";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Starts with a space so callers can append it straight after a name. It is empty when the
    /// step has no sectors.
    /// </summary>
    private static string In(MissionStep step)
    {
        return step.Sectors.Count > 0 ? " in " + Sectors(step) : string.Empty;
    }

    /// <summary>
    /// An empty sector list yields an empty string through Either.
    /// </summary>
    private static string Sectors(MissionStep step)
    {
        return Either(step.Sectors);
    }

    /// <summary>
    /// Species ids missing from NpcCatalog appear as "#" plus the id. With no species at all, the
    /// generic word "alieni" is used instead of an empty string.
    /// </summary>
    private static string SpeciesNames(MissionStep step)
    {
        var names = new List<string>();
        foreach (ushort id in step.Species)
        {
            names.Add(NpcCatalog.TryGetByNetworkId(id, out NpcSpecies species) ? species.Name : $"#{id}");
        }

        return names.Count == 0 ? "alieni" : Either(names);
    }

    /// <summary>
    /// Unknown offer ids appear as "#id". Unlike SpeciesNames there is no fallback word, so no
    /// offers gives an empty string.
    /// </summary>
    private static string OfferNames(MissionStep step)
    {
        var names = new List<string>();
        foreach (ushort id in step.Offers)
        {
            names.Add(ShopCatalog.TryGet(id, out ShopOffer offer) ? offer.Name : $"#{id}");
        }

        return Either(names);
    }

    /// <summary>
    /// Event ids are strings, so an id missing from EventCatalog is shown as the raw id.
    /// </summary>
    private static string EventNames(MissionStep step)
    {
        var names = new List<string>();
        foreach (string id in step.Events)
        {
            names.Add(EventCatalog.TryGet(id, out ServerEventDefinition eventDefinition) ? eventDefinition.Name : id);
        }

        return Either(names);
    }

    /// <summary>
    /// Unknown rift ids are shown raw. An empty list falls back to "un portale del Rift".
    /// </summary>
    private static string RiftNames(MissionStep step)
    {
        var names = new List<string>();
        foreach (string id in step.Rifts)
        {
            names.Add(RiftCatalog.TryGet(id, out RiftDefinition definition) ? definition.Name : id);
        }

        return names.Count == 0 ? "un portale del Rift" : Either(names);
    }

    /// <summary>
    /// Uses the lowercased ToString of the ore value when the step has one, otherwise the generic
    /// "minerale".
    /// </summary>
    private static string OreName(MissionStep step)
    {
        return step.Ore is { } ore ? ore.ToString().ToLowerInvariant() : "minerale";
    }

    /// <summary>
    /// The first shop offer with this definition id that is not a Material wins. Failing that, the
    /// equipment data id from ItemCraftCatalog is used, and failing both, "#" plus the number.
    /// </summary>
    private static string ItemName(int definitionId)
    {
        foreach (ShopOffer offer in ShopCatalog.Offers)
        {
            if (offer.DefinitionId == definitionId && offer.Category != ShopCategory.Material)
            {
                return offer.Name;
            }
        }

        return ItemCraftCatalog.TryGetEquipmentDataId(definitionId, out string equipment) ? equipment : $"#{definitionId}";
    }

    /// <summary>
    /// Joins names as an Italian "or" list: ["A","B","C"] gives "A, B o C". A single item is
    /// returned alone and an empty list gives an empty string.
    /// </summary>
    private static string Either(IReadOnlyList<string> items)
    {
        if (items.Count <= 1)
        {
            return items.Count == 0 ? string.Empty : items[0];
        }

        var text = new StringBuilder();
        for (int index = 0; index < items.Count - 1; index++)
        {
            text.Append(index == 0 ? string.Empty : ", ").Append(items[index]);
        }

        return text.Append(" o ").Append(items[^1]).ToString();
    }

    /// <summary>
    /// Only positive amounts and a booster other than None produce a part, in a fixed order. Parts
    /// are joined with commas, and "nessuno" is shown when nothing is granted.
    /// </summary>
    public static string Reward(MissionReward reward)
    {
        var parts = new List<string>();
        if (reward.Solaris > 0)
        {
            parts.Add("+" + Format(reward.Solaris) + " Solaris");
        }

        if (reward.Experience > 0)
        {
            parts.Add("+" + Format(reward.Experience) + " XP");
        }

        if (reward.Honor > 0)
        {
            parts.Add("+" + Format(reward.Honor) + " onore");
        }

        if (reward.AetheriumCents > 0)
        {
            // AetheriumCents is divided with integer division, so 250 cents shows as "+2
            // Aetherium".
            parts.Add("+" + Format(reward.AetheriumCents / 100) + " Aetherium");
        }

        if (reward.Booster != BoosterKind.None)
        {
            parts.Add(BoosterText.Reward(reward.Booster, reward.BoosterSeconds));
        }

        if (reward.CipherKeys > 0)
        {
            // Uses the singular form for exactly one key and the plural form with the number
            // otherwise.
            parts.Add(reward.CipherKeys == 1 ? "+1 chiave cifrata" : $"+{reward.CipherKeys} chiavi cifrate");
        }

        return parts.Count == 0 ? "nessuno" : string.Join(", ", parts);
    }

    private static string Format(long value)
    {
        // "N0" with the Italian culture groups thousands with dots and drops decimals, so 12500
        // becomes "12.500".
        return value.ToString("N0", ItalianCulture);
    }

    /// <summary>
    /// Looked up once when the class is initialised. GetCultureInfo returns a cached read-only
    /// culture, so every Format call shares it.
    /// </summary>
    private static readonly System.Globalization.CultureInfo ItalianCulture =
        System.Globalization.CultureInfo.GetCultureInfo("it-IT");
}
