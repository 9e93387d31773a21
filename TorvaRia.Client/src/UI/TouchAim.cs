/*
 * Picks an aim-assist target from candidate offsets relative to the shooter, and builds the arc
 * points for drawing the aim cone. ConeArc and TryPick both take their half-angle from ConeCosine,
 * so the drawn arc matches the region where targets can be picked. TryPick keeps no state: callers
 * pass the previous target's id and kind so a choice can stick between calls. Only ConeCosine,
 * ConeSegments and KeepFactor are used here.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace TorvaRia.Client.UI
{
	// Shooting-aid logic that can be exercised without the engine's input pump.
	internal static class TouchAim
	{
		public const float ConeCosine = 0.5f;          // ±60° cone
		public const float DeadZone = 0.2f;            // thumb travel share
		public const float KeepFactor = 0.8f;          // sticky hysteresis
		public const double SwitchSeconds = 0.25;      // 4/s per direction
		public const float LineSeconds = 0.5f;
		public const float LineWidth = 1.5f;
		public const float ConeAlpha = 0.17f;
		public const float ConeAxisAlpha = 0.22f;
		public const float ConeEdgeAlpha = 0.12f;
		public const float ConeLengthShare = 0.48f;
		public const int ConeSegments = 12;

		// Arc from -60° to +60° around the aim, at the given length; empty
		// while there is no aim.
		public static Vector2[] ConeArc(Vector2 aim, float length)
		{
			if (aim.LengthSquared() < 1e-08f || length <= 0.0f)
			{
				return Array.Empty<Vector2>();
			}
			float middle = aim.Angle();
			// acos(0.5) gives π/3, a 60° half-angle.
			float half = Mathf.Acos(ConeCosine);
			Vector2[] points = new Vector2[ConeSegments + 1];
			for (int segment = 0; segment <= ConeSegments; segment++)
			{
				// With 12 segments, each step is 120°/12 = 10°, running from middle−60° to exactly
				// middle+60°.
				float angle = (middle - half) + (2.0f * half * segment) / ConeSegments;
				points[segment] = Vector2.FromAngle(angle) * length;
			}
			return points;
		}

		private static bool InCone(Vector2 direction, Vector2 offset)
		{
			float distance = offset.Length();
			// Offsets shorter than 1 unit never count as inside the cone, which also avoids
			// dividing by a near-zero length.
			return distance >= 1.0f && direction.Dot(offset / distance) >= ConeCosine;
		}

		// Same class wins (players preferred). The current target is kept
		// unless the nearest one is closer than 0.8 of its distance.
		public static bool TryPick(Vector2 aim, IReadOnlyList<Candidate> candidates,
			uint currentId, bool currentIsPlayer, out Candidate picked)
		{
			picked = default(Candidate);
			float magnitude = aim.Length();
			if (magnitude < 0.0001f)
			{
				return false;
			}
			var direction = aim / magnitude;
			// If any player is in the cone, only players are considered; otherwise only
			// non-players are.
			bool wantPlayers = false;
			foreach (var candidate in candidates)
			{
				if (candidate.IsPlayer && InCone(direction, candidate.Offset))
				{
					wantPlayers = true;
					break;
				}
			}
			bool found = false;
			float best = float.MaxValue;
			bool currentFound = false;
			float currentDistance = 0.0f;
			var current = default(Candidate);
			foreach (var candidate in candidates)
			{
				if (candidate.IsPlayer != wantPlayers || !InCone(direction, candidate.Offset))
				{
					continue;
				}
				float distance = candidate.Offset.Length();
				// An id of 0 means there is no current target.
				if (candidate.Id == currentId && candidate.IsPlayer == currentIsPlayer
					&& currentId != 0)
				{
					currentFound = true;
					currentDistance = distance;
					current = candidate;
				}
				if (distance < best)
				{
					best = distance;
					picked = candidate;
					found = true;
				}
			}
			// Example: current at 10, nearest at 8.5; 8.5 > 8 keeps the current target, while 7.5
			// would switch to the nearest.
			if (found && currentFound && picked.Id != current.Id
				&& best > currentDistance * KeepFactor)
			{
				picked = current;
			}
			return found;
		}

		public readonly record struct Candidate(uint Id, bool IsPlayer, Vector2 Offset);
	}
}
