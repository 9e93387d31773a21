namespace TorvaRia.Shared.Packets;

/// <summary>
/// Evento autoritativo di presentazione circoscritto al settore e inviato in broadcast
/// agli spettatori interessati. AbilityId è una chiave visiva, non una scelta scritta dai client.
/// </summary>
public readonly struct AbilityFxPacket
{
    public PacketHeader Header { get; }

    public uint CasterPlayerEntityId { get; }

    public AbilityTargetKind TargetKind { get; }

    public uint TargetEntityId { get; }

    public string AbilityId { get; }

    public ushort DurationMilliseconds { get; }

    /// <summary>
    /// DurationMilliseconds is a ushort, so effects last at most 65535 ms (about 65.5 s). The
    /// target defaults to None and 0.
    /// </summary>
    public AbilityFxPacket(
        uint casterPlayerEntityId,
        string abilityId,
        ushort durationMilliseconds,
        AbilityTargetKind targetKind = AbilityTargetKind.None,
        uint targetEntityId = 0)
    {
        Header = new PacketHeader(PacketType.AbilityFx);
        CasterPlayerEntityId = casterPlayerEntityId;
        AbilityId = abilityId;
        DurationMilliseconds = durationMilliseconds;
        TargetKind = targetKind;
        TargetEntityId = targetEntityId;
    }
}
