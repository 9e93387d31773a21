namespace TorvaRia.Shared.Packets;

/// <summary>Conferma di un potenziamento di un modulo ausiliario.</summary>
public readonly record struct WingPodLevelUpPacket(long ModuleId, int DefinitionId, byte Level)
{
    /// <summary>
    /// This is set by the initializer, so only a default value of the struct lacks this packet
    /// type.
    /// </summary>
    public PacketHeader Header { get; } = new(PacketType.WingPodLevelUp);
}
