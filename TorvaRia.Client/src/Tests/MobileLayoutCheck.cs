/*
 * Runs a headless Godot check of the mobile HUD layout. `_Initialize` deletes a private settings
 * file, sets the screen's static probe overrides for mobile mode and notch insets, and adds the
 * post-login screen to the root. `_Process` then steps through numbered frames: frame 1 sizes the
 * window, frame 4 stops the screen and shows its HUD pieces by hand, and frame 8 runs every
 * assertion in one pass. `Check` throws on the first broken rule, the catch turns that into exit
 * code 1, and `Finish` clears the overrides, frees the screen and quits. With exactly one user
 * argument it also saves a screenshot into that folder.
 */
using TorvaRia.Client.UI;
using Godot;

namespace TorvaRia.Client.Tests;

// Prova di layout mobile. Apre lo schermo di gioco con un file di impostazioni proprio, forza il
// modo mobile e i lati sicuri di un telefono con una tacca a sinistra, accende barra, stick e barre
// e controlla le regole: area sicura, pulsanti da 44, plancia nascosta, radar al posto della
// minimappa, mappa grande a tocco, rientri e scala del telefono, stato iniziale dei pannelli.
//   godot --headless --path Client res://Tests/MobileLayoutCheck.tscn -- ../HudMobile
// Un controllo fallito o un errore: esce a 1.
public partial class MobileLayoutCheck : SceneTree
{
    /// <summary>
    /// A file used only by this check, deleted in `_Initialize`; the check that the mission panel
    /// starts collapsed to an icon depends on no saved choice being present.
    /// </summary>
    private const string SettingsPath = "user://mobile_layout_check.cfg";
    private static readonly Vector2I Screen = new(1200, 540);
    /// <summary>
    /// With these insets the safe area works out to x 48 to 1200 and y 0 to 526 on the 1200x540
    /// screen, as built below.
    /// </summary>
    private static readonly MobileDisplay.Insets Notch = new(48, 0, 0, 14);

    /// <summary>
    /// Set to null by `Finish`, which makes any later `_Process` call return at once.
    /// </summary>
    private PostLoginScreen? _world;
    private int _frames;

    public override void _Initialize()
    {
        Godot.DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        // Both overrides are static, so they outlive this node; `Finish` puts them back to null on
        // both the pass and the fail path.
        PostLoginScreen.MobileLayoutForProbes = true;
        PostLoginScreen.SafeInsetsForProbes = Notch;
        _world = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        // Assigned before `AddChild`, so the path is already set when the screen enters the tree.
        _world.SettingsFilePath = SettingsPath;
        Root.AddChild(_world);
    }

    public override bool _Process(double delta)
    {
        if (_world == null) return false;
        try
        {
            // The counter is incremented before the comparison, so the first call sees 1.
            if (++_frames == 1)
            {
                // Finestra come su un telefono in orizzontale.
                Root.Size = Screen;
                // The content scale is set as well as the window size, so layout units match the
                // 1200x540 pixels the rectangles are compared against.
                Root.ContentScaleSize = Screen;
            }
            // Frames 2 and 3 do nothing, leaving time after the resize before the HUD is touched.
            if (_frames < 4) return false;

            // `Find` throws when a node is missing, which reaches the catch and ends the run as
            // FAIL.
            var topBar = Find("HudTopBar");
            var deck = Find("TacticalDeck");
            if (_frames == 4)
            {
                // Si ferma lo schermo e si accende a mano quello che la partita mostrerebbe.
                _world.ProcessMode = Node.ProcessModeEnum.Disabled;
                topBar.Visible = true;
                _world.MobilePadForProbes.Visible = true;
                _world.MobilePadForProbes.Refresh();
                _world.MobileVitalsForProbes.Visible = true;
                _world.GetNode<PanelContainer>("CenterContainer").Visible = false;
                _world.ShowActionFeedbackForProbes("Bersaglio fuori portata");
                return false;
            }
            // Frames 5 to 7 wait again after the manual changes; the assertions run only from
            // frame 8.
            if (_frames < 8) return false;

            Check(PostLoginScreen.IsMobileLayout && _world.TouchControlsVisibleForProbes,
                "stick a schermo spenti nel modo mobile");
            Check(!Find("TelemetryLabel").Visible, "FPS visibile sul telefono");
            // Senza file delle impostazioni la missione parte chiusa a icona.
            Check(!Find("QuestTrackerPanel").Visible && Find("BtnToggleQuest").Visible,
                "la missione non parte chiusa a icona");
            // Pulsanti a destra: almeno 44 punti per lato.
            foreach (var name in new[] { "BtnToggleQuest", "ControlPanelButton" })
            {
                var size = Find(name).Size;
                Check(size.X >= 44 && size.Y >= 44, $"{name} è {size}, sotto 44 per lato");
            }

            // With the notch this is Rect2(48, 0, 1200-48-0, 540-0-14), i.e. 1152 by 526.
            var safe = new Rect2(Notch.Left, Notch.Top, Screen.X - Notch.Left - Notch.Right, Screen.Y - Notch.Top - Notch.Bottom);
            var stickCenter = _world.TouchJoystickCenterForProbes(false);
            // `Grow(0.5f)` allows half a point on each side, so rectangles that end exactly on the
            // safe edge after rounding still pass.
            foreach (var box in new[] { topBar, _world.MobileVitalsForProbes, Find("ActionFeedback") })
                Check(safe.Grow(0.5f).Encloses(box.GetGlobalRect()),
                    $"{box.Name} esce dall'area sicura: {box.GetGlobalRect()}");
            Check(!deck.Visible, "la plancia del PC c'è ancora nel modo mobile");
            // Together with the check after `CheckExpandedMap`, this pins the right stick centre
            // to x in (1086, 1126] and y in (412, 452].
            Check(stickCenter.X + 74 > Screen.X - 40 && stickCenter.Y + 74 > Screen.Y - Notch.Bottom - 40,
                $"lo stick destro non scende nell'angolo: {stickCenter}");
            // A zero or negative width is how a hidden square minimap is accepted here.
            Check(_world.MinimapRectForProbes.Size.X <= 0, "la minimappa quadrata c'è ancora nel modo mobile");
            var radar = _world.MobileRadarRectForProbes;
            // The radar must be 124 wide, sit inside the safe area, reach past x 1160 and start
            // above y 40, which places it in the top right corner.
            Check(Mathf.IsEqualApprox(radar.Size.X, 124) && safe.Grow(0.5f).Encloses(radar) && radar.End.X > Screen.X - 40 && radar.Position.Y < 40,
                $"radar fuori posto: {radar}");
            // Requires a gap of at least 6 between the top bar's right end and the radar's left
            // edge.
            Check(topBar.GetGlobalRect().End.X <= radar.Position.X - 6,
                $"la barra in alto copre il radar: {topBar.GetGlobalRect()}");
            CheckRadarRules();
            CheckExpandedMap();
            Check(stickCenter.X + 74 <= Screen.X - Notch.Right && stickCenter.Y + 74 <= Screen.Y - Notch.Bottom,
                $"punto di riposo del pollice destro fuori dall'area sicura: {stickCenter}");
            Check(!_world.TouchAimConeVisibleForProbes, "cono di mira disegnato senza stick");
            // Avvisi in testa ma sotto la barra in alto.
            Check(_world.AlertTop() >= Notch.Top + 60, "avvisi sopra la barra in alto");
            // I valori di scala e di rientro non hanno un terminale qui sotto: si guarda la regola.
            var insetsForHole = MobileDisplay.InsetsFor(new Rect2I(96, 0, 2304, 1052), new Vector2I(2400, 1080), 2);
            Check(insetsForHole == new MobileDisplay.Insets(48, 0, 0, 14), $"rientri: {insetsForHole}");
            // Area vuota od occupata tutta: niente rientri.
            var empty = MobileDisplay.InsetsFor(new Rect2I(), new Vector2I(2400, 1080), 2);
            Check(empty == default && MobileDisplay.InsetsFor(new Rect2I(0, 0, 2400, 1080), new Vector2I(2400, 1080), 2) == default,
                "un'area vuota o piena non deve dare rientri");
            // The expected scales are 2 for a 2400x1080 display and 1 for 1280x480.
            Check(Mathf.IsEqualApprox(MobileDisplay.ScaleFor(new Vector2I(2400, 1080)), 2)
                && Mathf.IsEqualApprox(MobileDisplay.ScaleFor(new Vector2I(1280, 480)), 1), "scala del telefono");
            // Stato iniziale: senza file missione e booster partono a icona sul telefono; una
            // scelta salvata, anche tutta aperta, si tiene quella.
            var fresh = "user://mobile_layout_check_none.cfg";
            Godot.DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(fresh));
            // Without a file, `Load` returns the defaults it is given: none for null, mission and
            // booster for the mobile defaults.
            Check(HudCollapse.Load(fresh, null).Count == 0
                  && HudCollapse.Load(fresh, HudCollapse.MobileDefaults).SetEquals(new[] { "mission", "booster" }),
                  "valori di partenza senza file");
            // Saving an empty set counts as a player choice, so the next load must return empty
            // rather than the defaults.
            HudCollapse.Save(fresh, System.Array.Empty<string>());
            Check(HudCollapse.Load(fresh, HudCollapse.MobileDefaults).Count == 0,
                "dopo una scelta del giocatore i valori di partenza non tornano");
            Godot.DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(fresh));
            // These are the arguments after `--` on the command line, as in the usage example
            // above.
            var argv = OS.GetCmdlineUserArgs();
            if (argv.Length == 1)
            {
                System.IO.Directory.CreateDirectory(argv[0]);
                // `using` disposes the captured image after it is written.
                using var shot = Root.GetTexture().GetImage();
                shot.SavePng(System.IO.Path.Combine(argv[0], "hud-mobile-1200x540.png"));
            }
            GD.Print("PASS mobile layout: modo mobile a 1200x540 con stick, missione e booster a icona di partenza, " +
                     "FPS nascosto, pulsanti da 44, barra, barre di scudo e scafo, avvisi e stick dentro l'area sicura " +
                     "con una tacca a sinistra, plancia nascosta e stick destro nell'angolo, regole dei rientri; radar " +
                     "a cerchio in alto a destra al posto della minimappa, portata e bordo, mappa a tutto schermo a " +
                     "tocco con X");
            // `Finish` returns true, and returning true from `_Process` ends the main loop.
            return Finish(0);
        }
        catch (System.Exception ex)
        {
            // Each failed `Check` arrives here as an exception with its message, and so do missing
            // nodes and engine errors.
            GD.PrintErr($"FAIL mobile layout: {ex.Message}");
            return Finish(1);
        }
    }

    /// <summary>
    /// Checks the radar projection against a radius of 60. A target 1000 east maps to 30, and a
    /// target 2000 north maps to the rim at -60 and is still in range. A target at 10000 lies
    /// outside and is clamped to length 60 along (0.6, 0.8). The ship's own position maps to the
    /// centre.
    /// </summary>
    private static void CheckRadarRules()
    {
        // A non-zero origin makes the results depend on the offset from the ship, not on the
        // target's absolute position.
        var place = new Vector2(1000, -500);
        var direction = MobileRadarView.Project(place, place + new Vector2(1000, 0), 60, out var inRange);
        Check(inRange && direction.IsEqualApprox(new Vector2(30, 0)), $"metà portata: {direction}");
        direction = MobileRadarView.Project(place, place + new Vector2(0, -2000), 60, out inRange);
        Check(inRange && direction.IsEqualApprox(new Vector2(0, -60)), $"bordo a nord: {direction}");
        direction = MobileRadarView.Project(place, place + new Vector2(6000, 8000), 60, out inRange);
        Check(!inRange && Mathf.IsEqualApprox(direction.Length(), 60) && direction.Normalized().IsEqualApprox(new Vector2(0.6f, 0.8f)), $"fuori portata: {direction}");
        Check(MobileRadarView.Project(place, place, 60, out inRange) == Vector2.Zero && inRange, "la propria nave al centro");
    }

    private void CheckExpandedMap()
    {
        var expanded = _world!.MinimapExpandedForProbes;
        // A non-null handler is the sign that the screen has put the large map into tap mode.
        Check(expanded.MapTapped != null, "la mappa grande non è nel modo a tocco");
        var taps = 0;
        var last = Vector2.Zero;
        // The screen's handler is replaced by a counter, so the taps and the last position below
        // come only from this map view.
        expanded.MapTapped = position => { taps++; last = position; return true; };
        var mapRect = MinimapExpandedView.MapRect(Screen);
        var closeRect = MinimapExpandedView.CloseRect(Screen);
        // The close button must lie inside the screen, must not overlap the map and must be at
        // least 44 wide.
        Check(new Rect2(Vector2.Zero, Screen).Encloses(closeRect) && !mapRect.Intersects(closeRect) && closeRect.Size.X >= 44,
            $"X fuori posto: {closeRect}");
        expanded.Open();
        Touch(expanded, mapRect.GetCenter());
        Check(taps == 1 && last == mapRect.GetCenter() && !expanded.Visible, "il tocco sulla mappa deve dare la destinazione e chiudere");
        expanded.Open();
        Touch(expanded, closeRect.GetCenter());
        Check(taps == 1 && !expanded.Visible, "la X deve chiudere senza muovere");
        expanded.Open();
        // (4, 4) is expected to be outside the map rect, so this tap tests close without moving.
        Touch(expanded, new Vector2(4, 4));
        Check(taps == 1 && !expanded.Visible, "il tocco fuori dalla mappa deve chiudere senza muovere");
        // Un clic ricavato dal tocco non deve contare due volte, un clic vero sì.
        expanded.Open();
        var synthetic = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true };
        synthetic.Position = mapRect.GetCenter();
        // Godot gives mouse events emulated from touch the device id -1; the view must ignore
        // them, or a single tap would count twice.
        synthetic.Device = -1;
        expanded._Input(synthetic);
        Check(taps == 1 && expanded.Visible, "il clic ricavato dal tocco non deve contare");
        var real = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true };
        real.Position = mapRect.GetCenter();
        // Left at the default device, so this click is treated as genuine and counts as the second
        // tap.
        expanded._Input(real);
        Check(taps == 2 && !expanded.Visible, "un clic vero vale come un tocco");
    }

    // Gli eventi simulati prendono la stessa strada del vero: si fissa l'indice del dito.
    private static void Touch(MinimapExpandedView view, Vector2 at, int device = 0)
        => view._Input(new InputEventScreenTouch { Index = 0, Position = at, Pressed = true, Device = device });

    /// <summary>
    /// Reached on both pass and fail, so the static overrides are always reset before quitting.
    /// </summary>
    private bool Finish(int code)
    {
        PostLoginScreen.MobileLayoutForProbes = null;
        PostLoginScreen.SafeInsetsForProbes = null;
        _world?.QueueFree();
        _world = null;
        Quit(code);
        return true;
    }

    /// <summary>
    /// Searches recursively with owned set to false, so nodes added by code, not owned by the
    /// scene, are also found.
    /// </summary>
    private Control Find(string name) => _world!.FindChild(name, true, false) as Control ?? throw new System.InvalidOperationException(name + " assente");
    /// <summary>
    /// Throws instead of returning a result, so the first failed rule skips every check after it.
    /// </summary>
    private static void Check(bool condition, string message) { if (!condition) throw new System.InvalidOperationException(message); }
}
