namespace TorvaRia.Client.Networking;

/// <summary>
/// Stadi del collegamento Google del cliente.
/// </summary>
public enum GoogleLoginStage
{
    /// <summary>Nessun collegamento Google in corso.</summary>
    Idle,
    /// <summary>Avvio in corso: il gancio locale si sta preparando.</summary>
    Starting,
    /// <summary>Il browser aperto, il gancio locale in ascolto.</summary>
    WaitingBrowser,
    /// <summary>Codice ricevuto, collegamento al server in corso.</summary>
    WaitingCode,
}
