/*
 * A Godot SceneTree test that drives the real login screen and network client through a fixed list
 * of steps, checking how a remembered login kept as a session token in an encrypted credentials
 * file is saved, used, cleared and revoked. _Process counts frames: on the first it binds a
 * delegate to the client's private packet dispatcher, hooks the browser opener and points the
 * credentials path at a fresh temp file. After that it runs one step every fourth frame, so queued
 * scene frees and additions settle between steps. Steps share the fake peer, the current login
 * scene, the expected token and the file, and each relies on what the previous one left, so their
 * order matters. Any failed check throws, which prints FAIL, deletes the file and quits with code
 * 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TorvaRia.Client.Networking;
using TorvaRia.Client.UI;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;
using Godot;
using LiteNetLib;

namespace TorvaRia.Client.Tests;

/// <summary>Prova l'accesso ricordato col gettone di sessione.</summary>
public partial class RememberedLoginCheck : SceneTree
{
    /// <summary>
    /// Looked up at its autoload path on every access; Client forwards to it, so both always
    /// reflect the live service.
    /// </summary>
    private NetworkService Service => Root.GetNode<NetworkService>("/root/NetworkService");

    private NetworkClient Client => Service.Client;

    /// <summary>
    /// Must match the signature of NetworkClient's private DispatchPacket, because CreateDelegate
    /// binds to it; calling it feeds raw bytes to the client as if they came from the server.
    /// </summary>
    private delegate void Dispatch(IClientTransportPeer peer, ReadOnlySpan<byte> data, byte channel, DeliveryMethod delivery);

    /// <summary>
    /// Used as the stale saved password and as the typed one; the raw file bytes are later searched
    /// for it.
    /// </summary>
    private const string Password = "s3cret-Pass";

    private Dispatch _dispatch;
    private Control _login;
    /// <summary>
    /// Starts empty so Cleanup does nothing if a failure happens before the path is set.
    /// </summary>
    private string _file = "";
    /// <summary>
    /// The token the next check expects on disk or in an outgoing request; each step that issues or
    /// saves one overwrites it.
    /// </summary>
    private string _token = "";
    /// <summary>
    /// Filled by the browser hook installed in the first frame.
    /// </summary>
    private string _opened;
    private int _frames;
    /// <summary>
    /// Index of the next entry in _steps.
    /// </summary>
    private int _step;
    private bool _done;

    /// <summary>
    /// Stands in for the server connection: it always reports Connected and stores a copy of every
    /// sent array, so the recorded bytes stay as they were even if the sender reuses its buffer.
    /// </summary>
    private sealed class Peer : IClientTransportPeer
    {
        public readonly List<byte[]> Sent = new();
        public ConnectionState ConnectionState => ConnectionState.Connected;

        public void Send(byte[] data, byte channelNumber, DeliveryMethod deliveryMethod)
            => Sent.Add((byte[])data.Clone());
    }

    /// <summary>
    /// Replaced by each FakeConnected call, so Last and the Exists checks only see packets sent
    /// since the latest fake connection.
    /// </summary>
    private Peer _peer = new();
    private readonly List<Action> _steps = new();

    /// <summary>
    /// The probe overrides switch on text overrides with no text before the reset, so no site
    /// address is known until StepSiteLinks supplies one; its first check depends on that.
    /// </summary>
    public RememberedLoginCheck()
    {
        BuildInfo.PublicOverrideForProbes = false;
        BuildInfo.UseTextOverrideForProbes = true;
        BuildInfo.TextOverrideForProbes = null;
        BuildInfo.ResetForProbes();
        _steps.Add(StepOldFileCleaned);
        _steps.Add(StepTokenSavedInEveryState);
        // Opens a new login screen after the token loop, so StepLoginWithToken sees the screen as
        // it starts with the token already saved.
        _steps.Add(() => OpenLogin());
        _steps.Add(StepLoginWithToken);
        _steps.Add(StepTokenInvalidClears);
        _steps.Add(StepServerErrorAndDropKeep);
        _steps.Add(StepExpiredNotUsed);
        _steps.Add(StepPasswordLoginRemembers);
        _steps.Add(StepUncheckRevokes);
        _steps.Add(StepTexts);
        _steps.Add(StepGoogleBlocked);
        _steps.Add(StepSiteLinks);
    }

    /// <summary>
    /// Returns false to keep the tree running and true only from the failure path.
    /// </summary>
    public override bool _Process(double delta)
    {
        try
        {
            _frames++;
            if (_frames == 1)
            {
                // Bound once to the current client; later Receive calls reuse it.
                _dispatch = typeof(NetworkClient)
                    .GetMethod("DispatchPacket", BindingFlags.Instance | BindingFlags.NonPublic)
                    .CreateDelegate<Dispatch>(Client);
                // Records the address and reports Ok, so no browser opens and StepSiteLinks can
                // read what would have been opened.
                LoginScreen.OpenBrowser = url =>
                {
                    _opened = url;
                    return Error.Ok;
                };
                // A new name per run keeps runs apart; the environment variable sends the client's
                // saved credentials to this file, which the steps then read both through
                // SavedCredentials and raw.
                _file = Path.Combine(Path.GetTempPath(), $"dgw-remembered-{Guid.NewGuid():N}.cfg");
                System.Environment.SetEnvironmentVariable("DGW_TEST_CREDENTIALS_PATH", _file);
                return false;
            }

            if (_done)
            {
                // After PASS the test waits until both catalog prefetches are idle before
                // quitting; each frame until then does nothing else.
                if (ModelCatalog.IsPrefetchIdle && SectorBackgroundCatalog.IsPrefetchIdle)
                    Quit();
                return false;
            }

            // Steps run on frames 4, 8, 12 and so on, so step 0 runs at frame 4 and step 1 at
            // frame 8, leaving three frames between them.
            if (_frames < 4 || _frames % 4 != 0)
                return false;

            if (_step < _steps.Count)
            {
                // The index moves forward before the call, so a step that throws is never run
                // again.
                _steps[_step++]();
                return false;
            }

            // Reached only after the last step returned without throwing.
            Client.Disconnect();
            Cleanup();
            GD.Print(
                "PASS remembered login: file vecchio senza più la password (nickname tenuto, " +
                "password chiesta), gettone salvato all'arrivo in ogni stato e sostituito, " +
                "Login col gettone (160), SessionTokenInvalid lo cancella con la sessione " +
                "scaduta, ServerError e caduta lo tengono, gettone scaduto non usato, dopo il " +
                "login con «Ricorda» gettone e nessuna password nel file, spunta tolta = revoca " +
                "(161) e file cancellato; testi di email da confermare, account bloccato e " +
                "Google bloccato; «Password dimenticata?» solo con l'indirizzo del sito");
            _done = true;
            return false;
        }
        catch (Exception error)
        {
            GD.PrintErr("FAIL remembered login: " + error.Message);
            Cleanup();
            Quit(1);
            return true;
        }
    }

    /// <summary>
    /// Deletes the file only once a path has been set and the file still exists, since
    /// StepUncheckRevokes may already have removed it.
    /// </summary>
    private void Cleanup()
    {
        if (_file.Length > 0 && File.Exists(_file))
            File.Delete(_file);
    }

    /// <summary>
    /// Writes the old format, username and password in plain keys, encrypted with the same key
    /// RawFile uses to read the client's file, then opens the login screen so it loads this file.
    /// </summary>
    private void StepOldFileCleaned()
    {
        // Il formato vecchio: la password salvata nel file.
        var old = new ConfigFile();
        old.SetValue("login", "username", "pilot_one");
        old.SetValue("login", "password", Password);
        Check(old.SaveEncryptedPass(_file, Key) == Error.Ok, "file vecchio non scritto");
        OpenLogin();
    }

    private void StepTokenSavedInEveryState()
    {
        // The migrated screen must keep the nickname, leave the password blank and keep «Ricorda»
        // ticked, and the file must lose its password key.
        Check(Node<LineEdit>("UsernameInput").Text == "pilot_one"
            && Node<LineEdit>("PasswordInput").Text.Length == 0
            && Node<CheckBox>("RememberCheck").ButtonPressed,
            "file vecchio: nickname e spunta non nel login");
        Check(Status == "Per sicurezza la password non resta più salvata: scrivila una volta "
            + "e «Ricorda» userà un accesso sicuro.",
            "file vecchio: manca la richiesta della password: " + Status);
        Check(!RawFile().HasSectionKey("login", "password")
            && (string)RawFile().GetValue("login", "username", "") == "pilot_one",
            "file vecchio: password rimasta");

        // The loop sends an issued token in every authentication state; each one must replace the
        // previous on disk, and _token ends as the last.
        FakeConnected();
        // Il gettone arriva in ogni stato, e ognuno sostituisce il precedente.
        foreach (ClientAuthenticationState state in Enum.GetValues<ClientAuthenticationState>())
        {
            Set("CurrentAuthenticationState", state);
            // Set before every packet because the check expects the saved username to match this
            // field.
            Field("_rememberUsername", "pilot_one");
            string token = SessionTokenRules.Create();
            long expires = SavedCredentials.NowUnixSeconds + 3600;
            Receive(SessionTokenSerializer.Serialize(new SessionTokenIssuedPacket(token, expires)));
            Check(SavedCredentials.TryLoad(out RememberedLogin saved)
                && saved.Token == token && saved.ExpiresAtUnixSeconds == expires
                && saved.Username == "pilot_one",
                "gettone non salvato in " + state);
            _token = token;
        }
        // Ends the fake connection so the next step starts from a disconnected client.
        Client.Disconnect();
    }

    /// <summary>
    /// The placeholder shows the saved token is ready; pressing Login must send a token login
    /// request carrying it and no password LoginRequest.
    /// </summary>
    private void StepLoginWithToken()
    {
        Check(Node<LineEdit>("PasswordInput").PlaceholderText == "Accesso ricordato: premi Login",
            "accesso ricordato non segnalato nel campo della password");
        FakeConnected();
        PressLogin();
        Check(SessionTokenSerializer.TryDeserialize(Last(PacketType.SessionTokenLoginRequest), out SessionTokenLoginRequestPacket tokenLogin)
            && tokenLogin.Token == _token,
            "Login non manda il gettone salvato");
        Check(!_peer.Sent.Exists(data => data[0] == (byte)PacketType.LoginRequest),
            "Login col gettone manda una password");

        // Un gettone nuovo sostituisce il vecchio.
        _token = SessionTokenRules.Create();
        Receive(SessionTokenSerializer.Serialize(
            new SessionTokenIssuedPacket(_token, SavedCredentials.NowUnixSeconds + 7200)));
        Check(SavedCredentials.TryLoad(out var replaced) && replaced.Token == _token,
            "gettone nuovo non salvato");

        // The SessionTokenInvalid rejection is received here, but its effect on the screen is
        // checked in the next step, once frames have passed.
        Receive(LoginResponseSerializer.Serialize(new LoginResponsePacket(
            false, LoginRejectReason.SessionTokenInvalid, 0)));
    }

    private void StepTokenInvalidClears()
    {
        Check(Status == "Sessione scaduta: accedi di nuovo.",
            "testo della sessione scaduta: " + Status);
        // The token must be emptied while the username stays, so the next password login keeps the
        // nickname.
        Check(SavedCredentials.TryLoad(out var cleared) && cleared.Token.Length == 0
            && cleared.Username == "pilot_one",
            "SessionTokenInvalid non cancella il gettone o perde il nickname");
        Check(Node<LineEdit>("UsernameInput").Text == "pilot_one",
            "nickname non nel login dopo la sessione scaduta");
        Client.Disconnect();
    }

    /// <summary>
    /// Saves a fresh token directly, then checks that neither a ServerError rejection nor a
    /// transport drop during an authenticated session removes it.
    /// </summary>
    private void StepServerErrorAndDropKeep()
    {
        _token = SessionTokenRules.Create();
        SavedCredentials.SaveToken("pilot_one", _token, SavedCredentials.NowUnixSeconds + 3600);
        FakeConnected();
        PressLogin();

        // Un errore del server non è un gettone scaduto: si riprova tra poco.
        Receive(LoginResponseSerializer.Serialize(new LoginResponsePacket(false, LoginRejectReason.ServerError, 0)));
        Check(SavedCredentials.TryLoad(out var kept) && kept.Token == _token,
            "ServerError ha cancellato il gettone");

        // La caduta durante una sessione aperta non lo tocca.
        Set("CurrentAuthenticationState", ClientAuthenticationState.Authenticated);
        // Calls the client's private disconnect handler, with its reason string, as if the
        // transport had dropped.
        typeof(NetworkClient).GetMethod("HandleTransportDisconnected",
            BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Client, ["Caduta"]);
        Check(SavedCredentials.TryLoad(out kept) && kept.Token == _token, "la caduta ha cancellato il gettone");
    }

    /// <summary>
    /// The drop in the previous step should have swapped the scene for a LoginScreen, so _login is
    /// refreshed to make Node lookups hit the new screen.
    /// </summary>
    private void StepExpiredNotUsed()
    {
        // La caduta riporta al login, e il gettone resta salvato.
        Check(CurrentScene is LoginScreen, "la sessione persa non è tornata al login");
        _login = (Control)CurrentScene;
        Check(SavedCredentials.TryLoad(out var fromFallback) && fromFallback.Token == _token,
            "ritorno al login senza gettone");

        // Gettone scaduto salvato a mano: «Login» non lo usa e torna a chiedere la password.
        SavedCredentials.SaveToken("pilot_one", SessionTokenRules.Create(),
            SavedCredentials.NowUnixSeconds - 10);
        OpenLogin();
        Check(Node<LineEdit>("PasswordInput").PlaceholderText != "Accesso ricordato: premi Login",
            "gettone scaduto mostrato come accesso ricordato");
        Check(SavedCredentials.TryLoad(out var expired) && expired.Token.Length == 0
            && expired.Username == "pilot_one",
            "gettone scaduto non tolto");
        FakeConnected();
        PressLogin();
        // With no usable token, Login must send no token request and ask for the password instead.
        Check(!_peer.Sent.Exists(data => data[0] == (byte)PacketType.SessionTokenLoginRequest)
            && Status == "Inserisci la password.",
            "gettone scaduto usato o password non chiesta");
    }

    /// <summary>
    /// Continues on the same screen: typing the password with «Ricorda» ticked must send a
    /// LoginRequest with RememberMe set, then a success response and an issued token follow.
    /// </summary>
    private void StepPasswordLoginRemembers()
    {
        Node<LineEdit>("PasswordInput").Text = Password;
        Node<CheckBox>("RememberCheck").ButtonPressed = true;
        PressLogin();
        Check(LoginRequestSerializer.TryDeserialize(Last(PacketType.LoginRequest), out var login)
            && login.RememberMe && login.Username == "pilot_one",
            "login con «Ricorda» senza RememberMe");
        Receive(LoginResponseSerializer.Serialize(new LoginResponsePacket(true, LoginRejectReason.None, 42)));

        // Si torna ad avere un gettone: e la password non finisce sul disco.
        _token = SessionTokenRules.Create();
        Receive(SessionTokenSerializer.Serialize(
            new SessionTokenIssuedPacket(_token, SavedCredentials.NowUnixSeconds + 3600)));
        Check(SavedCredentials.TryLoad(out var after) && after.Token == _token,
            "gettone del login non salvato");
        Check(!RawFile().HasSectionKey("login", "password"),
            "password nel file dopo il login");
        // Latin1 maps every byte to exactly one character, so any file content reads without
        // decoding errors and a plain copy of the password or token would show up in the search.
        string raw = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(_file));
        Check(!raw.Contains(Password) && !raw.Contains(_token), "password o gettone in chiaro nel file");
        Client.Disconnect();
        OpenLogin();
    }

    /// <summary>
    /// The fake connection comes first so the revoke request sent on unticking lands on the new
    /// peer; it must carry the current token and the file must be deleted.
    /// </summary>
    private void StepUncheckRevokes()
    {
        FakeConnected();
        Node<CheckBox>("RememberCheck").ButtonPressed = false;
        Check(SessionTokenSerializer.TryDeserialize(Last(PacketType.SessionTokenRevokeRequest), out SessionTokenRevokeRequestPacket revoke)
            && revoke.Token == _token, "spunta tolta senza revoca del gettone");
        Check(!File.Exists(_file), "spunta tolta: file non cancellato");
        Client.Disconnect();
    }

    private void StepTexts()
    {
        // Each rejection reason gets its own fake connection and login attempt, and the status
        // must show the matching text.
        foreach ((LoginRejectReason reason, string text) in new[]
        {
            (LoginRejectReason.EmailNotVerified,
                "Conferma prima la tua email: ti abbiamo rimandato il collegamento. Controlla la posta."),
            (LoginRejectReason.AccountBlocked, "Account bloccato. Contatta il supporto."),
        })
        {
            FakeConnected();
            Node<LineEdit>("PasswordInput").Text = Password;
            PressLogin();
            Receive(LoginResponseSerializer.Serialize(new LoginResponsePacket(false, reason, 0)));
            // Clears the screen's cached connection state before _Process is called directly in
            // place of waiting a frame, which the status check relies on to see the updated text.
            ForceRefresh();
            _login.Call(Godot.Node.MethodName._Process, 0.0);
            Check(Status == text, $"testo di {reason}: {Status}");
            Client.Disconnect();
        }
    }

    private void StepGoogleBlocked()
    {
        // Sets the last Google result through reflection and bumps GoogleVersion by one, which the
        // check relies on for the screen to pick up the new blocked result in its _Process.
        typeof(NetworkClient).GetProperty(nameof(NetworkClient.LastGoogleResult))
            .SetValue(Client, new GoogleLoginResultPacket(GoogleLoginOutcome.AccountBlocked, 0, "", ""));
        var version = typeof(NetworkClient).GetProperty(nameof(NetworkClient.GoogleVersion));
        version.SetValue(Client, (uint)version.GetValue(Client) + 1);
        _login.Call(Godot.Node.MethodName._Process, 0.0);
        Check(Status == "Account bloccato. Contatta il supporto.", "Google bloccato: " + Status);
    }

    /// <summary>La richiesta di ripristino: solo con l'indirizzo del sito, e lo apre.</summary>
    private void StepSiteLinks()
    {
        // Under the overrides from the constructor there is no site address, so the link must be
        // hidden.
        Check(!Node<LinkButton>("ForgotPasswordLink").Visible,
            "«Password dimenticata?» senza indirizzo del sito");

        // The doubled closing brace in the interpolated string yields one literal brace, closing
        // the JSON; resetting and reopening the screen makes it read the new site address.
        BuildInfo.TextOverrideForProbes =
            "{\"version\":\"0.1.0\",\"protocolVersion\":111," +
            $"\"siteUrl\":\"{Site}\"}}";
        BuildInfo.ResetForProbes();
        OpenLogin();
        var forgot = Node<LinkButton>("ForgotPasswordLink");
        Check(forgot.Visible, "«Password dimenticata?» assente con l'indirizzo del sito");
        forgot.EmitSignal(BaseButton.SignalName.Pressed);
        // Pressing the link must pass the site address plus the recovery page to the browser hook.
        Check(_opened == Site + "recupero.html", "«Password dimenticata?» apre " + _opened);
    }

    // --- Utilità -------------------------------------------------------------

    private const string Site = "https://game-site.example/";

    /// <summary>
    /// The prefix joined with the device's unique id, so a file written with this key only opens on
    /// the same device.
    /// </summary>
    private static string Key => "dgw-login-v1:" + OS.GetUniqueId();

    /// <summary>
    /// Opens the file directly, outside SavedCredentials, so checks can see which keys are really
    /// stored.
    /// </summary>
    private ConfigFile RawFile()
    {
        var file = new ConfigFile();
        Check(file.LoadEncryptedPass(_file, Key) == Error.Ok, "file delle credenziali illeggibile");
        return file;
    }

    /// <summary>
    /// QueueFree only frees the old scene at the end of the frame, so both screens exist briefly;
    /// Node searches only under _login, so lookups hit the new one.
    /// </summary>
    private void OpenLogin()
    {
        if (CurrentScene != null && GodotObject.IsInstanceValid(CurrentScene))
            CurrentScene.QueueFree();
        _login = (Control)GD.Load<PackedScene>("res://Scenes/UI/LoginScreen.tscn").Instantiate();
        Root.AddChild(_login);
        CurrentScene = _login;
    }

    private void PressLogin() => Node<Button>("LoginButton").EmitSignal(BaseButton.SignalName.Pressed);

    /// <summary>
    /// Puts a new capture peer into the client's private _serverPeer and sets the states to
    /// connected and not authenticated, so the client sends without a real server.
    /// </summary>
    private void FakeConnected()
    {
        _peer = new Peer();
        Field("_serverPeer", _peer);
        Set(nameof(NetworkClient.CurrentState), ClientConnectionState.Connected);
        Set(nameof(NetworkClient.CurrentAuthenticationState), ClientAuthenticationState.NotAuthenticated);
    }

    /// <summary>
    /// Finds the newest packet whose first byte is the given type and throws if none was sent since
    /// the last fake connection.
    /// </summary>
    private byte[] Last(PacketType type)
        => _peer.Sent.FindLast(data => data[0] == (byte)type)
            ?? throw new InvalidOperationException("non mandato: " + type);

    private void ForceRefresh()
        => typeof(LoginScreen).GetField("_lastConnectionState", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(_login, (ClientConnectionState?)null);

    /// <summary>
    /// Every fake incoming packet uses channel 0 with reliable ordered delivery, coming from the
    /// current fake peer.
    /// </summary>
    private void Receive(byte[] data) => _dispatch(_peer, data, 0, DeliveryMethod.ReliableOrdered);

    private void Set(string property, object value)
        => typeof(NetworkClient).GetProperty(property).SetValue(Client, value);

    private void Field(string name, object value)
        => typeof(NetworkClient).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Client, value);

    private string Status => Node<Label>("StatusLabel").Text;

    /// <summary>
    /// Recursive search with owned false, so nodes added at run time without an owner are found
    /// too; a missing node throws with its name.
    /// </summary>
    private T Node<T>(string name) where T : Node
    {
        var node = _login.FindChild(name, true, false) as T;
        return node ?? throw new InvalidOperationException("manca " + name);
    }

    /// <summary>
    /// The thrown message reaches the catch in _Process, which prints it as the FAIL reason.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
