/*
 * Checks that the auto-refine toggle in the settings panel starts off, writes its on state to the
 * settings file, and reads that state back on a new screen. It removes any old settings file first
 * and deletes it again at the end. Any failure pushes an error and exits with code 1.
 */
using System;
using System.Reflection;
using TorvaRia.Client.UI;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class AutoRefineSettingsCheck : SceneTree
{
    private const string SettingsPath = "user://auto-refine-check.cfg";

    /// <summary>
    /// Runs in the constructor, before _Initialize, and sets the NetworkService autoload entry to a
    /// default value.
    /// </summary>
    public AutoRefineSettingsCheck() =>
        ProjectSettings.SetSetting("autoload/NetworkService", default);

    public override void _Initialize()
    {
        try
        {
            // A leftover file from an earlier run would make the toggle start on and break the
            // first check.
            if (Godot.FileAccess.FileExists(SettingsPath))
            {
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
            }

            var toggle = CreateToggle(out PostLoginScreen screen);
            Check(!toggle.ButtonPressed, "la raffinazione automatica deve partire spenta");

            toggle.ButtonPressed = true;
            var file = new ConfigFile();
            // The file is read right after the toggle is set, so this expects the change to be
            // saved as soon as the pressed state changes.
            Check(file.Load(SettingsPath) == Error.Ok && file.GetValue("combat", "auto_refine", false).AsBool(),
                "l'interruttore acceso non è stato salvato");

            // Frees the first screen and builds a new one, so the pressed state can only come from
            // the saved file.
            screen.Free();
            Check(CreateToggle(out screen).ButtonPressed, "l'impostazione salvata non torna alla riapertura");
            screen.Free();

            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(SettingsPath));
            GD.Print("PASS auto refine settings: spenta di base, salvata accesa e riletta");
            Quit();
        }
        catch (Exception ex)
        {
            GD.PushError($"FAIL auto refine settings: {ex}");
            Quit(1);
        }
    }

    private static CheckButton CreateToggle(out PostLoginScreen screen)
    {
        // The screen is created with new, not from its scene, so the settings panel is built by
        // calling the non-public CreateSettingsPanel directly.
        screen = new PostLoginScreen();
        var method = typeof(PostLoginScreen).GetMethod(
            "CreateSettingsPanel", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(nameof(PostLoginScreen), "CreateSettingsPanel");
        method.Invoke(screen, [SettingsPath]);
        var panel = screen.GetNode<PanelContainer>("CombatSettingsPanel");
        return (CheckButton)panel.FindChild("AutoRefineToggle", true, false)!;
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
