/*
 * Runs as a Godot script-mode SceneTree that checks the fixed full-sector minimap projection
 * against three map rectangles, one of them non-square. For each rectangle it checks the sector
 * corners, the world origin, border clicks and world-to-map-to-world round trips, and that far-off
 * points with an extra inset still stay inside the frame. It also checks sector containment, the
 * display coordinates and the map names. The first failed check throws, the catch block reports
 * it, and the process exits with 1; otherwise it prints PASS and exits with 0.
 */
using System;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class MinimapProjectionCheck : SceneTree
{
	private const float RoundTripTolerance = 0.05f;

	public MinimapProjectionCheck()
	{
		// Setting the NetworkService autoload entry to an empty Variant removes it from the
		// project settings for this run.
		ProjectSettings.SetSetting("autoload/NetworkService", default);
	}

	public override void _Initialize()
	{
		try
		{
			var mapSizes = new[]
			{
				new Rect2(16f, 524f, 180f, 180f),
				new Rect2(12f, 300f, 96f, 96f),
				new Rect2(40f, 80f, 240f, 120f) // deliberate non-square bounds
			};
			foreach (var map in mapSizes)
			{
				// The sector spans -8500..8500 by -4500..4500, and its corners must land 6 pixels
				// inside each edge of the rectangle.
				Vector2 nw = SectorMinimapProjection.WorldToMap(new(-8500f, -4500f), map);
				Vector2 se = SectorMinimapProjection.WorldToMap(new(8500f, 4500f), map);
				Check(nw.IsEqualApprox(map.Position + new Vector2(6f, 6f)), "northwest corner");
				Check(se.IsEqualApprox(map.End - new Vector2(6f, 6f)), "southeast corner");
				Check(SectorMinimapProjection.WorldToMap(Vector2.Zero, map).IsEqualApprox(map.GetCenter()), "world origin at map center");
				// A click on the rectangle's own edge lies outside that 6-pixel inset, so it must
				// clamp to the sector corner.
				Check(SectorMinimapProjection.MapToWorld(map.Position, map).IsEqualApprox(new(-8500f, -4500f)), "border click clamps northwest");
				Check(SectorMinimapProjection.MapToWorld(map.End, map).IsEqualApprox(new(8500f, 4500f)), "border click clamps southeast");
				// This set covers both remaining corners, interior points and the origin.
				foreach (Vector2 world in new[] { new Vector2(-8500f, 4500f), new Vector2(8500f, -4500f), new Vector2(-6800f, 2700f), new Vector2(6375f, 0f), new Vector2(2550f, -2925f), new Vector2(-85f, 50f), Vector2.Zero })
				{
					Vector2 marker = SectorMinimapProjection.WorldToMap(world, map);
					Check(map.HasPoint(marker), "marker must fit inside minimap");
					Vector2 roundTrip = SectorMinimapProjection.MapToWorld(marker, map);
					// This is the number of world units per map pixel across the inset width; for
					// a width of 180 it is 17000/168 ≈ 101.2.
					float worldPixel = 17000f / (map.Size.X - 12f);
					// The tolerance must also be below a thousandth of a pixel; for width 240 that
					// is 74.56 * 0.001 ≈ 0.0746 > 0.05.
					Check(roundTrip.DistanceTo(world) < RoundTripTolerance && RoundTripTolerance < worldPixel * 0.001f,
						$"click must select the world point under the marker: {world} -> {roundTrip} ({roundTrip.DistanceTo(world)} units)");
				}
				foreach (Vector2 world in new[] { new Vector2(-14500f, -10500f), new Vector2(14500f, 10500f), new Vector2(8501f, 0f) })
				{
					// With the extra argument 4, even points far outside the sector must sit at
					// least 10 pixels inside each edge.
					Vector2 radarMarker = SectorMinimapProjection.WorldToMap(world, map, 4f);
					Check(radarMarker.X >= map.Position.X + 10f && radarMarker.X <= map.End.X - 10f
					   && radarMarker.Y >= map.Position.Y + 10f && radarMarker.Y <= map.End.Y - 10f, "radiation marker must stay inside the minimap frame");
				}
				Vector2 gate = SectorMinimapProjection.WorldToMap(new(80f, 50f), map);
				// Positive world Y projects downward, so (80, 50) must land right of and below the
				// center.
				Check(gate.X > map.GetCenter().X && gate.Y > map.GetCenter().Y, "HomeOne gate must remain southeast of origin");
				Vector2 southwestOfGate = SectorMinimapProjection.WorldToMap(new(-75f, 50f), map);
				// The map does not follow the player: a point west of the gate has to be drawn
				// left of the center.
				Check(southwestOfGate.X < map.GetCenter().X && southwestOfGate.Y > map.GetCenter().Y, "player must move southwest on fixed map, not remain centered");
			}
			Check(SectorMinimapProjection.Contains(new(8500f, -4500f)), "boundary inclusive");
			Check(!SectorMinimapProjection.Contains(new(8501f, 0f)), "outside sector rejected");
			Check(!SectorMinimapProjection.Contains(new(0f, -4501f)), "outside sector rejected");
			// Display coordinates run from 0/0 up to 183.07693 by 96.92308, the same 17000:9000
			// ratio as the sector.
			Check(SectorMinimapView.DisplayCoordinates(new(-8500f, -4500f)) == Vector2.Zero, "display northwest is 0/0");
			Vector2 displaySize = new(183.07693f, 96.92308f);
			Check(SectorMinimapView.DisplayCoordinates(new(8500f, 4500f)).IsEqualApprox(displaySize), "display southeast is the safe area size");
			Check(SectorMinimapView.DisplayCoordinates(Vector2.Zero).IsEqualApprox(displaySize * .5f), "display center is half the safe area");
			Check(SectorMinimapView.DisplayCoordinates(new(14500f, -10500f)).IsEqualApprox(new(displaySize.X, 0f)), "display clamps to the border in the radiation zone");
			Check(SectorMinimapView.MapName(SectorId.HomeOne) == "1-1", "map number");
			Check(SectorMinimapView.MapName(SectorId.S4_4) == "4-4" && SectorMinimapView.MapName(SectorId.S1_5) == "1-5"
				&& SectorMinimapView.MapName(SectorId.SN_2) == "N-2", "map name from topology");

			GD.Print("PASS full-sector minimap: corners, click/marker round trips, borders, gate and player position");
			Quit(0);
		}
		catch (Exception exception)
		{
			GD.PushError($"FAIL minimap: {exception}");
			Quit(1);
		}
	}

	/// <summary>
	/// Throwing here ends the remaining checks and sends control to the catch block, which exits
	/// with 1.
	/// </summary>
	private static void Check(bool condition, string message)
	{
		if (!condition) throw new InvalidOperationException(message);
	}
}
