using System.Collections.Generic;
using System.Diagnostics;

namespace TorvaRia.Client.Networking;

/// <summary>
/// Records load operations — resource loads, asset loads, world reads and decodes — that
/// exceed a threshold, so a stutter can be traced to what was actually done.
/// Anything shorter is dropped: thousands of tiny entries would bury the slow one and
/// cost more than the measurement is worth.
/// </summary>
public static class LoadTimings
{
    public const double ThresholdMilliseconds = 10.0;
    private const int Capacity = 256;

    private static readonly object Gate = new();
    private static readonly List<(string Kind, double Milliseconds)> Recent = new();

    /// <summary>Stopwatch ticks now; pair with <see cref="ElapsedMilliseconds"/>.</summary>
    public static long Start() => Stopwatch.GetTimestamp();

    /// <summary>
    /// Frequency is ticks per second. For example, 150,000 ticks at 10,000,000 Hz give 15 ms.
    /// </summary>
    public static double ElapsedMilliseconds(long start) =>
        (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;

    public static void RecordSince(string kind, string name, long start,
        double threshold = ThresholdMilliseconds)
        => Record(kind, name, ElapsedMilliseconds(start), threshold);

    public static void Record(string kind, string name, double milliseconds,
        double threshold = ThresholdMilliseconds)
    {
        // NaN and infinite values are dropped, and negative values fall below any positive
        // threshold.
        if (!double.IsFinite(milliseconds) || milliseconds < threshold) return;
        lock (Gate)
        {
            // Bounded, so a tight render loop cannot grow memory.
            if (Recent.Count < Capacity)
            {
                // When the list is full, newer entries are discarded, not older ones, until
                // DrainInto empties it.
                Recent.Add((string.IsNullOrEmpty(name) ? kind : kind + " " + name, milliseconds));
            }
        }
    }

    /// <summary>Hands over and clears what was recorded since the last call.</summary>
    public static void DrainInto(List<(string Kind, double Milliseconds)> into)
    {
        lock (Gate)
        {
            // Copy and clear happen under one lock, so an entry recorded meanwhile is neither lost
            // nor handed over twice.
            into.AddRange(Recent);
            Recent.Clear();
        }
    }

    /// <summary>The last two path segments — enough to tell assets apart without the full tree.</summary>
    public static string ShortPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;
        string normalised = path.Replace('\\', '/');
        int last = normalised.LastIndexOf('/');
        // A slash at index 0, or none at all, leaves no earlier segment. "a/b/c.png" gives
        // "b/c.png", and "c.png" is returned as is.
        int before = last > 0 ? normalised.LastIndexOf('/', last - 1) : -1;
        return before < 0 ? normalised : normalised.Substring(before + 1);
    }
}
