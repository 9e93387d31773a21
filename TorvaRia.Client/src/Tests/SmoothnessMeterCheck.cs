/*
 * Runs the smoothness meter against scripted snapshot arrivals, frame times, per-frame context and
 * resource-load timings, then checks the text report it produces field by field. Scenario steps
 * feed the meter, `TryCloseWindow` produces a report, and `Field` cuts one labelled segment out of
 * it for comparison. Any failed `Require` throws, and the single catch in `Run` turns that into an
 * error message and exit code 1. A full pass prints a summary and exits with 0.
 */
using System;
using System.Diagnostics;
using Godot;
using TorvaRia.Client.Networking;

namespace TorvaRia.Client.Tests
{
    /// <summary>
    /// Feeds the smoothness meter a known sequence of frames and snapshots and expects a
    /// known report.
    /// </summary>
    public partial class SmoothnessMeterCheck : SceneTree
    {
        public SmoothnessMeterCheck()
        {
            // Overwrites the NetworkService autoload entry with an empty Variant when the tree is
            // constructed, before `_Initialize` runs.
            ProjectSettings.SetSetting("autoload/NetworkService", new Godot.Variant());
        }

        public override void _Initialize()
        {
            // Deferring `Run` moves it out of `_Initialize` to a later point in the tree's first
            // frame.
            Callable.From(Run).CallDeferred();
        }

        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Returns the text from the first occurrence of the label up to the next " |" or the end
        /// of the report. For example, label "rtt" in "... | rtt 30 ms | ..." gives "rtt 30 ms".
        /// The first match wins, so the trailing space in "snap " keeps it from matching "corr
        /// snaps".
        /// </summary>
        private static string Field(string report, string label)
        {
            var start = report.IndexOf(label, StringComparison.Ordinal);
            Require(start >= 0, "'" + label + "' missing in: " + report);
            var end = report.IndexOf(" |", start, StringComparison.Ordinal);
            return report.Substring(start, (end < 0 ? report.Length : end) - start);
        }

        private void Run()
        {
            try
            {
                var meter = new SmoothnessMeter();
                // Stopwatch ticks per millisecond, so `gap * freq` converts milliseconds into
                // timestamp ticks.
                long freq = Stopwatch.Frequency / 1000;
                long now = Stopwatch.Frequency * 100; // any fixed start

                // ---- snapshots every 100 ms; one arrives late, one is lost.
                ulong serverStamp = 1000;
                meter.OnWorldSnapshot(serverStamp, now);
                for (int i = 1; i <= 10; i++)
                {
                    // Ten intervals of 100 ms, except a single 200 ms one at i == 5. That one
                    // interval is the expected "late 1", "p95 200" and "max 200".
                    long gap = i == 5 ? 200 : 100;
                    now += gap * freq;
                    // The stamp normally advances by 2. The step of 4 at i == 7 skips one stamp
                    // and is the expected "lost 1".
                    serverStamp += (ulong)(i == 7 ? 2 + 2 : 2); // one sweep lost
                    meter.OnWorldSnapshot(serverStamp, now);
                    // NPC snapshots trail each world snapshot by 3 ms, so their intervals match
                    // the world ones and give "npc p95 200 max 200".
                    meter.OnNpcSnapshot(now + 3 * freq);
                }
                // Reuses an older stamp at an unchanged time, which is the expected "stale 1".
                meter.OnWorldSnapshot(serverStamp - 2, now); // arrived out of order: stale

                // ---- 60 frames at 60 fps with two hitches: one of 50 ms, one of 120 ms.
                double serverTime = 997.0;
                int frames = 0;
                for (int i = 0; i < 60; i++)
                {
                    // The 50 ms frame counts only as >33ms, while the 120 ms frame counts as both
                    // >33ms and >100ms, giving ">33ms 2, >100ms 1".
                    double dt = i == 10 ? 0.05 : i == 20 ? 0.12 : 1.0 / 60.0;
                    // Server time stays unchanged at i == 30 (one hold) and jumps by 1.0 at i ==
                    // 40 (one skip).
                    if (i != 30) serverTime += (i == 40) ? 1.0 : dt * 20; // one hold, one skip
                    // The fifth argument is 1 on ten consecutive frames (i 50–59), yet the report
                    // expects "corr snaps 1".
                    meter.OnFrame(dt, true, serverTime, (ulong)Math.Ceiling(serverTime) + 2,
                        i >= 50 ? 1 : 0, null);
                    frames++;
                }
                // The 60 frames total about 1.14 s (58/60 + 0.05 + 0.12), which falls short of 5.0
                // but reaches 1.0. The 30.0 passed here comes back as "rtt 30 ms".
                Require(!meter.TryCloseWindow(5.0, 30.0, out var early), "window closed before its time");
                Require(meter.TryCloseWindow(1.0, 30.0, out var report), "window not closed");
                GD.Print(report);

                Require(report.StartsWith("[PERF] fps "), "report prefix");
                Require(Field(report, ">33ms") == ">33ms 2, >100ms 1", Field(report, ">33ms"));
                // 58 of the 60 frames are 16.7 ms, so even p95 stays at 16.7.
                Require(Field(report, "frame p50").StartsWith("frame p50 16.7 p95 16.7 max 120.0"),
                    Field(report, "frame p50"));
                Require(Field(report, "clock holds") == "clock holds 1 skips 1", Field(report, "clock holds"));
                Require(Field(report, "snap ").StartsWith("snap 10 p95 200 max 200 ms, late 1, lost 1, stale 1"),
                    Field(report, "snap "));
                Require(Field(report, "npc p95").StartsWith("npc p95 200 max 200"), Field(report, "npc p95"));
                Require(Field(report, "buffer min").StartsWith("buffer min "), Field(report, "buffer min"));
                Require(Field(report, "corr snaps") == "corr snaps 1", Field(report, "corr snaps"));
                Require(Field(report, "rtt") == "rtt 30 ms", Field(report, "rtt"));

                // A second window starts from zero every counter.
                meter.OnFrame(1.2, false, 0, 0, 1, null);
                // The single 1.2 s frame alone reaches the 1.0 s threshold.
                Require(meter.TryCloseWindow(1.0, 0, out var second), "second window");
                Require(Field(second, "corr snaps") == "corr snaps 0" &&
                        Field(second, "clock holds") == "clock holds 0 skips 0" &&
                        Field(second, "snap ").StartsWith("snap 0 ") &&
                        Field(second, "buffer") == "buffer -",
                    "second window not reset: " + second);

                // A bad delta never counts as a frame.
                meter.OnFrame(double.NaN, true, 0, 0, 0, null);
                // The NaN frame comes right after a closed window, so `WindowSeconds` must still
                // be 0.
                Require(meter.WindowSeconds == 0, "NaN frame counted");

                // ---- per-frame context: what a slow frame was doing.
                var ctxMeter = new SmoothnessMeter();
                var ctx = new SmoothnessContext();
                for (int i = 0; i < 100; i++)
                {
                    // The same context object is reused each frame, so it is cleared before being
                    // refilled.
                    ctx.Clear();
                    ctx.Tags.Add("sector S1_2");
                    if (i < 40) ctx.Tags.Add("ui spacemap");
                    ctx.Players = i == 10 ? 3 : 1;
                    ctx.Npcs = i == 60 ? 7 : 0;
                    ctx.Beams = i == 61 ? 4 : 0;
                    ctx.Missiles = i == 62 ? 1 : 0;
                    ctx.DrawCalls = 800 + i;
                    ctx.Objects = 300 + i;
                    ctx.CpuMilliseconds = i == 50 ? 40.0 : 2.0;
                    // Slow frames at i == 20 and 30 fall inside the first 40 frames, so both tags
                    // report "slow 2". The 40 ms CPU spike at i == 50 is not on a slow frame,
                    // hence "on slow frames 2.0 ms".
                    double dt = (i == 20 || i == 30) ? 0.120 : 0.016;
                    ctxMeter.OnFrame(dt, true, i, (ulong)i + 3, 0, ctx);
                }
                Require(ctxMeter.TryCloseWindow(1.0, 0, out var ctxReport), "context window");
                GD.Print(ctxReport);
                Require(ctxReport.Contains("| ctx sector S1_2 100% (slow 2), ui spacemap 40% (slow 2) |"),
                    "tags: " + ctxReport);
                Require(Field(ctxReport, "peak players") == "peak players 3 npcs 7 beams 4 missiles 1",
                    Field(ctxReport, "peak players"));
                Require(Field(ctxReport, "draw max") == "draw max 899 obj max 399",
                    Field(ctxReport, "draw max"));
                Require(ctxReport.EndsWith("cpu max 40.0 ms, on slow frames 2.0 ms"), "cpu: " + ctxReport);

                // A window whose frames carry no context reports none.
                ctxMeter.OnFrame(1.2, false, 0, 0, 0, null);
                Require(ctxMeter.TryCloseWindow(1.0, 0, out var blank) && !blank.Contains("| ctx"),
                    "context kept after the window: " + blank);

                // ---- resource loads: what is happening when a frame is slow.
                var loadMeter = new SmoothnessMeter();
                // `LoadTimings` is static, so these records wait there until `loadMeter` closes
                // its window. The fourth argument is a floor below which a record is dropped.
                LoadTimings.Record("map", "1-5/layer1.png", 2600.0, 10.0);
                LoadTimings.Record("model", "aliens/Wasp.glb", 80.0, 10.0);
                LoadTimings.Record("fx", "explosion.png", 9.9, 10.0); // below the floor
                LoadTimings.Record("sector background", null, 320.0, 10.0);
                LoadTimings.Record("frame", "PostLoginScreen._Process", 40.0, 50.0); // below its floor
                LoadTimings.Record("ui", "icons/x.png", 15.0, 10.0);
                loadMeter.OnFrame(1.2, false, 0, 0, 0, null);
                Require(loadMeter.TryCloseWindow(1.0, 0, out var loadReport), "loads window");
                // Only the four loads at or above their floors remain, listed largest first: 2600
                // + 320 + 80 + 15 = 3015. The record with a null path shows only its category.
                Require(Field(loadReport, "loads") ==
                        "loads 4 total 3015 ms: map 1-5/layer1.png 2600, sector background 320, model aliens/Wasp.glb 80, ui icons/x.png 15",
                    Field(loadReport, "loads"));
                loadMeter.OnFrame(1.2, false, 0, 0, 0, null);
                // After a report has been produced, the next window finds no loads and prints
                // "loads -".
                Require(loadMeter.TryCloseWindow(1.0, 0, out var loadsAfter) && Field(loadsAfter, "loads") == "loads -",
                    "loads not emptied: " + loadsAfter);
                Require(LoadTimings.ShortPath("C:\\a\\maps\\1-5\\layer1.png") == "1-5/layer1.png" &&
                        LoadTimings.ShortPath("Wasp.glb") == "Wasp.glb", "short path");

                GD.Print("PASS smoothness meter: fps and frame percentiles, hitches, clock holds and skips, " +
                         "late/lost/stale snapshots, NPC intervals, buffer, correction snaps, window reset, " +
                         "context tags with slow frames, peaks and CPU on slow frames, slow loads by name");
                Quit(0);
            }
            catch (Exception e)
            {
                // Every failed `Require` lands here, with its message as the failure text.
                GD.PushError("FAIL smoothness meter: " + e.Message);
                Quit(1);
            }
        }
    }
}
