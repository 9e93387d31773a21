/*
 * Loads daily contract definitions and reward limits once, in the static constructor, from an
 * embedded JSON resource, and rejects the whole catalog on any out-of-range value. The constructor
 * reads the reset time zone and cipher key limits first. It then parses each contract row through
 * Read. Finally it checks that each level from 1 to 99 has at least one contract per difficulty.
 * Pick uses that guarantee to choose one contract per difficulty for an account and day, and DayOf
 * and NextReset map instants onto calendar days in the reset zone.
 */
using System.IO;
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

public static class DailyContractCatalog
{
    /// <summary>
    /// Pick writes each difficulty's contract into the slot at that difficulty's byte value, so
    /// this array length must cover every byte value the enum uses.
    /// </summary>
    public const int SlotsPerDay = 3;
    /// <summary>
    /// Lookup by contract id. TryAdd in the constructor makes a repeated id fail loading.
    /// </summary>
    private static readonly
        Dictionary<ushort, DailyContract>
        ById = new();
    /// <summary>
    /// Contracts kept in file order. Pick's candidate lists inherit this order, so reordering the
    /// JSON changes which contract a given hash selects.
    /// </summary>
    private static readonly List<DailyContract>
        AllContracts = new();

    /// <summary>
    /// Any exception thrown here aborts type initialization, so the first use of the catalog fails
    /// instead of running with partial data.
    /// </summary>
    static DailyContractCatalog()
    {
        using Stream stream = typeof(DailyContractCatalog).Assembly.GetManifestResourceStream(
            "TorvaRia.SharedData.contracts.json") ??
            throw new InvalidDataException(
                "Missing embedded shared-data/contracts.json");
        using JsonDocument document = JsonDocument.Parse(stream);
        JsonElement root = document.RootElement;
        // A null or unknown zone id falls back inside FindZone.
        ResetZone = FindZone(root.GetProperty("timeZone").GetString());
        // This must be set before the contract loop, because Read checks each contract's cipher
        // key reward against it.
        MaximumCipherKeys = root.GetProperty("maximumCipherKeys")
            .GetInt32();
        JsonElement allCompleted = root.GetProperty("allCompletedBonus");
        AllCompletedCipherKeys = allCompleted.GetProperty("cipherKeys")
            .GetInt32();
        if (MaximumCipherKeys is <= 0 or > 1000 ||
            AllCompletedCipherKeys < 0 ||
            AllCompletedCipherKeys > MaximumCipherKeys)
        {
            throw new InvalidDataException(
                "Contract cipher keys out of range");
        }
        // Rift tickets are optional in the bonus object and default to zero.
        AllCompletedRiftTickets = allCompleted
            .TryGetProperty("riftTickets", out JsonElement tickets)
            ? tickets.GetInt32()
            : 0;
        if (AllCompletedRiftTickets is < 0 or
            > MaximumAllCompletedRiftTickets)
        {
            throw new InvalidDataException(
                "Contract rift tickets out of range");
        }
        foreach (JsonElement row in root.GetProperty("contracts")
            .EnumerateArray())
        {
            DailyContract
                contract = Read(row);
            if (!ById.TryAdd(contract.Id, contract))
            {
                throw new InvalidDataException(
                    $"Duplicate contract: {contract.Id}");
            }
            AllContracts.Add(contract);
        }
        // This guarantees that Pick never gets an empty candidate list for a clamped level. An
        // empty list would divide by zero in its modulo.
        for (int level = 1; level <= 99; level++)
        {
            foreach (ContractDifficulty difficulty in Enum
                .GetValues<ContractDifficulty>())
            {
                if (!AllContracts.Exists(
                    c => c.Difficulty == difficulty && c.Fits(level)))
                {
                    throw new InvalidDataException(
                        $"No {difficulty} contract for level {level}");
                }
            }
        }
    }
    public static IReadOnlyList<DailyContract>
        All => AllContracts;
    public const int MaximumAllCompletedRiftTickets = 10;
    public static TimeZoneInfo ResetZone { get; }
    public static int MaximumCipherKeys { get; }
    public static int AllCompletedCipherKeys { get; }
    public static int AllCompletedRiftTickets { get; }

    public static bool TryGet(ushort contractId,
        out DailyContract contract)
        => ById.TryGetValue(contractId, out contract!);

    /// <summary>
    /// The date is the calendar date in the reset zone, not in UTC. For example, an instant late in
    /// the UTC evening can already be the next day in a zone ahead of UTC.
    /// </summary>
    public static DateOnly DayOf(DateTimeOffset instant)
        => DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(instant, ResetZone).DateTime);

    public static DateTimeOffset NextReset(DateTimeOffset instant)
    {
        // Local midnight that starts the next reset-zone day.
        DateTime tomorrow =
            TimeZoneInfo.ConvertTime(instant, ResetZone).Date
            .AddDays(1D);
        // The offset is looked up for that midnight rather than taken from the instant. It can
        // therefore differ from the current offset across a daylight-saving change.
        return new DateTimeOffset(
            tomorrow, ResetZone.GetUtcOffset(tomorrow));
    }

    /// <summary>
    /// The same account, day and level always yield the same three contracts, with no stored state.
    /// </summary>
    public static DailyContract[] Pick(long accountId, DateOnly day,
        int level)
    {
        DailyContract[] result = new DailyContract[SlotsPerDay];
        ContractDifficulty[] difficulties =
            Enum.GetValues<ContractDifficulty>();
        for (int i = 0; i < difficulties.Length; i++)
        {
            ContractDifficulty difficulty = difficulties[i];
            // Levels outside 1..99 are clamped, so level 0 picks from level-1 contracts and level
            // 150 from level-99 ones.
            List<DailyContract> candidates = AllContracts.FindAll(
                c => c.Difficulty == difficulty &&
                    c.Fits(Math.Clamp(level, 1, 99)));
            // The account, the day number and the difficulty are combined into one seed and
            // scrambled by Mix. Including the difficulty gives each slot its own index even for
            // the same account and day.
            ulong hash = Mix(((ulong)accountId * 0x9E3779B97F4A7C15UL) ^
                ((uint)day.DayNumber * 0xBF58476D1CE4E5B9UL) ^
                (byte)difficulty);
            // The scrambled value modulo the candidate count selects the index. For example, with
            // four candidates a hash of 10 gives index 2.
            result[(byte)difficulty] =
                candidates[(int)(hash % (ulong)candidates.Count)];
        }
        return result;
    }

    /// <summary>
    /// Checks a stored entry against the catalog. An unknown id fails, the slot must equal the
    /// contract difficulty's byte value as Pick assigns it, and progress may not exceed the
    /// required count.
    /// </summary>
    public static bool IsValidEntry(byte slot, ushort contractId,
        ushort progress)
        => TryGet(contractId, out DailyContract contract) &&
            (byte)contract.Difficulty == slot &&
            progress <= contract.Count;

    /// <summary>
    /// Spreads the input bits across the whole 64-bit value with add, xor-shift and multiply steps,
    /// so nearby inputs such as consecutive day numbers give unrelated results.
    /// </summary>
    private static ulong Mix(ulong value)
    {
        value += 0x9E3779B97F4A7C15UL;
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
        return value ^ (value >> 31);
    }

    private static DailyContract Read(JsonElement row)
    {
        // Required properties are read with GetProperty, which throws when a key is absent, so a
        // missing field also fails loading.
        int id = row.GetProperty("id").GetInt32();
        // Zero and ids above the ushort range are rejected, so the later cast to ushort keeps the
        // id intact.
        if (id is <= 0 or > ushort.MaxValue)
        {
            throw new InvalidDataException(
                $"Contract id out of range: {id}");
        }
        ContractDifficulty difficulty = row.GetProperty(
            "difficulty").GetString() switch
        {
            "EASY" => ContractDifficulty.Easy,
            "MEDIUM" => ContractDifficulty.Medium,
            "HARD" => ContractDifficulty.Hard,
            null => throw new InvalidDataException(
                $"Contract {id}: difficulty missing"),
            var value => throw new InvalidDataException(
                $"Contract {id}: difficulty {value}")
        };
        ContractObjective objective = row.GetProperty("objective")
            .GetString() switch
        {
            "KILL_SPECIES" => ContractObjective.KillSpecies,
            "REFINE_ORE" => ContractObjective.RefineOre,
            "COLLECT_ORE" => ContractObjective.CollectOre,
            "OPEN_CACHES" => ContractObjective.OpenCaches,
            null => throw new InvalidDataException(
                $"Contract {id}: objective missing"),
            var value => throw new InvalidDataException(
                $"Contract {id}: objective {value}")
        };
        // The meaning of target depends on the objective: a species name, a refined resource name,
        // or the literal "any".
        string target = row.GetProperty("target").GetString() ?? string.Empty;
        ushort targetValue = 0;
        ResourceType refined = default;
        if (objective == ContractObjective.KillSpecies)
        {
            if (!NpcCatalog.TryGet(target, out NpcSpecies species))
            {
                throw new InvalidDataException(
                    $"Contract {id}: unknown species {target}");
            }
            // The species name is stored as its network id. targetValue stays 0 for the other
            // objectives.
            targetValue = species.NetworkId;
        }
        else if (objective == ContractObjective.RefineOre)
        {
            // Enum.TryParse ignores case here and also accepts numeric strings, so IsDefined
            // rejects numbers outside the enum. Darkmatter is excluded explicitly.
            if (!Enum.TryParse(target, true, out refined) ||
                !Enum.IsDefined(refined) ||
                refined == ResourceType.Darkmatter)
            {
                throw new InvalidDataException(
                    $"Contract {id}: unknown refined ore {target}");
            }
        }
        else if (target != "any")
        {
            throw new InvalidDataException(
                $"Contract {id}: target must be any");
        }
        int count = row.GetProperty("count").GetInt32();
        int minimumLevel = row.GetProperty("minLevel").GetInt32();
        int maximumLevel = row.GetProperty("maxLevel").GetInt32();
        // The count bound keeps the later ushort cast lossless, and the level bounds match the
        // 1..99 range the constructor checks.
        if (count is <= 0 or > 10000 ||
            minimumLevel < 1 || maximumLevel < minimumLevel ||
            maximumLevel > 99)
        {
            throw new InvalidDataException(
                $"Contract {id}: count or levels out of range");
        }
        JsonElement rewards = row.GetProperty("rewards");
        long
            solaris = rewards.GetProperty("solaris").GetInt64(),
            experience = rewards.GetProperty("experience").GetInt64();
        BoosterKind booster = BoosterKind.None;
        int boosterDuration = 0;
        if (rewards.TryGetProperty("booster",
            out JsonElement boosterElement))
        {
            booster = BoosterCatalog.ParseKind(
                boosterElement.GetProperty("kind").GetString());
            // The booster duration is given in minutes and stored in seconds. For example, 30
            // minutes becomes 1800 before the range check.
            boosterDuration = boosterElement.GetProperty("minutes")
                .GetInt32() * 60;
        }
        // Cipher keys and aetherium are optional and default to zero.
        int
            cipherKeys =
                rewards.TryGetProperty("cipherKeys", out JsonElement keys)
                    ? keys.GetInt32()
                    : 0,
            aetherium =
                rewards.TryGetProperty("aetherium", out JsonElement m)
                    ? m.GetInt32()
                    : 0;
        // All reward bounds are checked before the record is built. Cipher keys are checked
        // against the catalog maximum loaded earlier.
        if (solaris is < 0 or > 100_000_000L ||
            experience is < 0 or > 100_000_000L ||
            boosterDuration < 0 ||
            boosterDuration > BoosterCatalog.MaximumSecondsPerKind ||
            cipherKeys < 0 || cipherKeys > MaximumCipherKeys ||
            aetherium is < 0 or > 10000)
        {
            throw new InvalidDataException(
                $"Contract {id}: rewards out of range");
        }
        // Aetherium is stored scaled by 100, so a JSON value of 25 becomes 2500. A null title or
        // text becomes an empty string.
        return new DailyContract(
            (ushort)id,
            difficulty,
            objective,
            targetValue,
            refined,
            (ushort)count,
            minimumLevel,
            maximumLevel,
            row.GetProperty("title").GetString() ?? string.Empty,
            row.GetProperty("text").GetString() ?? string.Empty,
            new ContractReward(
                solaris,
                experience,
                booster,
                boosterDuration,
                cipherKeys,
                aetherium * 100L));
    }

    /// <summary>
    /// Tries the configured id, or an empty string when it is null, and then a fixed fallback zone.
    /// A lookup failure for a candidate is swallowed; the method throws only when both candidates
    /// fail.
    /// </summary>
    private static TimeZoneInfo FindZone(string? id)
    {
        foreach (string candidate in new[]
        {
            id ?? string.Empty,
            "W. Europe Standard Time"
        })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(
                    candidate);
            }
            catch (Exception ex) when
                (ex is TimeZoneNotFoundException or
                    InvalidTimeZoneException or ArgumentException)
            {
            }
        }
        throw new InvalidDataException(
            "Unknown contract time zone: " + id);
    }
}
