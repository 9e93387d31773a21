using System;
using TorvaRia.Shared.Packets;
using TorvaRia.Shared.Serialization;

namespace TorvaRia.Client.Networking;

public sealed partial class NetworkClient
{
    /// <summary>Emesso quando il server ha appena emesso un gettone ricordato.
    /// Porta anche il nome utente di questo login: il gettone e' sempre
    /// per-utente, e il mittente lo usa per salvare l'accesso alla persona
    /// giusta.</summary>
    public event Action<string, string, long>? SessionTokenIssued;

    /// <summary>True quando l'ultima risposta di autenticazione arriva dalla
    /// via del gettone ricordato. Il mittente la usa per decidere in silenzio:
    /// il giocatore non ha scelto di rientrare, quindi sbagliare NON deve mai
    /// trasformarsi in "utente non trovato".</summary>
    public bool LastAuthenticationWasSessionToken { get; private set; }

    /// <summary>Inizia un ingresso con il <b>gettone ricordato</b>. Il gettone
    /// serve al server e basta: il nome serve soltanto per dire, all'ingresso,
    /// <em>che</em> gioco stia rientrando — per questo arriva da fuori.
    /// Stessa macchina a stati del login con password: la risposta
    /// arriva su <see cref="LoginResponseReceived"/>, il messaggio sta in
    /// <see cref="AuthenticationStatusMessage"/>.</summary>
    public bool SendSessionTokenLogin(string username, string token)
    {
        // Refuses while not connected, while a login is already in flight or done, or when either
        // string is empty. Only the token goes into the packet; the username stays on this side.
        if (CurrentState != ClientConnectionState.Connected ||
            _serverPeer is null ||
            _serverPeer.ConnectionState != global::LiteNetLib.ConnectionState.Connected ||
            CurrentAuthenticationState is ClientAuthenticationState.Authenticating or ClientAuthenticationState.Authenticated ||
            string.IsNullOrEmpty(username) || string.IsNullOrEmpty(token))
        {
            return false;
        }

        byte[] packet;
        try
        {
            // An ArgumentException from serialization means the token cannot be encoded. The call
            // then returns false with no state changed.
            packet = SessionTokenSerializer.Serialize(new SessionTokenLoginRequestPacket(token));
        }
        catch (ArgumentException)
        {
            Godot.GD.PrintErr("[AUTH] Gettone ricordato non serializzabile.");
            return false;
        }

        _serverPeer.Send(packet, 0, global::LiteNetLib.DeliveryMethod.ReliableOrdered);
        // State changes only after the send, so any refused call leaves the authentication state
        // machine as it was.
        CurrentAuthenticationState = ClientAuthenticationState.Authenticating;
        LastAuthenticationWasRegistration = false;
        LastAuthenticationWasSessionToken = true;
        // These outcome fields are reset to defaults, so values from an earlier attempt are not
        // read as this attempt's result.
        LastRegisterRejectReason = RegisterRejectReason.None;
        _pendingLoginUsername = username;
        // Lo stesso account, rientrando con il gettone sara' lo stesso: lo
        // memorizziamo fin da subito perche' il gettone che il server ci dara'
        // qui dentro e' PER QUESTO account, e deve essere salvato a suo nome.
        _rememberUsername = username;
        AuthenticatedAccountId = 0;
        LastLoginRejectReason = LoginRejectReason.InvalidCredentials;
        // Restarted so the wait for this response is timed from this send.
        _authenticationTimer.Restart();
        Godot.GD.Print("[AUTH] Accesso ricordato inviato.");
        return true;
    }

    /// <summary>Chiede al server di spegnere il gettone. Irreversibile: dopo
    /// questo, la chiave del PC diventa inutile.</summary>
    public bool SendSessionTokenRevoke(string token)
    {
        // Revoking needs only a connected server, not an authenticated session. An empty token is
        // refused.
        if (CurrentState != ClientConnectionState.Connected || _serverPeer is null ||
            string.IsNullOrEmpty(token))
        {
            return false;
        }

        byte[] packet;
        try
        {
            packet = SessionTokenSerializer.Serialize(new SessionTokenRevokeRequestPacket(token));
        }
        catch (ArgumentException)
        {
            return false;
        }

        _serverPeer.Send(packet, 0, global::LiteNetLib.DeliveryMethod.ReliableOrdered);
        Godot.GD.Print("[AUTH] Accesso ricordato revocato.");
        return true;
    }

    private void HandleSessionTokenIssued(IClientTransportPeer fromPeer, ReadOnlySpan<byte> data)
    {
        // Packets from any peer other than the current server, or arriving after a disconnect, are
        // dropped.
        if (_serverPeer is null || !ReferenceEquals(fromPeer, _serverPeer) ||
            CurrentState != ClientConnectionState.Connected)
        {
            return;
        }

        if (!SessionTokenSerializer.TryDeserialize(data, out SessionTokenIssuedPacket issued))
        {
            Godot.GD.PrintErr("[AUTH] SessionTokenIssued non valido.");
            return;
        }

        // Il gettone e' PER L'ACCOUNT di questa sessione. Senza un login dal
        // quale prendere il nome non possiamo sapere a chi darlo — e un
        // gettone staccato dal suo account non serve a niente.
        if (_rememberUsername.Length == 0)
        {
            Godot.GD.PrintErr("[AUTH] Gettone di accesso non richiesto: ignorato.");
            return;
        }

        // The event arguments are the username, then the token, then the expiry as Unix seconds.
        SessionTokenIssued?.Invoke(_rememberUsername, issued.Token, issued.ExpiresAtUnixSeconds);
        Godot.GD.Print("[AUTH] Gettone di accesso ricevuto.");
    }
}
