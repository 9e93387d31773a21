namespace TorvaRia.Shared.Data;

/// <summary>
/// One weighted result of a Rift spin.
/// </summary>
public sealed record RiftSpinOutcome(
    RiftSpinOutcomeKind Kind,
    string Group,
    int Weight,
    int DefinitionId,
    int Quantity,
    IReadOnlyList<BoosterKind> Boosters);

/// <summary>
/// A reward pool: its id, its kind and the rift networks it belongs to.
/// </summary>
public sealed record RiftPool(
    string Id,
    RiftPoolKind Kind,
    IReadOnlyList<byte> RiftNetworkIds);

/// <summary>
/// Spin pricing: the cost curve anchored on BaseAetherium, with each applicable
/// discount subtracting its percentage. The weekend window is defined in the
/// definition's own time zone.
/// </summary>
public sealed record RiftPricing(
    int BaseAetherium,
    int MinimumAetherium,
    string TimeZoneId,
    TimeZoneInfo TimeZone,
    IReadOnlyList<DayOfWeek> WeekendDays,
    int WeekendPercent,
    int PremiumPercent,
    int DiscountPackPercent)
{
    /// <summary>
    /// True when <paramref name="now"/> falls on a weekend day in the definition's
    /// time zone.
    /// </summary>
    public bool IsWeekend(DateTimeOffset now)
        => WeekendDays.Contains(TimeZoneInfo.ConvertTime(now, TimeZone).DayOfWeek);

    /// <summary>
    /// The discount flags in effect at <paramref name="now"/>, given the player's
    /// premium / discount-pack expiries.
    /// </summary>
    public RiftDiscountFlags ActiveDiscounts(
        DateTimeOffset now,
        DateTimeOffset? premiumUntil,
        DateTimeOffset? discountPackUntil)
    {
        var discounts = RiftDiscountFlags.None;
        // The weekday is taken after converting to the definition's time zone, not from the offset
        // now carries, so a late Friday elsewhere can already count as Saturday.
        if (IsWeekend(now)) discounts |= RiftDiscountFlags.Weekend;
        // The expiry must be strictly after now, so an expiry equal to now counts as lapsed. A
        // null expiry means the player has no such discount.
        if (premiumUntil is { } premium && premium > now) discounts |= RiftDiscountFlags.Premium;
        if (discountPackUntil is { } pack && pack > now) discounts |= RiftDiscountFlags.DiscountPack;
        return discounts;
    }

    /// <summary>
    /// The price with the given discounts stacked, floored at
    /// <see cref="MinimumAetherium"/>.
    /// </summary>
    public int PriceFor(RiftDiscountFlags discounts)
    {
        const RiftDiscountFlags known =
            RiftDiscountFlags.Weekend | RiftDiscountFlags.Premium | RiftDiscountFlags.DiscountPack;
        // Any bit outside the three known flags throws, so a newly added flag cannot be priced
        // until it is handled below.
        if ((discounts & ~known) != 0) throw new ArgumentOutOfRangeException(nameof(discounts));

        var percentOff = 0;
        if ((discounts & RiftDiscountFlags.Weekend) != 0) percentOff += WeekendPercent;
        if ((discounts & RiftDiscountFlags.Premium) != 0) percentOff += PremiumPercent;
        if ((discounts & RiftDiscountFlags.DiscountPack) != 0) percentOff += DiscountPackPercent;

        // Percentages add rather than compound, and integer division truncates. With BaseAetherium
        // 120 and 10% weekend plus 25% premium, 120 * 65 / 100 = 78. If the summed percentages
        // pass 100 the product goes negative, and the floor at MinimumAetherium takes over.
        return Math.Max(MinimumAetherium, BaseAetherium * (100 - percentOff) / 100);
    }

    /// <summary>
    /// The price of one spin right now, and the discounts it was computed with.
    /// </summary>
    public int SpinPrice(
        DateTimeOffset now,
        DateTimeOffset? premiumUntil,
        DateTimeOffset? discountPackUntil,
        out RiftDiscountFlags discounts)
    {
        // The flags are computed once and used both for the price and for the out value, so the
        // caller sees exactly the discounts that were applied.
        discounts = ActiveDiscounts(now, premiumUntil, discountPackUntil);
        return PriceFor(discounts);
    }
}

/// <summary>
/// One generator definition: which ticket feeds it, how many tickets a spin consumes,
/// its pricing curve, and which reward pools it rolls from.
/// </summary>
public sealed record RiftGenerator(
    int TicketDefinitionId,
    IReadOnlyList<int> BatchSizes,
    RiftPricing Pricing,
    int MaxProgress,
    bool AutoAtMax,
    IReadOnlyList<RiftPool> Pools,
    IReadOnlyList<RiftSpinOutcome> Outcomes)
{
    /// <summary>
    /// The summed <see cref="RiftSpinOutcome.Weight"/> of <see cref="Outcomes"/>, cached
    /// once here rather than folded over the list on every roll.
    /// </summary>
    public int TotalWeight { get; }
        = Outcomes.Sum(static outcome => outcome.Weight);

    /// <summary>
    /// The multiplier at full progress - <see cref="MaxProgress"/> + 1.
    /// </summary>
    public int MaxMultiplier => MaxProgress + 1;

    /// <summary>
    /// The multiplier at <paramref name="progress"/>; progress of zero or less gives 1.
    /// </summary>
    public static int MultiplierOf(int progress) => progress <= 0 ? 1 : progress + 1;

    /// <summary>
    /// True when the state is armed with at least one step of progress, or when
    /// <see cref="AutoAtMax"/> is set and progress is exactly <see cref="MaxProgress"/>
    /// (with <see cref="MaxProgress"/> at least 1).
    /// </summary>
    public bool AppliesToPart(RiftGeneratorState state)
        => state.Armed && state.Progress >= 1
            || AutoAtMax
            && state.Progress == MaxProgress
            && MaxProgress >= 1;

    /// <summary>
    /// True when the state is armed with at least one step of progress - the
    /// reward counterpart to <see cref="AppliesToPart"/>, without the
    /// <see cref="AutoAtMax"/> case.
    /// </summary>
    public static bool AppliesToReward(RiftGeneratorState state)
        => state.Armed && state.Progress >= 1;
}
