/*
 * Converts wing pod experience into levels using a threshold table that is loaded and validated
 * from the shared data catalog on first use. Thresholds[i] is the experience needed for level i +
 * 1, so the array length is the maximum level and its last entry is the experience cap. LevelFor,
 * ExperienceFor and TryGetNextLevelExperience read the table, and Apply uses them to add gained
 * experience with clamping.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TorvaRia.Shared.Data;

public static class WingPodExperience
{
    public const int MinimumLevel = 1;
    public static int MaximumLevel => Thresholds.Length;
    public static long MaximumExperience => Thresholds[^1];

    /// <summary>
    /// Scans every threshold after the first and keeps the highest level reached; with thresholds
    /// [0, 100, 250], experience 150 passes index 1 but not index 2 and gives level 2, while
    /// negative experience stays at level 1.
    /// </summary>
    public static int LevelFor(long experience)
    {
        var level = MinimumLevel;
        for (int l = 1; l < Thresholds.Length; l++)
            if (experience >= Thresholds[l]) level = l + 1;
        return level;
    }

    public static long ExperienceFor(int level)
        => Thresholds[Math.Clamp(level, MinimumLevel, MaximumLevel) - 1];

    /// <summary>
    /// Returns the threshold of level + 1, which sits at index level, and returns false with 0 at
    /// or above the maximum level or below level 1.
    /// </summary>
    public static bool TryGetNextLevelExperience(int level, out long next)
    {
        if (level < MinimumLevel || level >= MaximumLevel)
        {
            next = 0;
            return false;
        }
        next = Thresholds[level];
        return true;
    }

    public static bool Apply(int storedLevel, long storedExperience, long gained,
        out int newLevel, out long newExperience)
    {
        // Stored experience is clamped to 0..MaximumExperience and negative gains count as zero.
        long current = Math.Clamp(storedExperience, 0, MaximumExperience);
        long clampedGain = Math.Max(gained, 0);
        // Comparing the gain with the remaining room instead of adding first keeps current +
        // clampedGain from overflowing a long.
        newExperience = clampedGain >= MaximumExperience - current
            ? MaximumExperience : current + clampedGain;
        int previous = Math.Clamp(storedLevel, MinimumLevel, MaximumLevel);
        // The level never drops below the stored level, even if the experience alone maps to a
        // lower one, and the result is true only when the level rose.
        newLevel = Math.Max(previous, LevelFor(newExperience));
        return newLevel > previous;
    }

    /// <summary>
    /// Initialised when the class is first used, so a catalog error surfaces as a type
    /// initialization failure on the first call.
    /// </summary>
    static readonly long[] Thresholds = LoadThresholds();

    static long[] LoadThresholds()
    {
        var tuning = SharedDataCatalog.Current.Arrays.GetProperty("wingPodConfig");
        int limit = tuning.GetProperty("maxPodLevel").GetInt32();
        var configured = tuning.GetProperty("levelExperience");
        // The array must hold exactly maxPodLevel entries, one per level.
        if (configured.ValueKind != JsonValueKind.Array || configured.GetArrayLength() != limit)
            throw new InvalidDataException("wingPodConfig.levelExperience deve avere maxPodLevel soglie");
        var loaded = new long[limit];
        int index = 0;
        foreach (var element in configured.EnumerateArray())
        {
            if (!element.TryGetInt64(out long threshold) || threshold < 0 || threshold > uint.MaxValue)
                throw new InvalidDataException($"wingPodConfig.levelExperience: soglia {index + 1} fuori scala");
            // The first threshold must be 0 so that level 1 needs no experience, and every later
            // one must be strictly greater than the previous one, which LevelFor relies on.
            if (index == 0 ? threshold != 0 : threshold <= loaded[index - 1])
                throw new InvalidDataException("wingPodConfig.levelExperience: la prima soglia è 0 e le altre crescono");
            loaded[index++] = threshold;
        }
        return loaded;
    }
}
