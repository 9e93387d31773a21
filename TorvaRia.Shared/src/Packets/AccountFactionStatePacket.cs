namespace TorvaRia.Shared.Packets;

/// <summary>
/// Stato minimale dell'iscrizione volontaria a una fazione. La scheda completa resta nel testo
/// tradotto e nel catalogo server locale; il wire trasporta solo identificatore e stato autoritativo.
/// </summary>
public readonly struct AccountFactionStatePacket
{
    public PacketHeader Header { get; }

    public FactionId Faction { get; }

    public SectorId HomeSector { get; }

    public FactionChoiceStatus Status { get; }

    /// <summary>
    /// The header type is always AccountFactionState. The values are stored as given, with no range
    /// check here.
    /// </summary>
    public AccountFactionStatePacket(
        FactionId faction,
        SectorId homeSector,
        FactionChoiceStatus status)
    {
        Header = new PacketHeader(PacketType.AccountFactionState);
        Faction = faction;
        HomeSector = homeSector;
        Status = status;
    }
}
