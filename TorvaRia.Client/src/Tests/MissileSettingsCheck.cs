/*
 * Runs one phase of a command-line check that the automatic-missiles toggle on the post-login
 * settings panel defaults off and persists to a config file. The phase "enable" needs no file yet,
 * while "disable" and "verify-off" need the file left by the previous phase, so the phases run in
 * that order on one path. Any failed check exits with code 1.
 */
using System.Reflection;
using TorvaRia.Client.UI;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class MissileSettingsCheck : SceneTree
{
    private static void Check(bool condition, string message)
    {
        // Throwing lets the catch in _Initialize turn every failed check into exit code 1.
        if (!condition) throw new System.InvalidOperationException(message);
    }

    public MissileSettingsCheck()
    {
        // Clears the NetworkService autoload setting so the check runs without that service.
        ProjectSettings.SetSetting("autoload/NetworkService", default);
    }

    public override void _Initialize()
    {
        try
        {
            string[] args = OS.GetCmdlineUserArgs();
            if (args.Length != 2 || !args[0].EndsWith("missile-settings.cfg", System.StringComparison.OrdinalIgnoreCase)
                || args[1] is not ("enable" or "disable" or "verify-off"))
                throw new System.InvalidOperationException(
                    "An isolated settings file and valid phase are required.");

            // The file must be absent only for "enable"; for example "disable" on a fresh path
            // fails here.
            Check(Godot.FileAccess.FileExists(args[0]) == (args[1] != "enable"), "unexpected settings file state");
            CheckButton control = CreateSettingsButton(args[0], out PostLoginScreen screen);
            switch (args[1])
            {
                case "enable":
                    Check(!control.ButtonPressed, "automatic missiles must default off");
                    control.ButtonPressed = true;
                    // The file is reread right after the toggle, so the change handler must have
                    // written it by the time the setter returns.
                    Check(ReadPreference(args[0]), "enabling must persist");
                    break;
                case "disable":
                    Check(control.ButtonPressed, "enabled preference must reload");
                    control.ButtonPressed = false;
                    Check(!ReadPreference(args[0]), "disabling must persist");
                    break;
                default:
                    Check(!control.ButtonPressed, "disabled preference must reload");
                    break;
            }
            screen.Free();
            GD.Print("PASS missile settings " + args[1]);
            Quit(0);
        }
        catch (System.Exception exception)
        {
            GD.PushError("FAIL missile settings: " + exception);
            Quit(1);
        }
    }

    private static CheckButton CreateSettingsButton(string settingsPath, out PostLoginScreen screen)
    {
        screen = new PostLoginScreen();
        (typeof(PostLoginScreen).GetMethod(
            "CreateSettingsPanel", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new System.MissingMethodException(nameof(PostLoginScreen), "CreateSettingsPanel"))
            .Invoke(screen, new object[] { settingsPath });
        // Depends on the panel layout: the second child of the panel's first VBoxContainer is the
        // toggle.
        return screen.GetNode<PanelContainer>("CombatSettingsPanel").GetChild<VBoxContainer>(0).GetChild<CheckButton>(1);
    }

    private static bool ReadPreference(string settingsPath)
    {
        ConfigFile file = new();
        Check(file.Load(settingsPath) == Error.Ok, "preference file must exist");
        // A missing key reads as false, the same as the default-off state.
        return file.GetValue("combat", "automatic_missiles", false).AsBool();
    }
}
