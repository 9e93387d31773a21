using System;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.Tests;

// Your own ship: Shield hit-notify lights a translucent azure bubble around
// the model for about 0.3 s sized to its extents, Hull hit-notify a tiny
// orange flash with a few sparks for about 0.4 s, never a tint on the
// ship's own colours.
//   godot --headless --path apps/client --script Tests/LocalShipHitEffectCheck.cs
//   xvfb-run -a godot --path apps/client --script Tests/LocalShipHitEffectCheck.cs -- /tmp/capture
public partial class LocalShipHitEffectCheck : SceneTree
{
	public LocalShipHitEffectCheck()
	{
		// An empty Variant clears the NetworkService autoload setting, so this script runs without
		// that autoload.
		ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
	}

	public override void _Initialize()
	{
		// Run awaits frames, so it is queued to start after _Initialize returns instead of running
		// inside it.
		Callable.From(Run).CallDeferred();
	}

	private static void Check(bool condition, string message)
	{
		if (!condition)
		{
			throw new InvalidOperationException(message);
		}
	}

	private async void Run()
	{
		try
		{
			// The test has its own world, so it renders only these ships. Updating always keeps
			// the texture current for the capture.
			SubViewport viewport = new()
			{
				Size = new Vector2I(960, 540),
				OwnWorld3D = true,
				RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
			};
			Root.AddChild(viewport);
			Camera3D camera = new() { Current = true };
			viewport.AddChild(camera);
			PlanarWorldCamera.Configure(camera);
			PlanarWorldCamera.Follow(camera, Vector3.Zero);
			viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-55, -25, 0) });

			(string Model, float Scale, Vector3 Position)[] ships =
			[
				("Ships/Titan/Goliath.glb", ShipVisualScale.Player(ShipType.Titan), new Vector3(-9, 0, 0)),
				("Ships/Dart/Dart.glb", ShipVisualScale.Player(ShipType.Dart), new Vector3(0, 0, 0)),
				("Ships/Dart/Dart.glb", ShipVisualScale.Player(ShipType.Dart), new Vector3(9, 0, 0)),
			];
			MeshInstance3D[] meshes = new MeshInstance3D[ships.Length];
			LocalShipHitEffect[] effects = new LocalShipHitEffect[ships.Length];
			for (int index = 0; index < ships.Length; index++)
			{
				// Each effect is a sibling of its mesh under a pivot 9 units apart, so the
				// effect's positions are local to the ship.
				Node3D pivot = new() { Position = ships[index].Position };
				viewport.AddChild(pivot);
				Mesh mesh = ModelCatalog.LoadMesh(ships[index].Model);
				Check(mesh != null, "model " + ships[index].Model + " missing");
				meshes[index] = new MeshInstance3D { Mesh = mesh, Scale = Vector3.One * ships[index].Scale };
				pivot.AddChild(meshes[index]);
				effects[index] = new LocalShipHitEffect();
				pivot.AddChild(effects[index]);
			}
			// Wait for one frame before anything is measured.
			await ToSignal(this, SignalName.ProcessFrame);
			LocalShipHitEffect dart = effects[1];

			// The shield is sized from the hit model's own extents.
			float dartRadius = PostLoginScreen.ShipHitRadius(meshes[1]);
			float titanRadius = PostLoginScreen.ShipHitRadius(meshes[0]);
			Vector3 dartCentre = PostLoginScreen.ShipHitCentre(meshes[1]);
			Vector3 titanCentre = PostLoginScreen.ShipHitCentre(meshes[0]);
			Check(titanRadius > dartRadius, $"Titan radius {titanRadius:F2} must exceed Dart {dartRadius:F2}");

			// Baseline for the pooling check after the repeated hits.
			int pooledChildren = dart.GetChildCount();
			dart.Play(false, dartRadius, dartCentre);
			Check(dart.ShieldActive && dart.IsActive && !dart.HullActive, "shield hit must light the bubble only");
			Check(dart.ShieldBubble.Visible && !dart.HullFlash.Visible, "bubble visible, flash hidden");

			// The bubble sits on the model centre and wraps the whole ship.
			Check(dart.ShieldBubble.Position.IsEqualApprox(dartCentre), "the bubble must sit on the model centre");
			float dartBubble = dart.ShieldBubble.Scale.X;
			// Scale.X is checked as a diameter, between 2 and 2.6 times the hit radius.
			Check(dartBubble > 2 * dartRadius && dartBubble < 2.6f * dartRadius,
				$"bubble {dartBubble:F2} must wrap the ship (radius {dartRadius:F2})");
			effects[0].Play(false, titanRadius, titanCentre);
			Check(effects[0].ShieldBubble.Scale.X > dartBubble * 1.3f, "the bubble must follow the model size");

			// The bubble fades and is gone after about 0.3 s.
			Color bubble = ((StandardMaterial3D)dart.ShieldBubble.Mesh.SurfaceGetMaterial(0)).AlbedoColor;
			dart.Update(0.20);
			Check(((StandardMaterial3D)dart.ShieldBubble.Mesh.SurfaceGetMaterial(0)).AlbedoColor.A < bubble.A
				|| bubble.A < 0.01f, "the bubble must fade");
			// 0.20 plus 0.11 is 0.31 s, just past the 0.3 s lifetime.
			dart.Update(0.11);
			Check(!dart.IsActive && !dart.ShieldBubble.Visible, "the bubble must vanish after about 0.3 s");

			// Hull hit: a tiny orange flash and sparks for about 0.4 s.
			dart.Play(true, dartRadius, dartCentre);
			Check(dart.HullActive && !dart.ShieldActive, "hull hit must start the explosion only");
			Check(dart.HullFlash.Visible && !dart.ShieldBubble.Visible, "flash visible, bubble hidden");
			for (int index = 0; index < LocalShipHitEffect.Sparks; index++)
				Check(dart.SparkAt(index).Visible, $"spark {index} hidden");
			dart.Update(0.10);
			Check(dart.HullFlash.Scale.X < dartRadius, $"flash {dart.HullFlash.Scale.X:F2} must stay tiny");
			// 0.10 plus 0.30 is 0.40 s, the end of the hull effect.
			dart.Update(0.30);
			Check(!dart.IsActive && !dart.HullFlash.Visible && !dart.SparkAt(0).Visible, "the explosion must end");

			// Repeated hits allocate nothing.
			for (int index = 0; index < 50; index++)
			{
				// Hits alternate shield and hull at about 60 fps. None runs out before the next
				// starts.
				dart.Play(index % 2 == 0, dartRadius, dartCentre);
				dart.Update(0.016);
			}
			Check(dart.GetChildCount() == pooledChildren, $"hits must reuse nodes ({dart.GetChildCount()} vs {pooledChildren})");

			dart.Clear();
			effects[0].Clear();
			Check(!dart.IsActive && !dart.ShieldBubble.Visible && !dart.HullFlash.Visible, "clear must hide all");

			string[] userArgs = OS.GetCmdlineUserArgs();
			// The capture runs only with exactly one user argument after "--", the output
			// directory.
			if (userArgs.Length == 1)
			{
				System.IO.Directory.CreateDirectory(userArgs[0]);
				// One of each; the Goliath shows the larger Titan bubble, the
				// middle Dart the orange flash.
				effects[0].Play(false, titanRadius, titanCentre);
				// The effects advance slightly so the capture shows them mid-animation.
				effects[0].Update(0.05);
				effects[1].Play(true, dartRadius, dartCentre);
				effects[1].Update(0.06);
				for (int frame = 0; frame < 3; frame++)
					await ToSignal(this, SignalName.ProcessFrame);
				// Three processed frames and a finished draw make sure the texture holds the drawn
				// effects.
				await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
				using Image image = viewport.GetTexture().GetImage();
				string output = System.IO.Path.Combine(userArgs[0], "local-ship-hit-effect.png");
				Check(image.SavePng(output) == Error.Ok, "capture not saved");
				GD.Print("CAPTURE " + output);

				// The bubble is faint; score a window around its own ship.
				static bool Azure(Color c) => c.B > 0.75f && c.G > 0.55f && c.R < 0.7f && c.B > c.R + 0.2f;
				static bool Orange(Color c) => c.R > 0.55f && c.R > c.G + 0.15f && c.G > c.B + 0.1f;
				int bubblePixels = Count(image, camera, ships[0].Position + titanCentre, titanRadius * 1.4f, Azure);
				int flashPixels = Count(image, camera, ships[1].Position + dartCentre, dartRadius * 1.4f, Orange);
				// The third Dart is never hit. Its window is the control for colour the ship
				// itself may carry.
				int intactOrange = Count(image, camera, ships[2].Position + dartCentre, dartRadius * 1.4f, Orange);
				int intactAzure = Count(image, camera, ships[2].Position + dartCentre, dartRadius * 1.4f, Azure);
				float shipArea = Mathf.Pi * Mathf.Pow(ScreenRadius(camera, ships[1].Position, dartRadius), 2);
				GD.Print($"shield azure px {bubblePixels}, explosion orange px {flashPixels} " +
					$"(ship disc {shipArea:F0} px), intact ship orange {intactOrange} azure {intactAzure}");
				Check(bubblePixels > 150, "the shield bubble is not visible around the Titan");
				Check(flashPixels > 12, "the hull explosion is not visible on the Dart");
				// The flash may cover less than half of the Dart's on-screen disc.
				Check(flashPixels < shipArea * 0.5f, "the hull explosion must stay small");
				Check(intactOrange < 4 && intactAzure < 4, "an untouched ship must keep its colours");
			}

			GD.Print("PASS local ship hit effect: shield hit lights a translucent azure bubble sized to the model for about 0.3 s, hull hit a tiny orange flash with sparks, no tint on the ship, pooled nodes");
			Quit(0);
		}
		catch (Exception exception)
		{
			GD.PushError("FAIL local ship hit effect: " + exception.Message);
			Quit(1);
		}
	}

	// The horizontal screen radius, in pixels, of a sphere of the given
	// radius at its position.
	private static float ScreenRadius(Camera3D camera, Vector3 centre, float radius) =>
		camera.UnprojectPosition(centre + new Vector3(radius, 0, 0)).X - camera.UnprojectPosition(centre).X;

	// Counts matching pixels within the screen square of the given radius
	// around the centre.
	private static int Count(Image image, Camera3D camera, Vector3 centre, float radius, Func<Color, bool> match)
	{
		Vector2 screen = camera.UnprojectPosition(centre);
		int extent = Mathf.CeilToInt(ScreenRadius(camera, centre, radius));
		int pixels = 0;
		// Bounds are clamped to the image, so windows near the edge count only visible pixels. The
		// square is half-open, 2 * extent on a side.
		for (int y = Mathf.Max(0, (int)screen.Y - extent); y < Mathf.Min(image.GetHeight(), (int)screen.Y + extent); y++)
			for (int x = Mathf.Max(0, (int)screen.X - extent); x < Mathf.Min(image.GetWidth(), (int)screen.X + extent); x++)
				if (match(image.GetPixel(x, y)))
					pixels++;
		return pixels;
	}
}
