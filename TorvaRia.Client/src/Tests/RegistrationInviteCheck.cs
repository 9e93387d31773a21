/*
 * Drives the login screen as a Godot main loop that checks the invite key in the registration form
 * and in the Google short form, at two window sizes. On frame 1 it binds the client's private
 * packet dispatcher, replaces the browser hook and sets up the first size. After that it runs one
 * step from the list every fourth frame, then moves to the next size and starts the list again.
 * Outgoing packets land in a fake peer that is injected by reflection, and server replies go
 * through the client's own dispatch path. The steps depend on their order, because the form filled
 * in an early step is reused by later ones, and any thrown exception ends the run with FAIL.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;

namespace TorvaRia.Client.Tests;

/// <summary>Controllo visivo della chiave d'invito nel modulo di registrazione e nel modulo corto di Google.</summary>
public partial class RegistrationInviteCheck : SceneTree
{
    /// <summary>
    /// The site address is given to BuildInfo only at the second size, and the resend link must
    /// then open it with "/conferma.html" appended.
    /// </summary>
    private const string Site = "https://starforged.example.org";
    /// <summary>
    /// Index 0 is the desktop size without a site address, and index 1 is the mobile layout with
    /// one; _size selects between them.
    /// </summary>
    private static readonly Vector2I[] Sizes = { new(960, 540), new(390, 844) };
    private readonly List<Action> _steps = new();
    /// <summary>
    /// FakeConnected replaces this peer, so Last only sees packets sent since the most recent call.
    /// </summary>
    private Peer _peer = new();
    private Dispatch? _dispatch;
    private Control? _login;
    /// <summary>
    /// Records the URL handed to LoginScreen.OpenBrowser in place of opening a browser.
    /// </summary>
    private string? _opened;
    private int _frames;
    private int _step;
    private int _size;
    private bool _done;
    private NetworkClient Client => Root.GetNode<NetworkService>("/root/NetworkService").Client;
    /// <summary>
    /// Gives a size label such as "960x540", which goes into the capture file names.
    /// </summary>
    private string Tag => $"{Root.Size.X}x{Root.Size.Y}";

    public RegistrationInviteCheck()
    {
        // The probe overrides are set before the first frame, and StartSize later supplies the
        // text and resets BuildInfo for each size.
        BuildInfo.PublicOverrideForProbes = false;
        BuildInfo.UseTextOverrideForProbes = true;
        _steps.Add(StepOpenForm);
        _steps.Add(StepMalformedKey);
        _steps.Add(StepNormalizedKeySent);
        _steps.Add(StepServerRejectsKey);
        _steps.Add(StepKeyErrorShown);
        _steps.Add(StepEmptyKeySent);
        _steps.Add(StepMailSent);
        _steps.Add(StepCheckMail);
        _steps.Add(StepGoogleShortForm);
    }

    /// <summary>
    /// Returning false keeps the loop running, and true is returned only on failure after Quit(1).
    /// </summary>
    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            if (_frames == 1)
            {
                // Il metodo privato che riceve i pacchetti del server: lo stesso cammino della rete vera.
                _dispatch = typeof(NetworkClient).GetMethod("DispatchPacket", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .CreateDelegate<Dispatch>(Client);
                // Reports Ok without opening a browser, so the resend step can compare the
                // recorded URL.
                LoginScreen.OpenBrowser = url => { _opened = url; return Error.Ok; };
                // Gives each run a fresh, uniquely named temp path for the credentials variable.
                System.Environment.SetEnvironmentVariable("DGW_TEST_CREDENTIALS_PATH",
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"dgw-invite-{Guid.NewGuid():N}.cfg"));
                StartSize();
                return false;
            }

            // Once PASS is printed, quitting waits until both catalog prefetches are idle.
            if (_done)
            {
                if (ModelCatalog.IsPrefetchIdle && SectorBackgroundCatalog.IsPrefetchIdle)
                    Quit(0);
                return false;
            }

            // Steps run only on frames 4, 8, 12 and so on, which leaves three frames for signals
            // and layout between steps. With nine steps, size 0 runs on frames 4 to 36, frame 40
            // starts size 1, its steps run on frames 44 to 76, and frame 80 prints PASS.
            if (_frames < 4 || _frames % 4 != 0) return false;
            if (_step < _steps.Count)
            {
                _steps[_step++]();
                return false;
            }

            if (++_size < Sizes.Length)
            {
                StartSize();
                return false;
            }

            Client.Disconnect();
            GD.Print("PASS registration invite: chiave scritta male fermata sotto il campo, chiave con minuscole e spazi inviata normalizzata, vuota inviata vuota, InviteKeyInvalid sul campo, EmailVerificationSent verso «Controlla la posta» senza accesso, «Non hai ricevuto l'email?» solo con l'indirizzo del sito e verso conferma.html, chiave anche nel modulo corto di Google; 960x540 e 390x844");
            _done = true;
        }
        catch (Exception exception)
        {
            // Every Check failure reaches this point as an InvalidOperationException whose message
            // explains what went wrong.
            GD.PrintErr("FAIL registration invite: " + exception.Message);
            Quit(1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the screen from scratch for the current size. It frees the old scene, loads a new
    /// login screen and resets _step, so every size goes through the full list of steps.
    /// </summary>
    private void StartSize()
    {
        Root.Size = Sizes[_size];
        Root.ContentScaleSize = Root.Size;
        PostLoginScreen.MobileLayoutForProbes = _size == 1;
        Client.Disconnect();
        // A null text at size 0 leaves out the site address, while size 1 supplies JSON with the
        // current protocol version and the site.
        BuildInfo.TextOverrideForProbes = _size == 0 ? null :
            "{\"version\":\"0.1.0\",\"protocolVersion\":" + ProtocolConstants.CurrentProtocolVersion + ",\"siteUrl\":\"" + Site + "\"}";
        BuildInfo.ResetForProbes();
        if (CurrentScene is not null && GodotObject.IsInstanceValid(CurrentScene)) CurrentScene.QueueFree();
        _login = GD.Load<PackedScene>("res://Scenes/UI/LoginScreen.tscn").Instantiate<Control>();
        Root.AddChild(_login);
        CurrentScene = _login;
        _step = 0;
    }

    /// <summary>
    /// Opens the registration view, which all the Form lookups that follow depend on.
    /// </summary>
    private void StepOpenForm() => Node<LinkButton>("RegisterLink").EmitSignal(BaseButton.SignalName.Pressed);

    /// <summary>
    /// Every field is valid except the invite key, which the caller passes in. 29/2/2004 is a real
    /// leap-day date, and the nickname is expected again in the login field in the last step.
    /// </summary>
    private void FillGoodForm(string invite)
    {
        Form<LineEdit>("NicknameInput").Text = "Nuovo_Pilota";
        Form<LineEdit>("EmailInput").Text = "nuovo@example.com";
        Form<LineEdit>("PasswordInput").Text = "password lunga 1";
        Form<LineEdit>("ConfirmInput").Text = "password lunga 1";
        Form<LineEdit>("Day").Text = "29";
        Form<LineEdit>("Month").Text = "2";
        Form<LineEdit>("Year").Text = "2004";
        Form<CheckBox>("Terms").ButtonPressed = true;
        Form<LineEdit>("InviteKeyInput").Text = invite;
    }

    private void StepMalformedKey()
    {
        // The fake peer is fresh here, so an empty Sent list proves that nothing left the client.
        FakeConnected();
        // "SFE-1234" has only one group after the prefix, so the form must stop it locally.
        FillGoodForm("SFE-1234");
        Form<Button>("CreateButton").EmitSignal(BaseButton.SignalName.Pressed);
        Check(_peer.Sent.Count == 0, "chiave scritta male inviata");
        Check(Form<Label>("InviteKeyError").Visible && Form<Label>("InviteKeyError").Text == "Chiave d'invito non valida: la forma è SFE-XXXX-XXXX-XXXX (lascia vuoto se non l'hai).",
            "manca l'errore della chiave scritta male");
        Capture("invite-malformed-" + Tag + ".png");
    }

    private void StepNormalizedKeySent()
    {
        // Leading and trailing spaces, lowercase letters and a space used as a separator must come
        // out as "SFE-2345-6789-ABCD".
        Form<LineEdit>("InviteKeyInput").Text = "  sfe 2345 6789-abcd ";
        Form<Button>("CreateButton").EmitSignal(BaseButton.SignalName.Pressed);
        Check(!Form<Label>("InviteKeyError").Visible, "errore della chiave rimasto");
        Check(RegistrationSerializer.TryDeserialize(Last(PacketType.RegisterRequest), out RegisterRequestPacket request)
            && request.InviteKey == "SFE-2345-6789-ABCD", "chiave non inviata normalizzata");
    }

    /// <summary>
    /// The rejection goes through the real dispatcher, and the next step checks the field four
    /// frames later.
    /// </summary>
    private void StepServerRejectsKey()
        => Receive(RegistrationSerializer.Serialize(new RegisterResponsePacket(RegisterRejectReason.InviteKeyInvalid, 0)));

    private void StepKeyErrorShown()
    {
        Check(Form<Label>("InviteKeyError").Visible && Form<Label>("InviteKeyError").Text == "Chiave d'invito non valida o già usata.",
            "InviteKeyInvalid non torna sul campo della chiave");
        Capture("invite-rejected-" + Tag + ".png");
    }

    private void StepEmptyKeySent()
    {
        // An empty key is allowed and must be sent as an empty string rather than being blocked.
        Form<LineEdit>("InviteKeyInput").Text = "";
        Form<Button>("CreateButton").EmitSignal(BaseButton.SignalName.Pressed);
        Check(RegistrationSerializer.TryDeserialize(Last(PacketType.RegisterRequest), out RegisterRequestPacket request)
            && request.InviteKey.Length == 0, "chiave vuota non inviata vuota");
    }

    private void StepMailSent()
    {
        // EmailVerificationSent is delivered as a reject reason, and the client must stay
        // unauthenticated.
        Receive(RegistrationSerializer.Serialize(new RegisterResponsePacket(RegisterRejectReason.EmailVerificationSent, 0)));
        Check(Client.CurrentAuthenticationState != ClientAuthenticationState.Authenticated, "accesso dopo l'email mandata");
    }

    private void StepCheckMail()
    {
        Check(Form<Label>("CheckMailTitle").Visible && Form<Label>("CheckMailText").Text.Contains("nuovo@example.com")
            && Form<Label>("CheckMailText").Text.Contains("24 ore"), "manca «Controlla la posta»");
        Node registration = (RegistrationView)_login!.FindChild("Registration", true, false)!;
        Rect2 box = registration.GetNode<Control>("Panel").GetGlobalRect();
        // Allows half a pixel of tolerance on each edge of the viewport.
        Check(box.Position.X >= -0.5f && box.Position.Y >= -0.5f && box.End.X <= Root.Size.X + 0.5f && box.End.Y <= Root.Size.Y + 0.5f,
            $"«Controlla la posta» {box} fuori da {Root.Size}");
        LinkButton? resend = registration.FindChild("ResendLink", true, false) as LinkButton;
        // The resend link must be absent without a site address (size 0), and present and pointing
        // at the confirmation page when one is given.
        if (_size == 0)
            Check(resend is null, "«Non hai ricevuto l'email?» senza indirizzo del sito");
        else
        {
            Check(resend is not null, "manca «Non hai ricevuto l'email?» con l'indirizzo del sito");
            resend!.EmitSignal(BaseButton.SignalName.Pressed);
            Check(_opened == Site + "/conferma.html", "«Non hai ricevuto l'email?» apre " + _opened);
        }

        Capture("checkmail-" + Tag + ".png");
        // Going back is expected to return to the login view with the nickname filled in, which
        // StepGoogleShortForm checks.
        Form<Button>("CheckMailBack").EmitSignal(BaseButton.SignalName.Pressed);
        Client.Disconnect();
    }

    private void StepGoogleShortForm()
    {
        Check(Node<LineEdit>("UsernameInput").Text == "Nuovo_Pilota", "nickname non pronto nel login");
        // Builds the short form with today's date, an email and a name, outside the login flow,
        // and catches the submitted form through Submitted.
        var view = new RegistrationView(DateOnly.FromDateTime(DateTime.Now), "pilota@gmail.com", "Pilota");
        RegistrationForm? sent = null;
        view.Submitted += f => sent = f;
        _login!.AddChild(view);
        LineEdit key = (LineEdit)view.FindChild("InviteKeyInput", true, false)!;
        Check(key.IsVisibleInTree(), "il modulo corto di Google non ha la chiave");
        // Without dashes, "sfe2345 6789abcd" must still normalize to the same key as the full
        // form.
        key.Text = "sfe2345 6789abcd";
        ((LineEdit)view.FindChild("Day", true, false)!).Text = "1";
        ((LineEdit)view.FindChild("Month", true, false)!).Text = "1";
        ((LineEdit)view.FindChild("Year", true, false)!).Text = "1990";
        ((CheckBox)view.FindChild("Terms", true, false)!).ButtonPressed = true;
        ((Button)view.FindChild("CreateButton", true, false)!).EmitSignal(BaseButton.SignalName.Pressed);
        Check(sent is not null && sent.Value.InviteKey == "SFE-2345-6789-ABCD", "modulo corto senza chiave normalizzata");
        // A new fake connection clears earlier packets before the Google request is sent.
        FakeConnected();
        Check(Client.SendGoogleRegisterRequest(sent!.Value.Nickname, sent.Value.BirthDate, true, sent.Value.InviteKey), "registrazione Google non inviata");
        Check(GoogleLoginSerializer.TryDeserialize(Last(PacketType.GoogleRegisterRequest), out GoogleRegisterRequestPacket google)
            && google.InviteKey == "SFE-2345-6789-ABCD", "la chiave non va nella registrazione Google");
        view.QueueFree();
        Client.Disconnect();
    }

    /// <summary>
    /// Makes the client believe it is connected but not signed in, with a new peer whose Sent list
    /// starts empty.
    /// </summary>
    private void FakeConnected()
    {
        _peer = new Peer();
        typeof(NetworkClient).GetField("_serverPeer", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Client, _peer);
        typeof(NetworkClient).GetProperty("CurrentState")!.SetValue(Client, ClientConnectionState.Connected);
        typeof(NetworkClient).GetProperty("CurrentAuthenticationState")!.SetValue(Client, ClientAuthenticationState.NotAuthenticated);
    }

    /// <summary>
    /// The first byte of each payload is the packet type, and FindLast returns the newest match;
    /// when no packet of that type was sent, it throws.
    /// </summary>
    private byte[] Last(PacketType type) => _peer.Sent.FindLast(data => data[0] == (byte)type)
        ?? throw new InvalidOperationException("non mandato: " + type);

    /// <summary>
    /// Feeds server bytes in on channel 0 as ReliableOrdered.
    /// </summary>
    private void Receive(byte[] data) => _dispatch!(_peer, data, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);

    /// <summary>
    /// Searches the whole login tree, and owned set to false also matches nodes created at runtime.
    /// </summary>
    private T Node<T>(string name) where T : Node => _login!.FindChild(name, true, false) as T
        ?? throw new InvalidOperationException("manca " + name);

    /// <summary>
    /// Restricts the search to the Registration node, so fields with the same names elsewhere are
    /// not matched.
    /// </summary>
    private T Form<T>(string name) where T : Node => (_login!.FindChild("Registration", true, false)
        ?? throw new InvalidOperationException("manca il modulo")).FindChild(name, true, false) as T
        ?? throw new InvalidOperationException("manca nel modulo " + name);

    private void Capture(string name)
    {
        string[] args = OS.GetCmdlineUserArgs();
        // Captures are written only when exactly one user argument is given, and that argument is
        // used as the output folder.
        if (args.Length != 1) return;
        System.IO.Directory.CreateDirectory(args[0]);
        using Image image = Root.GetTexture().GetImage();
        string path = System.IO.Path.Combine(args[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// This is a custom delegate because ReadOnlySpan cannot be a generic type argument of Action.
    /// </summary>
    private delegate void Dispatch(IClientTransportPeer peer, ReadOnlySpan<byte> data, byte channel, LiteNetLib.DeliveryMethod delivery);

    /// <summary>
    /// Always reports Connected and stores a copy of each sent buffer, so any later reuse of the
    /// caller's array cannot change what was recorded.
    /// </summary>
    private sealed class Peer : IClientTransportPeer
    {
        public readonly List<byte[]> Sent = new();
        public LiteNetLib.ConnectionState ConnectionState => LiteNetLib.ConnectionState.Connected;
        public void Send(byte[] data, byte channelNumber, LiteNetLib.DeliveryMethod deliveryMethod) => Sent.Add((byte[])data.Clone());
    }
}
