/*
 * Loads the game's periodic event definitions from a JSON resource embedded in the assembly,
 * validates every field against fixed limits, and indexes each event by its text id and by its
 * one-byte network id. It then expands saved schedules, either weekly at a wall-clock time or once
 * at an instant, into concrete time windows in the configured time zone. Callers use these windows
 * to find the windows active now or the next one. It also chooses invasion species per sector and
 * splits a faction boss reward among pilots from their contributions. All state is filled once by
 * the static constructor and only read afterwards.
 */
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

/// <summary>Eventi periodici definiti nel contratto versionato del gioco.</summary>
public static class EventCatalog
{
    /// <summary>
    /// Events in file order; together with the two lookups below, filled only by the static
    /// constructor.
    /// </summary>
    static readonly List<ServerEventDefinition> AllEvents = new();
    /// <summary>
    /// Keyed by text id with ordinal comparison, so ids differing only in case are distinct keys.
    /// </summary>
    static readonly Dictionary<string, ServerEventDefinition> ById = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the byte sent on the wire; a second event with the same byte rejects the whole
    /// file.
    /// </summary>
    static readonly Dictionary<byte, ServerEventDefinition> ByNetworkId = new();

    /// <summary>Finestra usata dal server per materializzare eventi ricorrenti e una per visualizzarli.</summary>
    public static readonly TimeSpan LookAhead = TimeSpan.FromDays(8);

    public static IReadOnlyList<ServerEventDefinition> All => AllEvents;
    public static TimeZoneInfo Zone { get; }
    /// <summary>
    /// Minutes before a start at which the event is announced, kept strictly decreasing, for
    /// example 15, 5, 1.
    /// </summary>
    public static IReadOnlyList<int> AnnounceMinutesBefore { get; }
    public static int PreviewMinutes { get; }
    public static int MaximumWindowMinutes { get; }

    /// <summary>
    /// The global settings are read and checked before the event rows. Read compares each row's
    /// defaultMinutes against MaximumWindowMinutes, so that value must already be set when the rows
    /// are parsed.
    /// </summary>
    static EventCatalog()
    {
        using var stream = typeof(EventCatalog).Assembly.GetManifestResourceStream("TorvaRia.SharedData.events.json")
            ?? throw new InvalidDataException("Missing embedded shared-data/events.json");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        Zone = FindZone(root.GetProperty("timeZone").GetString());
        PreviewMinutes = root.GetProperty("previewMinutes").GetInt32();
        MaximumWindowMinutes = root.GetProperty("maximumWindowMinutes").GetInt32();
        var announce = new List<int>();
        foreach (var m in root.GetProperty("announceMinutesBefore").EnumerateArray()) announce.Add(m.GetInt32());
        AnnounceMinutesBefore = announce;
        // The announce list must be non-empty, with every value at least 1 and each strictly below
        // the previous one. Its first entry may not exceed PreviewMinutes: with a preview of 10,
        // the list 15, 5 fails and 10, 2 passes.
        if (PreviewMinutes is < 1 or > 60 || MaximumWindowMinutes is < 1 or > 24 * 60
            || announce.Count == 0 || announce[0] > PreviewMinutes
            || announce.Where((m, i) => m < 1 || i > 0 && m >= announce[i - 1]).Any())
            throw new InvalidDataException("events.json fuori dai limiti");
        foreach (var row in root.GetProperty("events").EnumerateArray())
        {
            var definition = Read(row);
            // Both indexes must accept the new entry. A clash on either the text id or the network
            // id raises an error, so the file cannot contain shadowed entries.
            if (!ById.TryAdd(definition.Id, definition) || !ByNetworkId.TryAdd(definition.NetworkId, definition))
                throw new InvalidDataException("Evento duplicato: " + definition.Id);
            AllEvents.Add(definition);
        }
        // An empty catalogue is refused, and so is one larger than a single ServerEventsWire
        // packet can carry.
        if (AllEvents.Count is <= 0 or > ServerEventsWire.MaximumEntries)
            throw new InvalidDataException("events.json: numero di eventi fuori dai limiti");
    }

    /// <summary>
    /// A null id is looked up as the empty string, which Read never stores because ids need at
    /// least one character, so the result is false.
    /// </summary>
    public static bool TryGet(string? id, out ServerEventDefinition definition)
        => ById.TryGetValue(id ?? string.Empty, out definition!);
    public static bool TryGet(byte networkId, out ServerEventDefinition definition)
        => ByNetworkId.TryGetValue(networkId, out definition!);

    /// <summary>Tempo del fuso degli eventi. <see cref="DateTimeKind.Unspecified"/>: è wall time, non UTC né locale.</summary>
    public static DateTime ToLocal(DateTimeOffset instant)
        => DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(instant, Zone).DateTime, DateTimeKind.Unspecified);

    /// <summary>Istante assoluto di un orario locale; scrive nello spazio vuoto e usa la prima delle due ore ripetute.</summary>
    public static DateTimeOffset LocalToInstant(DateTime local)
    {
        // IsInvalidTime and the offset lookups interpret the value in Zone only when its Kind is
        // Unspecified, so any Utc or Local marking is dropped first.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // A wall time that falls in a spring-forward gap is moved forward by the size of the jump.
        // The offsets three hours either side stand for the offsets before and after it: with +1
        // before and +2 after, 02:30 becomes 03:30.
        if (Zone.IsInvalidTime(local))
        {
            var before = Zone.GetUtcOffset(local.AddHours(-3));
            var after = Zone.GetUtcOffset(local.AddHours(3));
            local = local.Add(after - before);
        }
        // In the repeated hour after a fall-back the larger offset is chosen. With offsets +1 and
        // +2, 02:30 maps to 00:30 UTC rather than 01:30, which is the first of the two
        // occurrences.
        var offset = Zone.IsAmbiguousTime(local)
            ? Zone.GetAmbiguousTimeOffsets(local).Max()
            : Zone.GetUtcOffset(local);
        return new DateTimeOffset(local, offset);
    }

    public static bool IsValid(ServerEventSchedule schedule)
    {
        // The event must exist in the catalogue, and the duration must lie between 1 and
        // MaximumWindowMinutes. Only when both hold is the kind-specific check evaluated.
        var validShape = ById.ContainsKey(schedule.EventId ?? string.Empty) && schedule.DurationMinutes >= 1
            && schedule.DurationMinutes <= MaximumWindowMinutes;
        if (validShape) validShape = schedule.Kind switch
        {
            ServerEventScheduleKind.Weekly => Enum.IsDefined(schedule.Weekday) && schedule.LocalTime.Second == 0
                && schedule.LocalTime.Millisecond == 0,
            ServerEventScheduleKind.Once => schedule.StartsAt != default,
            _ => false
        };
        return validShape;
    }

    public static IEnumerable<ServerEventWindow> WindowsBetween(
        ServerEventSchedule schedule, DateTimeOffset from, DateTimeOffset to)
    {
        // Disabled or invalid schedules and an empty or reversed range produce no windows.
        if (!schedule.Enabled || !IsValid(schedule) || to <= from) yield break;
        var duration = TimeSpan.FromMinutes(schedule.DurationMinutes);
        if (schedule.Kind == ServerEventScheduleKind.Once)
        {
            var single = new ServerEventWindow(schedule.ScheduleId, schedule.EventId,
                schedule.StartsAt, schedule.StartsAt + duration);
            // Windows count when they overlap the range [from, to). A window ending exactly at
            // from, or starting exactly at to, is excluded.
            if (single.End > from && single.Start < to) yield return single;
            yield break;
        }
        // Scanning starts on the local day of from minus the duration, so a window that began
        // earlier but still runs into the range is found. The extra day on each side covers offset
        // changes between the instant and the local date.
        var first = DateOnly.FromDateTime(ToLocal(from - duration)).AddDays(-1);
        var last = DateOnly.FromDateTime(ToLocal(to)).AddDays(1);
        // Days are enumerated inclusively. Each day matching the weekday yields one candidate
        // start, and the overlap test below discards the padding days.
        for (var day = first; day <= last; day = day.AddDays(1))
        {
            if (day.DayOfWeek != schedule.Weekday) continue;
            // The conversion goes through LocalToInstant, so a slot in a DST gap or a repeated
            // hour still gives exactly one start.
            var start = LocalToInstant(day.ToDateTime(schedule.LocalTime));
            var window = new ServerEventWindow(schedule.ScheduleId, schedule.EventId, start, start + duration);
            if (window.End > from && window.Start < to) yield return window;
        }
    }

    /// <summary>
    /// The one-tick range gathers windows overlapping now. Contains then makes the final check, and
    /// the ordering by start then ScheduleId keeps the list order stable when schedules overlap.
    /// </summary>
    public static IReadOnlyList<ServerEventWindow> ActiveWindows(IEnumerable<ServerEventSchedule> schedules,
        string eventId, DateTimeOffset now)
        => schedules.Where(s => s.EventId == eventId)
            .SelectMany(s => WindowsBetween(s, now, now.AddTicks(1)))
            .Where(w => w.Contains(now))
            .OrderBy(w => w.Start).ThenBy(w => w.ScheduleId)
            .ToList();

    /// <summary>
    /// Only windows starting strictly after now and within LookAhead count, so a window already
    /// running is not returned here. The earliest start wins, with ties going to the lower
    /// ScheduleId.
    /// </summary>
    public static bool TryFindNext(IEnumerable<ServerEventSchedule> schedules, string eventId,
        DateTimeOffset now, out ServerEventWindow next)
    {
        next = schedules.Where(s => s.EventId == eventId)
            .SelectMany(s => WindowsBetween(s, now, now + LookAhead))
            .Where(w => w.Start > now)
            .OrderBy(w => w.Start).ThenBy(w => w.ScheduleId)
            .FirstOrDefault()!;
        // The result is true when the chosen window carries an EventId.
        return next.EventId != null;
    }

    /// <summary>Specie che il client può ricostruire senza un nuovo pacchetto: niente comandanti o boss, usati
    /// da settori e obiettivi propri.</summary>
    public static IReadOnlyList<NpcSpecies> InvasionStandardSpecies(SectorId sector)
        => NpcCatalog.SpeciesFor(sector).Where(s =>
            s.Ai is not (NpcAiPattern.FactionBoss or NpcAiPattern.Spaceball)).ToList();

    /// <summary>
    /// Picks the standard species with the lowest Hull, breaking ties by NetworkId. First does not
    /// fail for catalogue invasions, because Read rejects invasion sectors with no standard
    /// species.
    /// </summary>
    public static NpcSpecies InvasionEliteSpecies(SectorId sector)
        => InvasionStandardSpecies(sector).OrderBy(s => s.Hull).ThenBy(s => s.NetworkId).First();

    /// <summary>Quote del tetto dal totale del contributo positivo (`docs/games/events.md` §1.3). Sotto soglia si prende
    /// solo la quota di contribuzione; la quota fissa si divide fra chi supera la soglia, quella di contribuzione fra
    /// tutto il danno inferto.</summary>
    public static Dictionary<long, double> BossShares(IReadOnlyDictionary<long, double> contributions,
        FactionBossDefinition boss)
    {
        var shares = new Dictionary<long, double>();
        // Zero and negative contributions are left out of the total and receive no entry in the
        // result, so an empty or all-negative input returns an empty dictionary.
        var total = contributions.Values.Where(v => v > 0).Sum();
        if (total <= 0) return shares;
        // Pilots whose share of the total reaches MinimumContribution split the fixed part
        // equally. All others get only their proportional part.
        var survivors = contributions.Where(p => p.Value >= total * boss.MinimumContribution && p.Value > 0)
            .Select(p => p.Key).ToList();
        // With no pilot over the threshold the fixed part is dropped, and the whole pot is divided
        // by contribution.
        double equal = survivors.Count > 0 ? boss.EqualShare : 0f;
        foreach (var (pilot, value) in contributions)
            if (value > 0)
                shares[pilot] = (1 - equal) * value / total + (survivors.Contains(pilot) ? equal / survivors.Count : 0);
        return shares;
    }

    public static string SectorLabels(ServerEventDefinition definition)
        => string.Join(", ", definition.Sectors.Select(SectorTopology.Label));

    static ServerEventDefinition Read(JsonElement row)
    {
        var networkId = row.GetProperty("networkId").GetInt32();
        var id = row.GetProperty("id").GetString() ?? string.Empty;
        var name = row.GetProperty("name").GetString() ?? string.Empty;
        // A type string outside the three known values, or a missing one, rejects the file instead
        // of being skipped.
        var type = row.GetProperty("type").GetString() switch
        {
            "INVASION" => ServerEventType.Invasion,
            "FACTION_BOSS" => ServerEventType.FactionBoss,
            "SPACEBALL" => ServerEventType.Spaceball,
            null => throw new InvalidDataException("Evento senza tipo"),
            var unknown => throw new InvalidDataException("Tipo di evento sconosciuto: " + unknown)
        };
        var sectors = new List<SectorId>();
        foreach (var label in row.GetProperty("sectors").EnumerateArray())
        {
            // Labels are matched against SectorTopology labels. A zero result means no sector
            // matched, and repeating a sector in one event is refused.
            var sector = SectorTopology.All.FirstOrDefault(s => SectorTopology.Label(s) == label.GetString());
            if (sector == 0 || sectors.Contains(sector))
                throw new InvalidDataException($"Settore dell'evento {id} non valido: {label}");
            sectors.Add(sector);
        }
        var minutes = row.GetProperty("defaultMinutes").GetInt32();
        // The network id must fit in 1..255, which is why the checked cast at the end cannot
        // overflow. Ids are 1 to 32 characters of lowercase letters, digits or underscore.
        if (networkId is < 1 or > byte.MaxValue || id.Length is < 1 or > 32 ||
            !id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_') ||
            name.Length is < 1 or > 40 || sectors.Count == 0 ||
            minutes < 1 || minutes > MaximumWindowMinutes)
            throw new InvalidDataException("Evento non valido: " + id);
        InvasionDefinition? invasion = null;
        // Each type's parameter block is required for that type and refused on the others.
        // Invasion sectors must also have at least one standard species to spawn.
        if (type == ServerEventType.Invasion)
        {
            invasion = ReadInvasion(row.GetProperty("invasion"), id);
            foreach (var sector in sectors)
                if (InvasionStandardSpecies(sector).Count == 0)
                    throw new InvalidDataException($"Invasione {id}: {SectorTopology.Label(sector)} senza specie");
        }
        else if (row.TryGetProperty("invasion", out _)) throw new InvalidDataException("Parametri d'invasione su un evento di altro tipo: " + id);
        FactionBossDefinition? boss = null;
        if (type == ServerEventType.FactionBoss) boss = ReadFactionBoss(row.GetProperty("factionBoss"), id);
        else if (row.TryGetProperty("factionBoss", out _)) throw new InvalidDataException("Parametri del boss su un evento di altro tipo: " + id);
        SpaceballDefinition? spaceball = null;
        if (type == ServerEventType.Spaceball)
        {
            // A Spaceball event is tied to exactly one sector, which is passed into its
            // definition.
            if (sectors.Count != 1) throw new InvalidDataException("La Spaceball " + id + " vuole un solo settore");
            spaceball = ReadSpaceball(row.GetProperty("spaceball"), id, sectors[0]);
        }
        else if (row.TryGetProperty("spaceball", out _)) throw new InvalidDataException("Parametri della Spaceball su un evento di altro tipo: " + id);
        return new(checked((byte)networkId), id, type, name, sectors, minutes, invasion, boss, spaceball);
    }

    static SpaceballDefinition ReadSpaceball(JsonElement row, string id, SectorId sector)
    {
        // The species must exist in NpcCatalog and use the Spaceball AI pattern.
        if (!NpcCatalog.TryGet(row.GetProperty("species").GetString() ?? string.Empty, out var species)
            || species.Ai != NpcAiPattern.Spaceball)
            throw new InvalidDataException("Spaceball " + id + ": la specie deve avere ai SPACEBALL");
        var goal = row.GetProperty("goalReward");
        var win = row.GetProperty("winReward");
        // The booster string must be one of the listed names; NONE is valid but must pair with
        // zero booster minutes, as checked below.
        var booster = win.GetProperty("booster").GetString() switch
        {
            "DAMAGE" => BoosterKind.Damage, "SHIELD" => BoosterKind.Shield, "EXPERIENCE" => BoosterKind.Experience,
            "NONE" => BoosterKind.None, _ => throw new InvalidDataException("Spaceball " + id + ": booster sconosciuto")
        };
        var value = new SpaceballDefinition(species, sector, row.GetProperty("speed").GetSingle(),
            row.GetProperty("pushWindowSeconds").GetInt32(), row.GetProperty("goalRadius").GetSingle(),
            row.GetProperty("goalOffset").GetSingle(), row.GetProperty("restartSeconds").GetInt32(),
            row.GetProperty("contributionWindowSeconds").GetInt32(), row.GetProperty("minimumContribution").GetSingle(),
            new SpaceballGoalReward(goal.GetProperty("solaris").GetInt64(), goal.GetProperty("aetherium").GetInt64(), goal.GetProperty("honor").GetInt32()),
            new SpaceballWinReward(win.GetProperty("solaris").GetInt64(), win.GetProperty("aetherium").GetInt64(),
                booster, win.GetProperty("boosterMinutes").GetInt32()));
        // Speculari alle guardie del server, che non pubblica eventi invalidi.
        if (value.Speed is <= 0f or > 1000f || value.PushWindowSeconds is < 1 or > 60
            || value.GoalRadius is < 50f or > 2000f || value.GoalOffset is < 0f or > 6000f
            || value.RestartSeconds is < 0 or > 120 || value.ContributionWindowSeconds < value.PushWindowSeconds
            || value.ContributionWindowSeconds > 600 || value.MinimumContribution is < 0f or > 1f
            || value.GoalReward.Solaris <= 0 || value.GoalReward.Aetherium < 0
            || value.GoalReward.Honor < 0 || value.WinReward.Solaris <= 0
            || value.WinReward.Aetherium < 0 || value.WinReward.BoosterMinutes is < 0 or > 600
            || (value.WinReward.Booster == BoosterKind.None) != (value.WinReward.BoosterMinutes == 0))
            throw new InvalidDataException("Spaceball non valida: " + id);
        return value;
    }

    static FactionBossDefinition ReadFactionBoss(JsonElement row, string id)
    {
        // The named species must use the FactionBoss AI pattern.
        if (!NpcCatalog.TryGet(row.GetProperty("species").GetString() ?? string.Empty, out var species)
            || species.Ai != NpcAiPattern.FactionBoss)
            throw new InvalidDataException("Boss " + id + ": la specie deve avere ai FACTION_BOSS");
        var value = new FactionBossDefinition(species,
            row.GetProperty("stationClearance").GetSingle(), row.GetProperty("targets").GetInt32(),
            row.GetProperty("reinforcementDrones").GetInt32(),
            row.GetProperty("secondWaveHullFraction").GetSingle(),
            row.GetProperty("secondWaveDrones").GetInt32(), row.GetProperty("maxDrones").GetInt32(),
            row.GetProperty("equalShare").GetSingle(), row.GetProperty("minimumContribution").GetSingle(),
            row.GetProperty("droneDamageWeight").GetSingle(), row.GetProperty("healingWeight").GetSingle());
        // Specularo alle guardie del server, che non pubblica eventi invalidi.
        if (value.StationClearance is < 0f or > 8000f || value.Targets is < 1 or > 8
            || value.ReinforcementDrones is < 0 or > 32 || value.MaxDrones < value.ReinforcementDrones || value.MaxDrones > 32
            || value.SecondWaveHullFraction is <= 0f or >= 1f
            || value.SecondWaveDrones is < 0 or > 32 || value.EqualShare is < 0f or > 1f
            || value.MinimumContribution is < 0f or > 1f || value.DroneDamageWeight is < 0f or > 10f
            || value.HealingWeight is < 0f or > 10f)
            throw new InvalidDataException("Boss di fazione non valido: " + id);
        return value;
    }

    static InvasionDefinition ReadInvasion(JsonElement row, string id)
    {
        var waves = new List<InvasionWave>();
        foreach (var w in row.GetProperty("waves").EnumerateArray())
            waves.Add(new(w.GetProperty("standard").GetInt32(), w.GetProperty("alpha").GetInt32(),
                w.GetProperty("apex").GetInt32()));
        var rw = row.GetProperty("reward");
        var booster = rw.GetProperty("booster").GetString() switch
        {
            "DAMAGE" => BoosterKind.Damage, "SHIELD" => BoosterKind.Shield, "EXPERIENCE" => BoosterKind.Experience,
            "NONE" => BoosterKind.None, _ => throw new InvalidDataException("Invasione " + id + ": booster sconosciuto")
        };
        var value = new InvasionDefinition(waves, row.GetProperty("maxAlive").GetInt32(),
            row.GetProperty("nextWaveDelaySeconds").GetInt32(), row.GetProperty("waveTimeoutSeconds").GetInt32(),
            row.GetProperty("maxMinutes").GetInt32(), row.GetProperty("spawnDistance").GetSingle(),
            row.GetProperty("participantHits").GetInt32(),
            new(rw.GetProperty("solaris").GetInt64(), rw.GetProperty("experience").GetInt64(),
                rw.GetProperty("aetherium").GetInt64(), booster, rw.GetProperty("boosterMinutes").GetInt32()));
        // Specularo esatto del Verifier lato server, che non pubblica invasioni invalide.
        if (waves.Count is < 1 or > InvasionWire.MaximumWaves || waves.Any(w => w.Standard < 0 || w.Alpha < 0 || w.Apex < 0 || w.Total is < 1 or > 255)
            || waves[^1].Apex != 1 || waves.Take(waves.Count - 1).Any(w => w.Apex != 0)
            || value.MaxAlive is < 1 or > 32 || value.NextWaveDelaySeconds is < 0 or > 600
            || value.WaveTimeoutSeconds is < 10 or > 3600 || value.MaxMinutes is < 1 or > 180
            || !float.IsFinite(value.SpawnDistance) || value.SpawnDistance is < 0 or > 5000
            || value.ParticipantHits is < 1 or > 255 || value.Reward.Solaris < 0
            || value.Reward.Experience < 0 || value.Reward.Aetherium < 0
            || value.Reward.BoosterMinutes is < 0 or > 600
            || (value.Reward.Booster == BoosterKind.None) != (value.Reward.BoosterMinutes == 0))
            throw new InvalidDataException("Invasione non valida: " + id);
        return value;
    }

    static TimeZoneInfo FindZone(string? id)
    {
        // The configured zone id is tried first, then the fixed fallback id. Lookup failures from
        // either one are swallowed, and only when both fail is the file rejected.
        foreach (var candidate in new[] { id ?? string.Empty, "W. Europe Standard Time" })
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(candidate);
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException
                or ArgumentException)
            {
                // Prova il fallback.
            }
        throw new InvalidDataException("Fuso degli eventi sconosciuto: " + id);
    }
}
