/*
 * Renders a sector minimap at each window size in turn and checks the screen pixels near projected
 * positions to confirm that each icon was drawn. _Process runs a per-size frame cycle: it resizes
 * the root and adds a MinimapCanvas, waits, requests a redraw, then grabs the frame and checks it.
 * MinimapCanvas._Draw both paints the scene and records the map-space points that _Process later
 * reads, so those fields are only valid after a draw. Any failed Check throws, which prints FAIL
 * and quits with code 1.
 */
namespace TorvaRia.Client.Tests;

using System;
using System.Linq;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

public partial class MinimapIconsCheck : SceneTree
{
	/// <summary>
	/// Sizes holds one landscape size and one portrait size; _size indexes the one under test.
	/// </summary>
	private static readonly Vector2I[] Sizes = { new(960, 540), new(390, 844) };
	private int _frames;
	private int _size;
	private MinimapCanvas _canvas;

	/// <summary>
	/// Replaces the NetworkService autoload setting with an empty Variant.
	/// </summary>
	public MinimapIconsCheck() => ProjectSettings.SetSetting("autoload/NetworkService", new Variant());

	public override bool _Process(double delta)
	{
		try
		{
			// _frames restarts at 0 after each size, so frame 1 sets up the next size.
			if (++_frames == 1)
			{
				Root.Size = Sizes[_size];
				// Making the content scale size equal to the window size lets canvas coordinates
				// line up with pixels in the grabbed image.
				Root.ContentScaleSize = Root.Size;
				// The texture files do not depend on window size, so they are checked only on the
				// first pass.
				if (_size == 0)
					foreach (string name in new[] { "self", "station" })
						Check(InterfaceTextureCatalog.Load("minimap_" + name + ".png") is not null
							&& InterfaceTextureCatalog.Load("minimap_" + name + "@2x.png") is not null, "minimap_" + name + " assente");
				_canvas = new MinimapCanvas();
				_canvas.SetAnchorsPreset(Control.LayoutPreset.FullRect);
				Root.AddChild(_canvas);
				return false;
			}
			// Frames 2–4 give the layout time to settle at the new size before anything is
			// checked.
			if (_frames < 5 || _canvas is null) return false;
			if (_frames == 5)
			{
				// The fields are filled by _Draw, so this redraw at the final size must come
				// before frame 6 reads the fields and the image.
				_canvas.QueueRedraw();
				return false;
			}
			using Image image = Root.GetTexture().GetImage();
			string label = $"minimap-{Sizes[_size].X}x{Sizes[_size].Y}";
			Capture(image, label + ".png");
			// A strongly red pixel counts as a radar contact dot.
			Func<Color, bool> marker = color => color.R > 0.9f && color.G < 0.25f && color.B < 0.25f;
			Check(Any(image, _canvas.Alien, marker, 4), label + ": puntino dell'alieno assente");
			Check(Any(image, _canvas.Enemy, marker, 4), label + ": puntino del giocatore assente");
			// This guards the premise of the next check: the far point must lie inside the sector
			// but outside radar range, or an empty area there would prove nothing.
			Check(SectorMinimapProjection.Contains(_canvas.FarWorld)
				&& !SectorMinimapRadar.IsInRange(_canvas.PlayerWorld, _canvas.FarWorld), label + ": il contatto lontano va messo nel settore e fuori portata");
			Check(!Any(image, _canvas.Far, marker, 6), label + ": contatto oltre il radar disegnato");
			Check(Any(image, _canvas.Local, color => color.R > 0.85f && color.G > 0.85f && color.B > 0.6f, 16), label + ": freccia della nave assente");
			Check(Any(image, _canvas.Route, color => color.B > 0.5f && color.B > color.R + 0.15f && color.G > 0.4f, 4), label + ": linea tratteggiata della destinazione assente");
			// The white ring is looked for 6.4 px to the right of the gate's projected point,
			// within a 2 px radius.
			Vector2 gateIconCenter = _canvas.Gate + new Vector2(6.4f, 0f);
			Check(Any(image, gateIconCenter, color => color.R > 0.85f && color.G > 0.85f && color.B > 0.85f, 2), label + ": anello bianco del portale assente");
			// A match needs the summed per-channel difference from the gate colour to be under
			// 0.15, so this relies on the markers coming in catalog order.
			Color ember = RiftText.GateColor(RiftCatalog.All[0]);
			Check(Any(image, _canvas.Ember, color => Mathf.Abs(color.R - ember.R) + Mathf.Abs(color.G - ember.G) + Mathf.Abs(color.B - ember.B) < 0.15f, 7), label + ": sagoma dell'Ember Rift assente");
			Color bastion = RiftText.GateColor(RiftCatalog.All[1]);
			Check(Any(image, _canvas.Bastion, color => Mathf.Abs(color.R - bastion.R) + Mathf.Abs(color.G - bastion.G) + Mathf.Abs(color.B - bastion.B) < 0.15f, 7), label + ": sagoma del Bastion Rift assente");
			Check(_canvas.RiftCount == 2, $"{label}: {_canvas.RiftCount} portali del Rift invece dei 2 piazzati");
			Rect2 panel = SectorMinimapView.PanelRect(_canvas.Map);
			// With a 960x540 window, _Draw gives a map 214 wide, so the panel can pass the 230.5
			// width limit.
			Check(panel.Position.X >= 0f && panel.Position.Y >= 0f && panel.End.X <= Sizes[_size].X && panel.End.Y <= Sizes[_size].Y && panel.Size.X <= 230.5f, $"{label}: pannello {panel} fuori schermo o largo");
			_canvas.QueueFree();
			_canvas = null;
			_frames = 0;
			// Resetting _canvas and _frames, then advancing _size, starts the next size's cycle;
			// once both sizes are done the test quits.
			if (++_size >= Sizes.Length)
			{
				GD.Print("PASS minimap icons: pannello largo 230, stazione e freccia della nave da minimap_*, linea della destinazione, alieno e giocatore come puntini rossi entro 2000, nessuno oltre, portali del Rift acceso e spento, 960x540 e 390x844");
				Quit();
			}
		}
		catch (Exception ex)
		{
			GD.PrintErr("FAIL minimap icons: " + ex.Message);
			Quit(1);
		}
		// Returning false keeps the main loop running until Quit is called.
		return false;
	}

	/// <summary>
	/// Scans a square from center minus radius up to but excluding center plus radius, clamped to
	/// the image, and returns true at the first matching pixel.
	/// </summary>
	private static bool Any(Image image, Vector2 center, Func<Color, bool> match, int radius = 16)
	{
		for (int y = Mathf.Max(0, (int)center.Y - radius); y < Mathf.Min(image.GetHeight(), (int)center.Y + radius); y++)
			for (int x = Mathf.Max(0, (int)center.X - radius); x < Mathf.Min(image.GetWidth(), (int)center.X + radius); x++)
				if (match(image.GetPixel(x, y))) return true;
		return false;
	}

	private static void Capture(Image image, string name)
	{
		string[] args = OS.GetCmdlineUserArgs();
		// Captures are saved only when exactly one user argument is passed; it is used as the
		// output directory.
		if (args.Length != 1) return;
		System.IO.Directory.CreateDirectory(args[0]);
		string path = System.IO.Path.Combine(args[0], name);
		Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
		GD.Print("CAPTURE " + path);
	}

	private static void Check(bool condition, string message)
	{
		if (!condition) throw new InvalidOperationException(message);
	}

	private sealed partial class MinimapCanvas : Control
	{
		public Rect2 Map;
		public Vector2 Alien, Enemy, Local, Far, FarWorld, PlayerWorld, Route, Gate, Ember, Bastion;
		public int RiftCount;

		public override void _Draw()
		{
			// Width is the smaller of 214 and the shorter screen side minus 62. Height scales
			// width minus 12 by 13000/21000 and adds 12: for 214, that is 202·13000/21000 + 12 ≈
			// 137.05.
			DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.03f, 0.04f, 0.07f, 1f));
			float margin = 8f;
			float width = Mathf.Min(230f - 2f * margin, Mathf.Min(Size.X, Size.Y) - 32f - 30f);
			float height = (width - 12f) * 13000f / 21000f + 12f;
			Map = new Rect2(16f + margin, Size.Y - height - 16f - margin, width, height);
			System.Numerics.Vector2 station = SectorStations.Station(SectorId.S1_1);
			Vector2 playerWorld = new Vector2(station.X + 1800f, station.Y + 1400f);
			// The alien is about 1300 units from the player and the enemy about 1273, while the
			// destination is about 2668. The checks expect IsInRange to accept the first two and
			// reject the destination.
			Vector2 alienWorld = playerWorld + new Vector2(1200f, -500f);
			Vector2 enemyWorld = playerWorld + new Vector2(-900f, 900f);
			Vector2 destinationWorld = playerWorld + new Vector2(2600f, 600f);
			SectorMinimapView.Draw(this, Map, SectorId.S1_1, playerWorld, false);
			Vector2 routeEnd = playerWorld + new Vector2(-4000f, -2000f);
			SectorMinimapView.DrawNavigationLine(this, Map, playerWorld, routeEnd);
			Route = (SectorMinimapProjection.WorldToMap(playerWorld, Map, 2f) + SectorMinimapProjection.WorldToMap(routeEnd, Map, 2f)) * 0.5f;
			SectorMinimapView.DrawGateMarkers(this, Map, SectorId.S1_1, false);
			var riftState = new ClientRiftState();
			// Rifts with NetworkId ≤ 2 get a full parts mask and a set flag; every other rift gets
			// an empty state. The test expects this to yield exactly 2 markers.
			riftState.Apply(new RiftStatePacket(0, 0, 0, 0, false, 100, RiftDiscountFlags.None, RiftCatalog.All.Select(r => r.NetworkId <= 2 ? new RiftGateState(r.NetworkId, r.FullMask, true, 5, 0, 1, 1, 0) : new RiftGateState(r.NetworkId, RiftPartsMask.Empty, false, 0, 0, 0, 0, 0)).ToList(), RiftActiveRun.None), 0);
			var riftMarkers = RiftGateVisuals.Markers(SectorId.S1_1, riftState, FactionId.One);
			RiftCount = riftMarkers.Count;
			RiftGateVisuals.DrawMinimap(this, Map, riftMarkers);
			Ember = SectorMinimapProjection.WorldToMap(new Vector2(riftMarkers[0].Position.X, riftMarkers[0].Position.Y), Map, 7.5f);
			Bastion = SectorMinimapProjection.WorldToMap(new Vector2(riftMarkers[1].Position.X, riftMarkers[1].Position.Y), Map, 7.5f);
			// Only the first gate leaving S1_1 is recorded.
			foreach (var gate in GateCatalog.All)
				if (gate.FromSector == SectorId.S1_1)
				{
					Gate = SectorMinimapProjection.WorldToMap(new Vector2(gate.PositionXZ.X, gate.PositionXZ.Y), Map, 8f);
					break;
				}
			foreach (Vector2 world in new[] { alienWorld, enemyWorld, destinationWorld })
				if (SectorMinimapRadar.IsInRange(playerWorld, world)) SectorMinimapView.DrawContact(this, Map, world);
			Far = SectorMinimapProjection.WorldToMap(destinationWorld, Map, 0f);
			FarWorld = destinationWorld;
			PlayerWorld = playerWorld;
			SectorMinimapView.DrawLocalMarker(this, Map, playerWorld, Mathf.Pi / 2f, false);
			Alien = SectorMinimapProjection.WorldToMap(alienWorld, Map, 0f);
			Enemy = SectorMinimapProjection.WorldToMap(enemyWorld, Map, 0f);
			Local = SectorMinimapProjection.WorldToMap(playerWorld, Map, 8f);
		}
	}
}
