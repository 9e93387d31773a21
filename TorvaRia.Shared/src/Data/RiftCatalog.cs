/*
 * Loads the rift catalog once from an embedded JSON resource, checks every value against fixed
 * limits, and exposes the result through static helpers for entrances, arenas, part draws, rare
 * drops and generator spins. LoadEmbedded feeds Parse, which runs Read; Read calls ReadGenerator
 * (with ReadPricing), ReadInstance and ReadLives, then ReadRift for each rift, which in turn uses
 * ReadWave, ReadAlien and ReadReward. The first broken rule throws InvalidDataException. Pools are
 * read first as lists of rift id strings and resolved to network ids only after all rifts are
 * parsed, because the generator section is read before any rift exists. The overloads that take
 * Random only draw numbers and hand them to overloads taking explicit draws or rolls, which hold
 * the actual logic.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

// Fonte di verità dei Rift: istanze con cancello PvE, generatore a premi e regole condivise da client e server.
public static class RiftCatalog
{
    /// <summary>
    /// Fixed home-base sector arrays returned by HomeBasesOf. All lists every base an entrance is
    /// mirrored into, and ReadRift checks the entrance at each of them.
    /// </summary>
    private static class HomeBaseLists
    {
        public static readonly SectorId[] One = [SectorId.S1_1, SectorId.S1_8];
        public static readonly SectorId[] Two = [SectorId.S2_1, SectorId.S2_8];
        public static readonly SectorId[] Three = [SectorId.S3_1, SectorId.S3_8];
        public static readonly SectorId[] Empty = [];
        public static readonly SectorId[] All = [SectorId.S1_1, SectorId.S2_1, SectorId.S3_1, SectorId.S1_8, SectorId.S2_8, SectorId.S3_8];
    }

    /// <summary>
    /// Hard limits that the parser checks the JSON against. WavesPerRift is an exact count: every
    /// rift must have exactly ten waves.
    /// </summary>
    public const int MaximumParts = 128, MaximumRifts = 4, WavesPerRift = 10;
    public const int MinimumSubWaves = 2, MaximumSubWaves = 4;
    public const int MaximumAliensPerSubWave = 32;
    public const int MaximumAlive = 8;
    public const int MaximumPoolSize = 4;
    /// <summary>
    /// Sub-wave time limit in seconds. MaximumSubWaveSeconds also caps the choice timeout and the
    /// wreck timeout in ReadInstance.
    /// </summary>
    public const int MinimumSubWaveSeconds = 30, MaximumSubWaveSeconds = 600;
    /// <summary>
    /// Entrance trigger radius in world units. Twice this value is the minimum spacing between two
    /// rift entrances, and between an entrance and a gate.
    /// </summary>
    public const float EntranceRadius = 300f;
    public const float MinimumStationDistance = 1000f;

    /// <summary>
    /// Parsed the first time the class is used. A bad or missing resource throws while the static
    /// initializer runs, so the class is unusable for the rest of the process.
    /// </summary>
    public static RiftCatalogData Current { get; } = LoadEmbedded();

    public static RiftGenerator Generator => Current.Generator;
    public static RiftInstanceRules Instance => Current.Instance;
    public static RiftLifeRules Lives => Current.Lives;
    public static IReadOnlyList<RiftDefinition> All => Current.Rifts;
    public static RiftDefinition Zenith => Current.Zenith;

    /// <summary>
    /// The lookups by string id and by network id, and IndexOf, all delegate to the loaded data.
    /// </summary>
    public static bool TryGet(string id, out RiftDefinition rift) => Current.TryGet(id, out rift);
    public static bool TryGet(byte networkId, out RiftDefinition rift) => Current.TryGet(networkId, out rift);
    public static int IndexOf(byte networkId) => Current.IndexOf(networkId);
    public static bool TryGetPool(RiftDefinition rift, out RiftPool pool) => Current.TryGetPool(rift, out pool);

    // Prezzo e motivi di sconto di questo istante.
    public static int SpinPrice(DateTimeOffset now, DateTimeOffset? premiumUntil, DateTimeOffset? discountPackUntil,
        out RiftDiscountFlags discounts)
        => Generator.Pricing.SpinPrice(now, premiumUntil, discountPackUntil, out discounts);

    // L'ingresso è definito per la prima base e specchiato per le altre basi.
    public static bool TryGetEntrance(RiftDefinition rift, SectorId sector, out Vector2 position)
    {
        // The entrance is stored in the first base's frame. Only the six home-base sectors get a
        // position; any other sector returns false with position left at default.
        ArgumentNullException.ThrowIfNull(rift);
        position = default;
        if (!IsEntranceSector(sector)) return false;
        position = MirrorFromFirstBase(rift.Entrance, sector);
        return true;
    }

    private static bool IsEntranceSector(SectorId sector) => sector is SectorId.S1_1 or SectorId.S1_8
        or SectorId.S2_1 or SectorId.S2_8 or SectorId.S3_1 or SectorId.S3_8;

    /// <summary>
    /// Mirrors a point per axis: each coordinate is multiplied by the sign of the target station
    /// times the sign of the first station. Example: if the first station has positive X and the
    /// target station negative X, an entrance at X=2000 maps to X=-2000, and Y is kept when both
    /// stations share a Y sign.
    /// </summary>
    private static Vector2 MirrorFromFirstBase(Vector2 inFirstBase, SectorId sector)
    {
        Vector2 firstBase = SectorStations.Station(SectorId.S1_1);
        Vector2 station = SectorStations.Station(sector);
        return new Vector2(inFirstBase.X * MathF.Sign(station.X) * MathF.Sign(firstBase.X),
            inFirstBase.Y * MathF.Sign(station.Y) * MathF.Sign(firstBase.Y));
    }

    /// <summary>
    /// Uses only the faction's first home base from HomeBaseOf. An unknown faction maps to
    /// SectorId.None, which is not an entrance sector, so the method returns false.
    /// </summary>
    public static bool TryGetEntrance(RiftDefinition rift, FactionId faction, out Vector2 position)
        => TryGetEntrance(rift, HomeBaseOf(faction), out position);

    public static SectorId HomeBaseOf(FactionId faction) => faction switch
    {
        FactionId.One => SectorId.S1_1,
        FactionId.Two => SectorId.S2_1,
        FactionId.Three => SectorId.S3_1,
        _ => SectorId.None
    };

    /// <summary>
    /// The returned arrays are shared static instances, the same ones on every call.
    /// </summary>
    public static IReadOnlyList<SectorId> HomeBasesOf(FactionId faction) => faction switch
    {
        FactionId.One => HomeBaseLists.One,
        FactionId.Two => HomeBaseLists.Two,
        FactionId.Three => HomeBaseLists.Three,
        _ => HomeBaseLists.Empty
    };

    /// <summary>
    /// Gives the same answer as checking membership in HomeBasesOf, without allocating.
    /// </summary>
    public static bool IsHomeBase(FactionId faction, SectorId sector)
        => faction switch
        {
            FactionId.One => sector is SectorId.S1_1 or SectorId.S1_8,
            FactionId.Two => sector is SectorId.S2_1 or SectorId.S2_8,
            FactionId.Three => sector is SectorId.S3_1 or SectorId.S3_8,
            _ => false
        };

    public static bool IsWithinEntrance(RiftDefinition rift, SectorId sector, Vector2 positionXZ)
    {
        // Rejects NaN or infinite positions. The comparison uses squared distance against 300² =
        // 90000 and is inclusive, so a point exactly 300 units away counts as inside.
        return TryGetEntrance(rift, sector, out Vector2 entrance) && float.IsFinite(positionXZ.X)
            && float.IsFinite(positionXZ.Y)
            && Vector2.DistanceSquared(entrance, positionXZ) <= EntranceRadius * EntranceRadius;
    }

    /// <summary>
    /// Every arena is centred on the origin of its slot sector. The return value only tells whether
    /// the slot is a rift slot; center is zero in both cases.
    /// </summary>
    public static bool TryGetArenaCenter(SectorId slot, out Vector2 center)
    {
        center = Vector2.Zero;
        return SectorTopology.IsRiftSlot(slot);
    }

    /// <summary>
    /// Portal positions are computed relative to the arena centre by the instance rules, so they
    /// are identical in every rift slot.
    /// </summary>
    public static bool TryGetChoicePortal(SectorId slot, RiftChoicePortal portal, out Vector2 position)
    {
        position = default;
        if (!TryGetArenaCenter(slot, out Vector2 center)) return false;
        position = Instance.ChoicePortalPosition(center, portal);
        return true;
    }

    public static bool IsWithinChoicePortal(SectorId slot, RiftChoicePortal portal, Vector2 position)
        => TryGetArenaCenter(slot, out Vector2 center) && Instance.IsWithinChoicePortal(center, portal, position);

    public static bool TryGetArenaCorner(SectorId slot, int corner, out Vector2 position)
    {
        position = default;
        if (!TryGetArenaCenter(slot, out Vector2 center)) return false;
        position = Instance.Corner(center, corner);
        return true;
    }

    /// <summary>
    /// Returns -1 for a slot that is not a rift slot; otherwise returns the corner index chosen by
    /// the instance rules.
    /// </summary>
    public static int FarthestArenaCorner(SectorId slot, Vector2 from) =>
        TryGetArenaCenter(slot, out Vector2 center) ? Instance.FarthestCorner(center, from) : -1;

    public static int ChooseMissingPart(RiftDefinition rift, RiftPartsMask mask, Random random)
    {
        // Draws an index in [0, missing) and lets the deterministic overload map it to a part.
        // Example: with 3 parts still missing, random.Next(3) gives 0, 1 or 2. A complete mask
        // returns -1 without consuming a draw.
        ArgumentNullException.ThrowIfNull(rift);
        ArgumentNullException.ThrowIfNull(random);
        int missing = mask.MissingCount(rift.Parts);
        return missing == 0 ? -1 : ChooseMissingPart(rift, mask, random.Next(missing));
    }

    public static int ChooseMissingPart(RiftDefinition rift, RiftPartsMask mask, int draw)
    {
        ArgumentNullException.ThrowIfNull(rift);
        // The mask must not claim parts beyond the rift's part count. draw is passed to MissingAt,
        // which selects the draw-th missing part; that is how a value in [0, missing) becomes a
        // part index.
        if (!mask.FitsWithin(rift.Parts)) throw new ArgumentOutOfRangeException(nameof(mask));
        int missing = mask.MissingCount(rift.Parts);
        if (missing == 0) return -1;
        return mask.MissingAt(rift.Parts, draw);
    }

    // Ogni drop raro ha la propria probabilità: un rifiuto in testa non nega gli altri.
    public static IReadOnlyList<RiftRareDrop> RollRareDrops(RiftDefinition rift, bool firstTime, Random random)
    {
        // Draws one roll from 0 to 99 for each candidate, in candidate order, so the deterministic
        // overload receives exactly the count it requires.
        ArgumentNullException.ThrowIfNull(random);
        IReadOnlyList<RiftRareDrop> candidates = PossibleRareDrops(rift, firstTime);
        var rolls = new int[candidates.Count];
        for (int i = 0; i < rolls.Length; i++) rolls[i] = random.Next(100);
        return RollRareDrops(rift, firstTime, rolls);
    }

    public static IReadOnlyList<RiftRareDrop> RollRareDrops(RiftDefinition rift, bool firstTime, IReadOnlyList<int> rolls)
    {
        ArgumentNullException.ThrowIfNull(rolls);
        IReadOnlyList<RiftRareDrop> candidates = PossibleRareDrops(rift, firstTime);
        // A drop is kept when its roll is below its chance. Example: candidates A at 30% and B at
        // 5% with rolls [40, 2] give only B; a chance of 100 always passes, and a chance of 1
        // passes only on roll 0.
        if (rolls.Count != candidates.Count || rolls.Any(roll => roll is < 0 or > 99)) throw new ArgumentOutOfRangeException(nameof(rolls));
        return candidates.Where((drop, i) => rolls[i] < drop.ChancePercent).ToArray();
    }

    public static IReadOnlyList<RiftRareDrop> PossibleRareDrops(RiftDefinition rift, bool firstTime)
    {
        ArgumentNullException.ThrowIfNull(rift);
        // Base drops come first and first-time drops follow. Rolls are matched to candidates by
        // index, so this order must match the order used when the rolls were drawn.
        return firstTime
            ? [.. rift.Reward.RareDrops, .. rift.FirstTimeReward.RareDrops]
            : rift.Reward.RareDrops;
    }

    public static int ZenithPartsFor(RiftDefinition rift, bool firstTime)
    {
        ArgumentNullException.ThrowIfNull(rift);
        // Adds the first-time bonus parts only when firstTime is set. Because ReadReward allows 0
        // or 1 in each field, the result is 0, 1 or 2.
        return rift.Reward.ZenithParts + (firstTime ? rift.FirstTimeReward.ZenithParts : 0);
    }

    /// <summary>
    /// Both Spin overloads and both SpinBatch overloads forward to the loaded data. The Random
    /// overloads draw numbers internally; the overloads taking RiftSpinDraws take pre-drawn values.
    /// </summary>
    public static RiftSpinResult Spin(RiftDefinition selected, RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks, Random random)
        => Current.Spin(selected, state, masks, random);

    public static RiftSpinResult Spin(RiftDefinition selected, RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks, RiftSpinDraws draws)
        => Current.Spin(selected, state, masks, draws);

    public static RiftSpinBatchResult SpinBatch(RiftDefinition selected, int batch, RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks, Random random)
        => Current.SpinBatch(selected, batch, state, masks, random);

    public static RiftSpinBatchResult SpinBatch(RiftDefinition selected, RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks, IReadOnlyList<RiftSpinDraws> draws)
        => Current.SpinBatch(selected, state, masks, draws);

    /// <summary>
    /// Arena spawns may not use this AI pattern; ReadAlien rejects any species that has it.
    /// </summary>
    public static bool IsForbiddenInArena(NpcAiPattern ai)
        => ai is NpcAiPattern.SpawnerHive;

    /// <summary>
    /// Whitelist for the group field of generator outcomes, checked in ReadGenerator.
    /// </summary>
    private static bool IsOutcomeGroup(string group) => group is "ammo" or "part" or "resource" or "nanoHull" or "booster";

    public static RiftCatalogData Parse(string json)
    {
        // Converts every parse or lookup failure into InvalidDataException and keeps the original
        // exception as the inner exception. This covers a missing property (KeyNotFoundException)
        // and a wrong JSON value kind (InvalidOperationException).
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return Read(document.RootElement);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException
                                          or InvalidOperationException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("rifts.json non valido: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// An item is allowed as a generator outcome if it is in the fixed id range, is the synth
    /// coolant, or is found by MissileCatalog.TryGetByItem.
    /// </summary>
    public static bool IsGeneratorItem(int definitionId)
        => definitionId is >= 2003 and <= 2008 or ItemCraftCatalog.SynthCoolantId || MissileCatalog.TryGetByItem(definitionId, out _);

    /// <summary>
    /// Reward items are every generator item plus void shards and chrono alloy.
    /// </summary>
    public static bool IsRewardItem(int definitionId)
        => IsGeneratorItem(definitionId) || definitionId is ItemCraftCatalog.VoidShardsId or ItemCraftCatalog.ChronoAlloyId;

    private static void CheckEntrance(string id, SectorId home, Vector2 entrance)
    {
        // The entrance must lie in the map bounds (X within ±8200, Z within ±4200), at least 1000
        // units from the station, and with its full 300-unit circle inside the station safe zone.
        // Example: an entrance 1000 units out needs StationRadius of at least 1300.
        float distance = Vector2.Distance(SectorStations.Station(home), entrance);
        if (entrance.X is < -8200f or > 8200f || entrance.Y is < -4200f or > 4200f
            || distance < MinimumStationDistance || distance + EntranceRadius > SafeZones.StationRadius
            || Vector2.Distance(SectorStations.Spawn(home), entrance) <= EntranceRadius)
            throw new InvalidDataException($"Rift {id}: ingresso fuori dalla zona della stazione in {SectorTopology.Label(home)}");
        // Also rejects any entrance closer than 600 units to a gate that leaves this home sector,
        // so the two trigger areas cannot overlap.
        foreach (GateDefinition gate in GateCatalog.All)
            if (gate.FromSector == home && Vector2.Distance(gate.PositionXZ, entrance) < EntranceRadius * 2f)
                throw new InvalidDataException($"Rift {id}: ingresso sovrapposto al portale verso {SectorTopology.Label(gate.ToSector)} in {SectorTopology.Label(home)}");
    }

    private static RiftCatalogData LoadEmbedded()
    {
        // The resource name is fixed, so the JSON must be embedded under exactly that name in this
        // assembly.
        Assembly assembly = typeof(RiftCatalog).Assembly;
        using Stream stream = assembly.GetManifestResourceStream("TorvaRia.SharedData.rifts.json")
                              ?? throw new InvalidDataException("Missing embedded shared-data/rifts.json");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    private static RiftCatalogData Read(JsonElement root)
    {
        (RiftGenerator generator, List<(string Id, RiftPoolKind Kind, List<string> Rifts)> poolRows) = ReadGenerator(root.GetProperty("generator"));
        RiftInstanceRules instance = ReadInstance(root.GetProperty("instance"));
        RiftLifeRules lives = ReadLives(root.GetProperty("lives"));
        // Takes the highest minimum level among all rift slots. A slot without a rule counts as
        // int.MaxValue, which makes every rift fail the level check below.
        int minLevelOfSlots = SectorTopology.RiftSlots.Count != 0
            ? SectorTopology.RiftSlots.Max(slot => SectorTopology.TryGetRule(slot, out SectorRule rule) ? rule.MinimumLevel : int.MaxValue)
            : throw new InvalidDataException("Nessuno slot del Rift in SectorTopology");

        var rifts = new List<RiftDefinition>();
        foreach (JsonElement row in root.GetProperty("rifts").EnumerateArray())
        {
            RiftDefinition rift = ReadRift(row, instance);
            // A rift may not open below the level of any slot it could be placed in.
            if (rift.MinLevel < minLevelOfSlots) throw new InvalidDataException($"Rift {rift.Id}: livello sotto quello degli slot");
            // Id and network id must each be unique, and entrances must be at least 600 units
            // apart in the first base frame. Mirroring preserves distances, so the same spacing
            // holds at every base.
            if (rifts.Any(other => other.Id == rift.Id || other.NetworkId == rift.NetworkId))
                throw new InvalidDataException($"Rift duplicato: {rift.Id}");
            if (rifts.Any(other => Vector2.Distance(other.Entrance, rift.Entrance) < EntranceRadius * 2f))
                throw new InvalidDataException($"Rift {rift.Id}: portale sovrapposto a un altro");
            rifts.Add(rift);
        }
        if (rifts.Count is < 1 or > MaximumRifts) throw new InvalidDataException("rifts.json: numero di portali fuori dai limiti");

        var pools = new List<RiftPool>();
        foreach ((string id, RiftPoolKind kind, List<string> members) in poolRows)
        {
            var ids = new List<byte>();
            foreach (string member in members)
            {
                RiftDefinition? rift = rifts.FirstOrDefault(r => r.Id == member);
                // A pool member must name a known, extractable rift whose own pool field points
                // back at this pool, and it may appear only once.
                if (rift is null || !rift.Extractable || rift.PoolId != id || ids.Contains(rift.NetworkId))
                    throw new InvalidDataException($"Bacino {id}: portale {member} ignoto, non estraibile o ripetuto");
                ids.Add(rift.NetworkId);
            }
            pools.Add(new RiftPool(id, kind, ids));
        }
        foreach (RiftDefinition rift in rifts)
        {
            int memberships = pools.Count(pool => pool.RiftNetworkIds.Contains(rift.NetworkId));
            // Each extractable rift belongs to exactly one pool, and each non-extractable rift
            // belongs to none.
            if (rift.Extractable ? memberships != 1 : memberships != 0)
                throw new InvalidDataException($"Rift {rift.Id}: estraibile solo dentro un bacino, e non estraibile fuori");
        }
        List<RiftDefinition> nonExtractable = rifts.Where(rift => !rift.Extractable).ToList();
        bool zenithAvailable = rifts.Any(r => r.Reward.ZenithParts > 0 || r.FirstTimeReward.ZenithParts > 0);
        // At most one rift may be non-extractable. If any rift awards zenith parts, that
        // non-extractable rift must exist, and it must award none itself.
        if (nonExtractable.Count > 1 || zenithAvailable && nonExtractable.Count == 0
            || nonExtractable.Any(z => z.Reward.ZenithParts != 0 || z.FirstTimeReward.ZenithParts != 0))
            throw new InvalidDataException("rifts.json: serve al più un portale non estraibile, che non dà parti a sé stesso");

        // Replaces the empty pool list created in ReadGenerator with the resolved pools.
        generator = generator with { Pools = pools };
        return new RiftCatalogData(generator, instance, lives, rifts);
    }

    private static (RiftGenerator Generator, List<(string Id, RiftPoolKind Kind, List<string> Rifts)> Pools) ReadGenerator(JsonElement row)
    {
        int ticket = row.GetProperty("ticketDefinitionId").GetInt32();
        var batches = new List<int>();
        foreach (JsonElement entry in row.GetProperty("batchSizes").EnumerateArray())
            batches.Add(entry.GetInt32());
        // Batch sizes: 1 to 8 entries, the first equal to 1, strictly increasing, each at most
        // 100. Example: [1, 5, 10] passes, while [1, 5, 5] and [2, 5] fail.
        if (ticket != ItemCraftCatalog.RiftTicketId || batches.Count is < 1 or > 8
            || batches[0] != 1 || batches.Where((b, i) => b > 100 || i > 0 && b <= batches[i - 1]).Any())
            throw new InvalidDataException("Generatore del Rift: ticket o lotti fuori dai limiti");
        RiftPricing pricing = ReadPricing(row.GetProperty("pricing"));
        JsonElement multiplierRow = row.GetProperty("multiplier");
        int maximumProgress = multiplierRow.GetProperty("maxProgress").GetInt32();
        bool autoAtMax = multiplierRow.GetProperty("autoAtMax").GetBoolean();
        if (maximumProgress is < 1 or > 5) throw new InvalidDataException("Generatore del Rift: progresso del moltiplicatore fuori dai limiti");

        var pools = new List<(string id, RiftPoolKind kind, List<string> rifts)>();
        foreach (JsonElement entry in row.GetProperty("pools").EnumerateArray())
        {
            string id = entry.GetProperty("id").GetString() ?? "";
            // SHARED pools need 2 to 4 members, and ISOLATED pools exactly one. Pool ids must be
            // valid data ids and unique.
            RiftPoolKind kind = entry.GetProperty("kind").GetString() switch
            {
                "SHARED" => RiftPoolKind.Shared,
                "ISOLATED" => RiftPoolKind.Isolated,
                _ => throw new InvalidDataException($"Bacino {id}: tipo sconosciuto")
            };
            var members = new List<string>();
            foreach (JsonElement member in entry.GetProperty("rifts").EnumerateArray())
                members.Add(member.GetString() ?? "");
            if (!IsDataId(id) || pools.Any(p => p.id == id) || (kind == RiftPoolKind.Shared ? members.Count is < 2 or > MaximumPoolSize : members.Count != 1))
                throw new InvalidDataException($"Bacino {id} non valido");
            pools.Add((id, kind, members));
        }
        if (pools.Count is < 1 or > 4) throw new InvalidDataException("Generatore del Rift: numero di bacini fuori dai limiti");

        var outcomes = new List<RiftSpinOutcome>();
        foreach (JsonElement entry in row.GetProperty("outcomes").EnumerateArray())
        {
            // Every outcome has a weight from 1 to 100. The fifth argument of RiftSpinOutcome
            // carries the quantity, the hull percent or the minutes, depending on the kind; part
            // outcomes use 1.
            int weight = entry.GetProperty("weight").GetInt32();
            string group = entry.GetProperty("group").GetString() ?? "";
            if (weight is < 1 or > 100 || !IsOutcomeGroup(group)) throw new InvalidDataException("Generatore del Rift: peso o gruppo non valido");
            switch (entry.GetProperty("reward").GetString())
            {
                case "part":
                    outcomes.Add(new RiftSpinOutcome(RiftSpinOutcomeKind.Part, group, weight, 0, 1, []));
                    break;
                case "item":
                    int definitionId = entry.GetProperty("definitionId").GetInt32();
                    int quantity = entry.GetProperty("quantity").GetInt32();
                    if (!IsGeneratorItem(definitionId) || quantity is < 1 or > 10000)
                        throw new InvalidDataException($"Generatore del Rift: oggetto {definitionId} non ammesso");
                    outcomes.Add(new RiftSpinOutcome(RiftSpinOutcomeKind.Item, group, weight, definitionId, quantity, []));
                    break;
                case "nanoHull":
                    int hullPercent = entry.GetProperty("hullPercent").GetInt32();
                    if (hullPercent is < 1 or > 100) throw new InvalidDataException("Generatore del Rift: nano-scafo fuori dai limiti");
                    outcomes.Add(new RiftSpinOutcome(RiftSpinOutcomeKind.NanoHull, group, weight, 0, hullPercent, []));
                    break;
                case "booster":
                    var boosters = new List<BoosterKind>();
                    foreach (JsonElement booster in entry.GetProperty("boosters").EnumerateArray()) boosters.Add(BoosterCatalog.ParseKind(booster.GetString()));
                    int minutes = entry.GetProperty("minutes").GetInt32();
                    // The booster list must be non-empty, contain no duplicates, and name only
                    // known boosters. Its duration times (maxProgress + 1) must fit the per-kind
                    // cap. Example: 30 minutes with maxProgress 3 needs 30·60·4 = 7200 seconds
                    // allowed.
                    if (boosters.Count == 0 || boosters.Distinct().Count() != boosters.Count || boosters.Any(kind => !BoosterCatalog.TryGet(kind, out _))
                        || minutes < 1 || minutes * 60L * (maximumProgress + 1) > BoosterCatalog.MaximumSecondsPerKind)
                        throw new InvalidDataException("Generatore del Rift: booster non valido");
                    outcomes.Add(new RiftSpinOutcome(RiftSpinOutcomeKind.Booster, group, weight, 0, minutes, boosters));
                    break;
                default: throw new InvalidDataException("Generatore del Rift: esito sconosciuto");
            }
        }
        // Exactly one part outcome is allowed, and the weights must total 100, so each weight
        // reads directly as a percentage.
        if (outcomes.Count(o => o.Kind == RiftSpinOutcomeKind.Part) != 1 || outcomes.Sum(o => o.Weight) != 100)
            throw new InvalidDataException("Generatore del Rift: serve uno e un solo esito «part» e pesi che sommano a 100");

        return (new RiftGenerator(ticket, batches, pricing, maximumProgress, autoAtMax, [], outcomes), pools);
    }

    private static RiftPricing ReadPricing(JsonElement row)
    {
        int baseCost = row.GetProperty("baseAetherium").GetInt32();
        int minimumCost = row.GetProperty("minimumAetherium").GetInt32();
        string zoneId = row.GetProperty("timeZone").GetString() ?? "";
        TimeZoneInfo zone = FindZone(zoneId);
        // Each discount id must appear exactly once. The when guards send a repeated id to the
        // default branch, which throws.
        int? weekendPercent = null, premiumPercent = null, packPercent = null;
        var weekendDays = new List<DayOfWeek>();
        foreach (JsonElement discount in row.GetProperty("discounts").EnumerateArray())
        {
            int percent = discount.GetProperty("percent").GetInt32();
            if (percent is < 0 or > 99) throw new InvalidDataException("Prezzi del Rift: sconto fuori dai limiti");
            switch (discount.GetProperty("id").GetString())
            {
                case "WEEKEND" when weekendPercent is null:
                    weekendPercent = percent;
                    foreach (JsonElement day in discount.GetProperty("days").EnumerateArray())
                    {
                        DayOfWeek? value = day.GetString() switch
                        {
                            "MONDAY" => DayOfWeek.Monday,
                            "TUESDAY" => DayOfWeek.Tuesday,
                            "WEDNESDAY" => DayOfWeek.Wednesday,
                            "THURSDAY" => DayOfWeek.Thursday,
                            "FRIDAY" => DayOfWeek.Friday,
                            "SATURDAY" => DayOfWeek.Saturday,
                            "SUNDAY" => DayOfWeek.Sunday,
                            _ => null
                        };
                        if (value is null || weekendDays.Contains(value.Value))
                            throw new InvalidDataException("Prezzi del Rift: giorno del fine settimana non valido");
                        weekendDays.Add(value.Value);
                    }
                    // Between 1 and 6 distinct days are allowed, so the weekend discount can never
                    // cover the whole week.
                    if (weekendDays.Count is < 1 or > 6)
                        throw new InvalidDataException("Prezzi del Rift: giorni del fine settimana fuori dai limiti");
                    break;
                case "PREMIUM" when premiumPercent is null:
                    premiumPercent = percent;
                    break;
                case "DISCOUNT_PACK" when packPercent is null:
                    packPercent = percent;
                    break;
                default: throw new InvalidDataException("Prezzi del Rift: sconto sconosciuto o ripetuto");
            }
        }
        // All three discounts must be present and their percentages must sum below 100. Example:
        // 20 + 15 + 10 = 45 passes. The base cost must be 1 to 10000, and the minimum must be at
        // least 1 and no more than the base.
        if (weekendPercent is null || premiumPercent is null || packPercent is null
            || baseCost is < 1 or > 10000 || minimumCost is < 1 || minimumCost > baseCost
            || ((weekendPercent ?? 0) + (premiumPercent ?? 0) + (packPercent ?? 0)) >= 100)
            throw new InvalidDataException("Prezzi del Rift fuori dai limiti");

        return new RiftPricing(baseCost, minimumCost, zoneId, zone, weekendDays,
            weekendPercent.Value, premiumPercent.Value, packPercent.Value);
    }

    private static TimeZoneInfo FindZone(string id)
    {
        // Europe/Rome is tried first under its IANA id and then under the Windows id, so the same
        // JSON works on either kind of system. Any other id is tried as written.
        string[] candidates = id == "Europe/Rome" ? ["Europe/Rome", "W. Europe Standard Time"] : [id];
        foreach (string candidate in candidates)
        {
            // A failed lookup falls through to the next candidate; the method throws only after
            // every candidate has failed.
            try { return TimeZoneInfo.FindSystemTimeZoneById(candidate); }
            catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException) { }
        }
        throw new InvalidDataException("Prezzi del Rift: fuso sconosciuto " + id);
    }

    private static RiftInstanceRules ReadInstance(JsonElement row)
    {
        var rules = new RiftInstanceRules(row.GetProperty("fleeHullFraction").GetSingle(), row.GetProperty("arenaHalfWidth").GetSingle(),
            row.GetProperty("arenaHalfHeight").GetSingle(), row.GetProperty("choicePortalOffsetX").GetSingle(),
            row.GetProperty("choicePortalRadius").GetSingle(), row.GetProperty("countdownSeconds").GetInt32(),
            row.GetProperty("maxAlivePerSlot").GetInt32(), row.GetProperty("maxAliveTotal").GetInt32())
        {
            ChoiceTimeoutSeconds = row.GetProperty("choiceTimeoutSeconds").GetInt32(),
            WreckTimeoutSeconds = row.GetProperty("wreckTimeoutSeconds").GetInt32()
        };
        float[] values = [rules.FleeHullFraction, rules.ArenaHalfWidth, rules.ArenaHalfHeight,
            rules.ChoicePortalOffsetX, rules.ChoicePortalRadius];
        // The choice portal must satisfy radius ≤ offset and offset + radius ≤ half width.
        // Example: half width 2000 and radius 200 allow offsets from 200 to 1800. The total alive
        // cap must lie between the per-slot cap and the per-slot cap times the number of slots.
        if (values.Any(n => !float.IsFinite(n)) || rules.FleeHullFraction is <= 0f or >= 1f
            || rules.ArenaHalfWidth is < 500f or > SectorGeometry.MaximumX || rules.ArenaHalfHeight is < 500f or > SectorGeometry.MaximumZ
            || rules.ChoicePortalRadius is < 50f or > MinimumStationDistance
            || rules.ChoicePortalOffsetX < rules.ChoicePortalRadius
            || rules.ChoicePortalOffsetX + rules.ChoicePortalRadius > rules.ArenaHalfWidth
            || rules.CountdownSeconds is < 1 or > 120
            || rules.ChoiceTimeoutSeconds is < 1 or > MaximumSubWaveSeconds
            || rules.WreckTimeoutSeconds is < WavesPerRift or > MaximumSubWaveSeconds
            || rules.MaxAlivePerSlot is < 1 or > MaximumAliensPerSubWave
            || rules.MaxAliveTotal < rules.MaxAlivePerSlot || rules.MaxAliveTotal > rules.MaxAlivePerSlot * SectorTopology.RiftSlots.Count)
            throw new InvalidDataException("Regole dell'istanza del Rift fuori dai limiti");
        return rules;
    }

    private static RiftLifeRules ReadLives(JsonElement row)
    {
        var rules = new RiftLifeRules(row.GetProperty("initial").GetInt32(), row.GetProperty("firstPrice").GetInt64(),
            row.GetProperty("maxPurchases").GetInt32());
        // Allows 1 to 10 initial lives and 0 to 16 purchases. FirstPrice shifted left by
        // (purchases − 1) must stay within one billion. Example: a first price of 1000 with 16
        // purchases gives 1000·2^15 = 32,768,000.
        if (rules.Initial is < 1 or > WavesPerRift || rules.FirstPrice is < 1 or > 10000000
            || rules.MaxPurchases is < 0 or > 16
            || rules.MaxPurchases > 0 && rules.FirstPrice << (rules.MaxPurchases - 1) > 1000000000L)
            throw new InvalidDataException("Vite del Rift fuori dai limiti");
        return rules;
    }

    private static RiftDefinition ReadRift(JsonElement row, RiftInstanceRules instance)
    {
        int networkId = row.GetProperty("networkId").GetInt32();
        string id = row.GetProperty("id").GetString() ?? "";
        string name = row.GetProperty("name").GetString() ?? "";
        // The nickname is optional and defaults to empty; every other field here is required.
        string nickname = row.TryGetProperty("nickname", out JsonElement nick) ? nick.GetString() ?? "" : "";
        int minimumLevel = row.GetProperty("minLevel").GetInt32();
        int parts = row.GetProperty("parts").GetInt32();
        JsonElement poolElement = row.GetProperty("pool");
        string? poolId = poolElement.ValueKind == JsonValueKind.Null ? null : poolElement.GetString();
        bool extractable = row.GetProperty("extractable").GetBoolean();
        int maximumAlive = row.GetProperty("maxAlive").GetInt32();
        string color = row.GetProperty("color").GetString() ?? "";
        JsonElement entranceRow = row.GetProperty("entrance");
        var entrance = new Vector2(entranceRow.GetProperty("x").GetSingle(), entranceRow.GetProperty("z").GetSingle());
        if (!float.IsFinite(entrance.X) || !float.IsFinite(entrance.Y)) throw new InvalidDataException($"Rift {id}: ingresso fuori dalla zona della stazione");
        // Checks the mirrored entrance at each of the six home bases, so one JSON position must
        // fit every station.
        foreach (SectorId sectorId in HomeBaseLists.All) CheckEntrance(id, sectorId, MirrorFromFirstBase(entrance, sectorId));
        // The color must be exactly "#" followed by six hex digits, parsed into rgb. The max alive
        // value is limited by both the global cap of 8 and the per-slot instance cap. A rift has a
        // pool exactly when it is extractable.
        if (networkId is < 1 or > 255 || !IsDataId(id) || name.Length is < 1 or > 40 || nickname.Length > 40
            || minimumLevel is < 1 or > 100 || parts is < MinimumSubWaves or > MaximumParts
            || extractable != (poolId is not null)
            || poolId is not null && !IsDataId(poolId)
            || maximumAlive < 1 || maximumAlive > Math.Min(MaximumAlive, instance.MaxAlivePerSlot) || color.Length != 7 || color[0] != '#'
            || !uint.TryParse(color.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint rgb))
            throw new InvalidDataException("Rift non valido: " + id);

        var waves = new List<RiftWave>();
        foreach (JsonElement wave in row.GetProperty("waves").EnumerateArray()) waves.Add(ReadWave(wave, id));
        if (waves.Count != WavesPerRift) throw new InvalidDataException($"Rift {id}: servono {WavesPerRift} ondate");
        // Flattens the sub-waves across all ten waves. The captain must appear in the very last
        // sub-wave of the last wave and in no other sub-wave.
        var subWaves = waves.SelectMany(w => w.SubWaves).ToList();
        if (subWaves[^1].Captain is null || subWaves.SkipLast(1).Any(sub => sub.Captain is not null))
            throw new InvalidDataException($"Rift {id}: il capo deve stare nell'ultima sotto-ondata, e solo lì");

        RiftReward reward = ReadReward(row.GetProperty("reward"), id);
        RiftReward firstReward = ReadReward(row.GetProperty("firstTimeReward"), id);
        // Counts the items, the booster (if any) and the rare drops of both rewards, so that the
        // completion message can hold the whole reward.
        int completionEntries = CompletionEntries(reward) + CompletionEntries(firstReward) + reward.RareDrops.Count + firstReward.RareDrops.Count;
        if (completionEntries > RiftWire.MaximumCompletionEntries) throw new InvalidDataException($"Rift {id}: premio troppo lungo per il filo");

        return new RiftDefinition((byte)networkId, id, name, nickname, minimumLevel, parts, poolId, extractable,
            maximumAlive, rgb, waves, reward, firstReward, entrance);
    }

    private static int CompletionEntries(RiftReward reward) => reward.Items.Count + (reward.Booster == BoosterKind.None ? 0 : 1);

    private static RiftWave ReadWave(JsonElement row, string id)
    {
        var subWaves = new List<RiftSubWave>();
        foreach (JsonElement current in row.GetProperty("subWaves").EnumerateArray())
        {
            int maximumSeconds = current.GetProperty("maxSeconds").GetInt32();
            var spawns = new List<RiftSpawn>();
            JsonElement roster = current.GetProperty("spawns");
            foreach (JsonElement spawn in roster.EnumerateArray())
            {
                (NpcSpecies species, NpcVariant variant, bool flees) = ReadAlien(spawn, id);
                int count = spawn.GetProperty("count").GetInt32();
                // Each spawn entry's count must be from 1 to 32. The sub-wave as a whole is then
                // checked through its Total.
                if (count is < 1 or > MaximumAliensPerSubWave) throw new InvalidDataException($"Rift {id}: conteggio di {species.Id} fuori dai limiti");
                spawns.Add(new RiftSpawn(species, variant, count, flees));
            }
            RiftCaptain? captain = null;
            if (current.TryGetProperty("captain", out JsonElement captainRow))
            {
                (NpcSpecies species, NpcVariant variant, bool flees) = ReadAlien(captainRow, id);
                captain = new RiftCaptain(species, variant, flees);
            }

            var subWave = new RiftSubWave(maximumSeconds, spawns, captain);
            // The sub-wave's Total must be from 1 to 32, and its time limit from 30 to 600
            // seconds.
            if (subWave.Total is < 1 or > MaximumAliensPerSubWave || maximumSeconds is < MinimumSubWaveSeconds or > MaximumSubWaveSeconds)
                throw new InvalidDataException($"Rift {id}: sotto-ondata vuota, troppo grande o col tempo fuori dai limiti");
            subWaves.Add(subWave);
        }
        // Each wave must contain 2 to 4 sub-waves.
        if (subWaves.Count is < MinimumSubWaves or > MaximumSubWaves) throw new InvalidDataException($"Rift {id}: un'ondata ha 2-4 sotto-ondate");
        return new RiftWave(subWaves);
    }

    private static (NpcSpecies Species, NpcVariant Variant, bool Flees) ReadAlien(JsonElement row, string id)
    {
        string speciesId = row.GetProperty("species").GetString() ?? "";
        if (!NpcCatalog.TryGet(speciesId, out NpcSpecies? species) || IsForbiddenInArena(species.Ai))
            throw new InvalidDataException($"Rift {id}: specie {speciesId} sconosciuta o non ammessa");
        NpcVariant variant = row.GetProperty("variant").GetString() switch
        {
            "STANDARD" => NpcVariant.Standard,
            "ALPHA" => NpcVariant.Alpha,
            "APEX" => NpcVariant.Apex,
            null => throw new InvalidDataException($"Rift {id}: variante mancante"),
            var value => throw new InvalidDataException($"Rift {id}: variante {value} sconosciuta")
        };
        // When the flees field is absent, it defaults to true; only an explicit false turns
        // fleeing off.
        bool flees = !row.TryGetProperty("flees", out JsonElement fleeRow) || fleeRow.GetBoolean();
        return (species, variant, flees);
    }

    private static RiftReward ReadReward(JsonElement row, string id)
    {
        BoosterKind booster = ReadBoosterOrNone(row.GetProperty("booster"), id);
        int boosterMinutes = row.GetProperty("boosterMinutes").GetInt32();
        var items = new List<RiftRewardItem>();
        foreach (JsonElement item in row.GetProperty("items").EnumerateArray())
        {
            var read = new RiftRewardItem(item.GetProperty("definitionId").GetInt32(), item.GetProperty("quantity").GetInt32());
            // Reward items must be allowed reward ids, with quantities from 1 to 100000 and no id
            // repeated.
            if (!IsRewardItem(read.DefinitionId) || read.Quantity is < 1 or > 100000 || items.Any(other => other.DefinitionId == read.DefinitionId))
                throw new InvalidDataException($"Premio del Rift {id}: oggetto {read.DefinitionId} non ammesso o ripetuto");
            items.Add(read);
        }
        var rareDrops = new List<RiftRareDrop>();
        foreach (JsonElement entry in row.GetProperty("rareDrops").EnumerateArray())
        {
            int chance = entry.GetProperty("chancePercent").GetInt32();
            bool hasItem = entry.TryGetProperty("definitionId", out JsonElement itemId);
            bool hasBooster = entry.TryGetProperty("booster", out JsonElement boosterId);
            // Each rare drop must have exactly one of definitionId or booster, and a chance from 1
            // to 100.
            if (hasItem == hasBooster || chance is < 1 or > 100)
                throw new InvalidDataException($"Premio del Rift {id}: drop raro non valido");
            RiftRareDrop read;
            if (hasItem)
            {
                read = new RiftRareDrop(itemId.GetInt32(), entry.GetProperty("quantity").GetInt32(),
                    BoosterKind.None, 0, chance);
                if (!IsRewardItem(read.DefinitionId) || read.Quantity is < 1 or > 100000)
                    throw new InvalidDataException($"Premio del Rift {id}: drop raro {read.DefinitionId} non ammesso");
            }
            else
            {
                BoosterKind entryBooster = BoosterCatalog.ParseKind(boosterId.GetString());
                read = new RiftRareDrop(0, 0, entryBooster, entry.GetProperty("minutes").GetInt32(), chance);
                if (!BoosterCatalog.TryGet(entryBooster, out _) || read.Minutes is < 1
                    || read.Minutes * 60L > BoosterCatalog.MaximumSecondsPerKind)
                    throw new InvalidDataException($"Premio del Rift {id}: booster raro non valido");
            }
            rareDrops.Add(read);
        }

        var reward = new RiftReward(row.GetProperty("solaris").GetInt64(), row.GetProperty("experience").GetInt64(),
            row.GetProperty("aetherium").GetInt64(), row.GetProperty("honor").GetInt64(), items, booster, boosterMinutes, rareDrops,
            row.GetProperty("zenithParts").GetInt32());
        // A booster is set exactly when its minutes are non-zero. Zenith parts are limited to 0 or
        // 1, and the item and rare-drop counts are capped by the wire limits.
        if (reward.Solaris is < 0 or > 100000000 || reward.Experience is < 0 or > 100000000
            || reward.Aetherium is < 0 or > 1000000 || reward.Honor is < 0 or > 1000000
            || reward.BoosterMinutes is < 0 || reward.BoosterMinutes * 60L > BoosterCatalog.MaximumSecondsPerKind
            || (reward.Booster == BoosterKind.None) != (reward.BoosterMinutes == 0) || items.Count > RiftWire.MaximumRewardItems || rareDrops.Count > RiftWire.MaximumRareDrops
            || reward.ZenithParts is < 0 or > 1)
            throw new InvalidDataException("Premio del Rift " + id + " non valido");
        return reward;
    }

    private static BoosterKind ReadBoosterOrNone(JsonElement row, string id)
    {
        // The literal NONE stands for no booster. A JSON null is reported as missing, and a
        // non-string value throws inside GetString, which Parse converts.
        string? value = row.GetString();
        if (value == "NONE") return BoosterKind.None;
        if (value is null || !BoosterCatalog.TryGet(BoosterCatalog.ParseKind(value), out _))
            throw new InvalidDataException("Rift " + id + (value is null ? ": booster mancante" : ": booster sconosciuto"));
        return BoosterCatalog.ParseKind(value);
    }

    /// <summary>
    /// Ids are 1 to 32 characters drawn from lowercase a–z, digits and underscore. Example:
    /// "void_gate_2" passes; "Void" and an empty string fail.
    /// </summary>
    private static bool IsDataId(string id) => id.Length is >= 1 and <= 32 && id.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
}
