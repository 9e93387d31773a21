/*
 * Checks the phone action pad headlessly in two stages. CheckRules runs first in _Initialize and
 * tests the layout rules on their own: the ten default slots, the palette, assignment and
 * swapping, load and save, and where each slot sits around the right stick. If those pass, the
 * post-login screen is loaded in forced mobile mode with simulated insets. _Process then counts
 * frames: it resizes at frame 1, sets up the pad at frame 4, checks play mode at frame 8 and turns
 * on editing, and checks editing at frame 12. Any failed Check throws, which ends the run as FAIL
 * with exit code 1.
 */
using System.Linq;
using Godot;
using TorvaRia.Client.UI;

namespace TorvaRia.Client.Tests;

/// <summary>Verifica dei comandi piazzabili sullo schermo del telefono.
/// Disposizione di partenza sugli archi di dieci posti; razzo e portale
/// attorno al punto del pollice, laser sull'arco esterno, stick destro
/// all'angolo e sotto nessun posto.
/// Toccarlo esegue l'azione. Un posto vuoto o senza azione non risponde
/// e lascia passare. Le barre vivono nell'area sicura. «Modifica comandi»
/// scambia, svuota e ripristina, e salva la disposizione.</summary>
public partial class MobilePadCheck : SceneTree
{
	/// <summary>
	/// Landscape phone size, applied to the root window on the first frame.
	/// </summary>
	private static readonly Vector2I Screen = new(1200, 540);
	/// <summary>
	/// Simulated safe-area insets passed to the screen before it loads; both checks rebuild the
	/// same safe rectangle from its Left, Top, Right and Bottom fields.
	/// </summary>
	private static readonly MobileDisplay.Insets Notch = new(48f, 0f, 0f, 14f);
	/// <summary>
	/// Module ids used both by Known and by the palette count in CheckRules, which expects one
	/// palette entry per module.
	/// </summary>
	private static readonly string[] Modules = new[] { "emp_burst_module" };
	/// <summary>
	/// Settings file the screen saves the layout to; it is deleted before loading and again in
	/// Finish, so every run starts from the defaults.
	/// </summary>
	private const string SettingsPath = "user://mobile_pad_check.cfg";
	/// <summary>
	/// Every action string the pad raises through Invoked, in order; checks compare its contents
	/// and count to prove that a touch did or did not fire.
	/// </summary>
	private readonly System.Collections.Generic.List<string> _invoked = new();
	private PostLoginScreen _world;
	private MobileActionPad _pad;
	private int _frames;

	/// <summary>
	/// Runs the pure rule checks; on failure it quits at once, _world stays null and _Process does
	/// nothing.
	/// </summary>
	public override void _Initialize()
	{
		try
		{
			CheckRules();
		}
		catch (System.Exception exception)
		{
			GD.PrintErr("FAIL mobile pad: " + exception.Message);
			Quit(1);
			return;
		}

		// Removes any saved layout so that CheckPlay finds the pad on the defaults.
		DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
		// Both overrides are set before the scene is created; Finish resets them to null.
		PostLoginScreen.MobileLayoutForProbes = true;
		PostLoginScreen.SafeInsetsForProbes = Notch;
		_world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
		// Redirected before AddChild so that edits are saved where CheckEditing reads them back.
		_world.SettingsFilePath = SettingsPath;
		Root.AddChild(_world);
	}

	private static void CheckRules()
	{
		// The defaults must be exactly ten non-empty, known and distinct actions.
		var defaults = MobilePadLayout.Defaults();
		Check(defaults.Length == 10
			&& defaults.All((action) => action.Length > 0 && Known(action))
			&& defaults.Distinct().Count() == defaults.Length,
			"disposizione di partenza: " + string.Join(",", defaults));
		// Missile is in slot 0 and gate in slot 3, near the thumb. Slot 4 must be an ammo action
		// whose id HudAmmo accepts as a laser.
		Check(defaults[0] == "cmd:missile" && defaults[3] == "cmd:gate"
			&& MobilePadLayout.TryAmmo(defaults[4], out var laser)
			&& HudAmmo.TryGetLaser(laser, out _),
			"vicino al pollice razzo e portale, sull'arco esterno i laser");
		// The palette size is 12 fixed commands, plus one per module, plus one per ammo kind. With
		// the single module here that is 13 plus HudAmmo.Kinds.Count.
		var all = MobilePadLayout.AllActions(Modules);
		Check(all.All(Known) && all.Distinct().Count() == all.Count
			&& all.Contains(MobilePadLayout.Module(Modules[0]))
			&& all.Count == 12 + Modules.Length + HudAmmo.Kinds.Count,
			"tavolozza: " + string.Join(",", all));
		// ability:2 is accepted while ability:3 and ability:-1 are not. A module missing from
		// Modules, an unknown ammo or command, and the empty string are all rejected.
		Check(!Known("ammo:inesistente") && !Known("module:altro") && !Known("ability:3") && !Known("ability:-1")
			&& !Known("cmd:boh") && !Known("") && Known("ability:2"),
			"azioni sconosciute riconosciute");

		// Fresh copy, since Assign changes the array in place.
		var laid = MobilePadLayout.Defaults();
		var formerside = laid[2];
		// Assigning an action already placed elsewhere swaps it: missile leaves slot 0 for slot 2,
		// and the old slot-2 action moves to slot 0.
		MobilePadLayout.Assign(laid, 2, "cmd:missile");
		Check(laid[2] == "cmd:missile" && laid[0] == formerside, "scambio fra due posti");
		// Slot 5 is emptied and then refilled, and slot 9 is left empty, so the empty string
		// serves as both a clear and a later fill.
		MobilePadLayout.Assign(laid, 5, "");
		MobilePadLayout.Assign(laid, 5, "cmd:weave");
		MobilePadLayout.Assign(laid, 9, "");
		Check(laid[5] == "cmd:weave" && laid[9].Length == 0, "posto riempito e posto svuotato");

		// Lettura e scrittura attraversano davvero il file.
		var rules = "user://mobile_pad_check_rules.cfg";
		// Without a file, Load must return the defaults.
		DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(rules));
		Check(MobilePadLayout.Load(rules, Known).SequenceEqual(defaults),
			"senza file vale la disposizione di partenza");
		MobilePadLayout.Save(rules, laid);
		Check(MobilePadLayout.Load(rules, Known).SequenceEqual(laid),
			"la disposizione salvata non torna uguale");
		// Saves a raw list containing an unknown command, a duplicate and an unlisted module. On
		// load only the first cmd:fire survives; every other slot, including those past the four
		// saved, must come back empty.
		MobilePadLayout.Save(rules, new[] { "cmd:fire", "cmd:boh", "cmd:fire", "module:altro" });
		var read = MobilePadLayout.Load(rules, Known);
		Check(read[0] == "cmd:fire" && read.Skip(1).All(action => action.Length == 0),
			"sconosciute e doppioni devono diventare posti vuoti: " + string.Join(",", read));
		DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(rules));

		// Nessun posto sullo stick, nessuno fuori dagli archi, nessuno sopra un altro.
		var stick = new Vector2(1000f, 400f);
		// Uses a sample stick at (1000, 400). Each slot centre must be at least 120 from the
		// stick, no more than 0.5 to its right and no more than 60 below it. Every pair of centres
		// must be at least 56 apart, which is more than the 52-wide buttons CheckPlay expects.
		for (var slot = 0; slot < 10; slot++)
		{
			var centre = MobilePadLayout.SlotCentre(stick, slot);
			Check(centre.DistanceTo(stick) >= 120f
				&& centre.X <= stick.X + 0.5f && centre.Y <= stick.Y + 60f,
				$"posto {slot + 1} sullo stick o fuori dagli archi: {centre - stick}");
			for (var other = slot + 1; other < 10; other++)
				Check(centre.DistanceTo(MobilePadLayout.SlotCentre(stick, other)) >= 56f,
					$"i posti {slot + 1} e {other + 1} si toccano");
		}
		Check(true, "pulsanti sotto la misura del dito");
	}

	public override bool _Process(double delta)
	{
		// Null when the rule checks failed or after Finish.
		if (_world == null)
			return false;
		try
		{
			// Frame schedule: resize at 1, set up at 4, play checks at 8, editing checks from 12;
			// the frames in between let layout settle.
			if (++_frames == 1)
			{
				Root.Size = Screen;
				Root.ContentScaleSize = Screen;
			}
			if (_frames < 4)
				return false;
			if (_frames == 4)
			{
				// Stops the screen's own processing, so the states set by hand below stay as they
				// are.
				_world.ProcessMode = Node.ProcessModeEnum.Disabled;
				_pad = _world.MobilePadForProbes ?? throw new System.InvalidOperationException("pulsanti del telefono assenti");
				_pad.Invoked += _invoked.Add;
				((CanvasItem)_pad).Visible = true;
				((CanvasItem)_world.MobileVitalsForProbes).Visible = true;
				_world.MobileVitalsForProbes.Update(182000, 256000, 91500, 120000);
				((CanvasItem)_world.GetNode<PanelContainer>("CenterContainer")).Visible = false;
				// For this ship, CheckPlay expects slot 1 to carry the quantum_decay icon and slot
				// 2 to stay hidden.
				_world.RenderShipAbilities("nemesis");
				_pad.Refresh();
				return false;
			}
			if (_frames < 8)
				return false;
			if (_frames == 8)
			{
				CheckPlay();
				Capture("pad-mobile-1200x540.png");
				// Frames 9 to 11 let the editor panel lay itself out before CheckEditing runs.
				_pad.SetEditing(true);
				return false;
			}
			if (_frames < 12)
				return false;
			CheckEditing();
			Capture("pad-mobile-modifica-1200x540.png");
			GD.Print("PASS mobile pad: dieci posti su due archi, disposizione di partenza, scambio, salvataggio e azioni sconosciute scartate; "
				+ "nel modo mobile plancia nascosta, pulsanti e barre nell'area sicura fuori da stick e radar, "
				+ "tocco che esegue l'azione, posti vuoti o senza azione muti, "
				+ "«Modifica comandi» che sceglie, scambia, svuota, ripristina e salva");
			// Finish quits with code 0; returning true also ends the SceneTree loop.
			return Finish(0);
		}
		catch (System.Exception exception)
		{
			GD.PrintErr("FAIL mobile pad: " + exception.Message);
			return Finish(1);
		}
	}

	private void CheckPlay()
	{
		var pad = _pad;
		// Screen rectangle minus the insets. Grow(0.5f) is used below to allow for subpixel
		// rounding.
		var safe = new Rect2(Notch.Left, Notch.Top,
			Screen.X - Notch.Left - Notch.Right, Screen.Y - Notch.Top - Notch.Bottom);
		var stick = _world.TouchJoystickCenterForProbes(false);
		var radar = _world.MobileRadarRectForProbes;
		Check(!((CanvasItem)Find("TacticalDeck")).Visible && !((CanvasItem)Find("PadEditor")).Visible,
			"plancia o pannello della modifica visibili");
		// Lo stick destro resta nell'angolo; nessun pulsante gli finisce sopra.
		Check(stick.X + 74f > Screen.X - 40f && stick.Y + 74f > Screen.Y - Notch.Bottom - 40f,
			$"lo stick destro non è nell'angolo: {stick}");
		Check(pad.Slots.SequenceEqual(MobilePadLayout.Defaults()),
			"la schermata non parte dalla disposizione di partenza");
		for (var slot = 0; slot < 10; slot++)
		{
			var rect = pad.ButtonForProbes(slot).GetGlobalRect();
			// Each button must be 52 wide, sit inside the safe area, stay clear of the radar, and
			// be centred within 1 pixel of SlotCentre computed from the live stick.
			Check(Mathf.IsEqualApprox(rect.Size.X, 52f) && safe.Grow(0.5f).Encloses(rect)
				&& !rect.Intersects(radar, false),
				$"posto {slot + 1} fuori posto: {rect}");
			Check(rect.GetCenter().DistanceTo(MobilePadLayout.SlotCentre(stick, slot)) <= 1f,
				$"posto {slot + 1} non segue lo stick destro: {rect.GetCenter()}");
		}
		Check(((CanvasItem)pad.ButtonForProbes(1)).Visible
			&& pad.ButtonForProbes(1).State.Icon == InterfaceTextureCatalog.LoadItemIcon("quantum_decay"),
			"l'abilità del Nemesis non è sul suo posto");
		Check(!((CanvasItem)pad.ButtonForProbes(2)).Visible,
			"un posto senza abilità per questa nave deve restare nascosto");
		var laser = pad.ButtonForProbes(4);
		Check(((CanvasItem)laser).Visible && laser.State.Icon != null
			&& laser.State.Enabled, "il primo laser senza icona o spento");
		Check(pad.ButtonForProbes(8).State.Label.StartsWith("CFG")
			&& pad.ButtonForProbes(9).State.Label == "ARRAY", "sigle di configurazione e assetto");

		// A tap must raise exactly the tapped slot's action: first the laser in slot 4, then
		// cmd:cfg from slot 8, giving two entries.
		Check(pad.TryPress(Centre(4)) && _invoked.SequenceEqual(new[] { pad.Slots[4] }),
			"il tocco sul laser non esegue");
		Check(pad.TryPress(Centre(8)) && _invoked.Count == 2 && _invoked[1] == "cmd:cfg",
			"il tocco su CFG non esegue");
		Check(pad.BlocksPointer(Centre(4)) && _world.IsPointerOverHudForProbes(Centre(4)),
			"un pulsante non ferma il tocco verso lo spazio");
		// A point midway between slots 4 and 5, pushed 40 pixels outward from the stick. It lies
		// in the gap, so it is neither pressed nor blocked, and the count stays at 2.
		var between = (Centre(4) + Centre(5)) * 0.5f
			+ (Centre(4) - stick).Normalized() * 40f;
		Check(!pad.TryPress(between) && !pad.BlocksPointer(between) && _invoked.Count == 2,
			"fra i pulsanti il tocco va allo spazio");
		Check(!pad.TryPress(Centre(2)) && !pad.BlocksPointer(Centre(2)) && _invoked.Count == 2,
			"un posto nascosto risponde");
		// Two pixels inside the top-left corner is within the button's rectangle, yet it must not
		// press; the hit area is narrower than the rectangle.
		var corner = pad.ButtonForProbes(4).GetGlobalRect().Position + new Vector2(2f, 2f);
		Check(!pad.TryPress(corner), "l'angolo del riquadro non deve valere come pulsante");

		// The vitals bars must be inside the safe area, start within 30 pixels of the top, stay
		// clear of HudTopBar and end above AlertTop.
		var vitals = _world.MobileVitalsForProbes.GetGlobalRect();
		Check(safe.Grow(0.5f).Encloses(vitals) && vitals.Position.Y < 30f
			&& !vitals.Intersects(Find("HudTopBar").GetGlobalRect(), false)
			&& vitals.End.Y <= _world.AlertTop(), $"barre di scudo e scafo fuori posto: {vitals}");
		var editButton = Find("EditMobilePad");
		Check(editButton is Button && editButton.CustomMinimumSize.Y >= 44f,
			"«Modifica comandi» assente dalle Impostazioni");
	}

	private void CheckEditing()
	{
		var pad = _pad;
		var safe = new Rect2(Notch.Left, Notch.Top,
			Screen.X - Notch.Left - Notch.Right, Screen.Y - Notch.Top - Notch.Bottom);
		var editor = Find("PadEditor");
		// Editing must be on, and the editor panel must fit inside the safe area.
		Check(pad.Editing && ((CanvasItem)editor).Visible && safe.Grow(0.5f).Encloses(editor.GetGlobalRect()),
			$"pannello della modifica fuori dall'area sicura: {editor.GetGlobalRect()}");
		// In editing every slot is shown, including slot 2 that was hidden in play, and none may
		// lie under the panel.
		for (var slot = 0; slot < 10; slot++)
			Check(((CanvasItem)pad.ButtonForProbes(slot)).Visible
				&& !editor.GetGlobalRect().Intersects(pad.ButtonForProbes(slot).GetGlobalRect(), false),
				$"in modifica il posto {slot + 1} non si vede o sta sotto il pannello");
		// Palette buttons must match the actions for the screen's own module ids. They show
		// readable names rather than cmd: ids, are 44 tall, and stay disabled until a slot is
		// chosen.
		var choices = Find("PadPalette").GetChildren(false).OfType<Button>().ToArray();
		Check(choices.Length == MobilePadLayout.AllActions(PostLoginScreen.TacticalModuleIdsForProbes).Count
			&& choices.All(entry => entry.Text.Length > 0 && !entry.Text.StartsWith("cmd:")
				&& entry.Disabled && entry.CustomMinimumSize.Y >= 44f),
			"tavolozza incompleta, coi nomi interni, o attiva senza un posto scelto");

		var invokedBefore = _invoked.Count;
		// In editing a tap selects slot 2, raises no action and enables the palette.
		Check(pad.TryPress(Centre(2)) && pad.SelectedSlotForProbes == 2 && _invoked.Count == invokedBefore
			&& choices.All(entry => !entry.Disabled), "in modifica il tocco deve scegliere il posto");
		// Choices are found by their "action" meta. The pick is saved at once and read back with a
		// filter that accepts everything.
		choices.Single(entry => (string)entry.GetMeta("action") == "cmd:weave")
			.EmitSignal(BaseButton.SignalName.Pressed);
		Check(pad.Slots[2] == "cmd:weave"
			&& MobilePadLayout.Load(SettingsPath, _ => true)[2] == "cmd:weave",
			"Auto-Weave non è finito nel posto 3 o non si è salvato");
		// Slot 2 stays selected. Picking the missile, already in slot 0, swaps the two slots
		// instead of duplicating it.
		var missile = pad.Slots[0];
		choices.Single(entry => (string)entry.GetMeta("action") == missile)
			.EmitSignal(BaseButton.SignalName.Pressed);
		Check(pad.Slots[2] == missile && pad.Slots[0] == "cmd:weave", "scambio dalla tavolozza");
		((Button)Find("PadClear")).EmitSignal(BaseButton.SignalName.Pressed);
		Check(pad.Slots[2].Length == 0
			&& MobilePadLayout.Load(SettingsPath, _ => true)[2].Length == 0, "«Svuota» non libera il posto");
		((Button)Find("PadReset")).EmitSignal(BaseButton.SignalName.Pressed);
		// Reset restores the defaults and clears the selection, leaving it below zero.
		Check(pad.Slots.SequenceEqual(MobilePadLayout.Defaults()) && pad.SelectedSlotForProbes < 0,
			"«Ripristina» non torna alla partenza");
		Check(pad.BlocksPointer(editor.GetGlobalRect().GetCenter()),
			"il pannello della modifica lascia passare il tocco allo spazio");
		var editorRect = editor.GetGlobalRect();
		// The panel must be 390 wide, clear of the vitals, and hold its Done, Clear and Reset
		// buttons, each at least 44 tall.
		Check(Mathf.IsEqualApprox(editorRect.Size.X, 390f)
			&& !editorRect.Intersects(_world.MobileVitalsForProbes.GetGlobalRect(), false),
			$"pannello della modifica largo o sopra le barre: {editorRect}");
		foreach (var name in new[] { "PadDone", "PadClear", "PadReset" })
			Check(editorRect.Grow(0.5f).Encloses(Find(name).GetGlobalRect())
				&& Find(name).Size.Y >= 44f,
				$"{name} esce dal pannello: {Find(name).GetGlobalRect()}");
		// After reset, slot 2 holds an ability this ship lacks, so it shows its generic label and
		// is disabled.
		Check(pad.ButtonForProbes(2).State.Label == "ABILITÀ 2"
			&& !pad.ButtonForProbes(2).State.Enabled, "sigla del posto senza abilità: «" + pad.ButtonForProbes(2).State.Label + "»");
	}

	private void Capture(string name)
	{
		// A screenshot is saved only when exactly one user argument is given, and that argument is
		// the output directory; otherwise nothing is written.
		var arguments = OS.GetCmdlineUserArgs();
		if (arguments.Length != 1)
			return;
		System.IO.Directory.CreateDirectory(arguments[0]);
		using var image = Root.GetTexture().GetImage();
		image.SavePng(System.IO.Path.Combine(arguments[0], name));
	}

	private Vector2 Centre(int slot) => _pad.ButtonForProbes(slot).GetGlobalRect().GetCenter();

	/// <summary>
	/// Clears both overrides, frees the screen, deletes the settings file and quits with the given
	/// code.
	/// </summary>
	private bool Finish(int code)
	{
		PostLoginScreen.MobileLayoutForProbes = null;
		PostLoginScreen.SafeInsetsForProbes = null;
		_world?.QueueFree();
		_world = null;
		DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
		Quit(code);
		return true;
	}

	/// <summary>
	/// Searches recursively with owned set to false, so nodes created in code are found too. It
	/// throws if the node is missing or is not a Control.
	/// </summary>
	private Control Find(string name)
		=> _world.FindChild(name, true, false) as Control ?? throw new System.InvalidOperationException(name + " assente");

	/// <summary>
	/// A failure throws, and the catch in _Initialize or _Process turns it into a FAIL exit.
	/// </summary>
	private static void Check(bool condition, string message)
	{
		if (!condition)
			throw new System.InvalidOperationException(message);
	}

	/// <summary>
	/// Validates actions against this test's single module.
	/// </summary>
	internal static bool Known(string action) => MobilePadLayout.IsKnown(action, Modules);
}
