using Godot;
using TorvaRia.Client.Networking;
using TorvaRia.Shared;
using TorvaRia.Shared.Packets;
using Environment = System.Environment;

namespace TorvaRia.Client.UI;

/// <summary>
/// Schermata di login: dopo il login confermato manda il pilota al mondo.
/// </summary>
public partial class LoginScreen : Control
{
    private LineEdit _usernameInput = null!;
    private LineEdit _passwordInput = null!;
    private Button _loginButton = null!;
    private Label _statusLabel = null!;
    private NetworkService _networkService = null!;
    private ClientConnectionState? _lastConnectionState;
    private ClientAuthenticationState? _lastAuthenticationState;
    /// <summary>
    /// Guards against changing scene twice.
    /// </summary>
    private bool _postLoginTransitionStarted;
    private LoadingOverlay? _loading;
    private FactionChoiceView? _factionChoice;
    private bool _factionRequestPending;
    /// <summary>
    /// The faction state counter as it was when loading began; only newer states count as an
    /// answer.
    /// </summary>
    private uint _factionStateVersion;
    private CheckBox _rememberCheck = null!;
    /// <summary>
    /// Set when Login was pressed while offline; the press is replayed once the reconnect finishes.
    /// </summary>
    private bool _loginWhenConnected;

    internal const string EmailNotVerifiedText =
        "Conferma prima la tua email: ti abbiamo rimandato il collegamento. " +
        "Controlla la posta.";

    internal const string AccountBlockedText =
        "Account bloccato. Contatta il supporto.";

    internal const string SessionExpiredText =
        "Sessione scaduta: accedi di nuovo.";

    internal const string PasswordNoLongerSavedText =
        "Per sicurezza la password non resta più salvata: scrivila una volta " +
        "e «Ricorda» userà un accesso sicuro.";

    internal const string RememberedPlaceholder = "Accesso ricordato: premi Login";
    private RegistrationView? _registration;
    private RegistrationForm? _pendingRegistration;
    /// <summary>
    /// A form waiting for a reconnect before being sent.
    /// </summary>
    private RegistrationForm? _registerWhenConnected;
    private LinkButton _forgotLink = null!;
    private Button _googleButton = null!;
    private LinkButton _registerLink = null!;
    private Button _updateButton = null!;
    private string _notice = string.Empty;
    private bool? _lastRunning;

    internal const string OutdatedText = "Versione non aggiornata: scarica la nuova dal sito.";
    internal const string ServerUpdatingText = "Il server è in aggiornamento. Riprova fra qualche minuto.";
    internal const string IncompatibleText = "Versione non compatibile col server: scarica l'ultima dal sito oppure riprova fra qualche minuto.";
    internal const string ServerFullText = "Il server è pieno. Riprova fra qualche minuto.";
    internal const string ServerUnavailableText = "Il server non accetta nuovi accessi in questo momento. Riprova più tardi.";
    internal const string RejectedText = "Connessione rifiutata dal server.";
    internal const string GoogleExpiredText = "Accesso scaduto. Ripeti l'accesso con Google.";
    bool _googleWhenConnected;
    uint _googleVersion;                  // versione client già mostrata

    VBoxContainer _googleCodeBox = null!;  // casella codice + pulsanti
    LineEdit _googleCodeInput = null!;     // le 6 cifre
    Button _googleConfirmButton = null!;   // conferma
    private readonly WorldEntryPrefetch _entryPrefetch = new("user://torvaria_entry.cfg");
    private readonly AlienMeshCache _entryAliens = new();
    internal const string VersionLabelName = "VersionLabel";

    /// <summary>Metodo che apre un indirizzo nel browser; sostituibile nei test.</summary>
    internal static System.Func<string, Error> OpenBrowser = OS.ShellOpen;

    public override void _Ready()
    {
        float logicalScale = MobileDisplay.Apply(GetWindow());
        if (logicalScale > 1f)
        {
            GD.Print($"[UI] Scala mobile: {logicalScale:0.##}");
        }

        // The frame limit and the volumes read the same settings file.
        int maxFps = FrameRateLimit.Apply("user://torvaria_settings.cfg");
        GD.Print($"[UI] Limite fotogrammi: {maxFps} fps");

        GameAudio.Instance.LoadVolumes("user://torvaria_settings.cfg");
        GameAudio.Instance.SetMusic("music/main_theme");

        _networkService = GetNode<NetworkService>("/root/NetworkService");

        _usernameInput = GetNode<LineEdit>("CenterContainer/LoginPanel/Margin/Fields/UsernameInput");
        _passwordInput = GetNode<LineEdit>("CenterContainer/LoginPanel/Margin/Fields/PasswordInput");
        _loginButton = GetNode<Button>("CenterContainer/LoginPanel/Margin/Fields/LoginButton");
        _statusLabel = GetNode<Label>("CenterContainer/LoginPanel/Margin/Fields/StatusLabel");

        _rememberCheck = new CheckBox
        {
            Name = "RememberCheck",
            Text = "Ricorda credenziali",
            FocusMode = Control.FocusModeEnum.None
        };
        _loginButton.GetParent().AddChild(_rememberCheck);
        // Taking the login button's index places the checkbox just above Login.
        _loginButton.GetParent().MoveChild(_rememberCheck, _loginButton.GetIndex());
        GetNode<Label>("CenterContainer/LoginPanel/Margin/Fields/UsernameLabel").Text = "Nickname o email";
        _usernameInput.PlaceholderText = "Nickname o email";
        _registerLink = new LinkButton
        {
            Name = "RegisterLink",
            Text = "Non hai un account? Registrati",
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter
        };
        _registerLink.Pressed += OpenRegistration;
        _updateButton = new Button
        {
            Name = "UpdateButton",
            Text = "SCARICA L'AGGIORNAMENTO",
            FocusMode = Control.FocusModeEnum.None,
            Visible = false
        };
        _updateButton.Pressed += OnUpdatePressed;
        _statusLabel.GetParent().AddChild(_updateButton);
        _statusLabel.GetParent().MoveChild(_updateButton, _statusLabel.GetIndex() + 1);
        _statusLabel.GetParent().AddChild(_registerLink);
        _forgotLink = new LinkButton
        {
            Name = "ForgotPasswordLink",
            Text = "Password dimenticata?",
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            // Senza sito (build vecchie o test) la pagina non si può
            // aprire: meglio nascondere il link che un pulsante muto.
            Visible = BuildInfo.Current?.SiteUrl != null
        };
        _forgotLink.Pressed += () =>
        {
            var page = BuildInfo.Current?.SiteUrl;
            if (page != null)
            {
                // The recovery page is built from the site URL at click time.
                OpenBrowser(RegistrationView.SitePage(page, "recupero.html"));
            }
        };
        _statusLabel.GetParent().AddChild(_forgotLink);
        _googleButton = new Button
        {
            Name = "GoogleButton",
            Text = "ENTRA CON GOOGLE",
            FocusMode = Control.FocusModeEnum.None
        };
        _googleButton.Pressed += OnGooglePressed;
        _loginButton.GetParent().AddChild(_googleButton);
        _loginButton.GetParent().MoveChild(_googleButton, _loginButton.GetIndex() + 1);
        AddGoogleCodeBox();

        // Credenziali ricordate: se ci sono, la pagina si apre già
        // compilata e basta premere Login. Niente ricorda, niente dati.
        string memoryNotice = string.Empty;
        // When nothing is saved, the fields stay empty and the box stays unticked.
        if (SavedCredentials.TryLoad(out RememberedLogin remembered))
        {
            _usernameInput.Text = remembered.Username;
            _rememberCheck.ButtonPressed = true;
            if (remembered.PasswordRemoved)
            {
                // Versione vecchia: la password restata nel file non c'è
                // più, ma si sa dove scriverla e cosa aspettarsi.
                memoryNotice = PasswordNoLongerSavedText;
            }
            else if (remembered.HasUsableToken(SavedCredentials.NowUnixSeconds))
            {
                // Resta solo il permesso di riconnettersi: nessuna
                // password salvata sul disco.
                _passwordInput.PlaceholderText = RememberedPlaceholder;
            }
            else if (remembered.Token.Length > 0)
            {
                SavedCredentials.ClearToken(); // token scaduto: pulisci
            }
        }

        // Togliere la spunta cancella il permesso già salvato: niente
        // ricorda, niente permesso da conservare.
        _rememberCheck.Toggled += (pressed) =>
        {
            if (!pressed)
            {
                ForgetRememberedLogin();
            }
        };

        InterfaceTheme.Apply(this);
        // This path holds only until AddBackdropAndLogo runs on the next line. When a logo exists,
        // that call moves LoginPanel under CenterContainer/Column, and every later lookup uses the
        // Column path.
        GetNode<PanelContainer>("CenterContainer/LoginPanel").ThemeTypeVariation = "FramePanel";
        AddBackdropAndLogo();
        ApplyFlatStyle();
        AddVersionLabel();
        _loginButton.Pressed += OnLoginButtonPressed;
        _passwordInput.TextSubmitted += OnPasswordSubmitted;
        _statusLabel.Text = string.Empty;
        // Notifica pendente dalla schermata precedente: nel mezzo c'è
        // stata la disconnessione che la faceva sparire.
        _notice = _networkService.TakeLoginNotice();
        // A notice handed over by the network service wins over the old-password reminder; only
        // one of them is shown.
        if (_notice.Length == 0)
        {
            // niente notifica di esito: resta il promemoria della
            // password (versione vecchia), se c'è
            _notice = memoryNotice;
        }
        if (_notice.Length > 0)
        {
            // La notifica può stare su più righe: andare a capo al
            // bisogno invece di uscire dallo schermo.
            _statusLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            SetStatus(_notice);
        }
        _usernameInput.GrabFocus();
        // Null snapshots make the first _Process frame see a change, so RefreshAuthenticationUi
        // runs once even if the client never changes state afterwards.
        _lastConnectionState = null;
        _lastAuthenticationState = null;

        GD.Print("[UI] LoginScreen inizializzata.");

    }

    void ApplyFlatStyle()
    {
        GetNode<Control>("CenterContainer").Theme = HudStyle.WindowTheme;
        var grid = _loginButton.GetParent();
        // Upper-casing applies to the text the labels hold now, so it must run after UsernameLabel
        // got its new text in _Ready.
        string[] labelNames = ["UsernameLabel", "PasswordLabel"];

        foreach (string name in labelNames)
        {
            var label = grid.GetNode<Label>(name);
            label.Text = label.Text.ToUpperInvariant();
            label.AddThemeFontOverride("font", HudStyle.TitleFont);
            label.AddThemeFontSizeOverride("font_size", 12);
            label.AddThemeColorOverride("font_color", HudStyle.Muted);
        }

        _loginButton.Text = _loginButton.Text.ToUpperInvariant();
    }

    void AddVersionLabel()
    {
        var version = new Label
        {
            Name = VersionLabelName,
            Text = BuildInfo.DisplayVersion,
            LabelSettings = HudStyle.Numbers(11, HudStyle.Muted),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            MouseFilter = MouseFilterEnum.Ignore
        };
        AddChild(version);
        // Anchored bottom-right with an 8 px margin and growing left and up, so a longer version
        // string extends into the screen instead of off it.
        version.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight, LayoutPresetMode.Minsize, 8);
        version.GrowHorizontal = GrowDirection.Begin;
        version.GrowVertical = GrowDirection.Begin;
    }

    /// <summary>
    /// Cielo sotto e logo sopra il pannello: lo spazio attorno al form
    /// prima era nero vuoto. Entrambi ignorano il mouse.
    /// </summary>
    void AddBackdropAndLogo()
    {
        if (InterfaceTextureCatalog.Load("login_background.png") is { } backdrop)
        {
            var background = new TextureRect
            {
                Name = "Background",
                Texture = backdrop,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            background.Material = SteelTint.Material;
            background.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(background);
            // Index 0 draws the backdrop behind the form and behind everything added later.
            MoveChild(background, 0);
        }

        if (InterfaceTextureCatalog.Load("logo.png") is not { } logo)
        {
            return;
        }

        // Il logo va sopra il pannello: servono un contenitore verticale
        // e il pannello ci entra DENTRO (non pannello e logo affiancati,
        // che in verticale si sovrapponevano).
        var center = GetNode<CenterContainer>("CenterContainer");
        var panel = GetNode<PanelContainer>("CenterContainer/LoginPanel");

        var column = new VBoxContainer { Name = "Column" };
        column.AddThemeConstantOverride("separation", 12);
        center.AddChild(column);

        var logoRect = new TextureRect
        {
            Name = "Logo",
            Texture = logo,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(
                LogoWidth,
                LogoWidth * logo.GetHeight() / Mathf.Max(1, logo.GetWidth())),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        logoRect.Material = SteelTint.Material;
        column.AddChild(logoRect);

        // From here on the panel lives at CenterContainer/Column/LoginPanel, the path used by the
        // TitleLabel lookup below and by FitLogo. With false the old global position is dropped,
        // and the column lays the panel out.
        panel.Reparent(column, false);
        panel.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;

        // C'erano due logo: quello grande in alto e "TorvaRia" come
        // titolo del pannello. Il pannello tiene solo i campi.
        GetNode<Label>("CenterContainer/Column/LoginPanel/Margin/Fields/TitleLabel").Visible = false;
    }

    void OnLoginButtonPressed()
    {
        string username = _usernameInput.Text;
        string password = _passwordInput.Text;

        if (string.IsNullOrEmpty(username))
        {
            SetStatus("Inserisci lo username.");
            _usernameInput.GrabFocus();
            return;
        }

        // Password vuota + «Ricorda» + permesso ancora valido: si entra
        // col permesso salvato invece di tentare un login con la password vuota.
        string useToken = string.Empty;
        // The saved token is used only when all of these hold: the password box is empty, Ricorda
        // is ticked, the saved username equals the typed one exactly, and the token is still
        // usable now. Otherwise an empty password is refused just below.
        if (string.IsNullOrEmpty(password) && _rememberCheck.ButtonPressed
            && SavedCredentials.TryLoad(out RememberedLogin remembered)
            && remembered.Username == username
            && remembered.HasUsableToken(SavedCredentials.NowUnixSeconds))
        {
            useToken = remembered.Token;
        }

        if (string.IsNullOrEmpty(password) && useToken.Length == 0)
        {
            SetStatus("Inserisci la password.");
            _passwordInput.GrabFocus();
            return;
        }

        // Senza connessione prima si riconnette e poi si fa uscire il
        // login al momento giusto: anche se si preme una volta sola.
        if (!_networkService.Client.IsConnected)
        {
            // Clearing the notice keeps an old message from the previous screen from coming back
            // as the idle status after this reconnect.
            _notice = string.Empty;
            if (!_networkService.Reconnect())
            {
                SetStatus(string.IsNullOrEmpty(_networkService.ConnectionSetupError)
                    ? "Impossibile avviare la connessione."
                    : _networkService.ConnectionSetupError);
                return;
            }

            // The press is replayed by _Process once the reconnect reaches NotAuthenticated. Until
            // a refresh re-enables it, the button stays disabled, so a second press cannot start
            // another reconnect.
            _loginWhenConnected = true;
            _loginButton.Disabled = true;
            SetStatus("Connessione al server...");
            return;
        }

        // Ciò che non si ricorda si cancella prima di partire, non dopo.
        if (!_rememberCheck.ButtonPressed)
        {
            ForgetRememberedLogin();
        }

        bool sent = useToken.Length > 0
            ? _networkService.Client.SendSessionTokenLogin(username, useToken)
            : _networkService.Client.SendLoginRequest(username, password, _rememberCheck.ButtonPressed);
        if (!sent)
        {
            SetStatus("Impossibile inviare la richiesta di login.");
            return;
        }

        SetStatus("Autenticazione in corso...");
        // Only the password box is emptied after a send; the username stays for a retry.
        _passwordInput.Text = string.Empty;
        GD.Print("[UI] LoginRequest inviata dalla schermata login.");
    }

    /// <summary>
    /// Niente ricorda dopo questo punto: il permesso salvato si revoca
    /// sul server e poi si cancella dal file.
    /// </summary>
    void ForgetRememberedLogin()
    {
        // Il segnale parte PRIMA della cancellazione locale: dopo non si
        // saprebbe più quale permesso revocare.
        if (SavedCredentials.TryLoad(out RememberedLogin remembered)
            && remembered.Token.Length > 0)
        {
            _networkService.Client.SendSessionTokenRevoke(remembered.Token);
        }

        // The file is cleared even when there was no token or the revoke could not be sent.
        SavedCredentials.Clear();
        _passwordInput.PlaceholderText = "Password";
    }

    internal static string RejectText(ConnectionRejectReason reason, int serverProtocol, int clientProtocol)
    {
        switch (reason)
        {
            case ConnectionRejectReason.ProtocolMismatch:
                // OutdatedText is chosen exactly when IsClientOutdated is true, so the message and
                // the update button agree as long as both get the same numbers.
                if (IsClientOutdated(reason, serverProtocol, clientProtocol))
                {
                    return OutdatedText;
                }

                // With serverProtocol at 0 or below, the server version is unknown, so the text
                // claims neither newer nor older. For example, with client 10: server 11 gives
                // OutdatedText, server 9 gives ServerUpdatingText, server 0 gives
                // IncompatibleText.
                if (serverProtocol > 0 && serverProtocol < clientProtocol)
                {
                    return ServerUpdatingText;
                }

                return IncompatibleText;

            case ConnectionRejectReason.ServerFull:
                return ServerFullText;

            case ConnectionRejectReason.ServerUnavailable:
                return ServerUnavailableText;

            default:
                return RejectedText;
        }
    }

    internal static bool IsClientOutdated(ConnectionRejectReason reason, int serverProtocol, int clientProtocol)
    {
        return reason == ConnectionRejectReason.ProtocolMismatch && serverProtocol > clientProtocol;
    }

    void OnUpdatePressed()
    {
        var page = BuildInfo.Current?.SiteUrl;
        if (page == null)
        {
            return;
        }

        if (OpenBrowser(page.AbsoluteUri) != Error.Ok)
        {
            SetStatus("Impossibile aprire il browser: " + page.AbsoluteUri);
        }
    }

    void SetStatus(string message)
    {
        _statusLabel.Text = message;
    }

    void OnPasswordSubmitted(string submittedText)
    {
        OnLoginButtonPressed();
    }

    public override void _Process(double delta)
    {
        NetworkClient client = _networkService.Client;

        // Mentre il nick si scrive il gioco prepara l'ingresso nel mondo,
        // così dopo il login confermato serve meno attesa.
        string? nickname = _usernameInput?.Text?.Trim();
        if (!string.IsNullOrEmpty(nickname))
        {
            _entryPrefetch.Prefetch(nickname, SectorId.HomeOne, _entryAliens);
        }
        else
        {
            WorldEntryPrefetch.PrefetchCommon();   // nick svuotato: niente riferimento
        }
        _entryPrefetch.WarmStep();

        // While the overlay is up, the logo, the fields and the Google controls are no longer
        // updated; only the loading flow advances.
        if (_loading != null)
        {
            // Durante il caricamento il pannello e i campi non si toccano.
            UpdateLoading(client);
            return;
        }

        FitLogo();

        // Google progress has its own version counter, so it refreshes even while the connection
        // and authentication states stay the same. _googleVersion starts at 0, so a client still
        // at 0 skips the first refresh.
        if (_googleVersion != client.GoogleVersion)
        {
            _googleVersion = client.GoogleVersion;
            RefreshGoogle(client);
        }

        // Everything below runs only on a frame where the connection state, the authentication
        // state or IsRunning has changed. That includes the deferred login, registration and
        // Google starts. A frame with no change returns here.
        if (_lastConnectionState == client.CurrentState
            && _lastAuthenticationState == client.CurrentAuthenticationState
            && _lastRunning == client.IsRunning)
        {
            return;
        }

        _lastRunning = client.IsRunning;
        _lastConnectionState = client.CurrentState;
        _lastAuthenticationState = client.CurrentAuthenticationState;
        RefreshAuthenticationUi();

        if (_googleWhenConnected)
        {
            if (client.IsConnected && client.CurrentAuthenticationState != ClientAuthenticationState.Authenticating)
            {
                _googleWhenConnected = false;
                OnGooglePressed();
            }
            else if (!client.IsRunning)
            {
                _googleWhenConnected = false;
            }
        }

        if (_registerWhenConnected is { } waiting)
        {
            if (client.IsConnected && client.CurrentAuthenticationState != ClientAuthenticationState.Authenticating)
            {
                _registerWhenConnected = null;
                OnRegistrationSubmitted(waiting);
            }
            else if (!client.IsRunning)
            {
                _registerWhenConnected = null;
                _registration?.SetWaiting(false, "Server non raggiungibile. Riprova.");
            }
        }

        if (_loginWhenConnected)
        {
            // The deferred password login needs exactly NotAuthenticated, while the Google and
            // registration starts accept any state except Authenticating. If the client stops
            // running, each pending request is dropped without a retry.
            if (client.IsConnected && client.CurrentAuthenticationState == ClientAuthenticationState.NotAuthenticated)
            {
                _loginWhenConnected = false;
                OnLoginButtonPressed();
            }
            else if (!client.IsRunning)
            {
                _loginWhenConnected = false;
            }
        }

    }

    private void RefreshAuthenticationUi()
    {
        NetworkClient client = _networkService.Client;

        // Senza indirizzo del server (build vecchia, artefatto scaricato a
        // pezzi) anche l'errore di connessione sarebbe il solito muto:
        // invece si dice subito cosa è successo e dove intervenire.
        if (_networkService.ServerMissing)
        {
            // This check runs before any other state handling, so while ServerMissing holds, no
            // branch below can re-enable these controls.
            _loginButton.Disabled = true;
            _googleButton.Disabled = true;
            _registerLink.Disabled = true;
            SetStatus("Questa versione non ha un indirizzo del server: scarica di nuovo il gioco dal sito.");
            _statusLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            return;
        }

        // The update button is hidden on every refresh and shown again only by the Rejected
        // branch, so it disappears as soon as the state moves on.
        _updateButton.Visible = false;

        if (!client.IsConnected)
        {
            // Login stays off while the client is still running an attempt, and becomes usable
            // once the client stops.
            _loginButton.Disabled = client.IsRunning;
            _usernameInput.Editable = true;
            _passwordInput.Editable = true;

            switch (client.CurrentState)
            {
                case ClientConnectionState.Connecting:
                    SetStatus("Connessione al server...");
                    break;

                case ClientConnectionState.Handshaking:
                    SetStatus("Connessione al server...");
                    break;

                case ClientConnectionState.Rejected:
                    _statusLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                    // This call and the IsClientOutdated call below must pass the same client
                    // value, or the message and the update button could disagree.
                    SetStatus(RejectText(
                        client.LastConnectionRejectReason,
                        client.LastServerProtocolVersion,
                        ProtocolConstants.CurrentProtocolVersion));
                    // The download button also needs a site URL; without one only the message
                    // appears.
                    _updateButton.Visible = BuildInfo.Current?.SiteUrl != null
                                            && IsClientOutdated(
                                                client.LastConnectionRejectReason,
                                                client.LastServerProtocolVersion,
                                                ProtocolConstants.CurrentProtocolVersion);
                    break;

                case ClientConnectionState.TimedOut:
                    SetStatus("Server non raggiungibile. Premi Login per riprovare.");
                    break;

                default:
                    // Un accesso con Google interrotto dalla disconnessione
                    // va ripetuto da capo.
                    if (client.GoogleInterruptedByDisconnect)
                    {
                        SetStatus(GoogleExpiredText);
                        break;
                    }

                    // Una notifica che resiste alle riconnessioni non può
                    // essere coperta dal promemoria di Login: nessuno lo
                    // leggerebbe mai.
                    if (!string.IsNullOrEmpty(_networkService.ConnectionSetupError))
                    {
                        SetStatus(_networkService.ConnectionSetupError);
                        break;
                    }

                    // Tentativo fallito: si invita a riprovare.
                    if (client.LastAttemptFailed)
                    {
                        SetStatus("Server non connesso. Premi Login per riprovare.");
                        break;
                    }

                    // Notifica dalla schermata precedente oppure
                    // promemoria della password.
                    if (_notice.Length > 0)
                    {
                        SetStatus(_notice);
                    }

                    break;
            }

            return;
        }

        switch (client.CurrentAuthenticationState)
        {
            case ClientAuthenticationState.NotAuthenticated:
                _loginButton.Disabled = false;
                _usernameInput.Editable = true;
                _passwordInput.Editable = true;
                SetStatus("Inserisci le credenziali.");
                break;

            case ClientAuthenticationState.Authenticating:
                _loginButton.Disabled = true;
                _usernameInput.Editable = false;
                _passwordInput.Editable = false;
                SetStatus("Autenticazione in corso...");
                break;

            case ClientAuthenticationState.Authenticated:
                _loginButton.Disabled = true;
                _usernameInput.Editable = false;
                _passwordInput.Editable = false;
                SetStatus("Login riuscito.");
                CloseRegistration();
                BeginLoading();
                break;

            case ClientAuthenticationState.Rejected:
                _loginButton.Disabled = false;
                _usernameInput.Editable = true;
                _passwordInput.Editable = true;

                // Registration rejections go to the open registration view. With the view closed,
                // they are shown on the login status through LastLoginRejectReason.
                if (client.LastAuthenticationWasRegistration && _registration != null)
                {
                    if (client.LastRegisterRejectReason == RegisterRejectReason.EmailVerificationSent)
                    {
                        // Non loggato: il pannello passa alla verifica
                        // invece di dire «login non riuscito», perché resta
                        // il link da aprire nella posta.
                        _registration.ShowCheckMail(
                            _pendingRegistration?.Email ?? string.Empty,
                            BuildInfo.Current?.SiteUrl);
                    }
                    else
                    {
                        _registration.ShowRejection(client.LastRegisterRejectReason);
                    }
                }
                else
                {
                    ShowLoginRejectedMessage(client.LastLoginRejectReason);
                    _passwordInput.GrabFocus();
                }
                break;
            case ClientAuthenticationState.TimedOut:
                _loginButton.Disabled = false;
                _usernameInput.Editable = true;
                _passwordInput.Editable = true;
                SetStatus("Nessuna risposta dal server. Riprova.");

                // La registrazione aspettava la risposta per chiudere il
                // pannello: se non arriva cade l'attesa, non solo il login.
                _registration?.SetWaiting(false, "Nessuna risposta dal server. Riprova.");
                _passwordInput.GrabFocus();
                break;
        }
    }

    private void ShowLoginRejectedMessage(LoginRejectReason rejectReason)
    {
        switch (rejectReason)
        {
            case LoginRejectReason.InvalidCredentials:
                SetStatus("Nickname, email o password non validi.");
                break;

            case LoginRejectReason.AlreadyAuthenticated:
                SetStatus("La sessione è già autenticata.");
                break;

            case LoginRejectReason.ServerError:
                SetStatus("Errore del server. Riprova.");
                break;
            case LoginRejectReason.InvalidRequest:
                SetStatus("Richiesta di login non valida.");
                break;

            case LoginRejectReason.EmailNotVerified:
                SetStatus(EmailNotVerifiedText);
                break;

            case LoginRejectReason.AccountBlocked:
                SetStatus(AccountBlockedText);
                break;

            case LoginRejectReason.SessionTokenInvalid:
                // Permesso inutilizzabile: si toglie, così il prossimo
                // tentativo chiede la password.
                SavedCredentials.ClearToken();
                _passwordInput.PlaceholderText = "Password";
                SetStatus(SessionExpiredText);
                break;
            default:
                SetStatus("Login rifiutato.");
                break;
        }
    }

    /// <summary>Il logo si rimpicciolisce per stare sopra il pannello
    /// e scompare se non ci entra.</summary>
    private void FitLogo()
    {
        var logo = GetNodeOrNull<TextureRect>("CenterContainer/Column/Logo");
        if (logo?.Texture is not { } texture)
        {
            return;
        }

        // Example with a 1120×400 logo: natural = 560×400/1120 = 200. On a viewport 600 high with
        // a panel 400 high, 600−400−36 = 164, so the logo becomes 459.2×164. Below 48 it is
        // hidden.
        float natural = LogoWidth * texture.GetHeight() / Mathf.Max(1, texture.GetWidth());
        float panelHeight = GetNode<Control>("CenterContainer/Column/LoginPanel").GetCombinedMinimumSize().Y;
        float logoHeight = Mathf.Min(natural, GetViewportRect().Size.Y - panelHeight - 36f);

        logo.Visible = logoHeight >= 48f;
        var wanted = new Vector2(LogoWidth * Mathf.Max(logoHeight, 0f) / natural, Mathf.Max(logoHeight, 0f));
        // The size is written only when it differs, so a logo that fits causes no layout change
        // each frame.
        if (logo.Visible && !logo.CustomMinimumSize.IsEqualApprox(wanted))
        {
            logo.CustomMinimumSize = wanted;
        }
    }

    internal const float LogoWidth = 560f;

    /// <summary>Apre la pagina di registrazione al posto del pannello di login.</summary>
    private void OpenRegistration()
    {
        // Only one registration view can be open at a time, and none opens during loading.
        if (_registration != null || _loading != null)
        {
            return;
        }

        GetNode<Control>("CenterContainer").Visible = false;
        _registration = new RegistrationView(System.DateOnly.FromDateTime(System.DateTime.Now));
        _registration.Submitted += OnRegistrationSubmitted;
        _registration.BackRequested += CloseRegistration;
        AddChild(_registration);
    }

    private void CloseRegistration()
    {
        if (_registration == null)
        {
            return;
        }

        // Account creato in attesa della conferma email: il login si
        // riapre col nick già scritto e la scelta di «Ricorda».
        if (_pendingRegistration is { } sent && !_registration.IsGoogle
            && _networkService.Client.LastRegisterRejectReason == RegisterRejectReason.EmailVerificationSent)
        {
            _usernameInput.Text = sent.Nickname;
            _rememberCheck.ButtonPressed = sent.Remember;
            _passwordInput.Text = string.Empty;
            SetStatus(string.Empty);
        }

        _pendingRegistration = null;
        _registration.QueueFree();
        _registration = null;
        // A registration waiting for a reconnect is dropped along with its view, so it cannot be
        // sent after going back.
        _registerWhenConnected = null;

        // Col caricamento in corso il pannello di login resta nascosto.
        if (_loading == null)
        {
            GetNode<Control>("CenterContainer").Visible = true;
        }
    }

    private void OnRegistrationSubmitted(RegistrationForm form)
    {
        if (_registration == null)
        {
            return;
        }

        if (!_networkService.Client.IsConnected)
        {
            _notice = string.Empty;
            if (!_networkService.Reconnect())
            {
                _registration.SetWaiting(false, string.IsNullOrEmpty(_networkService.ConnectionSetupError)
                    ? "Impossibile avviare la connessione."
                    : _networkService.ConnectionSetupError);
                return;
            }
            // _Process replays this form once the client is connected and not Authenticating.
            _registerWhenConnected = form;
            _registration.SetWaiting(true, "Connessione al server...");
            return;
        }

        // A Google registration sends neither email nor password.
        bool sent = _registration!.IsGoogle
            ? _networkService.Client.SendGoogleRegisterRequest(
                form.Nickname,
                form.BirthDate,
                form.AcceptedTerms,
                form.InviteKey)
            : _networkService.Client.SendRegisterRequest(
                form.Nickname,
                form.Email,
                form.Password,
                form.BirthDate,
                form.AcceptedTerms,
                form.InviteKey);
        if (!sent)
        {
            _registration.SetWaiting(false, "Impossibile inviare la registrazione.");
            return;
        }

        // The form is kept without its password. It supplies the email for the check-mail step,
        // and the nickname and Ricorda for the refill on close.
        _pendingRegistration = form with { Password = string.Empty };
        _registration.SetWaiting(true, "Creazione dell'account...");
        GD.Print("[UI] Registrazione inviata dalla schermata login.");
    }
    private void OnGooglePressed()
    {
        NetworkClient client = _networkService.Client;

        // In coda o in attesa del browser il pulsante cambia ruolo: ferma
        // il tentativo invece di farne partire un altro.
        if (client.GoogleStage != GoogleLoginStage.Idle)
        {
            client.CancelGoogleLogin();
            SetStatus("Accesso con Google annullato.");
            return;
        }

        if (!client.IsConnected)
        {
            // Senza connessione si connette e poi si avvia da solo: un
            // tasto si preme una volta sola (vedi _googleWhenConnected).
            _notice = string.Empty;
            if (!_networkService.Reconnect())
            {
                SetStatus(string.IsNullOrEmpty(_networkService.ConnectionSetupError)
                    ? "Impossibile avviare la connessione."
                    : _networkService.ConnectionSetupError);
                return;
            }

            _googleWhenConnected = true;
            SetStatus("Connessione al server...");
            return;
        }

        SetStatus(client.SendGoogleLoginStart()
            ? "Apertura di Google..."
            : "Impossibile avviare l'accesso con Google.");
    }

    /// <summary>
    /// Casella del codice: nasce nascosta e compare solo quando il server
    /// attende il codice mostrato nel browser.
    /// </summary>
    private void AddGoogleCodeBox()
    {
        // Sul mobile le righe sono più alte, per il tocco.
        float rowHeight = PostLoginScreen.IsMobileLayout ? 44f : 0f;

        _googleCodeBox = new VBoxContainer { Name = "GoogleCodeBox", Visible = false };

        _googleCodeInput = new LineEdit
        {
            Name = "GoogleCodeInput",
            PlaceholderText = "000000",
            MaxLength = 7,
            Alignment = HorizontalAlignment.Center,
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number,
            CustomMinimumSize = new Vector2(0f, rowHeight)
        };
        _googleCodeInput.AddThemeFontOverride("font", HudStyle.MonoFont);
        _googleCodeInput.AddThemeFontSizeOverride("font_size", 20);
        _googleCodeInput.TextChanged += OnGoogleCodeChanged;
        _googleCodeInput.TextSubmitted += _ => OnGoogleConfirmPressed();
        _googleCodeBox.AddChild(_googleCodeInput);

        var buttons = new HBoxContainer { Name = "GoogleCodeButtons" };

        _googleConfirmButton = new Button
        {
            Name = "GoogleConfirmButton",
            Text = "CONFERMA",
            Disabled = true,
            FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0f, rowHeight)
        };
        _googleConfirmButton.Pressed += OnGoogleConfirmPressed;

        var cancelButton = new Button
        {
            Name = "GoogleCodeCancelButton",
            Text = "ANNULLA",
            FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0f, rowHeight)
        };
        // Cancel reuses OnGooglePressed, which cancels any attempt whose stage is not Idle.
        cancelButton.Pressed += OnGooglePressed;

        buttons.AddChild(_googleConfirmButton);
        buttons.AddChild(cancelButton);
        _googleCodeBox.AddChild(buttons);

        _statusLabel.GetParent().AddChild(_googleCodeBox);
        // The box ends up directly under the status label; the update button, inserted there
        // earlier, moves one place down.
        _statusLabel.GetParent().MoveChild(_googleCodeBox, _statusLabel.GetIndex() + 1);
    }

    private void OnGoogleCodeChanged(string text)
    {
        // Solo cifre e spazi: chi scrive il codice a gruppi non deve fare
        // fatica, il resto si scarta.
        var digits = new System.Text.StringBuilder(text.Length);
        foreach (char character in text)
        {
            if (character is >= '0' and <= '9' or ' ')
            {
                digits.Append(character);
            }
        }

        // The text is rewritten only when something was dropped, and the caret goes to the end.
        // Setting Text from code does not emit TextChanged again, so this does not loop.
        if (digits.Length != text.Length)
        {
            _googleCodeInput.Text = digits.ToString();
            _googleCodeInput.CaretColumn = digits.Length;
        }

        UpdateGoogleConfirmButton(_networkService.Client);
    }

    private void UpdateGoogleConfirmButton(NetworkClient client)
    {
        // La conferma parte una volta sola: mentre il codice è in verifica
        // il pulsante resta spento.
        _googleConfirmButton.Disabled = client.GoogleStage != GoogleLoginStage.WaitingCode
                                        || client.GoogleCodePending
                                        || !GoogleLoginConfirmation.TryNormalize(_googleCodeInput.Text, out _);
    }

    private void OnGoogleConfirmPressed()
    {
        NetworkClient client = _networkService.Client;
        // Enter in the code box arrives here without going through the button, so the disabled
        // state is checked again.
        if (_googleConfirmButton.Disabled)
        {
            return;
        }

        // Il codice si pulisce solo se è davvero partito, così un invio
        // fallito si può ripetere.
        if (!client.SendGoogleLoginConfirm(_googleCodeInput.Text))
        {
            SetStatus("Impossibile inviare il codice.");
            return;
        }

        _googleCodeInput.Text = string.Empty;
    }

    /// <summary>
    /// Aggiorna pulsanti e messaggi dell'accesso con Google secondo lo
    /// stato del client.
    /// </summary>
    private void RefreshGoogle(NetworkClient client)
    {
        _googleButton.Text = client.GoogleStage == GoogleLoginStage.Idle
            ? "ENTRA CON GOOGLE"
            : "ANNULLA ACCESSO CON GOOGLE";

        bool codeStep = client.GoogleStage == GoogleLoginStage.WaitingCode;
        // These properties are written only on change. The input is therefore emptied, and
        // focused, once per entry into or exit from the code step, not on every refresh.
        if (_googleButton.Visible == codeStep)
        {
            _googleButton.Visible = !codeStep;
        }

        // Passo del codice: casella e pulsanti propri al posto del
        // pulsante Google.
        if (_googleCodeBox.Visible != codeStep)
        {
            _googleCodeBox.Visible = codeStep;
            // Leaving the code step turns wrapping off, including wrapping that a notice had
            // turned on.
            _statusLabel.AutowrapMode = codeStep ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
            _googleCodeInput.Text = string.Empty;
            if (codeStep)
            {
                _googleCodeInput.GrabFocus();
            }
        }

        UpdateGoogleConfirmButton(client);

        if (codeStep)
        {
            string message;
            // A check in progress takes precedence over the last rejection. With zero attempts
            // left, the count is left out.
            if (client.GoogleCodePending)
            {
                message = "Verifica del codice...";
            }
            else if (client.GoogleCodeRejected)
            {
                message = client.GoogleCodeAttemptsLeft > 0
                    ? $"Codice errato. Tentativi rimasti: {client.GoogleCodeAttemptsLeft}."
                    : "Codice errato.";
            }
            else
            {
                message = "Nel browser è comparso un codice di 6 cifre. Scrivilo qui.";
            }

            SetStatus(message);
            return;
        }

        // In attesa del browser: si apre l'indirizzo ricevuto dal server.
        if (client.GoogleStage == GoogleLoginStage.WaitingBrowser
            && client.LastGoogleStart is { Status: GoogleLoginStartStatus.Ready } pending)
        {
            // Solo un indirizzo di accesso Google valido si apre.
            if (!NetworkClient.IsGoogleSignInUrl(pending.Url))
            {
                // A failed check cancels the attempt rather than leaving it waiting on a browser
                // that was never opened.
                client.CancelGoogleLogin();
                SetStatus("Indirizzo di accesso non valido.");
                return;
            }

            SetStatus(OpenBrowser(pending.Url) == Error.Ok
                ? "Completa l'accesso nel browser, poi torna qui."
                : "Impossibile aprire il browser.");
            return;
        }

        // Avvio rifiutato dal server, prima di qualsiasi esito: si dice
        // perché.
        if (client.GoogleStage == GoogleLoginStage.Idle
            && client.LastGoogleResult is null
            && client.LastGoogleStart is { Status: not GoogleLoginStartStatus.Ready } failed)
        {
            string start = failed.Status switch
            {
                GoogleLoginStartStatus.NotConfigured => "Accesso con Google non disponibile su questo server.",
                GoogleLoginStartStatus.TooManyAttempts => "Troppi tentativi: riprova fra qualche minuto.",
                _ => "Accesso con Google non riuscito."
            };
            SetStatus(start);
            return;
        }

        if (client.LastGoogleResult is not { } result)
        {
            return;
        }

        switch (result.Outcome)
        {
            case GoogleLoginOutcome.RegistrationRequired:
            {
                // Email verificata e non legata a nessun nick: la pagina di
                // registrazione compare già compilata, solo il nick manca.
                CloseRegistration();
                GetNode<Control>("CenterContainer").Visible = false;
                _registration = new RegistrationView(
                    System.DateOnly.FromDateTime(System.DateTime.Now),
                    googleEmail: result.Email,
                    suggestedNickname: result.Nickname);
                _registration.Submitted += OnRegistrationSubmitted;
                _registration.BackRequested += CloseRegistration;
                AddChild(_registration);
                SetStatus(string.Empty);
                break;
            }

            case GoogleLoginOutcome.EmailInUse:
                // Mai collegare un account qui: chi controllasse l'indirizzo
                // Google prenderebbe la proprietà di quell'account.
                SetStatus("Esiste già un account con " + result.Email +
                          ": entra con la password e collega Google dal Pannello.");
                break;

            case GoogleLoginOutcome.Denied:
            {
                // Troppi codici sbagliati cancellano il tentativo lato
                // server: l'accesso va ripetuto.
                SetStatus(client.GoogleCodeAttempts > 0
                    ? "Troppi codici errati. Ripeti l'accesso con Google."
                    : "Accesso con Google annullato.");
                break;
            }

            case GoogleLoginOutcome.Expired:
                SetStatus(GoogleExpiredText);
                break;

            case GoogleLoginOutcome.AlreadyConnected:
                SetStatus("Questo account è già connesso.");
                break;

            case GoogleLoginOutcome.ServerError:
                SetStatus("Errore del server con Google. Riprova.");
                break;

            case GoogleLoginOutcome.AccountBlocked:
                SetStatus(AccountBlockedText);
                break;
        }
    }

    /// <summary>
    /// Schermata di caricamento al posto del login: si attende lo stato
    /// della fazione del pilota e poi si entra nel mondo.
    /// </summary>
    private void BeginLoading()
    {
        // Every Authenticated refresh lands here. A repeat must not add a second overlay or
        // re-read the faction version.
        if (_loading != null)
        {
            return; // un solo tentativo per volta
        }

        GetNode<Control>("CenterContainer").Visible = false;
        _loading = new LoadingOverlay();
        AddChild(_loading);
        _loading.Start(LoadingOverlay.Authenticated,
            "Accesso riuscito. Stato del pilota...");

        // Si legge solo lo stato ricevuto DOPO il login: uno vecchio potrebbe
        // dire «già scelta» prima della risposta alla richiesta in volo.
        _factionStateVersion = _networkService.Client.FactionStateVersion;
    }

    private void UpdateLoading(NetworkClient client)
    {
        // A lost connection or login turns the overlay into a failure message. The overlay stays
        // up, so the login form does not come back.
        if (!client.IsConnected || !client.IsAuthenticated)
        {
            _loading!.Fail("Connessione al server persa. Riavvia il gioco.");
            return;
        }

        // Uno stato nuovo della fazione chiude l'attesa della risposta
        // alla scelta.
        if (_factionStateVersion != client.FactionStateVersion)
        {
            _factionStateVersion = client.FactionStateVersion;
            _factionRequestPending = false;
        }

        if (!client.TryGetAccountFaction(out AccountFactionStatePacket state))
        {
            _loading!.SetStep(LoadingOverlay.Authenticated, "Accesso riuscito. Stato del pilota...");
            return;
        }

        // FactionId.None means no faction yet. The picker stays, and nothing loads until a state
        // with a faction arrives.
        if (state.Faction == FactionId.None)
        {
            if (_factionChoice == null)
            {
                // Al primo accesso il caricamento si ferma qui: non c'è
                // ancora nulla da caricare finché il pilota non sceglie
                // con chi schierarsi.
                _factionChoice = new FactionChoiceView();
                _factionChoice.Chosen += OnFactionChosen;
                _loading!.AddChild(_factionChoice);
                // Hides the overlay's Logo node, if there is one.
                _loading!.GetNodeOrNull<CanvasItem>("Logo")?.Hide();
            }

            _loading!.SetStep(LoadingOverlay.Authenticated, "Primo accesso: scegli la fazione.");
            _factionChoice.SetWaiting(
                _factionRequestPending,
                _factionRequestPending ? "Scelta in attesa del server..." : state.Status switch
                {
                    FactionChoiceStatus.InvalidRequest => "Scelta rifiutata. Scegli una fazione valida.",
                    FactionChoiceStatus.ServerError => "Errore del server nella scelta. Riprova.",
                    _ => string.Empty
                });
            return;
        }

        if (_factionChoice != null)
        {
            _factionChoice.QueueFree();
            _factionChoice = null;
        }

        // Fazione nota: si passa al mondo.
        _loading!.SetStep(LoadingOverlay.FactionKnown, "Ingresso nel mondo...");
        GoToWorld();
    }

    private void OnFactionChosen(FactionId faction)
    {
        // A second choice is ignored while one is pending. The flag is set only after a successful
        // send, so a failed send can be retried.
        if (_factionRequestPending || !_networkService.Client.SendChooseFactionRequest(faction))
        {
            return;
        }

        _factionRequestPending = true;
    }

    private void GoToWorld()
    {
        // UpdateLoading calls this on every frame once the faction is known, so only the first
        // call changes scene.
        if (_postLoginTransitionStarted)
        {
            return;
        }

        _postLoginTransitionStarted = true;
        GD.Print("[UI] Login completato. Passaggio diretto al mondo.");
        Error err = GetTree().ChangeSceneToFile("res://Scenes/UI/PostLoginScreen.tscn");
        if (err != Error.Ok)
        {
            GD.PrintErr($"[UI] Impossibile cambiare scena. " +
                        $"Errore={err}");
            // Resetting the flag lets the next UpdateLoading frame try the scene change again.
            _postLoginTransitionStarted = false;
        }
    }
}
