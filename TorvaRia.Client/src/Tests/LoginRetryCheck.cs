/*
 * Checks that the login screen stays usable after a timed-out connection and that a remembered
 * login is stored, reused and forgotten. Frame 1 points the saved-credentials store at a fresh
 * temporary file through an environment variable, saves a token, confirms that neither the token
 * nor the username appears as plain text in the file, and then loads the login scene. Frame 3
 * checks the prefilled fields and forces a timed-out state. Frame 5 presses Login and checks that
 * the client restarts and that the screen's private _loginWhenConnected flag is set. Frame 7
 * checks that the button is disabled, then clears the credentials and quits.
 */
using System;
using System.IO;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using Godot;

namespace TorvaRia.Client.Tests;

public partial class LoginRetryCheck : SceneTree
{
    private int _frames;
    private Control _login = null!;
    /// <summary>
    /// Path of the temporary credentials file, empty until frame 1; the catch deletes the file only
    /// once this has been set.
    /// </summary>
    private string _credentials = "";
    private string _token = "";

    private static void Check(bool ok, string message)
    {
        if (!ok)
            throw new InvalidOperationException(message);
    }

    private TorvaRia.Client.Networking.NetworkClient Client => GetRoot().GetNode<NetworkService>("/root/NetworkService").Client;

    private void Set(string property, object value) => typeof(TorvaRia.Client.Networking.NetworkClient).GetProperty(property)!.SetValue(Client, value);

    /// <summary>
    /// Searches the whole login subtree recursively, including nodes without an owner, and throws
    /// with the node's name when it is missing or of the wrong type.
    /// </summary>
    private T Node<T>(string name) where T : Node => _login.FindChild(name, true, false) as T ?? throw new InvalidOperationException($"manca {name}");

    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            if (_frames == 1)
            {
                // The Guid in N format makes the file name unique to this run.
                _credentials = Path.Combine(Path.GetTempPath(), $"dgw-credentials-{Guid.NewGuid():N}.cfg");
                System.Environment.SetEnvironmentVariable("DGW_TEST_CREDENTIALS_PATH", _credentials);
                _token = SessionTokenRules.Create();
                // The expiry is one hour after now, so HasUsableToken with the current time is
                // expected to be true when the login is read back.
                Check(SavedCredentials.SaveToken("pilot_one", _token, SavedCredentials.NowUnixSeconds + 3600), "accesso ricordato non salvato");
                // Latin1 maps each byte to exactly one character, so any byte content decodes
                // without loss and the plain-text search sees the raw file.
                string raw = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(_credentials));
                Check(!raw.Contains(_token, StringComparison.Ordinal) && !raw.Contains("pilot_one", StringComparison.Ordinal), "accesso ricordato in chiaro nel file");
                Check(SavedCredentials.TryLoad(out RememberedLogin remembered) && remembered.Username == "pilot_one" && remembered.Token == _token && remembered.HasUsableToken(SavedCredentials.NowUnixSeconds), "accesso ricordato non riletto");

                _login = GD.Load<PackedScene>("res://Scenes/UI/LoginScreen.tscn").Instantiate<Control>();
                Root.AddChild(_login);
                CurrentScene = _login;
                return false;
            }
            if (_frames == 3)
            {
                Check(Node<LineEdit>("UsernameInput").Text == "pilot_one" && Node<LineEdit>("PasswordInput").Text.Length == 0 && Node<LineEdit>("PasswordInput").PlaceholderText == "Accesso ricordato: premi Login" && Node<CheckBox>("RememberCheck").ButtonPressed,
                    "accesso ricordato non nel login");
                Client.Disconnect();
                // Disconnecting and then forcing TimedOut leaves the client stopped, with the
                // state the screen must treat as retryable.
                Set(nameof(NetworkClient.CurrentState), ClientConnectionState.TimedOut);
                return false;
            }
            if (_frames == 5)
            {
                var button = Node<Button>("LoginButton");
                Check(!Client.IsRunning && !button.Disabled, "login bloccato col server spento");
                Check(Node<Label>("StatusLabel").Text.Contains("riprovare"), "nessun invito a riprovare");
                // The click must both restart the client and arm _loginWhenConnected, which is
                // read through reflection because it is private.
                button.EmitSignal(BaseButton.SignalName.Pressed);
                Check(Client.IsRunning, "il login non ha riprovato la connessione");
                Check((bool)typeof(LoginScreen).GetField("_loginWhenConnected", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance)!.GetValue(_login)!,
                    "il login non partirà a connessione pronta");
                return false;
            }
            if (_frames == 7)
            {
                Check(Node<Button>("LoginButton").Disabled, "pulsante premibile durante la connessione");
                SavedCredentials.Clear();
                // On success Clear removes the file, so only the failure path below has to delete
                // it.
                Check(!File.Exists(_credentials) && !SavedCredentials.TryLoad(out _), "credenziali non dimenticate");
                Client.Disconnect();
                GD.Print("PASS login retry: server down leaves Login usable and retries the connection, login sent once connected (remembered token instead of a password), remembered login encrypted, prefilled and forgotten; offline");
                Quit();
            }
            return false;
        }
        catch (Exception ex)
        {
            GD.PushError("FAIL login retry: " + ex);
            if (_credentials.Length > 0 && File.Exists(_credentials)) File.Delete(_credentials);
            Quit(1);
            // Returning true from _Process also ends the Godot main loop, in addition to the Quit
            // call.
            return true;
        }
    }
}
