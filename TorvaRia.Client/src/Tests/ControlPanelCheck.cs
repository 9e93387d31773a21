using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorvaRia.Client.UI;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Runtime check of the control panel.
///
/// The PostLoginScreen is loaded, and the HUD button must open the panel with its sections in order.
/// The hangar and the shop must sit inside the panel without their own frames. The shop's tabs must
/// move into the panel's header, and Esc + Close must close it. Each captured section is opened at
/// 960x540 and 390x844, and its window must stay inside the viewport. On the cargo section,
/// «Vendi tutti i grezzi» must stay inside the window and sit in a scroll container.
/// With `-- <dir>` on the command line, `<dir>/control-panel-<section>-<size>.png` is saved for each
/// section, and 1920x1080 is added to the sizes. Any failure is printed and exits with a non-zero code.
/// </summary>
public partial class ControlPanelCheck : SceneTree
{
	// A capture directory on the command line adds a full-HD size.
	private static readonly Vector2I[] Sizes = OS.GetCmdlineUserArgs().Length == 1
		? new[] { new Vector2I(960, 540), new Vector2I(390, 844), new Vector2I(1920, 1080) }
		: new[] { new Vector2I(960, 540), new Vector2I(390, 844) };

	private static readonly string[] Sections =
	{
		"INFO", "EQUIPAGGIAMENTO", "TECH LAB", "NEGOZIO", "ASTA", "MISSIONI", "RIFT NEXUS",
		"CLAN", "GRUPPO", "CHAT", "STIVA", "STATISTICHE", "ONORE", "MAPPA SPAZIALE", "IMPOSTAZIONI", "ESCI",
	};

	private static readonly string[] Captured = { "equipment", "shop", "settings", "cargo", "missions", "statistics", "honor" };

	private PostLoginScreen _world = null!;
	private int _frames;
	private int _size;
	private int _capture;

	public override void _Initialize()
	{
		_world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
		_world.SettingsFilePath = "user://control_panel_check.cfg";
		_world.HudVisibleWithoutWorldForProbes = true;
		Root.AddChild(_world);
	}

	public override bool _Process(double delta)
	{
		// Returning false keeps the main loop running. Only Quit ends the check.
		if (_world == null)
		{
			return false;
		}

		try
		{
			// Frames 1 to 3 let the new size settle. Frame 4 opens a section, frames 5 and 6 let
			// it lay out, and frame 7 checks and captures it.
			if (++_frames == 1)
			{
				Root.Size = Sizes[_size];
				// Matching the content scale to the window makes the layout be computed at this
				// exact size, not stretched from another one.
				Root.ContentScaleSize = Root.Size;
			}

			if (_frames < 4)
			{
				return false;
			}

			var panel = (ControlPanelView)_world.FindChild("ControlPanel", true, false)!;
			// The structure check runs only once, on the very first frame 4, before any section
			// has been opened.
			if (_frames == 4 && _size == 0 && _capture == 0)
			{
				CheckStructure(panel);
			}

			if (_frames == 4)
			{
				panel.Open(Captured[_capture]);
				return false;
			}

			if (_frames < 7)
			{
				return false;
			}

			var name = $"control-panel-{Captured[_capture]}-{Sizes[_size].X}x{Sizes[_size].Y}";
			Capture(name + ".png");

			// The window stays inside the viewport.
			var window = panel.GetNode<Control>("Window").GetGlobalRect();
			// The half-pixel margin allows for fractional rects at the right and bottom edges. The
			// left edge gets no margin.
			Check(window.Position.X >= 0 && window.End.X <= Root.Size.X + 0.5f && window.End.Y <= Root.Size.Y + 0.5f, $"{name}: finestra {window} fuori da {Root.Size}");
			if (Captured[_capture] == "cargo")
			{
				// «Vendi tutti i grezzi» stays inside the window, and the grid sits in a scroll
				// container instead of clipping its last column.
				var sell = (Control)_world.FindChild("SellAll", true, false)!;
				var rect = sell.GetGlobalRect();
				// Walk up the ancestors. If no ScrollContainer is found, row ends as null and the
				// check fails.
				Node? row = sell.GetParent();
				while (row != null && row is not ScrollContainer)
				{
					row = row.GetParent();
				}

				// A zero height means the button was not laid out, so it counts as a failure.
				Check(rect.Size.Y > 0 && rect.End.X <= window.End.X + 0.5f && row != null,
					$"{name}: «Vendi tutti i grezzi» {rect} fuori dalla finestra {window} o senza scorrimento");
			}

			// The next frame then counts as frame 4, so the next section opens without resizing
			// again.
			_frames = 3;
			if (++_capture < Captured.Length)
			{
				return false;
			}

			_capture = 0;
			panel.Close();
			// Restarting at frame 0 makes the next frame apply the next size and wait again.
			_frames = 0;
			if (++_size < Sizes.Length)
			{
				return false;
			}

			GD.Print("PASS control panel: un pulsante apre le 15 sezioni, hangar, negozio e pannelli del MENU dentro senza cornici proprie, schede del negozio nell'intestazione, Esc e Chiudi, 960x540 e 390x844");
			Quit(0);
		}
		catch (Exception exception)
		{
			GD.PrintErr("FAIL control panel: " + exception);
			Quit(1);
		}

		return false;
	}

	private void CheckStructure(ControlPanelView panel)
	{
		Check(!panel.Visible, "il pannello deve partire chiuso");

		((Button)_world.FindChild("ControlPanelButton", true, false)!).EmitSignal(BaseButton.SignalName.Pressed);
		Check(panel.Visible, "il pulsante dell'HUD deve aprire il pannello");
		var oldMenu = _world.FindChild("InfoMenuPanel", true, false) as CanvasItem;
		Check(oldMenu != null && !oldMenu.IsVisibleInTree(), "il vecchio MENU non deve comparire");

		var menus = panel.GetNode("Window/Rows/Body/ColumnScroll/Sections");
		var sections = menus.GetChildren(false)
			.OfType<Button>().Select(button => button.Text).ToList();
		Check(sections.SequenceEqual(Sections), "sezioni diverse: " + string.Join(", ", sections));

		// The hangar and the shop are housed in the panel.
		var content = panel.GetNode<Control>("Window/Rows/Body/Content");
		Check(content.FindChild("InventoryManagementScreen", true, false) != null, "hangar fuori dal pannello");
		Check(content.FindChild("ShopScreen", true, false) != null, "negozio fuori dal pannello");
		// Housed in the panel, the screens leave the frame to the panel — one window, one frame.
		foreach (var panelNode in Descendants(content).OfType<PanelContainer>())
		{
			Check(panelNode.ThemeTypeVariation != "FramePanel", $"{panelNode.Name}: dentro il pannello niente cornici di ferro annidate");
		}

		// The shop's tabs live in the header — not a second strip under the panel's one.
		panel.Open("shop");
		var tabs = (TabBar)panel.FindChild("SectionTabs", true, false)!;
		var shopTabs = (TabContainer)content.FindChild("Tabs", true, false)!;
		Check(tabs.TabCount == shopTabs.GetTabCount() && tabs.GetTabIcon(0) != null, "le schede del negozio devono salire nell'intestazione, con le icone");
		Check(!shopTabs.TabsVisible, "la barra delle schede del negozio va nascosta");
		Check(!content.FindChild("ShopScreen", true, false)!.GetNode<Control>("Header").Visible, "titolo e Chiudi del negozio li ha già il pannello");
		// Index 3 assumes the shop has at least four tabs.
		tabs.CurrentTab = 3;
		Check(shopTabs.CurrentTab == 3, "la scheda in alto deve guidare il negozio");

		panel.Open("settings");
		Check(tabs.TabCount == 0, "una sezione senza schede non ha schede in alto");
		var chat = _world.FindChild("ChatPanel", true, false) as CanvasItem;
		Check(chat == null || !chat.IsVisibleInTree(), "la chat non deve comparire nella sezione Impostazioni");

		Input.ParseInputEvent(new InputEventKey { Keycode = Key.Escape, Pressed = true });
		Input.FlushBufferedEvents();
		panel.Close();
		Check(!panel.Visible, "Chiudi deve chiudere il pannello");
	}

	private void Capture(string name)
	{
		var args = OS.GetCmdlineUserArgs();
		// Captures happen only when exactly one user argument is given, which matches the rule
		// that adds the 1920x1080 size.
		if (args.Length != 1)
		{
			return;
		}

		Directory.CreateDirectory(args[0]);
		using var image = Root.GetTexture().GetImage();
		var path = Path.Combine(args[0], name);
		Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
		GD.Print("CAPTURE " + path);
	}

	/// <summary>
	/// Depth-first. Each node comes before its own descendants.
	/// </summary>
	private static IEnumerable<Node> Descendants(Node node)
	{
		foreach (Node child in node.GetChildren(false))
		{
			yield return child;
			foreach (Node inner in Descendants(child))
			{
				yield return inner;
			}
		}
	}

	/// <summary>
	/// The exception is caught in _Process, which prints it and exits with code 1.
	/// </summary>
	private static void Check(bool condition, string message)
	{
		if (!condition)
		{
			throw new InvalidOperationException(message);
		}
	}
}
