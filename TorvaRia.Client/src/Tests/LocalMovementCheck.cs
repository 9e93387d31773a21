/*
 * Runs as a Godot SceneTree script that checks the client's local movement predictor, visual
 * correction and move-to history. It throws on the first failed assertion and quits with exit code
 * 0 on success or 1 on failure. Time is given as Stopwatch ticks through At, so every scenario
 * drives Update and Apply with synthetic timestamps rather than real frames. State carries across
 * blocks: the single correction instance is Reset before reuse, and the bordered predictor and its
 * borderPosition feed the final reconciliation checks, so the order of the blocks matters.
 */
using System;
using System.Diagnostics;
using System.Numerics;
using TorvaRia.Client.Networking;

namespace TorvaRia.Client.Tests;

// Godot-free predictor and reconciliation assertions.
public partial class LocalMovementCheck : Godot.SceneTree
{
	/// <summary>
	/// Replaces the NetworkService autoload entry with an empty Variant before the tree starts, so
	/// these checks do not depend on it.
	/// </summary>
	public LocalMovementCheck() => Godot.ProjectSettings.SetSetting("autoload/NetworkService", new Godot.Variant());

	/// <summary>
	/// Rounds seconds to Stopwatch ticks; with a Frequency of 10,000,000, At(1.5) is 15,000,000.
	/// </summary>
	private static long At(double seconds) => (long)Math.Round(seconds * Stopwatch.Frequency);

	private static void Check(bool condition, string message)
	{
		if (!condition)
			throw new InvalidOperationException(message);
	}

	public override void _Initialize()
	{
		try
		{
			// A small reconciliation keeps the ship where it was drawn.
			ClientLocalVisualCorrection correction = new();
			Vector3 before = new(2, 0, 0);
			Vector3 after = new(1.2f, 0, 0);
			// The gap between the drawn position 2 and the reconciled 1.2 is 0.8 units, so at the
			// same instant Apply must still return the drawn 2.
			correction.OnReconciled(before, after, At(1));
			Check(Vector3.Distance(correction.Apply(after, At(1)), before) < 0.0001f,
				"0.8-unit reconciliation must not snap the ship backward");
			float lastX = before.X;
			for (int frame = 1; frame <= 60; frame++)
			{
				float elapsed = frame / 60f;
				// The ship advances 10 units per second from the reconciled point, and the
				// corrected X may never drop more than 0.0001 below the previous frame.
				float x = correction.Apply(after + new Vector3(10 * elapsed, 0, 0), At(1f + elapsed)).X;
				Check(x >= lastX - 0.0001f, "straight flight must not reverse during correction");
				lastX = x;
			}

			// The predictor stops at the same border as the server.
			ClientLocalPrediction bordered = new();
			bordered.TrySetMaximumSpeed(10);
			// Starts one unit inside the 8500 and 4500 limits, aimed far beyond them; two seconds
			// at speed 10 could carry it about 20 units.
			Check(bordered.TrySetTarget(new Vector3(8499, 0, 4499), 999, 999, At(1)), "target rejected");
			for (int frame = 1; frame <= 120; frame++)
				bordered.Update(At(1 + frame / 60d));
			Check(bordered.TryGetVisualPosition(out Vector3 borderPosition) && borderPosition.X <= 8500 && borderPosition.Z <= 4500,
				"prediction must stop at the same border as server");

			// Across the radiation band to the simulated limit.
			ClientLocalPrediction banded = new();
			banded.TrySetMaximumSpeed(330);
			// Twenty-five seconds at speed 330 is 8250 units, enough to pass -14500 from -8400, so
			// the position must rest exactly on -14500.
			Check(banded.TrySetTarget(new Vector3(-8400, 0, 0), -99999, 0, At(1)), "band target rejected");
			for (int frame = 1; frame <= 1500; frame++)
				banded.Update(At(1 + frame / 60d));
			Check(banded.TryGetVisualPosition(out Vector3 bandPosition) && bandPosition.X == -14500
				&& banded.ConstrainVisualPosition(bandPosition).X == -14500,
				"prediction must cross the radiation band and stop on the simulated limit");

			// Corrections near the destination neither overshoot nor jump.
			ClientLocalPrediction arriving = new();
			arriving.TrySetMaximumSpeed(10);
			arriving.TrySetTarget(Vector3.Zero, 1, 0, At(1));
			for (int frame = 1; frame <= 30; frame++)
				arriving.Update(At(1 + frame / 60d));
			// Half a second at speed 10 is more than the one unit to the target, so the ship has
			// arrived: 1.4 must clamp to at most 1, while 0.8 is returned unchanged.
			Check(arriving.ConstrainVisualPosition(new Vector3(1.4f, 0, 0)).X <= 1.0001f,
				"correction must not overshoot destination and then move backward");
			Check(Math.Abs(arriving.ConstrainVisualPosition(new Vector3(0.8f, 0, 0)).X - 0.8f) < 0.0001f,
				"correction behind arrival must still converge smoothly");

			// The correction follows the ship's actual speed.
			foreach (float speed in new float[] { 2, 10, 20 })
			{
				correction.Reset();
				correction.OnReconciled(before, after, At(1), speed);
				float previousX = before.X;
				for (int frame = 1; frame <= 120; frame++)
				{
					float elapsed = frame / 60f;
					float x = correction.Apply(after + new Vector3(speed * elapsed, 0, 0), At(1f + elapsed)).X;
					Check(x >= previousX - 0.0001f, "correction must respect actual ship speed");
					previousX = x;
				}
			}

			// Beyond the threshold the ship snaps instead of gliding.
			float threshold = ClientLocalVisualCorrection.MaximumSmoothedDistance;
			correction.Reset();
			// Half the threshold is smoothed; twice the threshold must instead snap and raise
			// Snaps by one.
			correction.OnReconciled(new Vector3(threshold * 0.5f, 0, 0), Vector3.Zero, At(4));
			Check(correction.IsActive, "a correction under the threshold must be smoothed");
			int snaps = correction.Snaps;
			correction.OnReconciled(new Vector3(threshold * 2, 0, 0), Vector3.Zero, At(4));
			Check(!correction.IsActive && correction.Snaps == snaps + 1, "large discontinuity must not be smoothed as normal flight");

			// Frame rate does not change the distance flown.
			foreach (int fps in new int[] { 30, 60, 144 })
			{
				ClientLocalPrediction prediction = new();
				prediction.TrySetMaximumSpeed(10);
				// The direction toward (30, 40) is (0.6, 0.8), so two seconds at speed 10 reaches
				// (12, 0, 16) at 30, 60 and 144 fps alike.
				prediction.TrySetTarget(Vector3.Zero, 30, 40, At(1));
				for (int frame = 1; frame <= 2 * fps; frame++)
					prediction.Update(At(1 + (double)frame / fps));
				Check(prediction.TryGetVisualPosition(out Vector3 reached) && Vector3.Distance(reached, new Vector3(12, 0, 16)) < 0.002f,
					"diagonal speed must be independent of render FPS");
				prediction.TrySetTarget(reached, -30, 40, At(3));
				Check(prediction.TryGetVisualPosition(out Vector3 continued) && Vector3.Distance(reached, continued) < 0.002f,
					"new click must continue from current predicted position");
			}

			// Acknowledged targets still respect the border; old snapshots are ignored.
			ClientMoveToHistory history = new();
			// Sequence 0 targets (999, 999) and is acknowledged, so reconciling snapshot 10
			// restores that border-crossing target.
			history.TryRecordSent(0u, 999, 999, 0ul, At(1));
			history.TryAcknowledge(0u, 1ul);
			Check(bordered.TryReconcile(borderPosition, new Vector2(999, 999), history, 10ul, At(4), 100), "border snapshot reconciliation");
			bordered.Update(At(4.2));
			Check(bordered.TryGetVisualPosition(out borderPosition) && borderPosition.X <= 8500 && borderPosition.Z <= 4500,
				"acknowledged target must also respect bounds");
			// Snapshot 9 is older than the already applied snapshot 10 and must be rejected.
			Check(!bordered.TryReconcile(Vector3.Zero, Vector2.Zero, history, 9ul, At(4.3), 100), "old snapshot must not rewind prediction");

			Godot.GD.Print("PASS local movement: continuous reconciliation, forward flight and border stop");
			Quit(0);
		}
		catch (Exception exception)
		{
			Godot.GD.PushError("FAIL local movement: " + exception.Message);
			Quit(1);
		}
	}
}
