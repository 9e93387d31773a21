/*
 * Drives the login screen through a scripted series of connection outcomes by setting the
 * NetworkClient's private state through reflection and feeding it serialized server packets. The
 * first frame checks that the client is idle and binds the private packet dispatcher. It also
 * captures browser opening, saves a remembered token to a temporary file and loads the login
 * screen at the first size. From then on, one entry of _steps runs every fourth frame and throws
 * through Check on any mismatch; _Process turns that into a FAIL line, deletes the credentials
 * file and exits with code 1. The full list replays for each entry of Sizes, then the run prints
 * PASS and quits once model and background prefetching is idle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using LiteNetLib;

namespace TorvaRia.Client.Tests;

/// <summary>
/// Flusso della connessione nella schermata di login: niente connessione all'avvio, Login che collega e manda la
/// richiesta dopo l'handshake, rifiuto di protocollo (nei due versi) col pulsante del sito, server pieno/non
/// disponibile/generico coi loro testi, chiusura fra due tentativi, Google interrotto, e il ritorno alla schermata
/// di login per sessione persa, con le credenziali ricordate nei campi. Non tocca il backend: il peer è finto e le
/// credenziali stanno in un file temporaneo.
/// </summary>
public partial class ConnectionFlowCheck : SceneTree
{
    /// <summary>
    /// Expected update URL: UseSite writes it into the build info, and StepOutdatedWithSite
    /// compares what the update button opens against it.
    /// </summary>
    private const string Site = "https://starforged.example.org/download";

    /// <summary>
    /// Ordered checks indexed by _step; StartSize resets _step to 0, so the same list replays at
    /// each window size.
    /// </summary>
    private readonly List<Action> _steps = new();
    /// <summary>
    /// Bound on the first frame to the client's non-public DispatchPacket, so Receive can push
    /// packets into the client without a real transport.
    /// </summary>
    private Dispatch _dispatch = null!;
    private Control _screen = null!;
    /// <summary>
    /// Recording peer of the current attempt; StepPressLogin and FakeConnected replace it, so Sent
    /// holds only the latest attempt's traffic.
    /// </summary>
    private Peer _peer = new();
    /// <summary>
    /// Empty until the first frame assigns the temporary path, which lets Cleanup skip deletion
    /// when nothing was created.
    /// </summary>
    private string _credentials = "";
    /// <summary>
    /// URL last handed to the replaced LoginScreen.OpenBrowser.
    /// </summary>
    private string? _opened;
    private int _frames;
    private int _step;
    private int _size;
    private bool _done;

    private NetworkService Service => Root.GetNode<NetworkService>("/root/NetworkService");
    private NetworkClient Client => Service.Client;
    /// <summary>
    /// Window size such as "960x540", appended to capture names so the two layouts write separate
    /// images.
    /// </summary>
    private string Tag => $"{Root.Size.X}x{Root.Size.Y}";

    public ConnectionFlowCheck()
    {
        // Build di prova senza testo: UseSite lo sostituisce dove serve il sito.
        BuildInfo.PublicOverrideForProbes = false;
        BuildInfo.UseTextOverrideForProbes = true;
        BuildInfo.TextOverrideForProbes = null;
        BuildInfo.ResetForProbes();

        // Most checks come in pairs: a step changes the client's state, and the next step, four
        // frames later, reads what the screen shows.
        _steps.Add(StepStartNeutral);
        _steps.Add(StepPressLogin);
        _steps.Add(StepLoginSentAfterHandshake);
        // The server version is CurrentProtocolVersion plus the offset: +1 makes the client the
        // older side, so the outdated text follows, -1 makes the server older, and null sends
        // version 0.
        _steps.Add(() => Reject(ConnectionRejectReason.ProtocolMismatch, serverOffset: 1));
        // No site URL is configured yet, so even an outdated client must see no update button.
        _steps.Add(() => ExpectReject("Versione non aggiornata: scarica la nuova dal sito.", false, "outdated-no-site"));
        // UseSite runs before the rejection, so the screen finds a site URL when it shows the
        // outdated text.
        _steps.Add(() => { UseSite(); Reject(ConnectionRejectReason.ProtocolMismatch, serverOffset: 1); });
        _steps.Add(StepOutdatedWithSite);                           // da solo col gioco più vecchio, e apre siteUrl
        _steps.Add(() => Reject(ConnectionRejectReason.ProtocolMismatch, serverOffset: -1));
        _steps.Add(() => ExpectReject("Il server è in aggiornamento. Riprova fra qualche minuto.", false, null));
        _steps.Add(() => Reject(ConnectionRejectReason.ProtocolMismatch, serverOffset: null));
        _steps.Add(() => ExpectReject("Versione non compatibile col server: scarica l'ultima dal sito oppure riprova fra qualche minuto.", false, null)); // rifiuto inviato senza il suo protocollo
        _steps.Add(() => Reject(ConnectionRejectReason.ServerFull, serverOffset: 0));
        _steps.Add(() => ExpectReject("Il server è pieno. Riprova fra qualche minuto.", false, null));
        _steps.Add(() => Reject(ConnectionRejectReason.ServerUnavailable, serverOffset: 0));
        _steps.Add(() => ExpectReject("Il server non accetta nuovi accessi in questo momento. Riprova più tardi.", false, null));
        // Reason None is checked straight through RejectText, without going through the screen.
        _steps.Add(() => Check(LoginScreen.RejectText(ConnectionRejectReason.None, 0, ProtocolConstants.CurrentProtocolVersion) == "Connessione rifiutata dal server.", "testo generico"));
        _steps.Add(StepClosedBetweenAttempts);
        _steps.Add(StepRetryReconnects);
        _steps.Add(StepGoogleInterrupted);
        _steps.Add(StepGoogleExpiredShown);
        // Una connessione persa riporta alla schermata di login con l'avviso, lo stato azzerato e le credenziali
        // ricordate nei campi, sia dal mondo sia dall'inventario.
        _steps.Add(() => LoseSession("res://Scenes/UI/PostLoginScreen.tscn", inWorld: true));
        _steps.Add(StepBackToLogin);
        _steps.Add(() => LoseSession("res://Scenes/UI/InventoryManagementScreen.tscn", inWorld: false));
        _steps.Add(StepBackToLogin);
    }

    /// <summary>
    /// Returning false keeps the tree running; only the failure path returns true.
    /// </summary>
    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            if (_frames == 1)
            {
                Check(Client.CurrentState == ClientConnectionState.Disconnected && !Client.IsRunning, "il client si collega all'avvio: " + Client.CurrentState);
                // A missing method makes the null-forgiving chain throw, which the catch below
                // reports as a failure.
                _dispatch = typeof(NetworkClient).GetMethod("DispatchPacket", BindingFlags.Instance | BindingFlags.NonPublic)!.CreateDelegate<Dispatch>(Client);
                // Records the URL instead of opening a browser and reports Ok.
                LoginScreen.OpenBrowser = url => { _opened = url; return Godot.Error.Ok; };
                // Un token salvato in un file temporaneo, perché le credenziali ricordate compaiano nei campi.
                _credentials = Path.Combine(Path.GetTempPath(), $"dgw-connection-{Guid.NewGuid():N}.cfg");
                // Set before SaveToken, so the saved token goes to the temporary path.
                System.Environment.SetEnvironmentVariable("DGW_TEST_CREDENTIALS_PATH", _credentials);
                // Expiry one hour ahead (now + 3600 seconds), so the remembered login is still
                // valid when the screen loads.
                Check(SavedCredentials.SaveToken("pilot_one", SessionTokenRules.Create(), SavedCredentials.NowUnixSeconds + 3600),
                    "accesso ricordato non salvato");
                StartSize();
                return false;
            }

            // After PASS, later frames only wait for both catalogs to finish prefetching before
            // quitting with 0.
            if (_done)
            {
                if (ModelCatalog.IsPrefetchIdle && SectorBackgroundCatalog.IsPrefetchIdle)
                    Quit(0);
                return false;
            }

            // Steps run on frames 4, 8, 12 and so on, leaving three frames in between for the
            // screen to process each change.
            if (_frames % 4 != 0 || _frames < 4)
                return false;
            if (_step < _steps.Count)
            {
                // The index advances before the call, so a step that changes the scene cannot run
                // twice.
                _steps[_step++]();
                return false;
            }

            // All steps done at this size; StartSize moves to the next size and restarts from step
            // 0.
            _size++;
            if (_size < Sizes.Length)
            {
                StartSize();
                return false;
            }

            // Success path: closes the connection and clears the saved token before printing the
            // summary.
            Client.Disconnect();
            SavedCredentials.Clear();
            GD.Print("PASS connection flow: nessuna connessione all'avvio e stato neutro; Login collega e manda la richiesta dopo l'handshake; "
                + "ProtocolMismatch nei due versi (pulsante del sito solo col gioco più vecchio e siteUrl, indirizzo del pacchetto), server pieno, non "
                + "disponibile e rifiuto generico coi loro testi; sessione persa nel mondo e nell'hangar → login con l'avviso, stato azzerato, "
                + "credenziali nei campi; chiusura fra due tentativi → ricollegamento senza errori; Google interrotto → accesso scaduto; 960x540 e 390x844");
            _done = true;
            return false;
        }
        catch (Exception e)
        {
            // The message passed to Check becomes the FAIL text.
            GD.PrintErr("FAIL connection flow: " + e.Message);
            Cleanup();
            Quit(1);
            return true;
        }
    }

    private void Cleanup()
    {
        if (_credentials.Length > 0 && File.Exists(_credentials))
            File.Delete(_credentials);
    }

    private void StartSize()
    {
        // ContentScaleSize follows the window size, so each layout is drawn at its own resolution.
        Root.Size = Sizes[_size];
        Root.ContentScaleSize = Root.Size;
        // Only the second size, 390x844, turns on the mobile layout.
        PostLoginScreen.MobileLayoutForProbes = _size == 1;
        // Disconnecting and clearing the text override undoes UseSite from the previous pass
        // before a fresh login screen is loaded.
        Client.Disconnect();
        BuildInfo.TextOverrideForProbes = null;
        BuildInfo.ResetForProbes();
        OpenScene("res://Scenes/UI/LoginScreen.tscn");
        _step = 0;
    }

    private void OpenScene(string path)
    {
        // Skips freeing when the current scene is already invalid.
        if (CurrentScene is not null && GodotObject.IsInstanceValid(CurrentScene))
            CurrentScene.QueueFree();
        _screen = GD.Load<PackedScene>(path).Instantiate<Control>();
        Root.AddChild(_screen);
        CurrentScene = _screen;
    }

    private void StepStartNeutral()
    {
        // An empty status label counts as neutral.
        Check(Status.Length == 0, "stato iniziale non neutro: " + Status);
        Check(!Node<Button>("LoginButton").Disabled && !Node<Button>("UpdateButton").Visible, "login iniziale non pronto");
        // The username must come from the token saved on the first frame.
        Check(Node<LineEdit>("UsernameInput").Text == "pilot_one", "credenziali ricordate non nei campi");
    }

    private void StepPressLogin()
    {
        _peer = new Peer();
        Node<LineEdit>("PasswordInput").Text = "s3cret-Pass";
        // Emitting Pressed runs the screen's handler at once, so the client state can be checked
        // on the next line.
        Node<Button>("LoginButton").EmitSignal(BaseButton.SignalName.Pressed);
        Check(Client.IsRunning && Client.CurrentState == ClientConnectionState.Connecting, "Login non avvia la connessione");
        // Calls the private OnTransportConnected with the recording peer; the client must then
        // have sent exactly one packet, whose first byte is the ConnectRequest type.
        typeof(NetworkClient).GetMethod("OnTransportConnected", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(Client, new object[] { _peer, "Finto" });
        Check(_peer.Sent.Count == 1 && _peer.Sent[0][0] == (byte)PacketType.ConnectRequest, "ConnectRequest non mandata");
        // An accepted response carrying the current protocol version completes the handshake.
        Receive(ConnectResponseSerializer.Serialize(new ConnectResponsePacket(true, ProtocolConstants.CurrentProtocolVersion, ConnectionRejectReason.None)));
        Check(Client.IsConnected, "handshake non completato");
    }

    private void StepLoginSentAfterHandshake()
    {
        // Checked one step later: the LoginRequest must appear among the sent packets once the
        // handshake is done.
        Check(_peer.Sent.Exists(data => data[0] == (byte)PacketType.LoginRequest), "LoginRequest non mandata dopo l'handshake");
        Client.Disconnect();
    }

    /// <summary>Rifiuto come dal backend: canale aperto, motivo e versione del backend insieme alla negativa.</summary>
    private void Reject(ConnectionRejectReason reason, int? serverOffset)
    {
        // Il Disconnect azzera il motivo del rifiuto precedente.
        Client.Disconnect();
        Check(Client.LastConnectionRejectReason == ConnectionRejectReason.None, "motivo non azzerato dal Disconnect");
        FakeConnected(ClientConnectionState.Handshaking);
        // With no offset the version is 0; otherwise, for example, version V with offset -1 gives
        // V-1.
        var serverVersion = serverOffset.HasValue ? (ushort)(ProtocolConstants.CurrentProtocolVersion + serverOffset.Value) : (ushort)0;
        Receive(ConnectResponseSerializer.Serialize(new ConnectResponsePacket(false, serverVersion, reason)));
        Check(Client.CurrentState == ClientConnectionState.Rejected && Client.LastConnectionRejectReason == reason
            && Client.LastServerProtocolVersion == serverVersion, "rifiuto non conservato");
        // Clears the private peer field once the rejection has been recorded.
        Field("_serverPeer", null);
        ForceRefresh();
    }

    /// <summary>
    /// Nulls the screen's private _lastConnectionState, so it no longer matches the client's
    /// current state.
    /// </summary>
    private void ForceRefresh() => typeof(LoginScreen).GetField("_lastConnectionState", BindingFlags.Instance | BindingFlags.NonPublic)!
        .SetValue(_screen, null);

    /// <summary>
    /// A null capture name skips the screenshot.
    /// </summary>
    private void ExpectReject(string text, bool button, string? capture)
    {
        Check(Status == text, $"testo del rifiuto: «{Status}» invece di «{text}»");
        Check(Node<Button>("UpdateButton").Visible == button, "pulsante del sito " + (button ? "assente" : "presente"));
        // After any rejection, Login must stay pressable so the player can retry.
        Check(!Node<Button>("LoginButton").Disabled, "Login non riprovabile dopo il rifiuto");
        if (capture is not null)
            Capture(capture + "-" + Tag + ".png");
    }

    private void UseSite()
    {
        // Build info JSON with the current protocol version and the site URL; ResetForProbes makes
        // BuildInfo.Current read it, which the next line checks.
        BuildInfo.TextOverrideForProbes = $"{{\"version\":\"0.1.0\",\"protocolVersion\":{ProtocolConstants.CurrentProtocolVersion},\"siteUrl\":\"{Site}\"}}";
        BuildInfo.ResetForProbes();
        Check(BuildInfo.Current?.SiteUrl?.AbsoluteUri == Site, "siteUrl non letto");
    }

    private void StepOutdatedWithSite()
    {
        ExpectReject("Versione non aggiornata: scarica la nuova dal sito.", true, "outdated-site");
        // Cleared first, so a value left over from an earlier press cannot pass the check.
        _opened = null;
        Node<Button>("UpdateButton").EmitSignal(BaseButton.SignalName.Pressed);
        Check(_opened == Site, "il pulsante apre " + _opened);
    }

    private void StepClosedBetweenAttempts()
    {
        Client.Disconnect();
        // Simulates a login refused for invalid credentials on a live connection, followed by the
        // server closing it.
        FakeConnected(ClientConnectionState.Connected);
        Set("CurrentAuthenticationState", ClientAuthenticationState.Rejected);
        Set("LastLoginRejectReason", LoginRejectReason.InvalidCredentials);
        Invoke("HandleTransportDisconnected", "ChiusaDalServer");
        ForceRefresh();
        // La chiusura del server dopo un login rifiutato non è una sessione persa né un tentativo fallito.
        Check(!Client.SessionLost && !Client.LastAttemptFailed, "chiusura di una connessione inattiva vista come errore");
    }

    private void StepRetryReconnects()
    {
        // No "Server non" message may show, and Login must stay enabled after that close.
        Check(!Status.Contains("Server non") && !Node<Button>("LoginButton").Disabled, "dopo la chiusura del server un errore o Login spento: " + Status);
        Node<LineEdit>("PasswordInput").Text = "s3cret-Pass";
        Node<Button>("LoginButton").EmitSignal(BaseButton.SignalName.Pressed);
        Check(Client.IsRunning && Client.CurrentState == ClientConnectionState.Connecting, "il tentativo dopo non si ricollega");
        // Leaves the client idle for the Google step.
        Client.Disconnect();
    }

    private void StepGoogleInterrupted()
    {
        FakeConnected(ClientConnectionState.Connected);
        // Google sign-in is waiting on the browser when the transport drops.
        Set("GoogleStage", GoogleLoginStage.WaitingBrowser);
        Invoke("HandleTransportDisconnected", "Caduta");
        ForceRefresh();
        // The drop must reset the stage to Idle and mark the Google flow as interrupted.
        Check(Client.GoogleStage == GoogleLoginStage.Idle && Client.GoogleInterruptedByDisconnect, "Google non interrotto");
    }

    private void StepGoogleExpiredShown()
    {
        Check(Status == "Accesso scaduto. Ripeti l'accesso con Google.", "testo dopo Google interrotto: " + Status);
        Client.Disconnect();
    }

    /// <summary>Sessione o connessione persa nella scena `scene`: prepara un accesso già autenticato, apre la
    /// scena e fa cadere il trasporto.</summary>
    private void LoseSession(string scene, bool inWorld)
    {
        Client.Disconnect();
        FakeConnected(ClientConnectionState.Connected);
        // Authenticated as account 42 and, for the world case, player entity 7; StepBackToLogin
        // then requires both to be 0.
        Set("CurrentAuthenticationState", ClientAuthenticationState.Authenticated);
        Set("AuthenticatedAccountId", 42L);
        if (inWorld)
        {
            Set("CurrentWorldState", ClientWorldState.InWorld);
            Set("PlayerEntityId", 7u);
        }
        // The scene opens before the drop, so the return to the login screen is triggered from
        // that scene.
        OpenScene(scene);
        Invoke("HandleTransportDisconnected", "Caduta");
        Check(Client.SessionLost, "sessione persa non segnalata");
    }

    private void StepBackToLogin()
    {
        Check(CurrentScene is LoginScreen, "non è tornato al login: " + CurrentScene?.GetType().Name);
        // Rebinds _screen to the new login screen, because Node searches under _screen.
        _screen = (Control)CurrentScene!;
        Check(!Client.SessionLost && Client.CurrentAuthenticationState == ClientAuthenticationState.NotAuthenticated
            && Client.CurrentWorldState == ClientWorldState.NotInWorld && Client.AuthenticatedAccountId == 0
            && Client.PlayerEntityId == 0 && !Client.IsRunning, "stato della sessione non azzerato");
        Check(Status == "Connessione al server persa. Accedi di nuovo.", "avviso della sessione persa: " + Status);
        Check(Node<LineEdit>("UsernameInput").Text == "pilot_one", "credenziali ricordate perse");
        Capture("connection-lost-" + Tag + ".png");
    }

    private void FakeConnected(ClientConnectionState state)
    {
        // Each faked connection gets a fresh peer, stored in the client's private _serverPeer.
        _peer = new Peer();
        Field("_serverPeer", _peer);
        Set("CurrentState", state);
    }

    /// <summary>
    /// Packets arrive on channel 0, ReliableOrdered, from the current peer.
    /// </summary>
    private void Receive(byte[] data) => _dispatch(_peer, data, 0, DeliveryMethod.ReliableOrdered);

    /// <summary>
    /// Helpers for private members; a wrong name fails through the null-forgiving operator, so the
    /// run ends with FAIL.
    /// </summary>
    private void Invoke(string method, params object[] arguments) => typeof(NetworkClient).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Client, arguments);
    private void Set(string property, object value) => typeof(NetworkClient).GetProperty(property)!.SetValue(Client, value);
    private void Field(string name, object? value) => typeof(NetworkClient).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(Client, value);

    private string Status => Node<Label>("StatusLabel").Text;

    /// <summary>
    /// Searches the screen's whole subtree, including nodes it does not own; a missing node throws
    /// with its name.
    /// </summary>
    private T Node<T>(string name) where T : Node => _screen.FindChild(name, recursive: true, owned: false) as T
        ?? throw new InvalidOperationException("manca " + name);

    private void Capture(string name)
    {
        var arguments = OS.GetCmdlineUserArgs();
        // Screenshots are taken only when exactly one user argument, the output directory, is
        // given.
        if (arguments.Length != 1)
            return;
        Directory.CreateDirectory(arguments[0]);
        // The viewport image is disposed once saved.
        using var image = Root.GetTexture().GetImage();
        var path = Path.Combine(arguments[0], name);
        Check(image.SavePng(path) == Godot.Error.Ok, "cattura non salvata");
        GD.Print("CAPTURE " + path);
    }

    private static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>Una consegna finta: registra le richieste; la risposta si riceve a mano.</summary>
    private sealed class Peer : IClientTransportPeer
    {
        public readonly List<byte[]> Sent = new();

        public ConnectionState ConnectionState => ConnectionState.Connected;
        /// <summary>
        /// Each send is stored as a clone, keeping the bytes as they were when sent.
        /// </summary>
        public void Send(byte[] data, byte channelNumber, DeliveryMethod deliveryMethod) => Sent.Add((byte[])data.Clone());
    }

    /// <summary>
    /// A custom delegate is needed because ReadOnlySpan cannot be a generic type argument of
    /// Action.
    /// </summary>
    private delegate void Dispatch(IClientTransportPeer peer, ReadOnlySpan<byte> data, byte channel, DeliveryMethod delivery);

    /// <summary>
    /// The second size also switches on the mobile layout in StartSize.
    /// </summary>
    private static readonly Godot.Vector2I[] Sizes = { new(960, 540), new(390, 844) };
}
