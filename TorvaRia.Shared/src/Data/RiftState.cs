using System.Numerics;

namespace TorvaRia.Shared.Data;

/// <summary>
///     The defender generator. It is a counter, not a switch: charging it goes from
///     strike to strike, which is what makes the captain smash it while a drifting beast does not.
///     It walks back down when nobody strikes, and the whole instance dissolves once that
///     reaches nothing.
/// </summary>
public readonly record struct RiftGeneratorState(
    /// <summary>0 is intact. Anything above is partial until the generator is armed.</summary>
    byte Progress,
    /// <summary>The opened-ranks window. One falling edge, so it collapses once.</summary>
    bool Armed)
{
    /// <summary>
    /// Progress 0 and not armed, which is the intact generator.
    /// </summary>
    public static RiftGeneratorState Empty => default;
}

/// <summary>
///     The instance doctrine, carried whole so the shard and the client agree
///     without asking each other anything.
/// </summary>
public sealed record RiftInstanceRules(
    /// <summary>The fraction of maximum hull below which a hull flees.</summary>
    float FleeHullFraction,
    float ArenaHalfWidth,
    float ArenaHalfHeight,
    float ChoicePortalOffsetX,
    float ChoicePortalRadius,
    /// <summary>Clear to opening.</summary>
    int CountdownSeconds,
    int MaxAlivePerSlot,
    int MaxAliveTotal)
{
    /// <summary>The arena is a rectangle, so it has four corners.</summary>
    public const int CornerCount = 4;
    /// <summary>After the ranks break.</summary>
    public int ChoiceTimeoutSeconds { get; init; }
    public int WreckTimeoutSeconds { get; init; }

    /// <summary>Centre, west of it continues and east of it exits.</summary>
    public Vector2 ChoicePortalPosition(Vector2 arenaCenter, RiftChoicePortal portal) => portal switch
    {
        RiftChoicePortal.Continue => arenaCenter - new Vector2(ChoicePortalOffsetX, 0f),
        RiftChoicePortal.ExitSave => arenaCenter + new Vector2(ChoicePortalOffsetX, 0f),
        _ => throw new ArgumentOutOfRangeException(nameof(portal))
    };

    /// <summary>
    /// A non-finite position never counts as inside a portal.
    /// </summary>
    public bool IsWithinChoicePortal(Vector2 arenaCenter, RiftChoicePortal portal, Vector2 position) =>
        float.IsFinite(position.X) && float.IsFinite(position.Y)
        && Vector2.DistanceSquared(ChoicePortalPosition(arenaCenter, portal), position)
        <= ChoicePortalRadius * ChoicePortalRadius;

    /// <summary>
    ///     Corner zero is the (-x,-y) corner, one is (+x,-y), two (-x,+y), three (+x,+y). Kept
    ///     as an index because a kind has to be able to pull itself back to the corner it came
    ///     from.
    /// </summary>
    public Vector2 Corner(Vector2 arenaCenter, int corner)
    {
        // Only 0 to CornerCount - 1 are valid; anything else throws instead of wrapping.
        ArgumentOutOfRangeException.ThrowIfNegative(corner);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(corner, CornerCount);
        // Bit 0 of the index picks the x side and bit 1 the y side, so corner 2 (binary 10) is
        // (-x,+y), matching the order above.
        float dx = (corner & 1) == 0 ? -ArenaHalfWidth : ArenaHalfWidth;
        float dy = (corner & 2) == 0 ? -ArenaHalfHeight : ArenaHalfHeight;
        return arenaCenter + new Vector2(dx, dy);
    }

    public int FarthestCorner(Vector2 arenaCenter, Vector2 from)
    {
        int farthest = 0;
        // Squared distances are never negative, so starting below zero makes corner 0 win the
        // first pass. On a tie the lower index stays. A NaN position fails every comparison and
        // yields 0.
        float best = -1f;
        for (int i = 0; i < CornerCount; i++)
        {
            float distance = Vector2.DistanceSquared(Corner(arenaCenter, i), from);
            if (distance > best) { farthest = i; best = distance; }
        }
        return farthest;
    }

    public bool IsInsideArena(Vector2 arenaCenter, Vector2 position)
    {
        // Non-finite positions are never inside, whatever the arena size.
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y)) return false;
        return MathF.Abs(position.X - arenaCenter.X) <= ArenaHalfWidth
            && MathF.Abs(position.Y - arenaCenter.Y) <= ArenaHalfHeight;
    }

    /// <summary>
    ///     Whether a hull has dropped below the flee fraction of its maximum. Non-finite values
    ///     and a maximum that is not positive never count as below.
    /// </summary>
    public bool IsBelowFleeThreshold(float hull, float maximumHull)
        => float.IsFinite(hull) && float.IsFinite(maximumHull) && maximumHull > 0
           && hull < maximumHull * FleeHullFraction;
}

/// <summary>
///     Lives: a starting allotment plus a capped number of
///     purchases whose price doubles with each one bought.
/// </summary>
public sealed record RiftLifeRules(
    /// <summary>The starting allotment.</summary>
    int Initial,
    /// <summary>The price of the first purchase; each further one doubles it.</summary>
    long FirstPrice,
    /// <summary>How many may be bought at all.</summary>
    int MaxPurchases)
{
    /// <summary>
    /// For example, 3 initial lives and 4 purchases give at most 7 lives.
    /// </summary>
    public int MaximumLives => Initial + MaxPurchases;

    /// <summary>None at the cap, which is how the client knows there is no buy control left.</summary>
    public bool TryGetPrice(int alreadyBought, out long price)
    {
        price = 0;
        // A negative count or one at or past the cap has no price, and price is left at 0.
        if (alreadyBought < 0 || alreadyBought >= MaxPurchases) return false;
        // Each purchase doubles the price, so with FirstPrice 100 the third purchase
        // (alreadyBought 2) costs 400.
        price = FirstPrice << alreadyBought;
        return true;
    }

    /// <summary>
    /// Throws exactly where TryGetPrice reports no price.
    /// </summary>
    public long Price(int alreadyBought) =>
        TryGetPrice(alreadyBought, out long price)
            ? price
            : throw new ArgumentOutOfRangeException(nameof(alreadyBought));
}

/// <summary>
///     One hull in one group, which is the whole shape of a rift's roster. Two fields cannot
///     express "2 beasts plus 1 captain", so the entry carries a count.
/// </summary>
public readonly record struct RiftSpawn(
    NpcSpecies Species,
    NpcVariant Variant,
    /// <summary>1..<see cref="RiftCounts.MaxGroupSpawn" />.</summary>
    int Count,
    /// <summary>Whether this hull flees once its hull drops below the threshold.</summary>
    bool Flees);

/// <summary>
///     The captain a group marched with, kept apart from the screen.
/// </summary>
public readonly record struct RiftCaptain(NpcSpecies Species, NpcVariant Variant, bool Flees);
