/*
 * Drives the login screen through the Google sign-in code flow inside a Godot SceneTree, once at
 * 960x540 and again at 390x844, and exits with code 1 at the first failed check. The network
 * client never talks to a server: reflection points its server peer at the in-memory Peer, which
 * records outgoing packets, and binds its private packet handler so server replies can be injected
 * as serialized packets. _Process sets up the scene on frame 1, then runs one entry of _steps
 * every third frame, so each step sees the UI after the previous step's changes and relies on the
 * state it left. After the last step it waits for the post-login scene, tears down and repeats
 * with the next size.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using LiteNetLib;

namespace TorvaRia.Client.Tests;

/// <summary>
/// L'indirizzo va aperto nel browser su richiesta del server e l'accesso
/// prosegue scrivendo nel gioco il codice che il sito mostra, non tornando indietro
/// con un collegamento; il codice si conferma solo a sei cifre e dopo un errore restano quattro tentativi.
/// Pacchetto da sette byte («tipo + 6 byte») e CONFERMA spento sotto sei cifre.
/// Indirizzi falsi rifiutati prima del browser, pulsanti 960x540 e 390x844 senza
/// uscire, mentre i tentativi restano azzerati quando l'accesso riparte.
/// </summary>
public partial class GoogleLoginCodeCheck : SceneTree
{
    /// <summary>
    /// Known-good sign-in address: IsGoogleSignInUrl accepts it, and every Ready start response
    /// carries it, so _opened can be compared with it after the browser hook fires.
    /// </summary>
    private const string Url = "https://accounts.google.com/o/oauth2/v2/auth?client_id=x&state=s";
    /// <summary>
    /// Index 1 is the phone size; _size == 1 turns on the mobile layout, the touch-height check and
    /// the looser horizontal bound in Inside.
    /// </summary>
    private static readonly Vector2I[] Sizes = [new(960, 540), new(390, 844)];

    /// <summary>
    /// Frames since the current size was set up; it goes back to 0 after a size passes, so the next
    /// frame reruns setup.
    /// </summary>
    private int _frames;
    private int _size;
    private int _step;
    /// <summary>
    /// While true, _Process calls Connect on every frame.
    /// </summary>
    private bool _connected;
    private Control _login = default!;
    /// <summary>
    /// Last address the login screen passed to the browser hook; null means nothing was opened
    /// since setup.
    /// </summary>
    private string? _opened;
    private NetworkClient Client => Root.GetNode<NetworkService>("/root/NetworkService").Client;
    private Dispatch _dispatch = default!;
    /// <summary>
    /// Both sizes share this peer, so its Sent list keeps growing; checks compare counts taken just
    /// before an action, never absolute counts.
    /// </summary>
    private readonly Peer _peer = new();

    private readonly List<Action> _steps;

    public GoogleLoginCodeCheck()
    {
        // Runs strictly in order. Each lambda between named steps checks the idle screen an
        // outcome left behind, then restarts the flow up to the code stage, so every scenario
        // begins with a fresh start and zero attempts.
        _steps =
        [
            StepUrlAndStart,
            StepBadUrl,
            StepGoodUrl,
            StepBrowserOpened,
            StepCodeField,
            StepWrongCode,
            StepSecondCode,
            StepDenied,
            () => StartToCode(),
            StepExpired,
            () => { CheckIdle("Accesso scaduto. Ripeti l'accesso con Google."); StartToCode(); },
            StepSpontaneousExpired,
            () => { CheckIdle("Accesso scaduto. Ripeti l'accesso con Google."); StartToCode(); },
            StepManyWrong,
            StepManyWrongUi,
            () => { CheckIdle("Troppi codici errati. Ripeti l'accesso con Google."); StartToCode(); },
            StepCancel,
            StepLateRequestIgnored,
            () => StartToCode(),
            StepDisconnect,
            StepAfterDisconnect,
            () => StartToCode(),
            StepRegistration,
            StepRegistrationShown,
            () => StartToCode(),
            StepLoggedIn,
        ];
    }

    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            // Setup runs on frame 1, and again after _frames is reset to 0 at the end of a size.
            if (_frames == 1)
            {
                Root.Size = Sizes[_size];
                // Matching the content scale size to the window makes layout use the real pixel
                // size, which Inside and the button-height check measure.
                Root.ContentScaleSize = Root.Size;
                PostLoginScreen.MobileLayoutForProbes = _size == 1;
                // Replaces the browser launch with a recorder that always reports success, so the
                // steps can see which address would have opened.
                LoginScreen.OpenBrowser = url => { _opened = url; return Error.Ok; };

                // Binding the private DispatchPacket to the client lets Receive feed raw bytes
                // through the same path as server traffic.
                MethodInfo receive = typeof(NetworkClient).GetMethod("DispatchPacket", BindingFlags.Instance | BindingFlags.NonPublic)!;
                _dispatch = receive.CreateDelegate<Dispatch>(Client);
                // Clearing connection and faction state first starts the second size from the same
                // state as the first, not from the logged-in end of the previous run.
                Client.Disconnect();
                SetFaction(null);

                _login = GD.Load<PackedScene>("res://Scenes/UI/LoginScreen.tscn").Instantiate<Control>();
                Root.AddChild(_login);
                CurrentScene = _login;
                _connected = true;
                _step = 0;
                return false;
            }

            if (_connected) Connect();

            // Steps start at frame 4 and run only on multiples of 3, so the first runs on frame 6
            // and the rest three frames apart, leaving two frames for signals and layout to
            // settle.
            if (_step < _steps.Count && _frames >= 4 && _frames % 3 == 0)
            {
                _steps[_step++]();
                return false;
            }

            // After the last step, every third frame checks whether the world scene opened; past
            // frame 400 the run fails.
            if (_step == _steps.Count && _frames % 3 == 0)
            {
                if (CurrentScene is not PostLoginScreen)
                {
                    if (_frames > 400)
                        throw new InvalidOperationException("dopo il codice e «entrato» non si apre il mondo");
                    return false;
                }

                // The peer link is cut and _frames returns to 0, so the next call runs setup with
                // Sizes[_size].
                CurrentScene.QueueFree();
                Client.Disconnect();
                _connected = false;
                _frames = 0;
                _opened = null;
                if (++_size < Sizes.Length)
                    return false;

                // The static mobile flag is reset before quitting, here and in the failure path,
                // so it is not left forced on.
                PostLoginScreen.MobileLayoutForProbes = null;
                GD.Print("PASS google login code: indirizzo solo https://accounts.google.com, " +
                    "codice richiesto con campo, CONFERMA e ANNULLA, CONFERMA solo con 6 cifre " +
                    "(anche «123 456»), pacchetto da 7 byte tipo 158, codice errato con 4 tentativi rimasti, " +
                    "oltre 5 rifiuti resta e invia («Codice errato.»), troppi codici, scaduto anche spontaneo, annullato e " +
                    "richiesta tardiva ignorata, disconnessione azzera, registrazione e ingresso nel mondo solo dopo " +
                    "l'esito, 960x540 e 390x844 mobile");
                Quit();
            }
        }
        catch (Exception ex)
        {
            // A failed Check or any exception in a step ends here: the message is printed and the
            // process exits with code 1.
            GD.PrintErr("FAIL google login code: " + ex);
            PostLoginScreen.MobileLayoutForProbes = null;
            Quit(1);
        }

        // Returning false keeps the Godot main loop running; only Quit ends it.
        return false;
    }

    private void StepUrlAndStart()
    {
        // Each rejected address differs from the accepted form in one way: plain http, a lookalike
        // host, the host in the path or as user info, a user info part, a non-default port, a
        // script scheme, no scheme, empty or null.
        Check(NetworkClient.IsGoogleSignInUrl(Url), "indirizzo di Google rifiutato");
        foreach (string bad in new[]
        {
            "http://accounts.google.com/o/oauth2/v2/auth",
            "https://accounts.google.com.evil.example/o/oauth2",
            "https://evil.example/accounts.google.com",
            "https://accounts.google.com@evil.example/",
            "https://user@accounts.google.com/",
            "https://accounts.google.com:8443/",
            "javascript:alert(1)",
            "accounts.google.com/o/oauth2",
            "",
            null!,
        })
            Check(!NetworkClient.IsGoogleSignInUrl(bad), "indirizzo accettato: «" + bad + "»");
        // The press leaves the client in Starting, which StepBadUrl checks next.
        PressGoogle();
    }

    private void StepBadUrl()
    {
        Check(Client.GoogleStage == GoogleLoginStage.Starting && Status == "Apertura di Google...", "avvio non partito");
        // A Ready response with a lookalike host must be refused before the browser hook is
        // called.
        Receive(GoogleLoginSerializer.Serialize(new GoogleLoginStartResponsePacket(GoogleLoginStartStatus.Ready,
            "https://accounts.google.com.evil.example/o/oauth2")));
    }

    private void StepGoodUrl()
    {
        // The bad address from StepBadUrl must leave _opened null and put the screen back in Idle
        // with the Google button restored.
        Check(_opened == null, "indirizzo non valido aperto nel browser");
        Check(Status == "Indirizzo di accesso non valido." && Client.GoogleStage == GoogleLoginStage.Idle
            && Node<Button>("GoogleButton").Text == "ENTRA CON GOOGLE", "indirizzo non valido senza avviso o non in Idle");
        PressGoogle();
        // The Ready response is injected right after the press, so StepBrowserOpened sees
        // WaitingBrowser.
        Receive(GoogleLoginSerializer.Serialize(new GoogleLoginStartResponsePacket(GoogleLoginStartStatus.Ready, Url)));
    }

    private void StepBrowserOpened()
    {
        Check(_opened == Url && Client.GoogleStage == GoogleLoginStage.WaitingBrowser
            && Status == "Completa l'accesso nel browser, poi torna qui.", "attesa del browser cambiata");
        Check(!Node<Control>("GoogleCodeBox").Visible, "campo del codice visibile prima del ritorno");
        // ConfirmationRequired with no code sent yet moves the client from WaitingBrowser to the
        // code stage.
        Result(GoogleLoginOutcome.ConfirmationRequired);
    }

    private void StepCodeField()
    {
        CheckCodeStage("Nel browser è comparso un codice di 6 cifre. Scrivilo qui.");
        Inside(Node<Control>("GoogleCodeBox"), "campo del codice");
        foreach (string name in new[] { "GoogleCodeInput", "GoogleConfirmButton", "GoogleCodeCancelButton" })
        {
            Control control = Node<Control>(name);
            Check(control.IsVisibleInTree(), name + " non visibile");
            if (_size == 1)
                Check(control.Size.Y >= 43.5f, $"{name} alto {control.Size.Y}, sotto 44 sul telefono");
        }
        Check(CodeInput.VirtualKeyboardType == LineEdit.VirtualKeyboardTypeEnum.Number, "niente tastiera numerica");
        // Seven characters leave room for a six-digit code written with one space, as in «123
        // 456».
        Check(CodeInput.MaxLength == 7, "lunghezza massima del campo");
        Check(Node<Button>("GoogleConfirmButton").Text == "CONFERMA"
            && Node<Button>("GoogleCodeCancelButton").Text == "ANNULLA", "testi dei pulsanti");

        // Type sets the text and raises TextChanged by hand, because setting LineEdit.Text from
        // code does not emit that signal; the screen's handler then filters the field.
        Type("12345");
        Check(Confirm.Disabled, "CONFERMA attivo con 5 cifre");
        Type("12a456");
        // «12a456» keeps the five digits «12456», still one short, so CONFERMA stays off.
        Check(CodeInput.Text == "12456" && Confirm.Disabled, "lettere non tolte o CONFERMA attivo: «" + CodeInput.Text + "»");
        Type("abcdef");
        Check(CodeInput.Text == "" && Confirm.Disabled, "solo lettere accettate");
        Type("123456");
        Check(!Confirm.Disabled, "CONFERMA spento con 6 cifre");
        // A space between the two halves still counts as six digits.
        Type("123 456");
        Check(!Confirm.Disabled, "CONFERMA spento con «123 456»");
        // A screenshot is saved only when a single user argument names an output folder.
        Capture($"google-code-{Sizes[_size].X}x{Sizes[_size].Y}.png");

        // The confirmation packet is one type byte followed by the six ASCII digits, so «123456»
        // becomes 7 bytes.
        int sent = _peer.Sent.Count;
        Confirm.EmitSignal(BaseButton.SignalName.Pressed);
        Check(_peer.Sent.Count == sent + 1, "codice non mandato una volta");
        byte[] packet = _peer.Sent[^1];
        Check(packet.Length == 7 && packet[0] == (byte)PacketType.GoogleLoginConfirmRequest
            && Encoding.ASCII.GetString(packet, 1, 6) == "123456", "pacchetto del codice sbagliato: " + Convert.ToHexString(packet));
        // Sending counts one attempt, marks the code pending and clears the field, while
        // authentication waits for the server's result.
        Check(Client.GoogleCodeAttempts == 1 && Client.GoogleCodePending && CodeInput.Text == "", "invio non registrato");
        Check(Client.CurrentAuthenticationState == ClientAuthenticationState.NotAuthenticated
            && _login.FindChild("Registration", true, false) == null, "login avanzato senza esito del server");
        // While a code is pending, a second send returns false and nothing reaches the peer.
        Check(!Client.SendGoogleLoginConfirm("999999") && _peer.Sent.Count == sent + 1, "secondo codice mandato in attesa");
    }

    private void StepWrongCode()
    {
        // A pending code shows the verifying status with CONFERMA disabled; a ConfirmationRequired
        // arriving now counts as a rejected code.
        Check(Status == "Verifica del codice..." && Confirm.Disabled, "attesa della verifica senza avviso");
        Result(GoogleLoginOutcome.ConfirmationRequired);
    }

    private void StepSecondCode()
    {
        CheckCodeStage("Codice errato. Tentativi rimasti: 4.");
        // After one rejected code, the client reports 4 attempts left.
        Check(Client.GoogleCodeRejected && Client.GoogleCodeAttemptsLeft == 4, "conteggio dei tentativi");
        SendCode("654321");
        // Denied after the second code must end the flow in Idle with the too-many-codes message.
        Result(GoogleLoginOutcome.Denied);
    }

    private void StepDenied()
    {
        CheckIdle("Troppi codici errati. Ripeti l'accesso con Google.");
        // The outcome stays readable in LastGoogleResult after the screen resets.
        Check(Client.LastGoogleResult is { Outcome: GoogleLoginOutcome.Denied }, "esito Denied perso");
    }

    private void StepExpired()
    {
        CheckCodeStage("Nel browser è comparso un codice di 6 cifre. Scrivilo qui.");
        SendCode("111111");
        // Expired after a sent code returns to Idle; the next lambda checks the message and
        // restarts.
        Result(GoogleLoginOutcome.Expired);
    }

    private void StepSpontaneousExpired()
    {
        // Anche senza un codice inviato, il server può chiudere l'accesso da sé.
        CheckCodeStage("Nel browser è comparso un codice di 6 cifre. Scrivilo qui.");
        Check(!Client.GoogleCodePending && Client.GoogleCodeAttempts == 0, "codice in attesa prima dell'Expired spontaneo");
        Result(GoogleLoginOutcome.Expired);
        // This check runs in the same frame as the packet, so the stage must change while the
        // packet is handled.
        Check(Client.GoogleStage == GoogleLoginStage.Idle, "Expired spontaneo non torna a Idle");
    }

    private void StepManyWrong()
    {
        CheckCodeStage("Nel browser è comparso un codice di 6 cifre. Scrivilo qui.");
        // Each of seven rejections must keep the stage WaitingCode, with the code rejected and not
        // pending, so the client does not end the flow on its own count.
        for (int i = 0; i < 7; i++)
        {
            SendCode($"{i}{i}{i}{i}{i}{i}");
            Result(GoogleLoginOutcome.ConfirmationRequired);
            Check(Client.GoogleStage == GoogleLoginStage.WaitingCode && Client.GoogleCodeRejected
                && !Client.GoogleCodePending, $"uscito dallo stadio del codice al rifiuto {i + 1}");
        }
        // The attempt counter rises to 7 while attempts left stops at 0 instead of going negative.
        Check(Client.GoogleCodeAttempts == 7
            && Client.GoogleCodeAttemptsLeft == 0, "conteggio locale oltre i tentativi");
    }

    private void StepManyWrongUi()
    {
        // With no attempts left, the status drops the remaining count and shows only «Codice
        // errato.».
        CheckCodeStage("Codice errato.");
        Type("777777");
        Check(!Confirm.Disabled, "CONFERMA spento a zero tentativi locali");
        int sent = _peer.Sent.Count;
        // Codes with a letter, too short, too long, empty, or made of full-width digits are
        // refused by SendGoogleLoginConfirm itself, not only by the button.
        foreach (string bad in new[] { "12345a", "12345", "1234567", "", "１２３４５６" })
            Check(!Client.SendGoogleLoginConfirm(bad), "codice non valido mandato: «" + bad + "»");
        Check(_peer.Sent.Count == sent, "pacchetto partito con un codice non valido");
        // A valid six-digit code is still sent at zero local attempts; Denied then ends the flow
        // for the next lambda's check.
        Confirm.EmitSignal(BaseButton.SignalName.Pressed);
        Check(_peer.Sent.Count == sent + 1 && Client.GoogleCodePending, "invio bloccato a zero tentativi locali");
        Result(GoogleLoginOutcome.Denied);
    }

    private void StepCancel()
    {
        CheckCodeStage("Nel browser è comparso un codice di 6 cifre. Scrivilo qui.");
        // The effect of the cancel press is checked in StepLateRequestIgnored, three frames later.
        Node<Button>("GoogleCodeCancelButton").EmitSignal(BaseButton.SignalName.Pressed);
    }

    private void StepLateRequestIgnored()
    {
        CheckIdle("Accesso con Google annullato.");
        // A ConfirmationRequired that arrives after a cancel must not reopen the code field.
        Result(GoogleLoginOutcome.ConfirmationRequired);
        Check(Client.GoogleStage == GoogleLoginStage.Idle, "richiesta del codice dopo l'annullamento non ignorata");
    }

    private void StepDisconnect()
    {
        // Riparte aspettando il codice, poi cade la connessione: si torna a Idle azzerando.
        CheckCodeStage("Nel browser è comparso un codice di 6 cifre. Scrivilo qui.");
        SendCode("222222");
        Client.Disconnect();
        Check(Client.GoogleStage == GoogleLoginStage.Idle
            && Client.GoogleCodeAttempts == 0 && !Client.GoogleCodePending
            && !Client.GoogleCodeRejected && Client.LastGoogleResult == null, "la disconnessione non azzera il codice");
        // Clearing the flag stops _Process from reattaching the peer before StepAfterDisconnect
        // looks at the screen.
        _connected = false;
    }

    private void StepAfterDisconnect()
    {
        Check(!Node<Control>("GoogleCodeBox").Visible && Node<Button>("GoogleButton").Visible,
            "campo del codice rimasto dopo la disconnessione");
        _connected = true;
        // Reconnecting here lets the next lambda's StartToCode send through _peer again.
        Connect();
    }

    private void StepRegistration()
    {
        CheckCodeStage("Nel browser è comparso un codice di 6 cifre. Scrivilo qui.");
        SendCode("333333");
        // RegistrationRequired after a code must open the short Google registration form instead
        // of logging in.
        Receive(GoogleLoginSerializer.Serialize(new GoogleLoginResultPacket(GoogleLoginOutcome.RegistrationRequired, 0, "utente.prova@posta.example", "Nuova")));
    }

    private void StepRegistrationShown()
    {
        RegistrationView registration = _login.FindChild("Registration", true, false) as RegistrationView
            ?? throw new InvalidOperationException("dopo il codice manca il modulo corto");
        // The client is already back in Idle while the form is shown; pressing BackLink leaves the
        // form, so the next StartToCode can find the Google button.
        Check(registration.IsGoogle && Client.GoogleStage == GoogleLoginStage.Idle, "modulo corto non di Google");
        ((LinkButton)registration.FindChild("BackLink", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
    }

    private void StepLoggedIn()
    {
        CheckCodeStage("Nel browser è comparso un codice di 6 cifre. Scrivilo qui.");
        SendCode("444444");
        // Sending the code alone must not authenticate.
        Check(Client.CurrentAuthenticationState != ClientAuthenticationState.Authenticated, "autenticato prima dell'esito");
        // LoggedIn carries account id 9, which the next check expects as AuthenticatedAccountId.
        Receive(GoogleLoginSerializer.Serialize(new GoogleLoginResultPacket(GoogleLoginOutcome.LoggedIn, 9, "", "Nuova")));
        Check(Client.CurrentAuthenticationState == ClientAuthenticationState.Authenticated
            && Client.AuthenticatedAccountId == 9, "LoggedIn dopo il codice non autentica");
        // After the client is given a chosen faction, the loop in _Process waits for the
        // PostLoginScreen scene.
        SetFaction(new AccountFactionStatePacket(FactionId.Two, SectorId.HomeTwo, FactionChoiceStatus.Chosen));
    }

    /// <summary>
    /// Shared restart: press, Ready with Url, then ConfirmationRequired, ending in WaitingCode with
    /// the attempt counter back at 0 from any earlier flow.
    /// </summary>
    private void StartToCode()
    {
        PressGoogle();
        Receive(GoogleLoginSerializer.Serialize(new GoogleLoginStartResponsePacket(GoogleLoginStartStatus.Ready, Url)));
        Check(Client.GoogleStage == GoogleLoginStage.WaitingBrowser, "nuovo avvio non arrivato al browser");
        Result(GoogleLoginOutcome.ConfirmationRequired);
        Check(Client.GoogleStage == GoogleLoginStage.WaitingCode && Client.GoogleCodeAttempts == 0,
            "nuovo avvio con tentativi vecchi");
    }

    /// <summary>
    /// The code stage means the code box is shown, the Google button hidden, and the given status
    /// text displayed; CheckIdle checks the reverse.
    /// </summary>
    private void CheckCodeStage(string status)
    {
        Check(Client.GoogleStage == GoogleLoginStage.WaitingCode, "non nello stadio del codice: " + Client.GoogleStage);
        Check(Node<Control>("GoogleCodeBox").Visible && !Node<Button>("GoogleButton").Visible, "campo del codice non mostrato");
        Check(Status == status, $"avviso «{Status}» invece di «{status}»");
    }

    private void CheckIdle(string status)
    {
        Check(Client.GoogleStage == GoogleLoginStage.Idle, "non tornato a Idle: " + Client.GoogleStage);
        Check(!Node<Control>("GoogleCodeBox").Visible && Node<Button>("GoogleButton").Visible
            && Node<Button>("GoogleButton").Text == "ENTRA CON GOOGLE", "campo del codice rimasto in Idle");
        Check(Status == status, $"avviso «{Status}» invece di «{status}»");
    }

    private void PressGoogle()
    {
        // The press needs the idle label and must move the client to Starting at once.
        Check(Node<Button>("GoogleButton").Text == "ENTRA CON GOOGLE", "pulsante di Google non pronto");
        Node<Button>("GoogleButton").EmitSignal(BaseButton.SignalName.Pressed);
        Check(Client.GoogleStage == GoogleLoginStage.Starting, "avvio di Google non mandato");
    }

    private void SendCode(string code)
    {
        // Exactly one packet must leave, and the client must then mark the code pending; a code
        // still pending from before would make the send fail.
        Type(code);
        int sent = _peer.Sent.Count;
        Confirm.EmitSignal(BaseButton.SignalName.Pressed);
        Check(_peer.Sent.Count == sent + 1 && Client.GoogleCodePending, "codice non mandato");
    }

    private void Type(string text)
    {
        CodeInput.Text = text;
        CodeInput.EmitSignal(LineEdit.SignalName.TextChanged, text);
    }

    /// <summary>
    /// Result packets carry account id 0 and empty strings; only the outcome matters to the steps
    /// that use this.
    /// </summary>
    private void Result(GoogleLoginOutcome outcome)
        => Receive(GoogleLoginSerializer.Serialize(new GoogleLoginResultPacket(outcome, 0, "", "")));

    /// <summary>
    /// Injected bytes arrive as if from the server, on channel 0, reliable and ordered.
    /// </summary>
    private void Receive(byte[] data)
        => _dispatch(_peer, data, 0, DeliveryMethod.ReliableOrdered);

    private void Connect()
    {
        // Reflection writes the private _serverPeer so outgoing packets land in _peer;
        // CurrentState is written only when it differs.
        typeof(NetworkClient).GetField("_serverPeer", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(Client, _peer);
        if (Client.CurrentState != ClientConnectionState.Connected)
            Set("CurrentState", ClientConnectionState.Connected);
    }

    private string Status => Node<Label>("StatusLabel").Text;
    private LineEdit CodeInput => Node<LineEdit>("GoogleCodeInput");
    private Button Confirm => Node<Button>("GoogleConfirmButton");

    /// <summary>
    /// FindChild searches recursively with owned set to false, so nodes without a scene owner are
    /// found too; a missing or wrongly typed node throws and fails the run.
    /// </summary>
    private T Node<T>(string name) where T : Node
        => _login.FindChild(name, true, false) as T ?? throw new InvalidOperationException("manca " + name);

    private void Set(string property, object value)
        => typeof(NetworkClient).GetProperty(property)!.SetValue(Client, value);

    /// <summary>
    /// Writes the private faction state, then raises FactionStateVersion by one so the version
    /// differs from its previous value, even when the state is null.
    /// </summary>
    private void SetFaction(AccountFactionStatePacket? state)
    {
        typeof(NetworkClient).GetField("_accountFactionState", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(Client, state);
        PropertyInfo version = typeof(NetworkClient).GetProperty("FactionStateVersion")!;
        version.SetValue(Client, (uint)version.GetValue(Client)! + 1);
    }

    private void Inside(Control control, string what)
    {
        // Each edge has half a pixel of slack, and on the phone size only the vertical bounds are
        // checked; at 390x844, a box from y 700 to y 844.4 passes.
        Rect2 r = control.GetGlobalRect();
        Check(r.Position.Y >= -0.5f && r.End.Y <= Root.Size.Y + 0.5f
            && (_size == 1 || (r.Position.X >= -0.5f && r.End.X <= Root.Size.X + 0.5f)),
            $"{what} {r} fuori da {Root.Size}");
    }

    private void Capture(string name)
    {
        // OS.GetCmdlineUserArgs returns the arguments after «--»; exactly one is read as the
        // output folder, otherwise nothing is saved.
        string[] args = OS.GetCmdlineUserArgs();
        if (args.Length != 1) return;
        System.IO.Directory.CreateDirectory(args[0]);
        using var image = Root.GetTexture().GetImage();
        string path = System.IO.Path.Combine(args[0], name);
        Check(image.SavePng(path) == Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    private static void Check(bool condition, string message)
    {
        // Every failure is an InvalidOperationException, caught in _Process.
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Matches the private DispatchPacket signature so CreateDelegate can bind it.
    /// </summary>
    private delegate void Dispatch(IClientTransportPeer peer, ReadOnlySpan<byte> data, byte channel, DeliveryMethod delivery);

    /// <summary>
    /// Server peer that always reports Connected and keeps every packet handed to Send.
    /// </summary>
    private sealed class Peer : IClientTransportPeer
    {
        public List<byte[]> Sent { get; } = [];
        public ConnectionState ConnectionState => ConnectionState.Connected;

        public void Send(byte[] data, byte channelNumber, DeliveryMethod deliveryMethod)
        {
            // Confirmation packets must go out on channel 0 as ReliableOrdered; a failed Check
            // here throws out of the client's send and fails the current step.
            if (data.Length != 0 && data[0] == (byte)PacketType.GoogleLoginConfirmRequest)
                Check(channelNumber == 0 && deliveryMethod == DeliveryMethod.ReliableOrdered, "codice non sul canale affidabile");
            Sent.Add(data);
        }
    }
}
