using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace TorvaRia.Client.Networking;

/// <summary>
/// What the frame being measured was spent on, as counters rather than text so that it can run every
/// frame: method dispatch and string interpolation, multiplied by entities, is roughly a procedural
/// texture per NPC per frame, which is the cost this exists to point at.
/// </summary>
public sealed class SmoothnessContext
{
    public readonly List<string> Tags = new List<string>();
    public int Players, Npcs, Beams, Missiles;
    public int DrawCalls, Objects;
    public double CpuMilliseconds;

    public void Clear()
    {
        Tags.Clear();
        Players = Npcs = Beams = Missiles = 0;
        DrawCalls = Objects = 0;
        CpuMilliseconds = 0;
    }
}

/// <summary>
/// Per-frame pacing, as opposed to <see cref="ClientMetrics"/> which is per packet. Every number the
/// snapshot buffer reports is a network number, but a hitch is a frame that took 60 ms while the
/// buffer is the right size, so the two are measured separately.
///
/// What counts as a regression, with a 60Hz display:
///   * frame p95 above ~20 ms while snapshots are on time, or any frame above 100 ms
///   * clock holds: two in a row at start-up while the buffer settles, none afterwards. Holds start
///     exactly at zero and during renegotiation's 0.5x second are expected and not counted here
///   * snapshot interval p95 well above 50 ms => the fix is on construction, not on this class
/// </summary>
public sealed class SmoothnessMeter
{
    // A frame is a hitch above a 30 FPS frame time rather than above 1.5 intervals of 60: at 16.7 ms
    // these would all read as "slow" while the display itself has no more than 16.7 ms to give.
    public const double HitchMilliseconds = 33.4;
    /// <summary>
    /// A snapshot interval above this counts as late in the report.
    /// </summary>
    public const double LateSnapshotMilliseconds = 150;

    private readonly List<double> _frameMilliseconds = new List<double>();
    private readonly List<double> _snapshotIntervals = new List<double>();
    private readonly List<double> _npcIntervals = new List<double>();
    private long _lastSnapshotTimestamp;
    private ulong _lastSnapshotTick;
    private long _lastNpcTimestamp;
    private int _lostTicks;
    private int _staleSnapshots;
    private int _clockHolds;       // simulation clock barely advanced during the frame
    private int _clockSkips;       // advanced several ticks at once
    private double _minimumSlackMilliseconds = double.PositiveInfinity;
    private double _slackSum;
    private int _slackSamples;
    private bool _hasLastTarget;
    private double _lastTarget;
    private double _windowSeconds;
    private readonly int[] _gcAtStart = new int[3];
    private int _correctionSnapsAtStart;
    private int _correctionSnaps;

    // Attributes the slow frames. Counts per group are per frame, not per event, so that GetNode can
    // be in every line item without outweighing the lines being attributed.
    private readonly Dictionary<string, (int Frames, int SlowFrames)> _tags = new Dictionary<string, (int Frames, int SlowFrames)>();
    private readonly List<(string Label, double Milliseconds)> _loads = new List<(string Label, double Milliseconds)>();
    private int _contextFrames;
    private int _peakPlayers, _peakNpcs, _peakBeams, _peakMissiles;
    private int _peakDrawCalls, _peakObjects;
    private double _peakCpu, _peakCpuOnSlowFrames;

    public SmoothnessMeter()
    {
        StartWindow(0);
    }

    public void OnWorldSnapshot(ulong serverTick, long timestamp)
    {
        // A timestamp of 0 means no snapshot has arrived yet, so the first snapshot only sets the
        // baseline.
        if (_lastSnapshotTimestamp != 0)
        {
            // A repeated or older tick counts as stale and leaves the baseline alone, so later
            // intervals are still measured from the newest snapshot.
            if (serverTick <= _lastSnapshotTick)
            {
                _staleSnapshots++;
                return;
            }

            _snapshotIntervals.Add(Milliseconds(timestamp - _lastSnapshotTimestamp));
            // This assumes one snapshot per 2 ticks. Going from tick 10 to 16 gives a gap of 6, so
            // (6 - 1) / 2 = 2 snapshots are counted lost. A gap of 2 adds nothing, and the clamp
            // keeps a huge ulong gap from overflowing the int.
            var gap = serverTick - _lastSnapshotTick;
            if (gap > 2)
            {
                _lostTicks += (int)Math.Min(int.MaxValue, (gap - 1) / 2);
            }
        }

        _lastSnapshotTimestamp = timestamp;
        _lastSnapshotTick = serverTick;
    }

    public void OnNpcSnapshot(long timestamp)
    {
        if (_lastNpcTimestamp != 0)
        {
            _npcIntervals.Add(Milliseconds(timestamp - _lastNpcTimestamp));
        }

        _lastNpcTimestamp = timestamp;
    }

    public void OnFrame(double deltaSeconds, bool hasTarget, double targetTick, ulong latestTick, int correctionSnapsTotal, SmoothnessContext? context = null)
    {
        // A NaN, infinite or negative delta is dropped completely, so it adds neither a frame nor
        // window time.
        if (!double.IsFinite(deltaSeconds) || deltaSeconds < 0)
        {
            return;
        }

        _windowSeconds += deltaSeconds;
        _frameMilliseconds.Add(deltaSeconds * 1000.0);
        if (context is not null)
        {
            AddContext(context, deltaSeconds * 1000.0 > HitchMilliseconds);
        }

        // The caller passes a running total. The window's figure is that total minus the total at
        // window start.
        _correctionSnaps = correctionSnapsTotal - _correctionSnapsAtStart;

        if (!hasTarget)
        {
            // Forgetting the last target means the first frame after a gap is not judged against a
            // stale target as a hold or a skip.
            _hasLastTarget = false;
            return;
        }

        // Positive is how long the render position waits for the server at that moment, negative is
        // extrapolating past the last snapshot. Extrapolation a little is expected with clock holds.
        var slack = (latestTick - targetTick) / ClientRenderClock.ServerTicksPerSecond * 1000.0;
        _minimumSlackMilliseconds = Math.Min(_minimumSlackMilliseconds, slack);
        _slackSum += slack;
        _slackSamples++;

        // Frames under 0.5 ms are skipped because the expected advance is too small to classify.
        if (_hasLastTarget && deltaSeconds > 0.0005)
        {
            // A 16.7 ms frame expects 0.33 ticks. Under 0.083 counts as a hold and over 0.67
            // counts as a skip.
            var expected = deltaSeconds * ClientRenderClock.ServerTicksPerSecond;
            var advanced = targetTick - _lastTarget;
            if (advanced < expected * 0.25)
            {
                _clockHolds++;
            }
            else if (advanced > expected * 2.0)
            {
                _clockSkips++;
            }
        }

        _lastTarget = targetTick;
        _hasLastTarget = true;
    }

    public double WindowSeconds => _windowSeconds;

    private void AddContext(SmoothnessContext context, bool slow)
    {
        _contextFrames++;
        foreach (var tag in context.Tags)
        {
            _tags.TryGetValue(tag, out var count);
            _tags[tag] = (count.Frames + 1, count.SlowFrames + (slow ? 1 : 0));
        }

        _peakPlayers = Math.Max(_peakPlayers, context.Players);
        _peakNpcs = Math.Max(_peakNpcs, context.Npcs);
        _peakBeams = Math.Max(_peakBeams, context.Beams);
        _peakMissiles = Math.Max(_peakMissiles, context.Missiles);
        _peakDrawCalls = Math.Max(_peakDrawCalls, context.DrawCalls);
        _peakObjects = Math.Max(_peakObjects, context.Objects);
        // Non-finite CPU times are ignored so the peaks stay printable.
        if (double.IsFinite(context.CpuMilliseconds))
        {
            _peakCpu = Math.Max(_peakCpu, context.CpuMilliseconds);
            if (slow)
            {
                _peakCpuOnSlowFrames = Math.Max(_peakCpuOnSlowFrames, context.CpuMilliseconds);
            }
        }
    }

    /// <summary>
    /// Returns a report and restarts the window once at least <paramref name="seconds"/> of frames
    /// have been measured, otherwise returns false so the caller keeps counting.
    /// </summary>
    public bool TryCloseWindow(double seconds, double rttMilliseconds, out string? report)
    {
        report = null;
        // At least one frame is required, so the percentiles and fps have data to work from.
        if (_windowSeconds < seconds || _frameMilliseconds.Count == 0)
        {
            return false;
        }

        report = Format(rttMilliseconds);
        // Passing the current running total makes the next window's correction count start from
        // zero instead of repeating this window's count.
        StartWindow(_correctionSnapsAtStart + _correctionSnaps);
        return true;
    }

    private void StartWindow(int correctionSnapsTotal)
    {
        _frameMilliseconds.Clear();
        _snapshotIntervals.Clear();
        _npcIntervals.Clear();
        _lostTicks = 0;
        _staleSnapshots = 0;
        _clockHolds = 0;
        _clockSkips = 0;
        _minimumSlackMilliseconds = double.PositiveInfinity;
        _slackSum = 0;
        _slackSamples = 0;
        _windowSeconds = 0;
        _correctionSnapsAtStart = correctionSnapsTotal;
        _correctionSnaps = 0;
        for (var generation = 0; generation < _gcAtStart.Length; generation++)
        {
            // Collection counts are taken here so the report shows only the collections made
            // during the window.
            _gcAtStart[generation] = GC.CollectionCount(generation);
        }
        _tags.Clear();
        _contextFrames = 0;
        _peakPlayers = _peakNpcs = _peakBeams = _peakMissiles = 0;
        _peakDrawCalls = _peakObjects = 0;
        _peakCpu = _peakCpuOnSlowFrames = 0;
    }

    private string Format(double rttMilliseconds)
    {
        var report = new StringBuilder("[PERF] ");
        var invariant = CultureInfo.InvariantCulture;
        var slowFrames = 0;
        var verySlowFrames = 0;
        foreach (var frame in _frameMilliseconds)
        {
            if (frame > HitchMilliseconds)
            {
                slowFrames++;
            }

            if (frame > 100.0)
            {
                verySlowFrames++;
            }
        }

        // Fps is frames divided by summed frame deltas, not by wall-clock time.
        report.Append(invariant, $"fps {_frameMilliseconds.Count / _windowSeconds:F0} | ");
        report.Append(invariant, $"frame p50 {Percentile(_frameMilliseconds, 0.50):F1} p95 {Percentile(_frameMilliseconds, 0.95):F1} max {Max(_frameMilliseconds):F1} ms, >33ms {slowFrames}, >100ms {verySlowFrames} | ");
        report.Append(invariant, $"clock holds {_clockHolds} skips {_clockSkips} | ");

        var late = 0;
        foreach (var interval in _snapshotIntervals)
        {
            if (interval > LateSnapshotMilliseconds)
            {
                late++;
            }
        }

        report.Append(invariant, $"snap {_snapshotIntervals.Count} p95 {Percentile(_snapshotIntervals, 0.95):F0} max {Max(_snapshotIntervals):F0} ms, late {late}, lost {_lostTicks}, stale {_staleSnapshots} | ");
        report.Append(invariant, $"npc p95 {Percentile(_npcIntervals, 0.95):F0} max {Max(_npcIntervals):F0} ms | ");
        if (_slackSamples > 0)
        {
            report.Append(invariant, $"buffer min {_minimumSlackMilliseconds:F0} avg {_slackSum / _slackSamples:F0} ms | ");
        }
        else
        {
            report.Append("buffer - | ");
        }

        report.Append(invariant, $"corr snaps {_correctionSnaps} | ");
        report.Append(invariant, $"gc {GC.CollectionCount(0) - _gcAtStart[0]}/{GC.CollectionCount(1) - _gcAtStart[1]}/{GC.CollectionCount(2) - _gcAtStart[2]}, {GC.GetTotalMemory(false) / (1024.0 * 1024.0):F0} MB | ");
        report.Append(invariant, $"rtt {rttMilliseconds:F0} ms");

        _loads.Clear();
        LoadTimings.DrainInto(_loads);
        if (_loads.Count == 0)
        {
            report.Append(" | loads -");
        }
        else
        {
            var total = 0d;
            foreach (var load in _loads)
            {
                total += load.Milliseconds;
            }

            // Loads are sorted largest first. Only five are listed, but the count and total cover
            // every load.
            _loads.Sort((a, b) => -a.Milliseconds.CompareTo(b.Milliseconds));
            report.Append(invariant, $" | loads {_loads.Count} total {total:F0} ms:");
            var shown = Math.Min(5, _loads.Count);
            for (var index = 0; index < shown; index++)
            {
                report.Append(invariant, $" {_loads[index].Label} {_loads[index].Milliseconds:F0}{(index < shown - 1 ? "," : "")}");
            }
        }

        // What a slow frame was spent on: the share of frames that fell in each group first, the
        // share of the slow ones second. The entity peaks are the same counts the owners trace, so a
        // reading here can be chased into that log.
        if (_contextFrames > 0)
        {
            report.Append(" | ctx");
            var groups = new List<KeyValuePair<string, (int Frames, int SlowFrames)>>(_tags);
            // Groups are ordered by how many frames they appeared in, most frequent first.
            groups.Sort((a, b) => -a.Value.Frames.CompareTo(b.Value.Frames));
            foreach (var group in groups)
            {
                report.Append(invariant, $" {group.Key} {100.0 * group.Value.Frames / _contextFrames:F0}%{(group.Value.SlowFrames > 0 ? $" (slow {group.Value.SlowFrames})" : "")},");
            }

            if (groups.Count == 0)
            {
                report.Append(" -,");
            }

            // This removes the trailing comma left by the last group or by the "-," placeholder.
            report.Length--;
            report.Append(invariant, $" | peak players {_peakPlayers} npcs {_peakNpcs} beams {_peakBeams} missiles {_peakMissiles}");
            report.Append(invariant, $" | draw max {_peakDrawCalls} obj max {_peakObjects}");
            report.Append(invariant, $" | cpu max {_peakCpu:F1} ms, on slow frames {_peakCpuOnSlowFrames:F1} ms");
        }

        return report.ToString();
    }

    /// <summary>
    /// This assumes the timestamps are Stopwatch ticks.
    /// </summary>
    private static double Milliseconds(long stopwatchTicks)
    {
        return stopwatchTicks * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// It returns 0 for an empty list and never reports below 0.
    /// </summary>
    private static double Max(List<double> values)
    {
        var maximum = 0.0;
        foreach (var value in values)
        {
            maximum = Math.Max(maximum, value);
        }

        return maximum;
    }

    /// <summary>
    /// This is a nearest-rank percentile on a sorted copy, so the recorded order is untouched. With
    /// 20 values, p95 gives index ceil(19) - 1 = 18, the 19th smallest. An empty list gives 0.
    /// </summary>
    private static double Percentile(List<double> values, double fraction)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        var ordered = new List<double>(values);
        ordered.Sort();
        var index = (int)Math.Ceiling(fraction * ordered.Count) - 1;
        return ordered[Math.Clamp(index, 0, ordered.Count - 1)];
    }
}
