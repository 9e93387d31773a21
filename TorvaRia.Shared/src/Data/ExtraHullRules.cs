namespace TorvaRia.Shared.Data;

/// <summary>Shared formula for premium extra hull. Client and server use the same values.</summary>
public static class ExtraHullRules
{
    /// <summary>Server configurable factor from the shared data catalogue.</summary>
    public static float Factor => SharedDataCatalog.Current.PlayerExtraHullFactor;

    public static float EffectiveMaximumHull(float maximumHull) => EffectiveMaximumHull(maximumHull, Factor);

    public static float EffectiveMaximumHull(float maximumHull, float factor)
    {
        // A negative or non-finite base maximum is rejected, so the result is never negative.
        if (!float.IsFinite(maximumHull) || maximumHull < 0f) throw new ArgumentOutOfRangeException(nameof(maximumHull));
        // A factor below 1 is rejected, so the effective maximum is never below the base maximum.
        if (!float.IsFinite(factor) || factor < 1f) throw new ArgumentOutOfRangeException(nameof(factor));
        return maximumHull * factor;
    }

    /// <summary>Amount of hull that is actually extra.</summary>
    public static float ExtraHull(float hull, float maximumHull) => MathF.Max(0f, hull - maximumHull);

    /// <summary>Normal healing; it does not lower a value that is already in the extra zone.</summary>
    public static float Heal(float hull, float maximumHull, float amount)
    {
        // Hull already at or above the base maximum is returned as is, so extra hull is never
        // trimmed by normal healing. A zero, negative or NaN amount also changes nothing.
        if (hull >= maximumHull || !(amount > 0f)) return hull;
        return MathF.Min(maximumHull, hull + amount);
    }

    /// <summary>Nano-hull heals the chosen percentage of the base maximum, capped at the maximum multiplied by the premium factor.</summary>
    public static float ApplyNanoHull(float hull, float maximumHull, int hullPercent, float factor)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(hullPercent);
        float effectiveMaximum = EffectiveMaximumHull(maximumHull, factor);
        // Healing is a share of the base maximum, not of the effective one. Example: base 1000, 25
        // percent and factor 1.5 heal 250, capped at 1500.
        float healing = maximumHull * hullPercent / 100f;
        // Negative hull counts as zero before healing is added.
        return MathF.Min(effectiveMaximum, MathF.Max(hull, 0f) + healing);
    }

    public static float ApplyNanoHull(float hull, float maximumHull, int hullPercent) =>
        ApplyNanoHull(hull, maximumHull, hullPercent, Factor);
}
