using Godot;
using System;
using TorvaRia.Client.Networking;

namespace TorvaRia.Client.Networking
{
    public partial class NetworkService : Node
    {
        /// <summary>
        /// Created only in _Ready, so it is null before that runs.
        /// </summary>
        public NetworkClient              Client { get; private set; }
        public string                     ConnectionSetupError { get; private set; } = string.Empty;
        private string                    _loginNotice = string.Empty;
        /// <summary>
        /// Keeps the public-build notice about ignored outside settings to one print per service,
        /// even across repeated Reconnect calls.
        /// </summary>
        private bool                      _ignoredOutsideReported;

        public const  string LoginScenePath     = "res://Scenes/UI/LoginScreen.tscn";
           public const  string SessionLostMessage = "Connessione al server persa. Accedi di nuovo.";

        /// <summary>
        /// Avviso da mostrare sulla schermata di accesso, letto una volta sola.
        /// </summary>
        public string TakeLoginNotice()
        {
            // Read and clear: a second call returns empty, so the session-lost notice shows only
            // once.
            string notice = _loginNotice;
            _loginNotice = string.Empty;
                return notice;
        }

        public override void _Ready()
    {
            Client = new NetworkClient();

            // Il gettone arriva col benvenuto: si tiene nel codice applicativo (UI/),
            // il cliente di rete resta flat e ignaro di salvataggi oltre la sessione.
            Client.SessionTokenIssued += (username, token, expires) =>
            {
                // A failed save is only logged. The session goes on, but the token won't be reused
                // later.
                if (!TorvaRia.Client.UI.SavedCredentials.SaveToken(username, token, expires))
                    GD.PrintErr("[AUTH] Gettone di accesso non salvato.");
            };

    GD.Print("[NET] NetworkService inizializzato.");
    GD.Print(BuildInfo.StartupLine());

            // A partire dalla schermata di accesso. La connessione si apre
            // quando serve per la prima volta: Login, Registra o Entra con Google (Reconnect).
            GD.Print("[NET] Nessuna connessione all'avvio: si collega con Login, Registra o Google.");
}

/// <summary>
/// Riapre la connessione se la sessione è caduta - il pulsante "Riprova" della
/// schermata di accesso. Falso se l'avvio non è riuscito.
/// </summary>
public bool Reconnect()
{
    // When the client is already running, this returns true without clearing ConnectionSetupError
    // or opening a second connection.
    if (Client.IsRunning)
        return true;
    // Cleared before the attempt so an error from an earlier failure doesn't remain after a
    // success.
    ConnectionSetupError = string.Empty;
    return StartConnection();
}

/// <summary>
/// Build pubblica senza endpoint valido nel pacchetto: il giocatore non ha modo di
/// rimediare, quindi la schermata di accesso riconosce il caso e non offre "Riprova"
/// né il riquadro dell'indirizzo (che su un Android non resta tra le installazioni).
/// </summary>
public bool ServerMissing =>
    BuildInfo.IsPublic &&
    BuildInfo.Current?.WssEndpoint is null;

private bool StartConnection()
{
        var plan = BuildInfo.Plan(
            BuildInfo.IsPublic,
            BuildInfo.Current,
            System.Environment.GetEnvironmentVariable(BuildInfo.WssUrlVariable),
            System.Environment.GetEnvironmentVariable(BuildInfo.WssPinVariable),
            OS.GetCmdlineUserArgs());

        // La build pubblica ignora indirizzo e impronta passati fuori pacchetto
        // (variabile d'ambiente, argomenti): solo le build di sviluppo li usano.
        if (BuildInfo.IsPublic && plan.IgnoredOutsideSettings &&
            !_ignoredOutsideReported)
        {
            _ignoredOutsideReported = true;
            GD.Print("[NET] Build pubblica: ignorati indirizzo o impronta del server " +
                     "passati da variabile d'ambiente o argomento; vale solo quello del pacchetto.");
        }

        if (plan.Error.Length > 0)
        {
            ConnectionSetupError = plan.Error;
            GD.PrintErr(BuildInfo.IsPublic
                ? "[NET] Build pubblica senza indirizzo del server valido: nessuna connessione."
                : "[NET] NetworkService: impossibile avviare la connessione.");
            return false;
        }
    // Development builds on Android stop here before connecting when the plan resolves to UDP, so
    // only WSS gets through on Android.
    if (!BuildInfo.IsPublic &&
        OS.HasFeature("android") &&
        plan.Udp)
    {
            ConnectionSetupError = "Configura l'endpoint WSS Android nel preset Export.";
        GD.PrintErr($"[NET] {ConnectionSetupError}");
        return false;
    }
        if (plan.Wss != null && BuildInfo.IsPublic)
            GD.Print($"[NET] Server del pacchetto: {BuildInfo.HostOf(plan.Wss)}");

    // When Udp is false, plan.Wss is taken as non-null because the plan came back with no Error.
    bool connected = plan.Udp
        ? Client.Connect()
        : Client.ConnectWss(plan.Wss!, plan.CertificateSha256);
    if (!connected)
    {
        ConnectionSetupError = "Configurazione WSS non valida.";
        GD.PrintErr("[NET] NetworkService: impossibile avviare la connessione.");
    }
    return connected;
}

public override void _Process(double delta)
{
    long loadTiming = LoadTimings.Start();
    // Events are polled before the SessionLost check so a loss seen in this frame returns to login
    // in the same frame.
    Client.PollEvents();
    LoadTimings.RecordSince(
        "frame",
        "network poll",
        loadTiming,
        50d);

            // Sessione persa: niente reconnect automatico, si torna alla schermata di accesso.
            if (Client.SessionLost)
                ReturnToLogin();
}

private void ReturnToLogin()
{
        GD.Print("[NET] Sessione persa: stato azzerato, ritorno al login.");
        Client.Disconnect();
            // Set before the scene change so the login screen can read it through TakeLoginNotice.
            _loginNotice = SessionLostMessage;
        GetTree().ChangeSceneToFile(LoginScenePath);
}

    public override void _ExitTree()
    {
        // Null-conditional because Client is only assigned in _Ready.
        Client?.Disconnect();
        GD.Print("[NET] NetworkService arrestato.");
    }

    }
}
