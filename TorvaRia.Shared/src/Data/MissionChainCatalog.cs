/*
 * Loads the mission chains from an embedded JSON resource once, when the type is first used, and
 * answers lookups about them. Parse reads every chain. ReadChain and ReadStep check each field
 * against the other catalogs and refuse unknown fields through RequireOnly. ValidateTracks then
 * checks that each track forms one unbranched line starting from a single chain. Any broken rule
 * throws InvalidDataException from the static constructor, so a failed load leaves the type
 * unusable rather than half filled. After loading, ById and AllChains are only read, and
 * TryGetFirst, TryGetNext and ChainsOf follow the Requires links between chains of a track.
 */
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

public static class MissionChainCatalog
{
    public const byte TutorialChainId = 1;
    public const int MaximumSteps = 32;
    public const int MaximumCount = 1000;
    public const long MaximumRewardValue = 100_000_000;
    public const int MaximumRewardCipherKeys = 10;
    public const int MaximumChainLevel = 99;

    /// <summary>
    /// Both collections are filled only by the static constructor; AllChains keeps the ascending id
    /// order that Parse returns, which is the order TryGetFirst and TryGetNext scan.
    /// </summary>
    private static readonly Dictionary<byte, MissionChain> ById = new();
    private static readonly List<MissionChain> AllChains = new();

    static MissionChainCatalog()
    {
        // A missing resource or any validation error throws here, so every later member works on a
        // catalog that passed Parse.
        const string resourceName = "TorvaRia.SharedData.missions.json";
        using Stream stream = typeof(MissionChainCatalog).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException("Missing embedded shared-data/missions.json");
        using StreamReader reader = new(stream);
        foreach (MissionChain chain in Parse(reader.ReadToEnd()))
        {
            // Add cannot meet a duplicate id here, since Parse already refused duplicates.
            ById.Add(chain.Id, chain);
            AllChains.Add(chain);
        }
    }

    /// <summary>
    /// Indexing cannot throw, because ValidateTracks refuses a catalog without chain 1.
    /// </summary>
    public static MissionChain Tutorial => ById[TutorialChainId];

    public static IReadOnlyList<MissionChain> All => AllChains;

    /// <summary>
    /// The out value is null when the id is unknown, so callers must check the result before using
    /// it.
    /// </summary>
    public static bool TryGet(byte chainId, out MissionChain chain) => ById.TryGetValue(chainId, out chain!);

    /// <summary>Row invariant: a finished chain keeps step == CompletedStep with progress 0.</summary>
    public static bool IsValidState(byte chainId, byte step, ushort progress) =>
        TryGet(chainId, out MissionChain chain) &&
        (step == chain.CompletedStep ? progress == 0
                                     : step < chain.CompletedStep && progress < chain.Steps[step].Count);

    /// <summary>Objectives whose progress is derived from server state rather than battle events.</summary>
    public static bool IsStateObjective(MissionObjective objective) =>
        objective is MissionObjective.BuyItem or MissionObjective.UpgradeItem or MissionObjective.WingPodLevel;

    /// <summary>Objectives re-checked as soon as the step becomes current (already-met progress).</summary>
    public static bool IsCheckedAtStart(MissionObjective objective) =>
        IsStateObjective(objective) || objective == MissionObjective.VisitSector;

    /// <summary>First chain of a track, the entry of the whole line.</summary>
    public static bool TryGetFirst(MissionTrack track, out MissionChain first)
    {
        // Scans in id order; ValidateTracks leaves exactly one chain with Requires 0 on each track
        // that has chains, so the first hit is the only one. A track without chains returns false
        // with first set to null.
        foreach (MissionChain chain in AllChains)
            if (chain.Track == track && chain.Requires == 0) { first = chain; return true; }
        first = null!;
        return false;
    }

    /// <summary>The chain that opens once this one is completed.</summary>
    public static bool TryGetNext(byte chainId, out MissionChain next)
    {
        // A chain id of 0 never has a successor, because Requires 0 marks a first chain rather
        // than a link. ValidateTracks forbids two chains sharing a predecessor, so at most one
        // chain can match.
        foreach (MissionChain chain in AllChains)
            if (chain.Requires == chainId && chainId != 0) { next = chain; return true; }
        next = null!;
        return false;
    }

    /// <summary>The chains of a track in order, from its first chain along its line.</summary>
    public static IReadOnlyList<MissionChain> ChainsOf(MissionTrack track)
    {
        List<MissionChain> line = new();
        // Starts at the track's first chain and follows Requires links until no successor exists.
        // Example: if chain 4 requires 1 and chain 7 requires 4, the result is 1, 4, 7. Each link
        // is a full scan of AllChains, so a line of n chains costs about n² comparisons.
        for (MissionChain? chain = TryGetFirst(track, out MissionChain first) ? first : null;
             chain is not null;
             chain = TryGetNext(chain.Id, out MissionChain next) ? next : null)
            line.Add(chain);
        return line;
    }

    /// <summary>The chain the player would work on next on a track, and whether the level allows it.</summary>
    public static bool TryGetNextStartable(MissionTrack track, int level, Func<byte, bool> isCompleted, out MissionChain chain)
    {
        // isCompleted is asked about each chain in line order, and the first chain answering false
        // decides the result.
        ArgumentNullException.ThrowIfNull(isCompleted);
        foreach (MissionChain candidate in ChainsOf(track))
        {
            if (isCompleted(candidate.Id))
                continue;
            // The first chain not yet completed: it is the one to take, when the level allows it.
            chain = candidate;
            // chain is set even when this returns false, so callers can see which chain is waiting
            // on the level. Example: minimum levels 1, 2, 3 with the first completed give the
            // second chain and false at level 1, and the same chain and true at level 2.
            return level >= candidate.MinimumLevel;
        }
        // Reached when the track has no chains or all of them are completed.
        chain = null!;
        return false;
    }

    /// <summary>Parses the content contract.</summary>
    public static IReadOnlyList<MissionChain> Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        // Only these root fields may appear; chains is then read with GetProperty, which throws
        // when it is absent.
        RequireOnly(root, "document", "_comment", "chains");
        Dictionary<byte, MissionChain> chains = new();
        foreach (JsonElement row in root.GetProperty("chains").EnumerateArray())
        {
            MissionChain chain = ReadChain(row);
            // Duplicate ids are caught before ValidateTracks, which keys its lookups on the id.
            if (!chains.TryAdd(chain.Id, chain))
                throw new InvalidDataException($"Duplicate mission chain: {chain.Id}");
        }
        ValidateTracks(chains);
        // Sorting by id makes AllChains, and so the scans of TryGetFirst and TryGetNext,
        // independent of the row order in the JSON.
        return chains.Values.OrderBy(chain => chain.Id).ToList();
    }

    private static MissionChain ReadChain(JsonElement row)
    {
        // The id is read and range-checked before RequireOnly so that every later error message
        // can name the chain.
        int id = row.GetProperty("id").GetInt32();
        if (id is <= 0 or > byte.MaxValue) throw new InvalidDataException($"Mission chain id out of range: {id}");
        RequireOnly(row, $"chain {id}", "id", "name", "steps", "track", "minLevel", "requires");
        // An absent track means Main. A present value must be one of the two spellings, and a JSON
        // null gives the track missing error.
        MissionTrack track = row.TryGetProperty("track", out JsonElement trackProperty)
            ? trackProperty.GetString() switch
            {
                "MAIN" => MissionTrack.Main,
                "FRONT" => MissionTrack.Front,
                string unknown => throw new InvalidDataException($"Mission chain {id}: unknown track {unknown}"),
                null => throw new InvalidDataException($"Mission chain {id}: track missing"),
            }
            : MissionTrack.Main;
        // Absent fields take defaults: minLevel 1 and requires 0, which makes the chain the first
        // of its track.
        int minLevel = row.TryGetProperty("minLevel", out JsonElement levelProperty) ? levelProperty.GetInt32() : 1;
        if (minLevel is < 1 or > MaximumChainLevel) throw new InvalidDataException($"Mission chain {id}: minLevel out of range");
        int requires = row.TryGetProperty("requires", out JsonElement requiresProperty) ? requiresProperty.GetInt32() : 0;
        // A chain cannot require itself; every other link is checked in ValidateTracks once all
        // chains are known.
        if (requires is < 0 or > byte.MaxValue || requires == id)
            throw new InvalidDataException($"Mission chain {id}: requires out of range");
        string name = row.GetProperty("name").GetString() ?? string.Empty;
        if (name.Length == 0) throw new InvalidDataException($"Mission chain {id}: name missing");
        List<MissionStep> steps = new();
        // Steps are checked against the chain's minimum level, so the sectors and rifts they name
        // must already be open at that level.
        foreach (JsonElement step in row.GetProperty("steps").EnumerateArray())
            steps.Add(ReadStep(step, id, minLevel));
        // Each chain needs between 1 and MaximumSteps steps.
        if (steps.Count is 0 or > MaximumSteps) throw new InvalidDataException($"Mission chain {id} without valid steps");
        return new MissionChain((byte)id, name, steps) { Track = track, MinimumLevel = minLevel, Requires = (byte)requires };
    }

    /// <summary>
    /// One main chain opens the game, every other starts once its track's predecessor is finished.
    /// </summary>
    private static void ValidateTracks(Dictionary<byte, MissionChain> chains)
    {
        // The tutorial must exist and be a first Main chain at level 1; the per-track checks below
        // do not single it out.
        if (!chains.TryGetValue(TutorialChainId, out MissionChain tutorial))
            throw new InvalidDataException("Missing tutorial mission chain");
        if (tutorial.Track != MissionTrack.Main || tutorial.MinimumLevel != 1 || tutorial.Requires != 0)
            throw new InvalidDataException("The tutorial chain must be the first main chain at level 1");
        foreach (MissionTrack track in Enum.GetValues<MissionTrack>())
        {
            // Tracks without chains are skipped, so a catalog may use only the Main track.
            List<MissionChain> line = chains.Values.Where(chain => chain.Track == track).ToList();
            if (line.Count == 0)
                continue;
            List<MissionChain> firsts = line.Where(chain => chain.Requires == 0).ToList();
            // Exactly one first chain per track is what TryGetFirst relies on.
            if (firsts.Count != 1) throw new InvalidDataException($"Track {track} must have exactly one first chain");
            foreach (MissionChain chain in line)
            {
                if (chain.Requires == 0)
                    continue;
                if (!chains.TryGetValue(chain.Requires, out MissionChain required))
                    throw new InvalidDataException($"Mission chain {chain.Id}: requires unknown chain {chain.Requires}");
                if (required.Track != track)
                    throw new InvalidDataException($"Mission chain {chain.Id}: requires a chain of another track");
                // The minimum level must strictly grow along the links, and on Main by exactly
                // one. Example: a Main chain requiring a level 3 chain must have minLevel 4.
                if (chain.MinimumLevel <= required.MinimumLevel)
                    throw new InvalidDataException($"Mission chain {chain.Id}: minLevel must grow along the track");
                if (track == MissionTrack.Main && chain.MinimumLevel != required.MinimumLevel + 1)
                    throw new InvalidDataException($"Mission chain {chain.Id}: main chains go up one level at a time");
            }
            // No two chains may share a predecessor, which keeps TryGetNext to a single answer.
            if (line.GroupBy(chain => chain.Requires).Any(group => group.Key != 0 && group.Count() > 1))
                throw new InvalidDataException($"Track {track} branches: two chains require the same chain");
            HashSet<byte> seen = new();
            // Walks from the first chain along successors. seen.Add returns false on a revisit and
            // ends the loop, so a cycle cannot make it run forever. If the walk covers fewer
            // chains than the track holds, the track is refused.
            for (byte current = firsts[0].Id; seen.Add(current); )
            {
                MissionChain? successor = line.FirstOrDefault(chain => chain.Requires == current);
                if (successor is null)
                    break;
                current = successor.Id;
            }
            if (seen.Count != line.Count)
                throw new InvalidDataException($"Track {track} has chains outside its line or a cycle");
        }
        // With exactly one first Main chain, this ties the start of the Main line to chain 1.
        if (FirstMain(chains).Id != TutorialChainId)
            throw new InvalidDataException("The main track must start from the tutorial chain");
    }

    /// <summary>
    /// First throws when Main has no first chain; ValidateTracks calls this only after finding the
    /// tutorial, which is a first Main chain.
    /// </summary>
    private static MissionChain FirstMain(Dictionary<byte, MissionChain> chains) =>
        chains.Values.First(chain => chain.Track == MissionTrack.Main && chain.Requires == 0);

    /// <summary>
    /// Fields every step may carry; the fields specific to each objective come from FieldsOf.
    /// </summary>
    private static readonly string[] BaseStepFields = ["objective", "count", "title", "text", "rewards"];

    /// <summary>
    /// Required fields must appear on the step and optional ones may appear. Any field outside
    /// these lists and BaseStepFields is refused by RequireOnly, and objectives not listed here
    /// take no extra fields.
    /// </summary>
    private static (string[] Required, string[] Optional) FieldsOf(MissionObjective objective) => objective switch
    {
        MissionObjective.KillSpecies => (["species"], ["sectors"]),
        MissionObjective.VisitSector => (["sectors"], []),
        MissionObjective.BuyItem => (["offers"], []),
        MissionObjective.CollectOre => ([], ["sectors"]),
        MissionObjective.RefineOre => (["ore"], []),
        MissionObjective.UpgradeItem => (["item", "level"], []),
        MissionObjective.WingPodLevel => (["level"], []),
        MissionObjective.PvpKill => ([], ["sectors"]),
        MissionObjective.GroupKill => ([], ["species", "sectors"]),
        MissionObjective.EventJoin => (["events"], []),
        MissionObjective.RiftClear => ([], ["rifts"]),
        _ => ([], []),
    };

    /// <summary>
    /// Patterns are checked by resolving them for FactionId.One only, and they are stored as
    /// written rather than as resolved ids. The field is optional, but when it is present it must
    /// list at least one sector.
    /// </summary>
    private static IReadOnlyList<string> ReadSectors(JsonElement step, string where, MissionObjective objective, int chainLevel)
    {
        if (!step.TryGetProperty("sectors", out JsonElement array))
            return [];
        List<string> sectors = new();
        foreach (JsonElement value in array.EnumerateArray())
        {
            string pattern = value.GetString() ?? string.Empty;
            if (!MissionTargets.TryResolve(pattern, FactionId.One, out SectorId sector) ||
                !SectorTopology.TryGetRule(sector, out SectorRule rule) || SectorTopology.IsFutureSector(sector) ||
                SectorTopology.IsRiftSlot(sector))
                throw new InvalidDataException($"{where}: unknown or closed sector {pattern}");
            // The sector must already be open at the chain's minimum level. Example: a sector
            // opening at level 5 is refused in a chain with minLevel 3.
            if (rule.MinimumLevel > chainLevel)
                throw new InvalidDataException($"{where}: sector {pattern} opens at level {rule.MinimumLevel}, after the chain");
            if (objective == MissionObjective.PvpKill && rule.PvpRule == SectorPvpRule.None)
                throw new InvalidDataException($"{where}: no PvP in sector {pattern}");
            // Repeats are compared on the pattern text.
            if (sectors.Contains(pattern))
                throw new InvalidDataException($"{where}: sector {pattern} repeated");
            sectors.Add(pattern);
        }
        if (sectors.Count == 0)
            throw new InvalidDataException($"{where}: empty sector list");
        return sectors;
    }

    /// <summary>
    /// Needs the sectors read first: when the step names sectors, each species must appear in
    /// NpcCatalog.SpeciesFor for at least one of them. Species are stored by NetworkId, and repeats
    /// are detected on that id.
    /// </summary>
    private static IReadOnlyList<ushort> ReadSpecies(JsonElement step, string where, IReadOnlyList<string> sectors)
    {
        if (!step.TryGetProperty("species", out JsonElement array))
            return [];
        List<ushort> ids = new();
        foreach (JsonElement value in array.EnumerateArray())
        {
            string id = value.GetString() ?? string.Empty;
            if (!NpcCatalog.TryGet(id, out NpcSpecies species) || ids.Contains(species.NetworkId))
                throw new InvalidDataException($"{where}: unknown or repeated species {id}");
            if (sectors.Count > 0 && !sectors.Any(pattern =>
                    MissionTargets.TryResolve(pattern, FactionId.One, out SectorId sector) &&
                    NpcCatalog.SpeciesFor(sector).Any(candidate => candidate.Id == species.Id)))
                throw new InvalidDataException($"{where}: species {id} does not live in the step sectors");
            ids.Add(species.NetworkId);
        }
        if (ids.Count == 0)
            throw new InvalidDataException($"{where}: empty species list");
        return ids;
    }

    /// <summary>
    /// count is the step's target, passed in so the owned-once limit can be checked.
    /// </summary>
    private static IReadOnlyList<ushort> ReadOffers(JsonElement step, string where, int count)
    {
        if (!step.TryGetProperty("offers", out JsonElement array))
            return [];
        List<ushort> ids = new();
        bool allOwnedOnce = true;
        foreach (JsonElement value in array.EnumerateArray())
        {
            int id = value.GetInt32();
            if (id is <= 0 or > ushort.MaxValue || !ShopCatalog.TryGet((ushort)id, out ShopOffer offer) || ids.Contains((ushort)id))
                throw new InvalidDataException($"{where}: unknown or repeated offer {id}");
            // Missile and Material offers are refused as consumables.
            if (offer.Category is ShopCategory.Missile or ShopCategory.Material)
                throw new InvalidDataException($"{where}: offer {id} is a consumable");
            // Stays true only while every offer is a Ship or owned once, and then the step cannot
            // ask for more purchases than there are offers. Example: two owned-once offers with
            // count 3 are refused, while count 2 is accepted.
            allOwnedOnce &= offer.Category == ShopCategory.Ship || offer.IsOwnedOnce;
            ids.Add((ushort)id);
        }
        if (ids.Count == 0)
            throw new InvalidDataException($"{where}: empty offer list");
        if (allOwnedOnce && count > ids.Count)
            throw new InvalidDataException($"{where}: count above what can be owned");
        return ids;
    }

    private static IReadOnlyList<string> ReadEvents(JsonElement step, string where)
    {
        if (!step.TryGetProperty("events", out JsonElement array))
            return [];
        List<string> ids = new();
        foreach (JsonElement value in array.EnumerateArray())
        {
            string id = value.GetString() ?? string.Empty;
            // Unknown or repeated event ids throw, and a present but empty list also throws.
            if (!EventCatalog.TryGet(id, out _) || ids.Contains(id))
                throw new InvalidDataException($"{where}: unknown or repeated event {id}");
            ids.Add(id);
        }
        if (ids.Count == 0)
            throw new InvalidDataException($"{where}: empty event list");
        return ids;
    }

    private static IReadOnlyList<string> ReadRifts(JsonElement step, string where, int chainLevel)
    {
        if (!step.TryGetProperty("rifts", out JsonElement array))
            return [];
        List<string> ids = new();
        foreach (JsonElement value in array.EnumerateArray())
        {
            string id = value.GetString() ?? string.Empty;
            if (!RiftCatalog.TryGet(id, out RiftDefinition rift) || ids.Contains(id))
                throw new InvalidDataException($"{where}: unknown or repeated rift {id}");
            // Like a sector, a rift must already be open at the chain's minimum level.
            if (rift.MinLevel > chainLevel)
                throw new InvalidDataException($"{where}: rift {id} opens at level {rift.MinLevel}, after the chain");
            ids.Add(id);
        }
        if (ids.Count == 0)
            throw new InvalidDataException($"{where}: empty rift list");
        return ids;
    }

    private static MissionStep ReadStep(JsonElement step, int chainId, int chainLevel)
    {
        // Messages name only the chain, not the position of the step.
        string where = $"Mission chain {chainId}";
        JsonElement objectiveProperty = step.GetProperty("objective");
        // A non-string objective makes GetString throw InvalidOperationException before any of
        // these arms is reached.
        MissionObjective objective = objectiveProperty.GetString() switch
        {
            "VISIT_GATE" => MissionObjective.VisitGate,
            "KILL_PASSIVE" => MissionObjective.KillPassive,
            "REFINE" => MissionObjective.Refine,
            "PURCHASE" => MissionObjective.Purchase,
            "KILL_SPECIES" => MissionObjective.KillSpecies,
            "VISIT_SECTOR" => MissionObjective.VisitSector,
            "BUY_ITEM" => MissionObjective.BuyItem,
            "SELL_ORE" => MissionObjective.SellOre,
            "COLLECT_ORE" => MissionObjective.CollectOre,
            "REFINE_ORE" => MissionObjective.RefineOre,
            "OPEN_CACHES" => MissionObjective.OpenCaches,
            "UPGRADE_ITEM" => MissionObjective.UpgradeItem,
            "SWITCH_CONFIG" => MissionObjective.SwitchConfig,
            "WINGPOD_LEVEL" => MissionObjective.WingPodLevel,
            "OPEN_ENCRYPTED" => MissionObjective.OpenEncrypted,
            "PVP_KILL" => MissionObjective.PvpKill,
            "GROUP_KILL" => MissionObjective.GroupKill,
            "EVENT_JOIN" => MissionObjective.EventJoin,
            "RIFT_CLEAR" => MissionObjective.RiftClear,
            null => throw new InvalidDataException($"{where}: objective missing"),
            _ => throw new InvalidDataException($"{where}: unknown objective {objectiveProperty.GetString()}"),
        };
        (string[] required, string[] optional) = FieldsOf(objective);
        // Unknown fields are refused first, then each required field is checked for presence;
        // optional fields may be absent.
        RequireOnly(step, where, BaseStepFields.Concat(required).Concat(optional).ToArray());
        foreach (string field in required)
            if (!step.TryGetProperty(field, out _))
                throw new InvalidDataException($"{where}: {objective} needs {field}");
        // GetProperty throws KeyNotFoundException when a base field such as count is missing.
        int count = step.GetProperty("count").GetInt32();
        if (count is <= 0 or > MaximumCount)
            throw new InvalidDataException($"{where}: count out of range");
        if (objective == MissionObjective.VisitSector && count != 1)
            throw new InvalidDataException($"{where}: a sector visit counts once");
        string title = step.GetProperty("title").GetString() ?? string.Empty;
        string text = step.GetProperty("text").GetString() ?? string.Empty;
        if (title.Length == 0 || text.Length == 0) throw new InvalidDataException($"{where}: title or text missing");
        // Sectors must be read before species, because species are checked against them.
        IReadOnlyList<string> sectors = ReadSectors(step, where, objective, chainLevel);
        IReadOnlyList<ushort> species = ReadSpecies(step, where, sectors);
        IReadOnlyList<ushort> offers = ReadOffers(step, where, count);
        IReadOnlyList<string> events = ReadEvents(step, where);
        IReadOnlyList<string> rifts = ReadRifts(step, where, chainLevel);
        // Only UpgradeItem and WingPodLevel allow level, so it stays 0 for every other objective.
        int targetLevel = step.TryGetProperty("level", out JsonElement levelProperty) ? levelProperty.GetInt32() : 0;
        int itemDefinitionId = 0;
        if (step.TryGetProperty("item", out JsonElement itemProperty))
        {
            string itemName = itemProperty.GetString() ?? string.Empty;
            if (!ItemCraftCatalog.TryGetEquipmentDefinitionId(itemName, out itemDefinitionId) ||
                !ItemCraftCatalog.TryGetMaximumUpgradeLevel(itemDefinitionId, out int maximumUpgradeLevel))
                throw new InvalidDataException($"{where}: unknown item {itemName}");
            // An upgrade goal starts at level 2 and cannot exceed the item's maximum. Example: an
            // item with maximum 5 accepts targets 2 to 5.
            if (targetLevel < 2 || targetLevel > maximumUpgradeLevel)
                throw new InvalidDataException($"{where}: {itemName} cannot reach level {targetLevel}");
        }
        if (objective == MissionObjective.WingPodLevel &&
            (targetLevel < 2 || targetLevel > WingPodExperience.MaximumLevel))
            throw new InvalidDataException($"{where}: Wing-Pod level out of range");
        ResourceType? ore = null;
        if (step.TryGetProperty("ore", out JsonElement oreProperty))
        {
            // IsDefined is needed because Enum.TryParse also accepts numeric strings such as "42"
            // that name no member. Darkmatter is refused explicitly.
            if (!Enum.TryParse(oreProperty.GetString(), ignoreCase: true, out ResourceType refined) ||
                !Enum.IsDefined(refined) || refined == ResourceType.Darkmatter)
                throw new InvalidDataException($"{where}: unknown refined ore {oreProperty.GetString()}");
            ore = refined;
        }
        MissionReward reward = ReadReward(step.GetProperty("rewards"), where);
        return new MissionStep(objective, (ushort)count, title, text, reward)
        {
            Species = species,
            Sectors = sectors,
            Offers = offers,
            ItemDefinitionId = itemDefinitionId,
            Ore = ore,
            Level = targetLevel,
            Events = events,
            Rifts = rifts,
        };
    }

    private static MissionReward ReadReward(JsonElement rewards, string where)
    {
        // All six fields may appear. booster and cipherKeys are optional, and the four amounts are
        // required through NonNegative.
        RequireOnly(rewards, where + " rewards", "solaris", "experience", "honor", "aetherium", "booster", "cipherKeys");
        BoosterKind booster = BoosterKind.None;
        int boosterSeconds = 0;
        if (rewards.TryGetProperty("booster", out JsonElement grant))
        {
            booster = BoosterCatalog.ParseKind(grant.GetProperty("kind").GetString());
            // Minutes become seconds, so 30 minutes gives 1800. The result must be positive and
            // within the cap for each kind.
            boosterSeconds = grant.GetProperty("minutes").GetInt32() * 60;
            if (boosterSeconds <= 0 || boosterSeconds > BoosterCatalog.MaximumSecondsPerKind)
                throw new InvalidDataException($"{where}: booster out of range");
        }
        // Optional like "booster": rows that grant no ciphers do not spell the field out.
        int cipherKeys = rewards.TryGetProperty("cipherKeys", out JsonElement keys)
            ? keys.GetInt32() : 0;
        if (cipherKeys < 0 || cipherKeys > MaximumRewardCipherKeys)
            throw new InvalidDataException($"{where}: cipher keys out of range");
        // Aetherium is multiplied by 100 in a checked context; even at the 100,000,000 cap this
        // gives 10,000,000,000, which fits a long. Example: 5 becomes 500.
        return new MissionReward(NonNegative(rewards, "solaris", where),
            NonNegative(rewards, "experience", where), NonNegative(rewards, "honor", where),
            checked(NonNegative(rewards, "aetherium", where) * 100), booster, boosterSeconds, cipherKeys);
    }

    private static long NonNegative(JsonElement rewards, string name, string where)
    {
        // A missing field throws from GetProperty, and a non-integer value throws from GetInt64.
        long value = rewards.GetProperty(name).GetInt64();
        if (value is < 0 or > MaximumRewardValue)
            throw new InvalidDataException($"{where}: {name} out of range");
        return value;
    }

    /// <summary>
    /// Only refuses fields outside the allowed list; it never checks that an allowed field is
    /// present.
    /// </summary>
    private static void RequireOnly(JsonElement element, string where, params string[] allowed)
    {
        foreach (JsonProperty property in element.EnumerateObject())
            if (Array.IndexOf(allowed, property.Name) < 0)
                throw new InvalidDataException($"{where}: field {property.Name} not allowed here");
    }
}
