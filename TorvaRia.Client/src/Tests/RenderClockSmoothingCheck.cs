using System;
using System.Diagnostics;
using Godot;
using TorvaRia.Client.Networking;

namespace TorvaRia.Client.Tests;

/// <summary>
/// The render clock fed with 10 Hz snapshots arriving every 90-111 ms: at 60, 144 and 700 fps it
/// never holds, never skips, never goes back and never passes the newest snapshot. Also checks the
/// steady rate, the hold and resume after a pause, the resync after a tick jump, and a reset.
/// </summary>
public partial class RenderClockSmoothingCheck : SceneTree
{
    public RenderClockSmoothingCheck()
    {
        // Removes the NetworkService autoload entry before the tree starts, so the check drives
        // the clock with nothing else attached.
        ProjectSettings.SetSetting("autoload/NetworkService", default(Variant));
    }

    /// <summary>
    /// Deferred so Run starts after initialization, once the tree is running and Quit can end it.
    /// </summary>
    public override void _Initialize() => Callable.From(Run).CallDeferred();

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    private static string Field(string report, string label)
    {
        int start = report.IndexOf(label, StringComparison.Ordinal);
        // Fields in the report are separated by " |". A missing label or separator throws here,
        // and the catch in Run turns that into a failed run.
        int end = report.IndexOf(" |", start, StringComparison.Ordinal);
        return report.Substring(start, end - start);
    }

    private void Run()
    {
        try
        {
            foreach (double fps in new[] { 60.0, 144.0, 700.0 })
            {
                Run10Hz clock = new();
                // One unmeasured second fills the buffer, so start-up does not count as holds or
                // skips.
                clock.Play(1.0, fps, false);
                clock.Play(10.0, fps, true);
                Require(clock.Meter.TryCloseWindow(1.0, 0.0, out string report), "meter window");
                Require(Field(report, "clock holds") == "clock holds 0 skips 0", $"{fps} fps with 90-111 ms arrivals: {Field(report, "clock holds")}");
                // 0.3 ticks is 15 ms at 20 ticks/s.
                Require(clock.MinimumSlack > 0.3, $"{fps} fps: buffer down to {clock.MinimumSlack:F2} ticks");
                // Slack is in ticks. At 20 ticks/s a tick is 50 ms, so 2 ticks prints as 100.
                GD.Print($"{fps} fps: {Field(report, "clock holds")}, buffer min {clock.MinimumSlack / 20.0 * 1000.0:F0} ms");
            }

            // The rate is the snapshot rate: across whole windows the target advances exactly one tick
            // per tick at any display cadence.
            Run10Hz steady = new();
            // Regular 100 ms arrivals carry 2 ticks each, so one second should advance the target
            // by 20 ticks.
            steady.Play(2.0, 120.0, false, false);
            steady.Clock.TryGetTargetTick(steady.Now, out double steadyFirst);
            steady.Play(1.0, 120.0, false, false);
            steady.Clock.TryGetTargetTick(steady.Now, out double steadySecond);
            Require(Math.Abs(steadySecond - steadyFirst - 20.0) < 0.2, $"steady rate {steadySecond - steadyFirst} ticks/s");

            // Pause: the buffer empties and the target holds, resuming 4.0 ticks behind the newest
            // snapshot rather than at an arbitrary delay.
            Run10Hz pause = new();
            pause.Play(2.0, 120.0, false);
            // Tick is the next tick to send, so the newest observed snapshot is Tick - 2.
            ulong beforePause = pause.Tick;
            pause.Now += 2L * Stopwatch.Frequency;
            pause.Clock.TryGetTargetTick(pause.Now, out double held);
            // With no new snapshots the target can only climb to the newest one and stop there.
            Require(held == beforePause - 2, $"pause should hold at {beforePause - 2}, got {held}");
            // 40 ticks is the 2 s of server time that passed during the pause.
            pause.Tick += 40;
            pause.Clock.ObserveSnapshot(pause.Tick, pause.Now);
            // One 120 fps frame later.
            pause.Now += Stopwatch.Frequency / 120;
            pause.Clock.TryGetTargetTick(pause.Now, out double resumed);
            double lag = 4.0;
            Require(Math.Abs(resumed - (pause.Tick - lag)) < 1.0, $"resume after pause: {resumed} vs {pause.Tick - lag}");

            // A tick jump larger than what the buffer can absorb is treated as a sync loss: the
            // target snaps to the 4-tick lag behind the newest snapshot instead of filling the whole
            // jump gradually.
            pause.Tick += 200;
            // 200 ticks, 10 s of server time, arrive within 100 ms.
            pause.Now += Stopwatch.Frequency / 10;
            pause.Clock.ObserveSnapshot(pause.Tick, pause.Now);
            pause.Clock.TryGetTargetTick(pause.Now, out double snapped);
            Require(Math.Abs(snapped - (pause.Tick - lag)) < 0.3, $"resync after a tick jump: {snapped} vs {pause.Tick - lag}");

            // Reset (a fresh session against an already running server): no target, no stale snapshot.
            ClientRenderClock fresh = new();
            long now = Stopwatch.Frequency * 50;
            fresh.ObserveSnapshot(900, now);
            fresh.Reset();
            Require(!fresh.HasSnapshot && !fresh.TryGetTargetTick(now, out _), "reset kept the snapshot");
            fresh.ObserveSnapshot(100, now);
            fresh.ObserveSnapshot(100, now + Stopwatch.Frequency);
            // A repeat of 100 and the older 98 must leave the timeline set by the first 100
            // unchanged.
            fresh.ObserveSnapshot(98, now + Stopwatch.Frequency);
            // 100 plus 2 ticks for the 100 ms elapsed, minus the 4-tick lag, gives 98.
            Require(fresh.TryGetTargetTick(now + Stopwatch.Frequency / 10, out double first) && Math.Abs(first - (102 - lag)) < 0.01, $"first sample after reset: {first}");
            GD.Print("PASS render clock smoothing: no holds or skips with 90-111 ms arrivals at 60/144/700 fps, steady 20 ticks/s, never back, never past the newest snapshot, hold and resync after a pause, reset and stale ticks");
            Quit(0);
        }
        catch (Exception error)
        {
            GD.PushError($"FAIL render clock smoothing: {error.Message}");
            Quit(1);
        }
    }

    private sealed class Run10Hz
    {
        private long _nextArrival;
        private int _arrival;
        private double _last;
        public readonly ClientRenderClock Clock = new();
        public readonly SmoothnessMeter Meter = new();
        public ulong Tick = 5000;
        public long Now = Stopwatch.Frequency * 1000;
        public double MinimumSlack = double.PositiveInfinity;
        /// <summary>
        /// A fixed seed makes the arrival jitter the same on every run.
        /// </summary>
        private readonly Random _random = new(23);

        /// <summary>
        /// The first frame therefore always observes a snapshot, so a target exists from the start.
        /// </summary>
        public Run10Hz() => _nextArrival = Now;

        public void Play(double seconds, double fps, bool measure, bool irregular = true)
        {
            long frame = (long)(Stopwatch.Frequency / fps);
            long end = Now + (long)(seconds * Stopwatch.Frequency);
            while (Now < end)
            {
                Now += frame;
                // A long frame can cover several arrivals. Each one is stamped with its own
                // arrival time, not the frame time.
                while (Now >= _nextArrival)
                {
                    Clock.ObserveSnapshot(Tick, _nextArrival);
                    Tick += 2;
                    _arrival++;
                    // Arrivals alternate 90 and 110 ms, and every 37th is 160 ms late. Jitter adds
                    // up to ±2 ms. Random numbers are drawn only in irregular mode.
                    double interval = _arrival % 37 == 0 ? 160 : _arrival % 2 == 0 ? 90 : 110;
                    interval = irregular ? interval + _random.NextDouble() * 4.0 - 2.0 : 100;
                    // The arrival after a late one is 110 - 60 = 50 ms, so the late one and this
                    // one together take 210 ms.
                    if (irregular && _arrival % 37 == 1) interval -= 60; // catches up after a late one
                    _nextArrival += (long)(interval * Stopwatch.Frequency / 1000.0);
                }
                Require(Clock.TryGetTargetTick(Now, out double target), "no target");
                // _last starts at 0, which any first target passes.
                Require(target >= _last, $"time went back: {_last} -> {target}");
                ulong newest = Tick - 2;
                Require(target <= newest + 1e-9, $"target {target} past the newest snapshot {newest}");
                _last = target;
                if (measure)
                {
                    MinimumSlack = Math.Min(MinimumSlack, newest - target);
                    Meter.OnFrame(1.0 / fps, true, target, newest, 0, null);
                }
            }
        }
    }
}
