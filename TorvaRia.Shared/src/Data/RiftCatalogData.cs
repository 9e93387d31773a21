/*
 * Holds a catalog of rift definitions with their generator, instance and life rules, indexed by
 * string id, by network byte id and by pool id. It also runs the generator's spins. The public
 * Spin and SpinBatch overloads wrap either a live Random or pre-rolled RiftSpinDraws behind
 * IDraws, so SpinCore consumes the same sequence of draws either way. SpinCore checks the input,
 * picks a weighted outcome through OutcomeAt and returns a result holding a fresh copy of the
 * masks and the next generator state. BatchCore feeds each spin's MasksAfter and StateAfter into
 * the next spin, so the caller's dictionary is never written to.
 */
using TorvaRia.Shared.Packets;

namespace TorvaRia.Shared.Data;

public sealed class RiftCatalogData
{
    private readonly Dictionary<string, RiftDefinition> _byId;
    private readonly Dictionary<byte, RiftDefinition> _byNetworkId;
    private readonly Dictionary<string, RiftPool> _pools;

    internal RiftCatalogData(RiftGenerator generator, RiftInstanceRules instance, RiftLifeRules lives,
        IReadOnlyList<RiftDefinition> rifts)
    {
        Generator = generator;
        Instance = instance;
        Lives = lives;
        Rifts = rifts;
        // ToDictionary throws on a repeated key, so two rifts sharing an id or a network id make
        // construction fail.
        _byId = rifts.ToDictionary(rift => rift.Id, StringComparer.Ordinal);
        _byNetworkId = rifts.ToDictionary(rift => rift.NetworkId);
        _pools = generator.Pools.ToDictionary(pool => pool.Id, StringComparer.Ordinal);
        // Zenith is the first rift in list order that is not extractable, or null if every rift is
        // extractable.
        Zenith = rifts.FirstOrDefault(rift => !rift.Extractable);
    }

    public RiftGenerator Generator { get; }

    public RiftInstanceRules Instance { get; }

    public RiftLifeRules Lives { get; }

    public IReadOnlyList<RiftDefinition> Rifts { get; }

    public RiftDefinition? Zenith { get; }

    public bool TryGet(string? id, out RiftDefinition rift) =>
        _byId.TryGetValue(id ?? string.Empty, out rift!);

    public bool TryGet(byte networkId, out RiftDefinition rift) => _byNetworkId.TryGetValue(networkId, out rift!);

    /// <summary>
    /// Returns the position in the Rifts list order by a linear scan, or -1 when no rift carries
    /// that network id.
    /// </summary>
    public int IndexOf(byte networkId)
    {
        for (var i = 0; i < Rifts.Count; i++)
            if (Rifts[i].NetworkId == networkId)
                return i;

        return -1;
    }

    public bool TryGetPool(RiftDefinition rift, out RiftPool pool)
    {
        ArgumentNullException.ThrowIfNull(rift);
        pool = null!;
        // Returns false, with pool left null, when the rift has no PoolId or its PoolId names no
        // known pool.
        return rift.PoolId is not null && _pools.TryGetValue(rift.PoolId, out pool!);
    }

    public IReadOnlyList<RiftDefinition> PoolRifts(RiftPool pool)
    {
        ArgumentNullException.ThrowIfNull(pool);
        // Keeps the pool's own order. The indexer throws if the pool lists a network id that no
        // rift in this catalog has.
        return pool.RiftNetworkIds.Select(id => _byNetworkId[id]).ToArray();
    }

    public bool IsPoolComplete(RiftPool pool, IReadOnlyDictionary<byte, RiftPartsMask> masks)
    {
        ArgumentNullException.ThrowIfNull(masks);
        // A rift with no mask entry counts as incomplete. An empty pool counts as complete,
        // because All is true on an empty sequence.
        return PoolRifts(pool).All(rift =>
            masks.TryGetValue(rift.NetworkId, out var mask) && mask.IsComplete(rift.Parts));
    }

    public RiftSpinResult Spin(RiftDefinition selected, RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks, Random random)
    {
        ArgumentNullException.ThrowIfNull(random);
        return SpinCore(selected, state, masks, new RandomDraws(random));
    }

    public RiftSpinResult Spin(RiftDefinition selected, RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks, RiftSpinDraws draws) =>
        SpinCore(selected, state, masks, new GivenDraws(draws));

    public RiftSpinBatchResult SpinBatch(RiftDefinition selected, int batch, RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks, Random random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // Only batch sizes the generator lists are accepted.
        if (!Generator.BatchSizes.Contains(batch))
            throw new ArgumentOutOfRangeException(nameof(batch));

        // One RandomDraws is shared by every spin, since it only forwards to the same Random.
        var draws = new RandomDraws(random);
        return BatchCore(selected, batch, state, masks, _ => draws);
    }

    public RiftSpinBatchResult SpinBatch(RiftDefinition selected, RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks, IReadOnlyList<RiftSpinDraws> draws)
    {
        ArgumentNullException.ThrowIfNull(draws);
        // The batch length is the number of draw sets, and spin i reads draws[i]. Sets left over
        // after the pool completes are never read.
        return BatchCore(selected, draws.Count, state, masks, i => new GivenDraws(draws[i]));
    }

    private RiftSpinBatchResult BatchCore(RiftDefinition selected, int batch, RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks, Func<int, IDraws> drawsFor)
    {
        // Validating before the loop means bad input throws even when the pool is already complete
        // and no spin runs.
        var pool = CheckSpinInput(selected, state, masks);
        var spins = new List<RiftSpinResult>(batch);
        var current = masks;
        var next = state;

        // La batch smette di tirare appena la consegna diventa completa.
        for (var i = 0; i < batch && !IsPoolComplete(pool, current); i++)
        {
            var result = SpinCore(selected, next, current, drawsFor(i));
            spins.Add(result);
            current = result.MasksAfter;
            next = result.StateAfter;
        }

        // When no spin ran, current is still the caller's dictionary, so Copy keeps the result
        // from handing that instance back.
        return new RiftSpinBatchResult(spins, next, Copy(current));
    }

    private RiftPool CheckSpinInput(RiftDefinition selected, RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks)
    {
        ArgumentNullException.ThrowIfNull(selected);
        ArgumentNullException.ThrowIfNull(masks);

        // The reference check rejects an equal definition taken from another catalog. Rifts
        // without a resolvable pool cannot be spun.
        if (!TryGet(selected.NetworkId, out var known) || !ReferenceEquals(known, selected) ||
            !TryGetPool(selected, out var pool))
            throw new ArgumentException("Portale non estraibile o di un altro catalogo.", nameof(selected));

        if (state.Progress > Generator.MaxProgress)
            throw new ArgumentOutOfRangeException(nameof(state));

        // Every rift in the pool needs a mask that fits its part count. This is why the after[...]
        // indexers below cannot miss.
        foreach (var rift in PoolRifts(pool))
            if (!masks.TryGetValue(rift.NetworkId, out var drilled) || !drilled.FitsWithin(rift.Parts))
                throw new ArgumentOutOfRangeException(nameof(masks), $"Maschera di {rift.Id} assente o oltre le parti.");

        return pool;
    }

    private RiftSpinResult SpinCore(RiftDefinition selected, RiftGeneratorState state,
        IReadOnlyDictionary<byte, RiftPartsMask> masks, IDraws draws)
    {
        var pool = CheckSpinInput(selected, state, masks);
        var generator = Generator;
        // The outcome draw lies in [0, TotalWeight), and OutcomeAt maps it onto the weighted
        // outcome list.
        var outcome = OutcomeAt(draws.Outcome(generator.TotalWeight));

        // Il moltiplicatore si misura sul progresso di arrivo.
        var multiplier = RiftGenerator.MultiplierOf(state.Progress);
        var after = Copy(masks);

        switch (outcome.Kind)
        {
            case RiftSpinOutcomeKind.Part:
            {
                var rifts = PoolRifts(pool);
                // Drillable rifts are the pool's rifts that still have missing parts in the
                // working copy.
                var drillable = rifts.Where(rift => !after[rift.NetworkId].IsComplete(rift.Parts)).ToArray();

                // La catena garantita serve solo se la consegna ha ancora portali da completare.
                if (generator.AppliesToPart(state) && drillable.Length != 0)
                {
                    var another = drillable[draws.Rift(drillable.Length)];
                    var anotherMask = after[another.NetworkId];
                    // The chain grants at most the multiplier, capped by what is missing. For
                    // example, multiplier 3 with 2 parts missing grants 2.
                    var limit = Math.Min(multiplier, anotherMask.MissingCount(another.Parts));

                    var granted = new List<byte>(limit);
                    for (var i = 0; i < limit; i++)
                    {
                        // The draw indexes the parts still missing, and that count shrinks after
                        // each grant. For example, with 3 missing a draw of 1 takes the second
                        // missing part, and the next draw is taken over 2.
                        var reach = draws.Guaranteed(i, anotherMask.MissingCount(another.Parts));
                        var grantedPart = anotherMask.MissingAt(another.Parts, reach);
                        anotherMask = anotherMask.With(grantedPart);
                        granted.Add((byte)grantedPart);
                    }

                    after[another.NetworkId] = anotherMask;
                    // A guaranteed chain reports the granted count as Quantity and resets the
                    // generator state to Empty.
                    return new RiftSpinResult(RiftSpinEntryKind.GuaranteedParts, another.NetworkId, granted,
                        DefinitionId: 0, Quantity: limit, default, multiplier, RiftGeneratorState.Empty,
                        after);
                }

                // The normal path draws among all pool rifts, including completed ones, so on a
                // completed rift every part drawn is a duplicate.
                var selectedIndex = draws.Rift(rifts.Count);
                var selectedRift = rifts[selectedIndex];
                var part = draws.Part(selectedRift.Parts);
                var mask = after[selectedRift.NetworkId];
                if (mask.Has(part))
                    // Una parte già trovata non si aggiunge ma fa avanzare il progresso.
                    return new RiftSpinResult(RiftSpinEntryKind.Duplicate, selectedRift.NetworkId, [(byte)part],
                        DefinitionId: 0, Quantity: 1, default, 1,
                        state with { Progress = (byte)Math.Min(state.Progress + 1, generator.MaxProgress) },
                        after);

                // A new part is recorded in the copy, with multiplier 1 and the state unchanged.
                after[selectedRift.NetworkId] = mask.With(part);
                return new RiftSpinResult(RiftSpinEntryKind.NewPart, selectedRift.NetworkId, [(byte)part],
                    DefinitionId: 0, Quantity: 1, default, 1, state, after);
            }

            case RiftSpinOutcomeKind.Item:
                return Reward(RiftSpinEntryKind.Item, itemDefinitionId: outcome.DefinitionId,
                    quantity: outcome.Quantity);

            case RiftSpinOutcomeKind.Booster:
                // The booster kind is drawn as an index into this outcome's own Boosters list.
                return Reward(RiftSpinEntryKind.Booster, quantity: outcome.Quantity,
                    boosterKind: outcome.Boosters[draws.Booster(outcome.Boosters.Count)]);

            case RiftSpinOutcomeKind.NanoHull:
                return Reward(RiftSpinEntryKind.NanoHull, quantity: outcome.Quantity);

            default:
                throw new InvalidOperationException("Esito del generatore sconosciuto.");
        }

        // Builds reward results from the enclosing state, multiplier and copied masks. The masks
        // are left unchanged, since rewards add no parts.
        RiftSpinResult Reward(RiftSpinEntryKind kind, int itemDefinitionId = 0, int quantity = 0,
            BoosterKind boosterKind = default)
        {
            var multiply = RiftGenerator.AppliesToReward(state);
            // When the multiplier applies, a quantity of 2 with multiplier 3 becomes 6 and the
            // state resets. Otherwise the quantity stays 2 and the state is kept.
            var applied = multiply ? multiplier : 1;

            // Se la ricompensa applica il moltiplicatore, il progresso si azzera.
            return new RiftSpinResult(kind, 0, Array.Empty<byte>(),
                itemDefinitionId, quantity * applied, boosterKind, applied,
                multiply ? RiftGeneratorState.Empty : state, after);
        }
    }

    /// <summary>
    /// Walks the outcomes, subtracting each weight until pick falls inside one. With weights 5, 3
    /// and 2, pick 6 becomes 1 after the first outcome and selects the second. An outcome with
    /// weight zero is never chosen, and a pick at or above the total throws.
    /// </summary>
    public RiftSpinOutcome OutcomeAt(int pick)
    {
        if (pick < 0)
            throw new ArgumentOutOfRangeException(nameof(pick));

        foreach (var outcome in Generator.Outcomes)
        {
            if (pick < outcome.Weight)
                return outcome;

            pick -= outcome.Weight;
        }

        throw new ArgumentOutOfRangeException(nameof(pick));
    }

    /// <summary>
    /// Builds a new dictionary so that writes during a spin never reach the caller's masks.
    /// </summary>
    private static Dictionary<byte, RiftPartsMask> Copy(IReadOnlyDictionary<byte, RiftPartsMask> masks) =>
        masks.ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>
    /// Dove stanno le sorti del giro: un consumatore ne disegna da un Random e uno da dei numeri già tirati,
    /// quindi una sola scrittura della sequenza sta in entrambi i rami.
    /// </summary>
    private interface IDraws
    {
        /// <summary>
        /// Every member returns an index in [0, count) for the count it is given.
        /// </summary>
        int Outcome(int total);

        int Rift(int candidates);

        int Part(int parts);

        int Guaranteed(int ordinal, int missing);

        int Booster(int kinds);
    }

    private sealed class RandomDraws(Random random) : IDraws
    {
        public int Outcome(int total) => random.Next(total);
        public int Rift(int candidates) => random.Next(candidates);
        public int Part(int parts) => random.Next(parts);
        /// <summary>
        /// The ordinal matters only for pre-rolled draws. Here each step is a fresh Random draw.
        /// </summary>
        public int Guaranteed(int ordinal, int missing) => random.Next(missing);
        public int Booster(int kinds) => random.Next(kinds);
    }

    private sealed class GivenDraws(RiftSpinDraws draws) : IDraws
    {
        public int Outcome(int total) => InRange(draws.Pick, total, nameof(draws.Pick));
        public int Rift(int candidates) => InRange(draws.Rift, candidates, nameof(draws.Rift));
        public int Part(int parts) => InRange(draws.Detail, parts, nameof(draws.Detail));
        /// <summary>
        /// Part and Booster both read the Detail field. A single spin takes only one of these
        /// paths, so they never conflict.
        /// </summary>
        public int Booster(int kinds) => InRange(draws.Detail, kinds, nameof(draws.Detail));

        /// <summary>
        /// Un passo mancante legge zero.
        /// </summary>
        public int Guaranteed(int ordinal, int missing) =>
            InRange(draws.Guaranteed is not null && ordinal < draws.Guaranteed.Count ? draws.Guaranteed[ordinal] : 0,
                missing, nameof(draws.Guaranteed));

        private static int InRange(int value, int count, string name)
        {
            // An out-of-range pre-rolled value throws with the field's name instead of being
            // clamped.
            if (value < 0 || value >= count)
                throw new ArgumentOutOfRangeException(name);

            return value;
        }
    }
}
