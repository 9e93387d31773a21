namespace TorvaRia.Shared.Packets;

/// <summary>
/// Richiesta di attivazione di un'abilità appresa. AbilityId è il contratto impostato sul server;
/// il client non comunica cooldown o danno. TargetEntityId è valorizzato solo per target Player:
/// per Self rimane zero e il server risolve l'entità del mittente.
/// </summary>
public readonly struct AbilityUseRequestPacket
{
    public PacketHeader Header { get; }

    public string AbilityId { get; }

    public AbilityTargetKind TargetKind { get; }

    public uint TargetEntityId { get; }

    /// <summary>
    /// The header type is always AbilityUseRequest. The target defaults to None and 0, as the
    /// summary describes for self-targeted use.
    /// </summary>
    public AbilityUseRequestPacket(
        string abilityId,
        AbilityTargetKind targetKind = AbilityTargetKind.None,
        uint targetEntityId = 0)
    {
        Header = new PacketHeader(PacketType.AbilityUseRequest);
        AbilityId = abilityId;
        TargetKind = targetKind;
        TargetEntityId = targetEntityId;
    }
}
