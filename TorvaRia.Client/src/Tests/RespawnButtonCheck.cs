/*
 * Runs as a Godot SceneTree to check that the client's respawn quote and the respawn button agree.
 * During startup it uses reflection to load a NetworkClient with lifecycle packets and checks
 * TryGetLocalRespawnQuote for a paid, a waiting, a Premium-free and an active ship. After that,
 * _Process steps through a small state machine every third frame. Each step calls
 * RespawnButtonView.Refresh, and the next step asserts the button text, disabled flag, font colour
 * and status line that Refresh set, with optional PNG captures along the way. A failed check
 * prints FAIL and exits with code 1, and the last step prints PASS and exits with code 0.
 */
using System;
using System.IO;
using System.Reflection;
using Godot;
using TorvaRia.Client.UI;
using TorvaRia.Client.Networking;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;

namespace TorvaRia.Client.Tests;

public partial class RespawnButtonCheck : SceneTree
{
    private Button? _button;
    private Label? _status;
    /// <summary>
    /// Counts _Process calls so that only every third call does any work.
    /// </summary>
    private int _frames;
    /// <summary>
    /// Index of the next step. Each step checks what the previous step's Refresh produced.
    /// </summary>
    private int _state;

    public RespawnButtonCheck()
    {
        // Clears the NetworkService autoload entry in the constructor, so the change is already in
        // place before _Initialize builds the scene.
        ProjectSettings.SetSetting("autoload/NetworkService", new Variant());
    }

    /// <summary>
    /// Throws rather than returning false, so a failed condition reaches the catch blocks in
    /// _Initialize or _Process, which print FAIL and quit with 1.
    /// </summary>
    private static void Check(bool ok, string message)
    {
        if (!ok)
            throw new InvalidOperationException(message);
    }

    public override void _Initialize()
    {
        Root.Theme = InterfaceTheme.Shared;
        Root.Size = new Vector2I(480, 240);
        // A centred panel holds the status label above the button, giving the captures a fixed
        // layout in the 480x240 window.
        PanelContainer panel = new() { CustomMinimumSize = new Vector2(360, 0) };
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
        Root.AddChild(panel);
        VBoxContainer box = new();
        box.AddThemeConstantOverride("separation", 12);
        panel.AddChild(box);
        _status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        box.AddChild(_status);
        _button = new Button { Name = "RespawnButton", CustomMinimumSize = new Vector2(0, 48) };
        box.AddChild(_button);
        try
        {
            CheckClientQuote();
        }
        catch (Exception exception)
        {
            GD.PrintErr("FAIL respawn button: " + exception.Message);
            Quit(1);
        }
    }

    private static void CheckClientQuote()
    {
        NetworkClient client = new();
        // Reflection puts the client InWorld and then swaps its private lifecycle packet in place,
        // so quotes are read without any network traffic.
        typeof(NetworkClient).GetProperty("CurrentWorldState")!
            .SetValue(client, ClientWorldState.InWorld);
        FieldInfo ship = typeof(NetworkClient).GetField("_localShipLifecycle",
            BindingFlags.Instance | BindingFlags.NonPublic)!;
        // The expected 150 AET cost comes from the sixth packet value. The fourth value is 0, so
        // there is no wait.
        ship.SetValue(client, new ShipLifecyclePacket(
            7,
            ShipLifecycleState.Wreck,
            100,
            0,
            0,
            150,
            RespawnFreeReason.None));
        Check(client.TryGetLocalRespawnQuote(out NetworkClient.LocalRespawnQuote paid)
            && paid.CostAetherium == 150 && !paid.IsWaiting,
            "rinascita a 150 AET non letta dal relitto");
        // The cost is zero and the fourth value is nonzero, so the quote must read as waiting,
        // about 120 s give or take 1 s, while CanRequestRespawn stays false.
        ship.SetValue(client, new ShipLifecyclePacket(
            7, ShipLifecycleState.Wreck, 100, 2500, 0,
            0, RespawnFreeReason.None));
        Check(client.TryGetLocalRespawnQuote(out NetworkClient.LocalRespawnQuote waiting)
            && waiting.IsWaiting && Math.Abs(waiting.WaitSecondsLeft - 120.0) < 1.0
            && !client.CanRequestRespawn,
            "attesa di 120 s non letta dal relitto o pulsante acceso");
        ship.SetValue(client, new ShipLifecyclePacket(
            7, ShipLifecycleState.Wreck, 100, 0, 0,
            0, RespawnFreeReason.Premium));
        Check(client.TryGetLocalRespawnQuote(out NetworkClient.LocalRespawnQuote premium)
            && premium.FreeReason == RespawnFreeReason.Premium,
            "motivo Premium non letto dal relitto");
        ship.SetValue(client, new ShipLifecyclePacket(
            7, ShipLifecycleState.Active, 100, 0, 0,
            0, RespawnFreeReason.None));
        // An Active ship must produce no quote at all.
        Check(!client.TryGetLocalRespawnQuote(out _),
            "una nave attiva ha una rinascita");
    }

    public override bool _Process(double delta)
    {
        // The pre-increment means the first step runs on the third call, then on the sixth, and so
        // on. This leaves frames between a Refresh and both its check and its capture.
        if (_button is null || _status is null || ++_frames % 3 != 0)
            return false;
        try
        {
            // The post-increment means each case runs exactly once.
            switch (_state++)
            {
                case 0:
                    RespawnButtonView.Refresh(_button, _status,
                        new NetworkClient.LocalRespawnQuote(150, 0, RespawnFreeReason.None),
                        false, true, null, "idle");
                    return false;
                case 1:
                    // A paid quote must show an enabled amber button and replace the "idle" status
                    // with the fixed cost line.
                    Check(_button.Text == "RINASCI · 150 AET"
                        && !_button.Disabled
                        && _status.Text == "La rinascita alla base costa Aetherium; scafo e scudo tornano pieni."
                        && _button.GetThemeColor("font_color") == HudStyle.Amber,
                        "stato pagato: " + _button.Text);
                    Capture("respawn-paid.png");
                    RespawnButtonView.Refresh(_button, _status,
                        new NetworkClient.LocalRespawnQuote(0, 0, RespawnFreeReason.Premium),
                        false, true, null, "idle");
                    return false;
                case 2:
                    // A Premium-free quote must show white text and keep the "idle" status passed
                    // in.
                    Check(_button.Text == "RINASCI · GRATIS · PREMIUM"
                        && !_button.Disabled && _status.Text == "idle"
                        && _button.GetThemeColor("font_color") == Colors.White,
                        "stato gratuito col Premium: " + _button.Text);
                    Capture("respawn-free-premium.png");
                    RespawnButtonView.Refresh(_button, _status,
                        new NetworkClient.LocalRespawnQuote(0, 0, RespawnFreeReason.Rift),
                        false, true, "rift", "idle");
                    // The Rift case is checked at once, with no capture. The "rift" argument
                    // becomes the status text.
                    Check(_button.Text == "RINASCI · GRATIS" && _status.Text == "rift",
                        "gratis senza Premium, riga del Rift");
                    RespawnButtonView.Refresh(_button, _status,
                        new NetworkClient.LocalRespawnQuote(0, 118.2, RespawnFreeReason.None),
                        false, false, null, "idle");
                    return false;
                case 3:
                    // A wait of 118.2 s shows as 1:59 and 0.2 s as 0:01, so the seconds round up.
                    Check(_button.Text == "RINASCI TRA 1:59"
                        && _button.Disabled
                        && _status.Text == RespawnButtonView.WaitStatus(RespawnRules.CostAetherium)
                        && _status.Text.Contains("150 AET"),
                        "stato d'attesa: " + _button.Text);
                    Check(RespawnButtonView.WaitText(120) == "RINASCI TRA 2:00"
                        && RespawnButtonView.WaitText(0.2) == "RINASCI TRA 0:01",
                        "conto alla rovescia");
                    Capture("respawn-wait.png");
                    RespawnButtonView.Refresh(_button, _status,
                        new NetworkClient.LocalRespawnQuote(150, 0, RespawnFreeReason.None),
                        true, false, null, "idle");
                    // The in-flight state is also checked at once. It overrides the quote,
                    // disabling the button and showing the station line.
                    Check(_button.Text == "RINASCITA IN CORSO…" && _button.Disabled
                        && _status.Text == "In attesa della stazione.",
                        "richiesta in volo");
                    GD.Print("PASS respawn button: «RINASCI · 150 AET» in ambra, " +
                        "«RINASCI · GRATIS · PREMIUM», «RINASCI TRA 1:59» spento con " +
                        "la riga dell'attesa, richiesta in volo; rinascita letta dal ShipLifecycle");
                    Quit(0);
                    // Returning true, together with Quit(0), ends the main loop.
                    return true;
                default:
                    return false;
            }
        }
        catch (Exception exception)
        {
            GD.PrintErr("FAIL respawn button: " + exception.Message);
            Quit(1);
            return true;
        }
    }

    private void Capture(string name)
    {
        string[] args = OS.GetCmdlineUserArgs();
        // Screenshots are saved only when the first user command-line argument names a directory.
        // Without one, Capture does nothing.
        if (args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
            return;
        Directory.CreateDirectory(args[0]);
        using Image? image = Root.GetTexture().GetImage();
        string path = Path.Combine(args[0], name);
        image!.SavePng(path);
        GD.Print("CAPTURE " + path);
    }
}
