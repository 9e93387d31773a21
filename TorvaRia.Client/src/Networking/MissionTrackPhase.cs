namespace TorvaRia.Client.Networking;

/// <summary>
/// Fase di un tracciato del conto alla rovescia della missione (modello LOCAL).
/// </summary>
public enum MissionTrackPhase : byte
{
    /// <summary>Conto guardato senza una preparazione di questo client.</summary>
    Waiting,
    /// <summary>Preparazione locale in corso, countdown a zero.</summary>
    Running,
    /// <summary>Prossima preparazione in attesa dello stadio dello slot.</summary>
    Next,
    /// <summary>Ha vinto questo giocatore.</summary>
    Finished,
}
