using System;
using System.Collections.Generic;
using System.IO;
using TorvaRia.Client.UI;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Il velo ottico ha un riquadro suo a destra del tasto E. Il riquadro si trascina su un tasto
/// come gli altri slot: ci resta col conto delle cariche, sia finché sono disponibili sia a zero,
/// spento; si sposta e sopravvive alla riscrittura dei tasti.
/// </summary>
public partial class VeilSlotCheck : SceneTree
{
    private const string SettingsPath = "user://veil_slot_check.cfg";
    private const string Stasis = "stasis_shield_module";

    /// <summary>
    /// Modules owned besides optic_veil. It stays empty until Stasis is added.
    /// </summary>
    private readonly HashSet<string> _owned = new();
    private PostLoginScreen? _screen;
    private int _frames;

    public override void _Initialize()
    {
        // Deletes the previous run's file so that Load below sees only what this run saved.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
        var packed = GD.Load<PackedScene>("res://Scenes/UI/PostLoginScreen.tscn");
        _screen = packed.Instantiate<PostLoginScreen>();
        _screen.SettingsFilePath = SettingsPath;
        _screen.HudVisibleWithoutWorldForProbes = true;
        Root.AddChild(_screen);
    }

    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            if (_frames == 1)
            {
                // The fixed 960x540 size matches the capture's file name.
                Root.Size = new Vector2I(960, 540);
                Root.ContentScaleSize = Root.Size;
            }

            // Stopping the screen's own processing keeps its per-frame updates from changing the
            // slots between the probe calls and the capture.
            if (_frames == 4)
            {
                _screen!.ProcessMode = Node.ProcessModeEnum.Disabled;
                _screen.GetNode<Control>("CenterContainer").Visible = false;
                Check();
                // Returning false keeps the loop running until the capture on frame 6.
                return false;
            }

            if (_frames == 6)
            {
                // Capture runs two frames after the checks, so the texture shows the final slot
                // state.
                Capture("veil-on-w-960x540.png");
                GD.Print(
                    "PASS veil slot: velo nascosto senza cariche, riquadro dopo E con le cariche, " +
                    "trascinato su un tasto ci resta col conto (anche a cariche finite, spento), si sposta " +
                    "e resiste ai moduli nuovi");
                Quit(0);
            }
        }
        catch (Exception e)
        {
            GD.PrintErr($"FAIL veil slot: {e.Message}");
            Quit(1);
        }

        return false;
    }

    private void Check()
    {
        // optic_veil always counts as owned, whatever _owned holds.
        bool Owns(string id) => id == "optic_veil" || _owned.Contains(id);
        var screen = _screen!;
        var box = Slot("Skill_Veil");

        screen.RenderVeil(0, false);
        Expect(!box.Visible, "senza CPU il velo non deve vedersi");

        screen.RenderVeil(3, false);
        Expect(box.Visible && box.CountText == "3" && !box.Disabled, "con 3 cariche il riquadro dopo E");

        Expect(
            ModuleSlots.TryReadDrag(ModuleSlots.DragData("optic_veil", -1), out var dragged) &&
                dragged == "optic_veil",
            "il velo si trascina");

        // Lo sposto su W: il riquadro sparisce e il tasto lo mostra con il conto delle cariche.
        screen.AssignModuleForProbes(1, "optic_veil", Owns);
        screen.RenderVeil(3, false);
        Expect(!box.Visible, "sul tasto W il riquadro dopo E sparisce");
        Expect(
            Slot("ModuleSlotW").IconTexture != null && Slot("ModuleSlotW").CountText == "3" &&
                !Slot("ModuleSlotW").Disabled,
            "W col velo e le cariche");
        // Index 1 is W. The empty entries on either side mean the other two slots were saved
        // blank.
        Expect(
            string.Join(",", ModuleSlots.Load(SettingsPath)) == ",optic_veil,",
            "velo su W non salvato");

        // A cariche finite resta sul tasto, spento.
        screen.RenderVeil(0, false);
        Expect(
            !box.Visible && Slot("ModuleSlotW").IconTexture != null && Slot("ModuleSlotW").Disabled,
            "a cariche finite resta sul tasto, spento");

        // Un modulo nuovo in lista riscrive W: il velo resta dov'è.
        _owned.Add(Stasis);
        // The new module takes the empty index 0, and the veil must keep index 1.
        screen.RenderModuleSlots(Owns, false);
        Expect(
            string.Join(",", screen.ModuleSlotsForProbes) == $"{Stasis},optic_veil,",
            $"modulo nuovo: {string.Join(",", screen.ModuleSlotsForProbes)}");

        // Spostato su E, col velo attivo il tasto è spento e mostra le cariche; W resta vuoto.
        screen.AssignModuleForProbes(2, "optic_veil", Owns);
        // The second argument marks the veil as active, which disables the slot even with charges
        // left.
        screen.RenderVeil(2, true);
        Expect(
            Slot("ModuleSlotW").IconTexture == null && Slot("ModuleSlotW").CountText.Length == 0,
            "W vuoto dopo lo spostamento");
        Expect(Slot("ModuleSlotE").CountText == "2" && Slot("ModuleSlotE").Disabled, "E col velo attivo");

        // Puts the veil back on W with 3 charges, which is the state the frame-6 capture records.
        screen.AssignModuleForProbes(1, "optic_veil", Owns);
        screen.RenderVeil(3, false);
    }

    private HotbarSlot Slot(string name) =>
        _screen!.FindChild(name, true, false) as HotbarSlot ?? throw new InvalidOperationException($"{name} assente");

    private void Capture(string name)
    {
        // Capture happens only when exactly one user argument is given; that argument is used as
        // the output folder.
        var args = OS.GetCmdlineUserArgs();
        if (args.Length != 1)
            return;

        Directory.CreateDirectory(args[0]);
        using var image = Root.GetTexture().GetImage();
        image.SavePng(Path.Combine(args[0], name));
    }

    private static void Expect(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
