/*
 * Drives the registration screen through a scripted run, one step per chosen frame of this
 * SceneTree's _Process, and ends the process with exit code 0 on success or 1 on the first failed
 * check. The run starts from the login scene, opens the form, checks field validation, the minimum
 * age, password confirmation and how a server rejection is shown, then sends a valid registration
 * through a fake peer and checks the «Controlla la posta» page and the return to login.
 * NetworkClient state is forced through reflection on its properties and private fields, and the
 * whole sequence is repeated for each size in Sizes.
 */
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using LiteNetLib;

namespace TorvaRia.Client.Tests;

public partial class RegistrationFlowCheck : SceneTree
{
    /// <summary>
    /// The run is repeated once per entry: 960x540 first, then 390x844, selected by _size.
    /// </summary>
    private static readonly Vector2I[] Sizes =
    [
        new Vector2I(960, 540),
        new Vector2I(390, 844)
    ];

    /// <summary>
    /// One fake peer is shared by both runs; its Sent list is cleared at the end of each run.
    /// </summary>
    private readonly Peer _peer = new();
    /// <summary>
    /// Counts frames since the start of the current run; the gaps between checked frames let the
    /// scene handle signals and deferred changes before the next check.
    /// </summary>
    private int _frames;
    private int _size;
    private Control? _login;
    /// <summary>
    /// Holds the last form raised by Submitted; a null value means nothing was sent.
    /// </summary>
    private RegistrationForm? _submitted;

    private NetworkClient Client => Root.GetNode<NetworkService>("/root/NetworkService").Client;

    /// <summary>
    /// Each step returns false so the loop keeps going, and only Quit ends the run; any exception
    /// thrown by Check or by a node lookup lands in the catch and fails the whole run.
    /// </summary>
    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            if (_frames == 1)
            {
                // Making the content scale size equal to the window size lets Inside compare
                // global rects directly against Root.Size.
                Root.Size = Sizes[_size];
                Root.ContentScaleSize = Root.Size;
                // Each run gets its own credentials file under the temp folder, named with a fresh
                // Guid, so saved credentials from another run cannot prefill the login.
                System.Environment.SetEnvironmentVariable(
                    "DGW_TEST_CREDENTIALS_PATH",
                    Path.Combine(Path.GetTempPath(), $"dgw-registration-{Guid.NewGuid():N}.cfg"));
                Client.Disconnect();
                Set("CurrentAuthenticationState", ClientAuthenticationState.NotAuthenticated);
                // Clears the cached faction state and bumps its version, so the login does not
                // start out as if an account already had a faction.
                SetFaction(null);
                _login = GD.Load<PackedScene>("res://Scenes/UI/LoginScreen.tscn").Instantiate<Control>();
                Root.AddChild(_login);
                CurrentScene = _login;
                return false;
            }

            // Prima cosa: il login apre il modulo, senza farlo a mano. Deve finire
            // al posto del pannello del login e lasciarci tornare indietro.
            if (_frames == 3)
            {
                Check(Node<Label>("UsernameLabel").Text == "NICKNAME O EMAIL",
                    "il login non dice nickname o email");
                Node<LinkButton>("RegisterLink").EmitSignal(BaseButton.SignalName.Pressed);
                return false;
            }

            if (_frames == 5)
            {
                Check(!_login!.GetNode<Control>("CenterContainer").Visible,
                    "il pannello del login resta sotto il modulo");
                var view = View;
                // The handler is attached to this form only; a reopened form is a new instance and
                // needs its own subscription.
                view.Submitted += form => _submitted = form;
                Inside(view.GetNode<Control>("Panel"), "modulo di registrazione");

                // Each value breaks a rule: the nickname starts with an underscore, the email has
                // no @, and the password is short; birth date and terms stay empty, so all five
                // errors below are expected.
                Form<LineEdit>("NicknameInput").Text = "_ab";
                Form<LineEdit>("EmailInput").Text = "nope";
                Form<LineEdit>("PasswordInput").Text = "corta";
                Form<Button>("CreateButton").EmitSignal(BaseButton.SignalName.Pressed);
                Check(_submitted is null, "modulo sbagliato inviato");
                foreach (var field in new[] { "Nickname", "Email", "Password", "BirthDate", "Terms" })
                {
                    Check(Node<Label>($"{field}Error").Visible, $"manca l'errore di {field}");
                }
                // La conferma non dà un errore mentre si sta scrivendo.
                Check(!Form<Label>("ConfirmError").Visible,
                    "conferma segnata con la password già sbagliata");
                return false;
            }

            if (_frames == 7)
            {
                Capture($"registration-errors-{Sizes[_size].X}x{Sizes[_size].Y}.png");
                Form<LineEdit>("NicknameInput").Text = "Nuovo_Pilota";
                Form<LineEdit>("EmailInput").Text = " Nuovo@Example.com ";
                Form<LineEdit>("PasswordInput").Text = "password lunga 1";
                Form<LineEdit>("ConfirmInput").Text = "password lunga 2";
                var year = DateTime.Now.Year;
                var yearText = Form<LineEdit>("Year");
                // The assignment returns "19x8", which is also sent through TextChanged; the
                // field's handler should drop the x, leaving "198".
                yearText.EmitSignal(LineEdit.SignalName.TextChanged, yearText.Text = "19x8");
                Check(yearText.Text == "198" && yearText.MaxLength == 4 &&
                      Form<LineEdit>("Day").MaxLength == 2,
                    "i campi della data devono prendere solo cifre");
                // January 1 of the year fifteen years ago gives a fifteen-year-old, so the birth
                // date error must mention RegistrationRules.MinimumAge.
                SelectDate(1, 1, year - 15);
                Form<CheckBox>("Terms").ButtonPressed = true;
                Form<Button>("CreateButton").EmitSignal(BaseButton.SignalName.Pressed);
                Check(_submitted is null, "quindicenne inviato");
                Check(Form<Label>("BirthDateError").Text.Contains($"{RegistrationRules.MinimumAge} anni"),
                    "manca l'errore dell'età minima");
                Check(Form<Label>("ConfirmError").Visible, "manca l'errore della conferma");
                Check(!Form<Label>("NicknameError").Visible && !Form<Label>("EmailError").Visible &&
                      !Form<Label>("TermsError").Visible, "errori vecchi rimasti");

                // With the state set to Connected but no server peer set yet, the valid form is
                // raised through Submitted, but sending it fails, which the Status text check
                // below relies on.
                Set("CurrentState", ClientConnectionState.Connected);
                Form<LineEdit>("ConfirmInput").Text = "password lunga 1";
                // February 29, 2004 exists because 2004 is a leap year, so this date has to pass
                // as valid.
                SelectDate(29, 2, 2004);
                Form<Button>("CreateButton").EmitSignal(BaseButton.SignalName.Pressed);
                if (_submitted is not { } form ||
                    form.Nickname != "Nuovo_Pilota" || form.Email != "Nuovo@Example.com" ||
                    form.Password != "password lunga 1" || form.Remember ||
                    form.BirthDate != new DateOnly(2004, 2, 29))
                {
                    throw new InvalidOperationException("modulo buono non inviato");
                }

                Check(Form<Label>("Status").Text == "Impossibile inviare la registrazione.",
                    "invio fallito senza avviso");

                // These three values act as a server rejection for a taken nickname, which the
                // form shows by frame 9.
                Set("LastAuthenticationWasRegistration", true);
                Set("LastRegisterRejectReason", RegisterRejectReason.NicknameTaken);
                Set("CurrentAuthenticationState", ClientAuthenticationState.Rejected);
                return false;
            }

            if (_frames == 9)
            {
                Check(Form<Label>("NicknameError").Visible &&
                      Form<Label>("NicknameError").Text == "Nickname già in uso.",
                    "il rifiuto del server non torna sul nickname");
                Check(!Form<Button>("CreateButton").Disabled, "dopo il rifiuto si deve poter riprovare");
                Form<LinkButton>("BackLink").EmitSignal(BaseButton.SignalName.Pressed);
                return false;
            }

            if (_frames == 11)
            {
                Check(_login!.GetNode<Control>("CenterContainer").Visible
                      && _login.FindChild("Registration", true, false) is null,
                    "«Accedi» non riporta al login");
                Node<LinkButton>("RegisterLink").EmitSignal(BaseButton.SignalName.Pressed);
                return false;
            }

            if (_frames == 13)
            {
                Check(Form<LineEdit>("NicknameInput").Text.Length == 0,
                    "il modulo riaperto non è vuoto");
                _submitted = null;
                View.Submitted += form => _submitted = form;
                // Putting the fake peer into the private _serverPeer field makes the client send
                // through Peer.Send, so the packet can be read from Sent.
                typeof(NetworkClient).GetField("_serverPeer", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .SetValue(Client, _peer);
                Set("CurrentState", ClientConnectionState.Connected);
                Form<LineEdit>("NicknameInput").Text = "Nuovo_Pilota";
                Form<LineEdit>("EmailInput").Text = "nuovo@example.com";
                Form<LineEdit>("PasswordInput").Text = "password lunga 1";
                Form<LineEdit>("ConfirmInput").Text = "password lunga 1";
                SelectDate(29, 2, 2004);
                Form<CheckBox>("Terms").ButtonPressed = true;
                Form<Button>("CreateButton").EmitSignal(BaseButton.SignalName.Pressed);
                // Exactly one packet is expected, and its first byte must be the RegisterRequest
                // packet type.
                Check(_submitted is not null && _peer.Sent.Count == 1 && _peer.Sent[0][0] == (byte)PacketType.RegisterRequest,
                    "registrazione buona non inviata");
                Check(Client.CurrentAuthenticationState == ClientAuthenticationState.Authenticating,
                    "registrazione non in attesa");
                return false;
            }

            if (_frames == 14)
            {
                // A delegate is used in place of MethodInfo.Invoke because a ReadOnlySpan cannot
                // be boxed into the object array that Invoke takes.
                typeof(NetworkClient).GetMethod("DispatchPacket", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .CreateDelegate<Dispatch>(Client)(
                    _peer, RegistrationSerializer.Serialize(new RegisterResponsePacket(
                        RegisterRejectReason.InvalidRequest, 0)), 0, DeliveryMethod.ReliableOrdered);
                Check(Client.CurrentAuthenticationState != ClientAuthenticationState.Authenticated &&
                      Client.AuthenticatedAccountId == 0,
                    "la registrazione con password ha autenticato");
                return false;
            }

            // La spedizione apre «Controlla la posta» senza portare il giocatore
            // dentro: l'email va confermata prima.
            if (_frames == 16)
            {
                Check(Form<Label>("CheckMailTitle").Visible &&
                      Form<Label>("CheckMailText").Text.Contains("nuovo@example.com"),
                    "manca «Controlla la posta» con l'indirizzo");
                Check(!Form<Button>("CreateButton").IsVisibleInTree(),
                    "il modulo resta sotto «Controlla la posta»");
                Inside(View.GetNode<Control>("Panel"), "«Controlla la posta»");
                Check(_login!.FindChild("LoadingOverlay", true, false) is null,
                    "caricamento aperto senza accesso");
                Capture($"registration-checkmail-{Sizes[_size].X}x{Sizes[_size].Y}.png");

                // «Torna al login» riapre il login con il nickname pronto.
                Form<Button>("CheckMailBack").EmitSignal(BaseButton.SignalName.Pressed);
                return false;
            }

            // Frames 17 and 18 give the login time to come back after the CheckMailBack press.
            if (_frames == 19)
            {
                Check(_login!.FindChild("Registration", true, false) is null &&
                      _login.GetNode<Control>("CenterContainer").Visible,
                    "«Torna al login» non riporta al login");
                Check(Node<LineEdit>("UsernameInput").Text == "Nuovo_Pilota" &&
                      Node<LineEdit>("PasswordInput").Text.Length == 0,
                    "nickname non pronto nel login");
                Check(_login.FindChild("LoadingOverlay", true, false) is null &&
                      _login.FindChild("FactionChoice", true, false) is null,
                    "scelta della fazione senza accesso");
                // Everything below resets the run: the login is freed, the client is disconnected
                // and _frames returns to 0, so the next frame repeats frame 1 at the next size.
                _peer.Sent.Clear();

                _login.QueueFree();
                Client.Disconnect();
                _frames = 0;
                _submitted = null;
                // After the second size _size reaches 2, which equals Sizes.Length, so the pass
                // message is printed and the process quits.
                if (++_size < Sizes.Length)
                {
                    return false;
                }

                GD.Print("PASS registration flow: modulo dal login, errori sotto i campi, età minima, " +
                         "conferma, invio coi campi ripuliti, rifiuto del server sul nickname, ritorno " +
                         "al login, registrazione riuscita verso «Controlla la posta» senza accesso, " +
                         "nickname pronto nel login, 960x540 e 390x844");
                Quit();
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr("FAIL registration flow: " + ex);
            Quit(1);
        }

        return false;
    }

    /// <summary>
    /// The lookup runs again on each access, so after the form is closed and reopened it returns
    /// the new instance, and it throws once the form is gone.
    /// </summary>
    private RegistrationView View =>
        _login!.FindChild("Registration", true, false) as RegistrationView
        ?? throw new InvalidOperationException("manca il modulo di registrazione");

    /// <summary>
    /// Searches the whole login scene, registration form included, by node name (recursive,
    /// owned=false), and throws if the node is missing or has another type.
    /// </summary>
    private T Node<T>(string name) where T : Node =>
        _login!.FindChild(name, true, false) as T ?? throw new InvalidOperationException($"manca {name}");

    /// <summary>
    /// Same as Node, but limited to the registration form currently open.
    /// </summary>
    private T Form<T>(string name) where T : Node =>
        View.FindChild(name, true, false) as T ?? throw new InvalidOperationException($"manca nel modulo {name}");

    // Degli «spinbox» non resta che scrivere il numero.
    private void SelectDate(int day, int month, int year)
    {
        Form<LineEdit>("Day").Text = day.ToString();
        Form<LineEdit>("Month").Text = month.ToString();
        Form<LineEdit>("Year").Text = year.ToString();
    }

    /// <summary>
    /// Uses the public property by name, so a misspelled name fails on the null-forgiving operator.
    /// </summary>
    private void Set(string property, object value) =>
        typeof(NetworkClient).GetProperty(property)!.SetValue(Client, value);

    private void SetFaction(AccountFactionStatePacket? state)
    {
        typeof(NetworkClient).GetField("_accountFactionState", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(Client, state);
        var version = typeof(NetworkClient).GetProperty("FactionStateVersion")!;
        // FactionStateVersion is a uint and is raised by one on every call.
        version.SetValue(Client, (uint)version.GetValue(Client)! + 1);
    }

    private void Inside(Control control, string what)
    {
        var rect = control.GetGlobalRect();
        // Allows half a pixel on each side, so a panel that only crosses the edge by a rounding
        // error still counts as inside.
        Check(rect.Position.X >= -0.5f && rect.Position.Y >= -0.5f &&
              rect.End.X <= Root.Size.X + 0.5f && rect.End.Y <= Root.Size.Y + 0.5f,
            $"{what} {rect} fuori da {Root.Size}");
    }

    // La cattura la fa il processo visibile, con percorso scelto dal test.
    private void Capture(string name)
    {
        // The capture happens only when exactly one user argument is given; that argument is the
        // output folder, which is created if needed.
        var args = OS.GetCmdlineUserArgs();
        if (args.Length != 1)
        {
            return;
        }

        Directory.CreateDirectory(args[0]);
        using var image = Root.GetTexture().GetImage();
        var path = Path.Combine(args[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print($"CAPTURE {path}");
    }

    /// <summary>
    /// Throws so that the catch in _Process reports the message and exits with code 1.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Matches the parameters of the private DispatchPacket so the method can be bound to Client.
    /// </summary>
    private delegate void Dispatch(
        IClientTransportPeer peer, ReadOnlySpan<byte> data, byte channel, DeliveryMethod delivery);

    /// <summary>
    /// A fake transport that always reports Connected and keeps a copy of each packet sent.
    /// </summary>
    private sealed class Peer : IClientTransportPeer
    {
        public readonly List<byte[]> Sent = [];

        public ConnectionState ConnectionState => ConnectionState.Connected;

        public void Send(byte[] data, byte channelNumber, DeliveryMethod deliveryMethod)
        {
            // Copying the array keeps the recorded bytes unchanged even if the caller reuses its
            // buffer.
            Sent.Add((byte[])data.Clone());
        }
    }

}
