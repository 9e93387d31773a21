/*
 * Runs as a Godot main loop that tests the module keys Q, W and E against a real PostLoginScreen
 * that writes to a temporary settings file. _Initialize deletes that file and mounts the screen.
 * _Process counts frames: the first resizes the viewport, the fourth runs the pure ModuleSlots
 * rules and then the on-screen deck, and the sixth optionally saves a screenshot before quitting.
 * Any failed Check throws, and the catch turns it into exit code 1.
 */
using System.Collections.Generic;
using TorvaRia.Client.UI;
using Godot;
using Godot.Collections;
namespace TorvaRia.Client.Tests;

/// <summary>I tasti che contengono i propri moduli: vuoto, il primo sul primo posto, scambio e trascinamento.</summary>
public partial class ModuleSlotsCheck : SceneTree
{
    /// <summary>File temporaneo: il percorso di produzione non si tocca.</summary>
    private const string SettingsPath = "user://module_slots_check.cfg";
    /// <summary>
    /// Module ids used both as owned-set entries and as the expected comma-joined slot strings.
    /// </summary>
    private const string Emp = "emp_burst_module";
    private const string Stasis = "stasis_shield_module";
    private const string Kinetic = "kinetic_pulse_module";
    private PostLoginScreen? _screen;
    private int _frames;
    /// <summary>
    /// Ownership set read through a lambda, so CheckDeck can buy or remove modules between renders.
    /// </summary>
    private readonly HashSet<string> _owned = new();

    public override void _Initialize()
    {
        // Clears saved slots from a previous run; otherwise the first "empty keys" checks could
        // see old assignments.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        _screen = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn").Instantiate<PostLoginScreen>();
        _screen.SettingsFilePath = SettingsPath;
        _screen.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_screen);
    }

    public override bool _Process(double delta)
    {
        try
        {
            // The frame counter drives the whole test; returning false from _Process keeps the
            // loop running until Quit.
            if (++_frames == 1)
            {
                Root.Size = new Vector2I(960, 540);
                // Matches the content scale to the new size so the capture is 960x540.
                Root.ContentScaleSize = Root.Size;
            }
            if (_frames == 4)
            {
                // Stops the screen's own processing, so only the explicit calls below change the
                // slots.
                _screen!.ProcessMode = Node.ProcessModeEnum.Disabled;
                _screen.GetNode<Control>("CenterContainer").Visible = false;
                CheckRules();
                CheckDeck();
                // Returns before the frame-6 branch, so the frames in between let the viewport
                // draw the result before the capture.
                return false;
            }
            if (_frames == 6)
            {
                Capture("modules-deck-960x540.png");
                GD.Print("PASS module slots: tasti vuoti e spenti senza moduli, primo tasto libero all'acquisto, spostamento e scambio, salvataggio e rilettura, chiave non posseduta vuota, trascinamento");
                Quit(0);
            }
        }
        catch (Exception exception)
        {
            GD.PrintErr("FAIL module slots: " + exception.Message);
            Quit(1);
        }
        return false;
    }

    /// <summary>Chi decide: Assign attacca davvero il tasto, TryReadDrag legge il payload del trascinamento.</summary>
    private static void CheckRules()
    {
        // Only Stasis is owned, so Emp in slot 0 is kept as a key but Usable reports it as empty.
        Func<string, bool> owned = id => id == Stasis;
        string[] slots = new[] { Emp, string.Empty, Stasis };
        Check(ModuleSlots.Usable(slots, 0, owned) == string.Empty && ModuleSlots.Usable(slots, 2, owned) == Stasis,
            "un modulo non posseduto non si usa");
        // PlaceOwned returns false: Stasis is already placed and Kinetic isn't owned, so the
        // unowned Emp key stays in slot 0.
        Check(!ModuleSlots.PlaceOwned(slots, new[] { Emp, Stasis, Kinetic }, owned) && slots[0] == Emp,
            "la chiave non posseduta resta se non serve il posto");
        // Assigning Stasis to slot 0 swaps it with Emp: {Stasis, "", Emp}.
        Check(ModuleSlots.Assign(slots, 0, Stasis) && slots[0] == Stasis && slots[2] == Emp, "scambio fra due tasti");
        // Reassigning the same id to the same slot, or using index 3, changes nothing and returns
        // false.
        Check(!ModuleSlots.Assign(slots, 0, Stasis) && !ModuleSlots.Assign(slots, 3, Stasis), "nessun cambio o tasto fuori");
        Check(ModuleSlots.TryReadDrag(ModuleSlots.DragData(Kinetic, -1), out string id) && id == Kinetic
            && !ModuleSlots.TryReadDrag(new Dictionary { ["kind"] = "item" }, out _), "dati del trascinamento");
    }

    /// <summary>La schermata vera: primo posto, spostamento, scambio, salvataggio, chiave non posseduta.</summary>
    private void CheckDeck()
    {
        Func<string, bool> owned = id => _owned.Contains(id);
        // With no modules owned, every key must be disabled and have no icon.
        _screen!.RenderModuleSlots(owned, true);
        foreach (string key in new[] { "Q", "W", "E" })
            Check(Slot(key).Disabled && Slot(key).IconTexture is null, $"tasto {key} non vuoto senza moduli");
        _owned.Add(Stasis);
        _screen.RenderModuleSlots(owned, false);
        // Buying Stasis places it on the first free key, Q, and the result is saved.
        Check(Slots() == $"{Stasis},,", $"il primo modulo va su Q: {Slots()}");
        Check(!Slot("Q").Disabled && Slot("Q").IconTexture is not null && Slot("W").Disabled, "Q acceso, W vuoto");
        Check(Saved() == $"{Stasis},,", $"acquisto non salvato: {Saved()}");
        _owned.Add(Kinetic);
        _screen.RenderModuleSlots(owned, false);
        Check(Slots() == $"{Stasis},{Kinetic},", $"il secondo va su W: {Slots()}");
        // Moving Stasis to E leaves Q empty: ",kinetic,stasis".
        _screen.AssignModuleForProbes(2, Stasis, owned);
        Check(Slots() == $",{Kinetic},{Stasis}" && Saved() == Slots(), $"spostato su E e salvato: {Slots()}");
        // Putting Kinetic on E, where Stasis sits, swaps W and E.
        _screen.AssignModuleForProbes(2, Kinetic, owned);
        Check(Slots() == $",{Stasis},{Kinetic}", $"scambio fra W ed E: {Slots()}");
        _screen.AssignModuleForProbes(0, Emp, owned);
        Check(Slots() == $",{Stasis},{Kinetic}", "un modulo non comprato non si mette");
        // Un-owning Kinetic empties key E on screen but keeps its id in the slot list.
        _owned.Remove(Kinetic);
        _screen.RenderModuleSlots(owned, false);
        Check(Slots() == $",{Stasis},{Kinetic}" && Slot("E").Disabled && Slot("E").IconTexture is null,
            "chiave salvata non posseduta: tasto vuoto, chiave tenuta");
        _owned.Add(Kinetic);
        _owned.Add(Emp);
        _screen.RenderModuleSlots(owned, false);
        // With Kinetic owned again and Emp bought, Emp takes the only free key, Q.
        Check(Slots() == $"{Emp},{Stasis},{Kinetic}" && Saved() == Slots(), $"terzo modulo nel tasto libero: {Slots()}");
        _owned.Remove(Emp);
        _screen.RenderModuleSlots(owned, false);
    }

    /// <summary>
    /// Searches recursively, with owned set to false; throws if the node is missing or isn't a
    /// HotbarSlot.
    /// </summary>
    private HotbarSlot Slot(string key) => _screen!.FindChild("ModuleSlot" + key, true, false) as HotbarSlot
        ?? throw new InvalidOperationException($"ModuleSlot{key} assente");

    private string Slots() => string.Join(",", _screen!.ModuleSlotsForProbes);

    /// <summary>
    /// Reads back what the screen saved, comma-joined like Slots for direct comparison.
    /// </summary>
    private static string Saved() => string.Join(",", ModuleSlots.Load(SettingsPath));

    /// <summary>Con un argomento utente: i tasti con i moduli comprati e disegnati.</summary>
    private void Capture(string name)
    {
        string[] arguments = OS.GetCmdlineUserArgs();
        // Runs only with exactly one user argument (after "--"), taken as the output folder.
        if (arguments.Length != 1) return;
        System.IO.Directory.CreateDirectory(arguments[0]);
        using Image image = Root.GetTexture().GetImage();
        image.SavePng(System.IO.Path.Combine(arguments[0], name));
    }

    private static void Check(bool condition, string message)
    {
        // Throwing ends the test at the first failure, reported by _Process with the message.
        if (!condition) throw new InvalidOperationException(message);
    }
}
