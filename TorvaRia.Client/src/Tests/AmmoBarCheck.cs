/*
 * Headless Godot probe that builds the post-login screen, drives its ammo bar through three
 * frame-counted stages, and quits with code 0 on success or 1 at the first failed check.
 * _Initialize deletes the settings file and creates the screen. In stage 0 (960x540), _Process
 * checks default slots, clicks, keys and palette editing, then bounds. Stage 1 reuses the same
 * screen at 390x844 for status display and bounds. Stage 2 builds a fresh screen and checks that
 * the layout saved in stage 0 was loaded back from the file.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TorvaRia.Client.UI;
using Godot;

namespace TorvaRia.Client.Tests;

/// Probe della barretta delle munizioni nella parte alta.
///
///   godot --path clients/godot -- .codex-screens        960x540
///   godot --path clients/godot -- .codex-screens-mobile 390x844
///
/// Verifica i sette riquadri, le quantità, il laser in uso, la ricarica del razzo,
/// clic e tasti 1-7, la palette che mette, sposta e svuota, la disposizione salvata
/// e che la barra resti dentro lo schermo.
public partial class AmmoBarCheck : SceneTree
{
    /// <summary>
    /// Indexed by stage; Math.Min at the resize step makes stage 2 reuse the mobile size.
    /// </summary>
    private static readonly Vector2I[] Sizes =
    [
        new Vector2I(960, 540),
        new Vector2I(390, 844),
    ];
    /// <summary>
    /// Shared between the probe and every screen it creates, so stage 2 reads back exactly what
    /// stage 0 wrote.
    /// </summary>
    private const string SettingsPath = "user://ammo_bar_check.cfg";
    private PostLoginScreen _screen;
    /// <summary>
    /// Filled by the SlotActivated handler added in stage 0, which stays attached, so later
    /// activations would also land here.
    /// </summary>
    private readonly List<string> _used = [];
    /// <summary>
    /// Counts frames within the current stage and is reset to 0 at every stage change, which makes
    /// frame 1 of each stage apply its window size.
    /// </summary>
    private int _frames;
    private int _stage;

    public override void _Initialize()
    {
        Root.Theme = InterfaceTheme.Shared;
        var absolutePath = ProjectSettings.GlobalizePath(SettingsPath);
        // Deleting the file first means stage 0 starts from the built-in default layout and not
        // from an earlier run.
        DirAccess.RemoveAbsolute(absolutePath);
        _screen = NewScreen();
    }

    private PostLoginScreen NewScreen()
    {
        var screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        screen.SettingsFilePath = SettingsPath;
        screen.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(screen);
        return screen;
    }

    public override bool _Process(double delta)
    {
        // Returning false keeps the main loop running; only Quit ends the probe.
        if (_screen == null) return false;
        try
        {
            ++_frames;
            if (_frames == 1)
            {
                Root.Size = Sizes[Math.Min(_stage, 1)];
                Root.ContentScaleSize = Root.Size;
            }
            // Frames 2 and 3 let the new size and layout settle before any node is measured.
            if (_frames < 4) return false;
            UpdateVisibility(_screen);
            var bar = Bar();
            switch (_stage)
            {
                // Stage 0 runs all interaction checks once, then leaves the palette open with QC-4
                // armed and the center container hidden for the screenshot; frames 5 to 7 fall
                // through and return false.
                case 0 when _frames == 4:
                    CheckDefaultsAndUse(bar);
                    CheckConfiguration(bar);
                    bar.SetConfiguring(true);
                    bar.Arm("QC-4");
                    _screen.GetNode<Control>("CenterContainer").Visible = false;
                    return false;
                // Stage 0 repeats ShowStatus on frames 8 to 10 and checks at 10. Stage 1 re-arms
                // PC-3 on every frame from 8 and, from frame 12, applies the status until its
                // checks at 14.
                case 0 when _frames >= 8:
                case 1 when _frames >= 8:
                    if (_stage == 1)
                    {
                        bar.SetConfiguring(true);
                        bar.Arm("PC-3");
                        _screen.GetNode<Control>("CenterContainer").Visible = false;
                        if (_frames < 12) return false;
                    }
                    ShowStatus(bar);
                    if (_frames < (_stage == 0 ? 10 : 14)) return false;
                    Check(bar.Visible && Inside(bar), $"barra fuori da {Root.Size}: {bar.GetGlobalRect()}");
                    Check(Inside(_screen.FindChild("AmmoPalette", true, false) as Control), "palette fuori dallo schermo");
                    Capture($"ammo-bar-{Sizes[_stage].X}x{Sizes[_stage].Y}.png");
                    if (_stage == 0)
                    {
                        // The same screen is kept and only the counter resets, so the next frame 1
                        // resizes it to 390x844.
                        _stage = 1;
                        _frames = 0;
                        return false;
                    }
                    // A freshly instantiated screen has to take its slot layout from the settings
                    // file written in stage 0.
                    _screen.QueueFree();
                    _screen = NewScreen();
                    _stage = 2;
                    _frames = 0;
                    return false;
                case 2 when _frames == 4:
                    // Expected saved layout: NV-6 moved into slot 1, which left index 5 empty;
                    // index 1 cleared by right-click; PC-3 and missile untouched at their
                    // defaults.
                    Check(bar.Slots[0] == "NV-6" && bar.Slots[5] == string.Empty && bar.Slots[1] == string.Empty
                        && bar.Slots[2] == "PC-3" && bar.Slots[6] == "missile",
                        "la disposizione va ritrovata dal file: " + string.Join(",", bar.Slots));
                    GD.Print("PASS ammo bar: sette riquadri coi sei laser e il razzo, quantità, laser in uso e " +
                        "ricarica, clic e tasti 1-7, palette che mette, sposta e svuota, clic destro, " +
                        "disposizione salvata, dentro 960x540 e 390x844");
                    Quit();
                    return false;
            }
        }
        catch (Exception exception)
        {
            // Any exception, from Check or from a failed cast or reflection call, ends the run
            // with exit code 1.
            GD.PrintErr("FAIL ammo bar: " + exception);
            Quit(1);
        }
        return false;
    }

    private void CheckDefaultsAndUse(AmmoBarView bar)
    {
        // Default order, where index 0 is PC-1 and index 6 is missile.
        var kinds = new[] { "PC-1", "PC-2", "PC-3", "QC-4", "SYP-2", "NV-6", "missile" };
        Check(kinds.Length == 7 && bar.Slots.Count == kinds.Length, "sette riquadri");
        for (var index = 0; index < 7; ++index)
        {
            Check(bar.Slots[index] == kinds[index], $"riquadro {index + 1}: {bar.Slots[index]} invece di {kinds[index]}");
            var slot = SlotButton(index);
            Check(slot.IconTexture != null, $"icona del riquadro {index + 1}");
            Check(slot.GetNode<Label>("Key").Text == (index + 1).ToString(), $"tasto del riquadro {index + 1}");
        }
        // The tactical deck must no longer carry LASER or RAZZO buttons now that the bar replaces
        // them.
        foreach (var node in Descendants(_screen.FindChild("TacticalDeck", true, false)))
            if (node is Button button)
            {
                Check(!button.Text.StartsWith("LASER") && !button.Text.StartsWith("RAZZO"),
                    "la plancia ha ancora «" + button.Text + "»");
            }
        // Four activations must give three entries. Pressing indexes 1 and 6 yields PC-2 and
        // missile, Activate(5) yields NV-6 (so Activate is zero-based), and Activate(7) is out of
        // range and adds nothing.
        bar.SlotActivated += kind => _used.Add(kind);
        Press(SlotButton(1));
        Press(SlotButton(6));
        bar.Activate(5);
        bar.Activate(7);
        Check(string.Join(",", _used) == "PC-2,missile,NV-6",
            "clic e tasti: " + string.Join(",", _used));
        // Private static key mapper read by reflection: top-row 1 to 7 and keypad 1 to 7 map to
        // indexes 0 to 6, e.g. Kp4 gives 3, and every other key gives -1.
        var keys = typeof(PostLoginScreen).GetMethod("AmmoSlotOfKey", BindingFlags.NonPublic | BindingFlags.Static);
        int KeyIndex(Key key) => (int)keys.Invoke(null, [key]);
        Check(KeyIndex(Key.Key1) == 0 && KeyIndex(Key.Key7) == 6 && KeyIndex(Key.Key8) == -1
            && KeyIndex(Key.Key0) == -1 && KeyIndex(Key.Kp4) == 3 && KeyIndex(Key.Kp9) == -1 && KeyIndex(Key.Kp0) == -1
            && KeyIndex(Key.F) == -1, "tasti da 1 a 7");
        // Cleared so the configuration check can require that no slot fired while editing.
        _used.Clear();
    }

    private void CheckConfiguration(AmmoBarView bar)
    {
        // In configuring mode a palette choice is armed first, then clicking a slot places it.
        // Choosing NV-6 for slot 1 must move it out of index 5, not copy it.
        Press(_screen.FindChild("AmmoConfig", true, false));
        Check(bar.Configuring && Visible("AmmoPalette"), "▲ deve aprire la palette");
        Press(_screen.FindChild("AmmoChoice_Empty", true, false));
        Press(SlotButton(0));
        Check(bar.Slots[0] == string.Empty && SlotButton(0).IconTexture == null, "✕ deve svuotare il riquadro 1");
        Press(_screen.FindChild("AmmoChoice_NV-6", true, false));
        Press(SlotButton(0));
        Check(bar.Slots[0] == "NV-6" && bar.Slots[5] == string.Empty, "NV-6 va spostato nel riquadro 1");
        // The right-click is delivered by emitting GuiInput directly with a pressed right-button
        // event.
        SlotButton(1).EmitSignal(Control.SignalName.GuiInput, new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Right,
            Pressed = true,
        });
        Check(bar.Slots[1] == string.Empty, "il clic destro deve svuotare il riquadro 2");
        Check(_used.Count == 0, "in configurazione un riquadro non usa la munizione");
        Press(_screen.FindChild("AmmoConfig", true, false));
        Check(!bar.Configuring && !Visible("AmmoPalette"), "▼ deve chiudere la palette");
        // Reads the file straight from disk after the palette closes, expecting an ammo_slots
        // entry holding "NV-6".
        var saved = System.IO.File.ReadAllText(ProjectSettings.GlobalizePath(SettingsPath));
        Check(saved.Contains("ammo_slots") && saved.Contains("\"NV-6\""), "disposizione non salvata: " + saved);
    }

    private static void ShowStatus(AmmoBarView bar)
    {
        // Arguments: the kind in use, counts per kind, cooldown fractions per kind, and null.
        bar.Apply("PC-3",
            new Dictionary<string, int>
            {
                ["PC-3"] = 27169, ["QC-4"] = 0, ["SYP-2"] = 412,
                ["NV-6"] = 123456, ["missile"] = 19,
            },
            new Dictionary<string, float> { ["missile"] = 0.6f },
            null);
        // The compact layout is recognised as a four-column grid. In it, PC-3's 27169 shows as
        // "27k", and NV-6's 123456 shows as "123k" in both layouts.
        var compact = bar.FindChild("AmmoSlots", true, false) is GridContainer { Columns: 4 };
        Check(Count(bar, 2) == (compact ? "27k" : "27169") && Count(bar, 3) == "0" && Count(bar, 0) == "123k"
            && Count(bar, 6) == "19" && Count(bar, 1) == string.Empty, "quantità nei riquadri");
        Check(SlotButtonOf(bar, 2).GetNode<Control>("Active").Visible
            && !SlotButtonOf(bar, 3).GetNode<Control>("Active").Visible, "il laser in uso va bordato");
        // QC-4 has a count of 0, so its slot must be dimmed below 0.6 alpha.
        Check(SlotButtonOf(bar, 3).SelfModulate.A < 0.6f, "una munizione finita va spenta");
        Check(SlotButtonOf(bar, 6).GetNode<Control>("Cooldown").Visible, "la ricarica del razzo va mostrata");
    }

    private static string Count(AmmoBarView bar, int index)
        => SlotButtonOf(bar, index).GetNode<Label>("Count").Text;

    /// <summary>
    /// Slot nodes are named AmmoSlot1 to AmmoSlot7, so the zero-based index is shifted by one.
    /// </summary>
    private static HotbarSlot SlotButtonOf(AmmoBarView bar, int index)
        => (HotbarSlot)bar.FindChild("AmmoSlot" + (index + 1), true, false);

    private AmmoBarView Bar() => (AmmoBarView)_screen.FindChild("AmmoBar", true, false);
    private HotbarSlot SlotButton(int index) => SlotButtonOf(Bar(), index);
    private bool Visible(string name) => _screen.FindChild(name, true, false) is CanvasItem item && item.IsVisibleInTree();

    /// <summary>
    /// Null yields false, so a missing palette or bar fails the check. Half a pixel of slack
    /// absorbs rounding at the window edges.
    /// </summary>
    private bool Inside(Control control)
    {
        if (control == null) return false;
        var rect = control.GetGlobalRect();
        return rect.Position.X >= -0.5f && rect.Position.Y >= -0.5f
            && rect.End.X <= Root.Size.X + 0.5f && rect.End.Y <= Root.Size.Y + 0.5f;
    }

    /// <summary>
    /// Fires the Pressed handlers directly, without any mouse event or hit test.
    /// </summary>
    private static void Press(Node node) => ((BaseButton)node).EmitSignal(BaseButton.SignalName.Pressed);

    private static void UpdateVisibility(PostLoginScreen screen)
    {
        // Private instance method invoked by reflection on every frame from frame 4 onward.
        typeof(PostLoginScreen).GetMethod("UpdateInfoPanelVisibility",
            BindingFlags.Instance | BindingFlags.NonPublic).Invoke(screen, null);
    }

    /// <summary>
    /// Lazy recursive pre-order walk: each child is yielded before its own descendants.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }

    private void Capture(string name)
    {
        var args = OS.GetCmdlineUserArgs();
        // Screenshots are taken only when exactly one user argument is given, and that argument is
        // used as the output directory.
        if (args.Length != 1) return;
        System.IO.Directory.CreateDirectory(args[0]);
        using var image = Root.GetTexture().GetImage();
        var path = System.IO.Path.Combine(args[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    private static void Check(bool condition, string message)
    {
        // Throwing lets one try/catch in _Process turn any failed check into FAIL output and exit
        // code 1.
        if (!condition) throw new InvalidOperationException(message);
    }
}
